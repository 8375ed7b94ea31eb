/*
 * Holds a model name as a fixed 32-byte inline buffer for native interop, without a length field.
 */
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ModelName
    {
      //32 chars exactly 
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
      public byte[] Name;
    }
}
