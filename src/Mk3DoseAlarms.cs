using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    //-----------------------------------------------------------------------------
    //! Structure that holds a measurement ID for Dose Per Pulse Alarms and it 
    //     alarm results  
    [StructLayout(LayoutKind.Sequential, Pack=1)] 
    internal struct Mk3DoseAlarms
    {
      //! The measurement that the alarm occured on  
      [MarshalAs(UnmanagedType.U2)]
      public MeasurementId Id;
      //! The Dose per pulse alarms for the given measValueId 
      [MarshalAs(UnmanagedType.U4)]
      public DoseAlarmFlags Flags;
    };
}
