using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Eight bytes in all: two ushort counters then a 4-byte flags field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Mk3QualityData
    {
        //! Number of times the MINI RO has hard power cycled (extracted pluged and put in) Only 
        //applies for MK3 with WEMI
        public ushort PowerCycles;
        //! Number of times the MINI RO detected a knock (impact). Only applies for MK3, with WEMI. 
        public ushort Knocks;
        //! Quality flags as Hex value
        [MarshalAs(UnmanagedType.U4)]
        public QualityFlags Flags;
    };
}
