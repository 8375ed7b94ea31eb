namespace Reader3Managed.Common
{
    #region enums
    /// <summary>
    /// List of all the possible MINI 3 menus.
    /// </summary>  
    public enum MenuIds : byte
    {
        TopLevel,  
        OperationMenu,
        Measurand1Menu,
        Measurand2Menu,
        Measurand3Menu,
        AssignmentMenu,
        DoseTimeRemainingMenu,  //emulates MK2 
        DiagnosticsMenu,
        /// <summary>
        /// Value 8 is not defined, so PresetAlarmsMenu must stay pinned at 9 to match the device.
        /// </summary>
        PresetAlarmsMenu = 9
    }; // \enum MenuIds

    #endregion
}
