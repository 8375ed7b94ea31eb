/*
 * Holds a part number as exactly 15 raw bytes, marshaled inline with no length field.
 */
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LongEPDPartNum
    {
        // 15 chars exactly
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public byte[] epdPartNum; //"US-UCS-999-0002"; EPD Part Number
    }
}
