using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    //-----------------------------------------------------------------------------
    /*! 
    \brief Structure to Hold Rate Percentage Results for various measurement type.
    */
    [StructLayout(LayoutKind.Sequential, Pack=1)] 
    internal struct Mk3RatePercentage
    {
      //! The measurement that the alarm occured on  
      [MarshalAs(UnmanagedType.U2)]
      public MeasurementId id;
      //! Rate Percentage 
      public ushort value;
    }; 
}
