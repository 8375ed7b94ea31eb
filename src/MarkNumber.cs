/*
 * Four single-byte version parts packed into exactly four bytes, Major first.
 */
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MarkNumber
    {
      public byte Major;
      public byte Minor;
      public byte Revision;
      public byte Build;
    }
}
