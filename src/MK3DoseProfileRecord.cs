using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Ten bytes with Pack = 1: two type bytes, a 4-byte TimeStamp, then 4 raw Value bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MK3DoseProfileRecord
    {
      public byte RecordType;
      public byte MeasurandId;     
      //Time in seconds since the beginning
      //of the profiling sequence
      public int  TimeStamp;      
      /// <summary>
      /// Raw bytes whose meaning depends on RecordType and MeasurandId; convert them only after
      /// checking those.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
      public byte[] Value;      
    }; 
}
