using System.Diagnostics.CodeAnalysis;

namespace Reader3Managed.MK2
{
    /// <summary>
    /// A mutable value type; copies do not share field updates.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    [SuppressMessage("Microsoft.Performance", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable", Justification = "There are no native resources in this structure")]
    public struct DoseQF
    {
        /// <summary>
        /// Dose 1. In a SnapshotSummary.DoseAndFlags[] array, this is DoseAndFlags[0]
        /// </summary>
        public float Dose1;

        /// <summary>
        /// Dose 2.  In a SnapshotSummary.DoseAndFlags[] array, this is DoseAndFlags[1]
        /// </summary>
        public float Dose2;

        /// <summary>
        /// Total dose 1.  This is only valid for RANGE_OPERATION mode, and will be 0.0
        /// when read in RANGE_MK3 mode.
        /// </summary>
        public float TotalDose1;

        /// <summary>
        /// Total dose 2.  This is only valid for RANGE_OPERATION mode, and will be 0.0
        /// when read in RANGE_MK3 mode.
        /// </summary>
        public float TotalDose2;

        /// <summary>
        /// Number of knocks.  This is only valid for RANGE_OPERATION mode, and will be 0.0
        /// when read in RANGE_MK3 mode.
        /// </summary>
        public uint knocks;

        /// <summary>
        /// Number of resets.  This is only valid for RANGE_OPERATION mode, and will be 0.0
        /// when read in RANGE_MK3 mode.
        /// </summary>
        public uint resets;

        /// <summary>
        /// Quality flags.  This is only valid for RANGE_OPERATION mode, and will be 0.0
        /// when read in RANGE_MK3 mode.
        /// </summary>
        public uint flags;
    };
}
