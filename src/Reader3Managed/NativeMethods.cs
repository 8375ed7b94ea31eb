/*
 * Declares the P/Invoke surface of the native comms library and the numeric codes passed through
 * it. R3_Open yields the comms handle every other call takes, and R3_Connect attaches to a device
 * id found by discovery. R3_Send queues a Command with a payload and hands back a completion
 * token, and R3_Result turns that token into a result code and reply bytes. Check converts any
 * code other than OK into an EpdException.
 */
using System;
using System.Runtime.InteropServices;
using Reader3Managed.Common;

namespace Reader3Managed
{
    /// <summary>
    /// The stack options that EpdStack hands to the native library.
    /// </summary>
    internal enum StackOption
    {
        /// <summary>
        /// Values run from 0 by position, so inserting a member renumbers every later option passed
        /// to R3_SetOption.
        /// </summary>
        LogLevel = 0,
        ResponseTimeOutms,
        DiscoveryTimeslots,
        MultipleDiscoveryMode,
        DiscoveryCacheTimeOutms,
    };

    /// <summary>
    /// The requests an EPD answers. The stand-in's switch mirrors this list, so append here and
    /// there alike. Plain settings come first, each read directly followed by its write.
    /// </summary>
    internal enum Command : ushort
    {
        /// <summary>
        /// Codes here run upward from 0, one per member, and are sent as their ushort value, so
        /// reordering changes what the native side receives.
        /// </summary>
        ReadSelfTestInterval = 0,
        WriteSelfTestInterval,
        ReadBatteryTestInterval,
        WriteBatteryTestInterval,
        ReadChirpSensitivity,
        WriteChirpSensitivity,
        ReadFactoryCalDate,
        WriteFactoryCalDate,
        ReadCalDueDate,
        WriteCalDueDate,
        ReadDisplayOptions,
        WriteDisplayOptions,
        ReadBacklightEnable,
        WriteBacklightEnable,
        ReadDisplayTimeout,
        WriteDisplayTimeout,
        ReadSwitchOnFromButton,
        WriteSwitchOnFromButton,
        ReadReturnForReadTime,
        WriteReturnForReadTime,
        ReadDoseProfileInterval,
        WriteDoseProfileInterval,
        /// <summary>
        /// Pinned at 32, so codes 22 to 31 stay unused, and up to ten members added above leave
        /// this code and every later one unchanged; members below count on from 32.
        /// </summary>
        ReadRealTimeClock = 32,
        ReadCounters,
        ReadBaselineCounters,
        WriteBaselineCounters,
        DetectorTestStart,
        ReadDetectorThresholds,
        ReadSensitivities,
        WriteSensitivities,
        ReadGains,
        WriteGains,
        WriteGoldenFlag,
        ReadDoses,
        WriteDoses,
        ClearDose,
        ClearTotalDose,
        ReadRates,
        ReadPeakRates,
        ClearPeakRates,
        ReadQualityData,
        WriteDoseWriteEnable,
        WriteClearDoseOnSwitchOn,
        ReadAlarmThresholds,
        WriteAlarmThresholds,
        ReadRateOffPercentage,
        WriteRateOffPercentage,
        ReadAlarmConfiguration,
        WriteAlarmConfiguration,
        WriteEpdOnOffState,
        ReadStatus,
        ClearFaultStatus,
        ClearLatchedAlarms,
        ClearAllStatus,
        IssueEpd,
        DeissueEpd,
        ReadEpdIdentities,
        WriteEpdSerialNumber,
        ReadEpdSerialNum,
        ReadCapabilities,
        ReadMarkNumber,
        ReadEpdType,
        ReadFirmwareVersion,
        ReadWearerId,
        WriteWearerId,
        EnableProtectedSession,
        WriteAccessLevel,
        ReadAccessLevel,
        WriteAccessKey,
        WriteBatteryLowThreshold,
        ReadBatteryLowThreshold,
        ReadVoltages,
        ReadDisplayEnables,
        WriteDisplayEnables,
        ClearZoneMap,
        ReadPermittedZonesBitmap,
        WritePermittedZonesBitmap,
        WritePermittedZonesList,
        AddPermittedZones,
        RemovePermittedZones,
        ReadIsZonePermitted,
        ReadEEProm,
        WriteEEProm,
        ReadScratchpad,
        WriteScratchpad,
        ClearScratchpad,
        ReadScratchpadSize,
        ReadDoseProfile,
        ReadEventLog,
        ReadCalibrationData,
        WriteMk2DetectorThresholds,
        WriteMk2Sensitivities,
        ReadTelemetryMode,
        WriteTelemetryMode,
        MfrLogin,
    };

    /// <summary>
    /// The native comms library. Every delegate handed to it must stay referenced by its owner
    /// while registered.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// DllImport resolves this name with the platform's usual prefix and extension, such as
        /// reader3.dll or libreader3.so.
        /// </summary>
        private const string Library = "reader3";

        /// <summary>
        /// On success hComms receives the handle that every later call in this class takes.
        /// </summary>
        [DllImport(Library)]
        internal static extern DllReturnCode R3_Open(string portName, DiscoveryCallback discovered,
            RemovedCallback removed, out IntPtr hComms);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_Close(IntPtr hComms);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_SetOption(IntPtr hComms, StackOption option, uint value);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_StartDiscovery(IntPtr hComms);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_StopDiscovery(IntPtr hComms);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_AwaitRemoval(IntPtr hComms, DiscoveryIdentifier id);

        /// <summary>
        /// The connect and disconnect delegates are tied to the one device id that discovery
        /// reported.
        /// </summary>
        [DllImport(Library)]
        internal static extern DllReturnCode R3_Connect(IntPtr hComms, DiscoveryIdentifier id,
            ConnectCallback connected, DisconnectCallback disconnected);

        /// <summary>
        /// alarm holds one alarm configuration record for the parting beep, or nothing.
        /// </summary>
        [DllImport(Library)]
        internal static extern DllReturnCode R3_Disconnect(IntPtr hComms, DiscoveryIdentifier id,
            byte[] alarm, int alarmLength, uint durationms);

        [DllImport(Library)]
        internal static extern DllReturnCode R3_SetEpdLogLevel(IntPtr hComms, DiscoveryIdentifier id, uint level);

        /// <summary>
        /// length gives how many payload bytes are sent; completionToken is the only route to the
        /// outcome, through R3_Result.
        /// </summary>
        [DllImport(Library)]
        internal static extern DllReturnCode R3_Send(IntPtr hComms, DiscoveryIdentifier id, Command command,
            byte[] payload, int length, CompletionCallback completed, out IntPtr completionToken);

        /// <summary>
        /// Gives a completed request's result code and reply, and frees the request.
        /// </summary>
        [DllImport(Library)]
        internal static extern DllReturnCode R3_Result(IntPtr hComms, IntPtr completionToken,
            byte[] reply, int capacity, out int length);

        /// <summary>
        /// Wraps every DllReturnCode; any value but OK throws with the code inside the exception,
        /// so callers continue only on success.
        /// </summary>
        internal static void Check(DllReturnCode code)
        {
            if (code != DllReturnCode.OK)
            {
                throw new EpdException(code);
            }
        }
    }
}
