using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Ten bytes: a 2-byte CounterId then two uint counts; EndCount minus StartCount gives counts
    /// during the snapshot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Mk3SnapshotCount
    {
        //! ID of the single counter
        [MarshalAs(UnmanagedType.U2)]
        public CounterId CounterId;
        //! Single counter value at the beginning of the snapshot
        public uint StartCount;
        //! Single counter value at the End of the snapshot
        public uint EndCount;
    }
}
