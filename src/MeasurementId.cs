namespace Reader3Managed.Common
{
    #region enums

    /// <summary>
    /// IDs of each of the supported measurements and measurement units.
    /// </summary>  
    public enum MeasurementId : ushort
    {
        /// <summary>
        /// Values are sent as ushort on the wire, so renumbering a member changes how device data
        /// is decoded.
        /// </summary>
        Meas_Hp10                            = 0,
        Meas_Hp07                            = 1,
        Meas_Hp10G                           = 2,
        Meas_Hp10N                           = 3,
        Meas_Hp07G                           = 4,
        Meas_Hp07B                           = 5,
        Meas_AbsorbedDose                    = 6
    }; // \enum MeasurementId

    #endregion

}
