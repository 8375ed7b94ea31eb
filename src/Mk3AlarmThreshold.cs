using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    //! Holds a threshold ID and value
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Mk3AlarmThreshold
    {
      //! ID of the threshold result being alarm
      public AlarmThresholdId Id;

      //! value of the threshold being reached
      public float Value;
    };
    //-----------------------------------------------------------------------------
    //Structure that holds the alarm thresholds results for each alarm for a 
    //specific id and multiple alarms
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Mk3AlarmThresholds
    {
      //! Measurement ID for each of the alarm thresholds
      [MarshalAs(UnmanagedType.U2)]
      public MeasurementId MeasId;
      //! The number of valid thresholds in this measurement
      public ushort NumberThresholds;
      //! The four thresholds and values reached
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
      public Mk3AlarmThreshold[] Thresholds;
    };
}
