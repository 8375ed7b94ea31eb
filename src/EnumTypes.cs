/*
 * Defines the enums, flag sets and fixed-layout structs that Reader3Managed.Common uses when
 * exchanging data with an EPD through interop marshalling. The structs use Sequential layout with
 * Pack = 1, so they have no padding and their field order and types must match the byte layout on
 * the other side exactly; reordering or retyping one field shifts every later one. The [Flags]
 * enums describe bit fields within status words, and the plain enums carry small codes whose
 * numeric values belong to that same contract, so existing values must not be renumbered.
 */
using System;
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Only the first member has an explicit value, so the rest count up by one, from 0 to 16;
    /// inserting a member renumbers every member after it.
    /// </summary>
    public enum SensitivityId : ushort
    {
        Hg1Sens10G = 0,
        Hg2Sens10G,
        Sg1Sens10G,
        Sg2Sens10G,
        Sg3Sens10G,
        Hg1Sens07G,
        Hg2Sens07G,
        Sg1Sens07G,
        Sg2Sens07G,
        Sg3Sens07G,
        Fb1Sens07B,
        Fb2Sens07B,
        Sg2Sens07B,
        Sg3Sens07B,
        An1Sens10N,
        Fn1Sens10N,
        Fn2Sens10N,
    };

    public enum WearerIdType : ushort
    {
        Name = 0,
        Primary,
        Id2,
        Id3
    };

    public enum TaskIdType : ushort
    {
        Name = 0,
        Key
    };

    /// <summary>
    /// The first four values match WearerIdType's 0 to 3 one for one, but the task entries do not
    /// line up with TaskIdType: TaskIdType.Name is 0 while TaskName is 4, so a plain cast between
    /// them maps task kinds wrongly.
    /// </summary>
    public enum WearerAndTaskIdType : ushort
    {
        WearerId_Name = 0,
        WearerId_Primary,
        WearerId_Id2,
        WearerId_Id3,
        TaskName,
        TaskID,
        WearerDBID,
        TaskDBID,
    };

    /// <summary>
    /// Represents the possible status flags defined by a Reader 3 EPD.
    /// </summary>
    [Flags]
    public enum QualityFlags
    {
        /// <summary>
        /// No member uses bit 0x20, so a value with that bit set has no name for it when formatted.
        /// </summary>
        DoseOverrange     = 0x000001, //  1
        RateOverrange     = 0x000002, //  2
        AbuseWarning      = 0x000004, //  4
        CrcFailure        = 0x000008, //  8
        CounterOverrange  = 0x000010, // 16
        DetectorFail      = 0x000040, // 64
    };

    /// <summary>
    /// Represents the possible status flags defined by a Reader 3 EPD.
    /// </summary>
    [Flags]
    public enum OperatingStatusFlags : uint
    { 
        None                  = 0x00000000,
        EpdOn                 = 0x00000001,
        EpdIssued             = 0x00000002,
        DetectorTestRequested = 0x00000004,
        DetectorTestPassed    = 0x00000008,
        TelemetryOn           = 0x00000010,
        TelemetryConnected    = 0x00000020,
        CalibrationDue        = 0x00000040,
        CalibrationInProgress = 0x00000080,
        GainAdjustable        = 0x00000100,
        GainAdjusted          = 0x00000200,
        ReducedRateOverrange  = 0x00000400,
        DoseWriteEnabled      = 0x00000800,
        ClearOnOnEnabled      = 0x00001000,
        Golden                = 0x00002000,
        ProtectedSession      = 0x00004000,
        ResponderEnabled      = 0x00010000,
        ResponderTriggered    = 0x00020000,
        AlkalineFitted        = 0x00040000,
        DeepSleep             = 0x00080000,
        CovertMode            = 0x00100000,
        PulsedModeEnabled     = 0x00200000,
        PulsedModeActive      = 0x00400000,
        PulsedModeIndustrial  = 0x00800000,
        AlarmPresetThresholds = 0x01000000,
        TestSound             = 0x02000000,
        /// <summary>
        /// The underlying type is uint, which lets the top bit 0x80000000 be declared without
        /// unchecked; no member uses 0x8000 or bits 0x04000000 to 0x40000000.
        /// </summary>
        ManufacturerLockoutActive = 0x80000000,
    }

    /// <summary>
    /// StdCall marks this delegate for marshalling to native code as a function pointer, and the
    /// managed delegate has to stay referenced for as long as native code can call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RemovedCallback(IntPtr hComms, DiscoveryIdentifier id);

    public enum OffModeDisplayDutyCycle : byte
    {
        Off = 0,
        On = 1,
        /// <summary>
        /// Pct33, Pct25 and the others are codes 2 to 5, not percentages; 255 (NoChange) is a
        /// separate value outside that run.
        /// </summary>
        Pct50 = 2,
        Pct33 = 3,
        Pct25 = 4,
        Pct10 = 5,
        NoChange = 255,
    };

    /// <summary>
    /// Indices for the off mode display content.
    /// </summary>
    public enum OffModeDisplayId : byte
    {
        Undefined=0,
        OffText=1,
        CalDueDate=2,       
	    /// <summary>
	    /// From here on the values are implicit: UserBitmap is 3, Manufacturer_PartnerLogo 4,
	    /// CustomerLogo 5 and ModelVersion 6.
	    /// </summary>
	    UserBitmap,
	    Manufacturer_PartnerLogo,
	    CustomerLogo,
	    ModelVersion,
    };

    /// <summary>
    /// Possible values for the TelemetryAdvertisingFlags field
    /// found in RANGE_TELEMETRY_MODE.
    /// </summary>
    [Flags]
    public enum TelemetryAdvertisingFlags : byte
    {
        Measurands1_2 = 0x01,
        Measurands3_4 = 0x02,
        Status_Id     = 0x04,
        WearerId      = 0x08,
        /// <summary>
        /// C# allows this forward reference to members declared below; the OR of all seven bits is
        /// 0x7F (127), so any new flag has to be added here as well.
        /// </summary>
        AllFlags      = Measurands1_2 | Measurands3_4 | Status_Id | WearerId | OffModeData | Name | WearerName,
        OffModeData   = 0x10,
        Name          = 0x20,
        WearerName    = 0x40,
    };

    /// <summary>
    /// Possible values for the PulseMode field
    /// found in RANGE_TELEMETRY_MODE.
    /// </summary>
    public enum PulseMode : byte
    {
        Medical = 0x00,
        Industrial = 0x01,
    };

    /// <summary>
    /// Possible values for the OperatingMode field
    /// found in RANGE_TELE_ADV_CONFIG.OperatingMode.
    /// </summary>
    public enum TelemetryOperatingMode : byte
    {
        EpdOff = 0x00,
        EpdOn = 0x01,
        /// <summary>
        /// Both 254 and 255 sit outside the two real modes, 0 and 1.
        /// </summary>
        Invalid = 254,
        AllModes = 255,
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PeakRate
    {
        public MeasurementId id;
        public float value;
        public uint timestamp;
    };

    /// <summary>
    /// Packed, this is two bytes: a position, then a display id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct QuickAccessDisplayData
    {
        public byte Position;
        public byte DisplayId;
    };

    public enum QuickDisplayPositions : byte
    {
        Default = 0,
        Quick1 = 1,
        Quick2 = 2,
        Quick3 = 3,
        Quick4 = 4,
        Quick5 = 5,
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotAlarmThresholdData
    {
        /// <summary>
        /// Four floats and a ushort make 18 bytes per entry with no padding.
        /// </summary>
        public float DoseWarning;
        public float DoseAlarm;
        public float RateWarning;
        public float RateAlarm;
        public ushort MeasId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotAlarmThresholdSet
    {
        public ushort SnapshotNumber;
        public ushort NumberOfMeasurands;
        /// <summary>
        /// ByValArray with SizeConst = 4 stores four entries inline whatever NumberOfMeasurands
        /// says, so the struct is 2 + 2 + 4 × 18 = 76 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public SnapshotAlarmThresholdData[] Thresholds;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotCountSet
    {
        public ushort SnapshotNumber;
        public ushort NumberOfCounters;
        public uint StartTime;
        public uint EndTime;
        /// <summary>
        /// Six counter slots are stored inline after the two ushort fields and the two uint time
        /// fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Mk3SnapshotCount[] Counters;
    };

    /// <summary>
    /// Dose and flags for one measurement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotDoseAndFlags
    {
        /// <summary>
        /// Packed size is 2 + 2 + 4 = 8 bytes.
        /// </summary>
        public ushort MeasId;
        public ushort AlarmFlags;
        public float Dose;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotMeasurementData
    {
        /// <summary>
        /// Packed size is 2 + 2 + four floats (16) + 4 = 24 bytes, so a SnapshotMeasurementSet is 4
        /// + 4 × 24 = 100 bytes.
        /// </summary>
        public ushort MeasId;
        public ushort AlarmFlags;
        public float Dose;
        public float TriggeredDose;
        public float TotalDose;
        public float PeakRate;
        public uint PeakRateTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotMeasurementSet
    {
        public ushort SnapshotNumber;
        public ushort NumberOfMeasurands;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public SnapshotMeasurementData[] DoseAndFlags;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SnapshotSummaryData
    {
        public ushort SnapshotNumber;
        public ushort IssueCount;			// Bumped every time the EPD state transitions OFF->ON
        public uint StartTime;
        public uint EndTime;
        public DatabaseId WearerDbId;
        public DatabaseId TaskDbId;
        /// <summary>
        /// OperatingStatus is a uint, the same width as OperatingStatusFlags.
        /// </summary>
        public uint OperatingStatus;
        public uint FaultStatus;
        public uint AlarmStatus;
        public ushort NumberOfMeasurands;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public SnapshotDoseAndFlags[] DoseAndFlags;
    }

    [Flags]
    public enum StatusOtherBitsFlags : uint
    {
        None = 0,
        Analog2 = 0x00000001,
        ConverterOn = 0x00000002,
        /// <summary>
        /// The mask covers the top four bits as a multi-bit field rather than a single flag; for
        /// example, (0x30000000 &amp; mask) &gt;&gt; 28 gives 3.
        /// </summary>
        EEPROMBandSectorsMask = 0xf0000000,
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TeleAdvConfig
    {
        /// <summary>
        /// This byte is the same width as TelemetryOperatingMode's underlying type.
        /// </summary>
        public byte operatingMode;
        /// <summary>
        /// Pack = 1 places this ushort at offset 1, so the struct is 7 bytes; with default
        /// alignment it would move to offset 2.
        /// </summary>
        public ushort undirectedInterval;
        public ushort directedInterval;
        public ushort directedTimeout;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TeleCxnConfig
    {
        public ushort minInterval;
        public ushort maxInterval;
        public ushort slaveLatency;
        /// <summary>
        /// Four ushorts give 8 bytes, so packing does not change this layout.
        /// </summary>
        public ushort supervisoryTimeout;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct VersionNumber
    {
        public byte Major, Minor, Patch;
        /// <summary>
        /// The three bytes put Build at offset 3, for a total of 5 bytes.
        /// </summary>
        public ushort Build;
    };
}
