/*
 * Fixed-size packed record pairing two 16-bit header fields with UTF-8 text bytes.
 */
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct IdString {
        public ushort IdType;
        public ushort Length;
        /// <summary>
        /// Marshaled inline as exactly 64 bytes, so the whole struct is 68 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Utf8String;
    } // \struct IdString
}
