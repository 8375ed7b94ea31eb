/*
 * Pairs a ushort measurement ID with its float reading, packed into six bytes.
 */
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MeasValue {
        public MeasurementId id;
        public float value;
    } // \struct MeasValue
}
