/*
 * Defines the shared vocabulary for calls into a native DLL: flag and code enums for decoding
 * device status words, packed structs whose byte layout must match native buffers, and StdCall
 * delegates through which native code reports completion, connection, disconnection and discovery.
 * Each struct uses Pack=1, so fields sit back to back with no padding, and each fixed array is
 * marshalled inline at its SizeConst length. Enums with an explicit byte or ushort base keep the
 * width of the native field they fill.
 */
namespace Reader3Managed.Common
{
    using System;
    using System.Runtime.InteropServices;

    [Flags]
    public enum AlarmStatusFlags
    {
        None = 0,
        DoseWarning = 1,
        DoseAlarm = 2,
        DoseOverrange = 4,
        TotalDoseOverrange = 8,
        RateWarning = 0x10,
        RateAlarm = 0x20,
        RateOverrange = 0x40,
        PulseOverrange = 0x80,
        /// <summary>
        /// Each latched bit is its live counterpart shifted left four bits, so RateWarning 0x10
        /// becomes LatchedRateWarning 0x100 and PulseOverrange 0x80 becomes 0x800. Bits 0x1000 to
        /// 0x8000 are unassigned.
        /// </summary>
        LatchedRateWarning = 0x100,
        LatchedRateAlarm = 0x200,
        LatchedRateOverrange = 0x400,
        LatchedPulseOverrange = 0x800,
        StayTimeExceeded = 0x10000,
        ReturnForRead = 0x20000,
        AbuseAlarm = 0x40000,
        LowBattery = 0x80000,
        TelemetryAlert = 0x100000
    }

    public enum AlarmThresholdId : ushort
    {
        Thres_DoseAlarm = 0,
        Thres_DoseWarning = 1,
        Thres_RateAlarm = 2,
        Thres_RateWarning = 3
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct CalFacility
    {
        /// <summary>
        /// Marshalled as eight bytes stored inline in the struct, not as a pointer, so a managed
        /// array must match SizeConst when the struct is passed to native code.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public byte[] Name;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct CalGain
    {
        public SensitivityId id;
        public float value;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct CalProcess
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=12)]
        public byte[] Process;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct CalSensitivity
    {
        public SensitivityId id;
        public float value;
    }

    /// <summary>
    /// Native code calls this through a function pointer, so the managed delegate must stay
    /// referenced for as long as the DLL may invoke it, or the garbage collector can free it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CompletionCallback(IntPtr hComms, IntPtr completionToken);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ConnectCallback(IntPtr hComms, DiscoveryIdentifier id);

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct Counter
    {
        public CounterId counterId;
        public uint value;
    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct DatabaseId
    {
        /// <summary>
        /// Sixteen raw bytes marshalled inline; no CharSet is given because there is no text to
        /// convert.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x10)]
        public byte[] Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DeadTimeCoef
    {
        public CounterId counterId;
        public ushort deadTime;
        public ushort coefficient;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DetThreshLimit
    {
        public CounterId counterId;
        public ushort va;
        public ushort vb;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DetectorTestThresh
    {
        public CounterId counterId;
        public byte value;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DetectorThresholdData
    {
        public CounterId counterId;
        public ushort value;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DisconnectCallback(IntPtr hComms, DiscoveryIdentifier id);

    /// <summary>
    /// Packed to five bytes: one byte followed by two ushorts, with no padding after MenuId.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DisplayAttributeMapData
    {
        public byte MenuId;
        public ushort EnableMask;
        public ushort Enables;
    }

    /// <summary>
    /// SizeParamIndex=2 takes the array length from the zero-based third parameter, so a call with
    /// count 3 yields a three-element array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DiscoveryCallback(IntPtr hComms, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] DiscoveryIdentifier[] discovered, int count);

    /// <summary>
    /// OK is zero and every failure is negative, in groups: -1 to -9, -100 to -113, -121 to -123
    /// and -200 to -203. Values -114 to -120 are unassigned.
    /// </summary>
    public enum DllReturnCode
    {
        OK = 0,
        UnexpectedResponse = -200,
        CommandNotProcessed = -201,
        NotConnected = -202,
        UserCancelled = -203,
        UknownError = -1,
        InvalidCommsHandle = -2,
        InvalidPortName = -3,
        PortAlreadyOpen = -4,
        PortClosed = -5,
        OperationFailed = -6,
        InvalidState = -7,
        InvalidCompletionToken = -8,
        OperationTimeout = -9,
        UnknownCmd = -100,
        InvalidParam = -101,
        InsufficientPriv = -102,
        UnsupportedOp = -103,
        FunctionFail = -104,
        InvalidOp = -105,
        IncompleteCommand = -106,
        ResponseTooBig = -107,
        BadStoredData = -108,
        InvalidResponseLength = -109,
        PayloadTooBig = -110,
        ParseFailure = -111,
        EEPROMWriteFailure = -112,
        EpdBusy = -113,
        EEPROMReadFailure = -121,
        WearerNameMismatch = -122,
        DataTooLongForBuffer = -123
    }

    /// <summary>
    /// For every name it shares with AlarmStatusFlags it uses the same value, so those bits line up
    /// when moving between the two. It has no pulse bits and nothing above 0x400.
    /// </summary>
    [Flags]
    public enum DoseAlarmFlags
    {
        None = 0,
        DoseWarning = 1,
        DoseAlarm = 2,
        DoseOverrange = 4,
        TotalDoseOverrange = 8,
        RateWarning = 0x10,
        RateAlarm = 0x20,
        RateOverrange = 0x40,
        LatchedRateWarning = 0x100,
        LatchedRateAlarm = 0x200,
        LatchedRateOverrange = 0x400
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct DoseProfileConfigData
    {
        public float DoseIncrement;
        public ushort Interval;
        public ushort NumberOfMeasurands;
        /// <summary>
        /// Always marshalled as exactly four entries, whatever NumberOfMeasurands holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public MeasurementId[] Enables;
    }

    /// <summary>
    /// Declared out of numeric order; 7 and 0x0B to 0x17 are unused. The values match
    /// DoseProfileRecordId, which adds Dose at 0x10.
    /// </summary>
    public enum DoseProfileEventId : ushort
    {
        Uninitialized = 0,
        DoseCleared = 1,
        SwitchedOn = 2,
        SwitchedOff = 3,
        Issued = 4,
        Returned = 5,
        TimeSync = 6,
        DoseWarn = 0x18,
        DoseAlarm = 0x19,
        DoseOverrange = 0x1a,
        RateWarn = 0x1b,
        RateAlarm = 0x1c,
        RateOverrange = 0x1d,
        ChangedDoseIncrement = 8,
        ChangedInterval = 9,
        ChangedMeasurementEnables = 10
    }

    public enum DoseProfileRecordId : ushort
    {
        UnInitialized = 0,
        DoseCleared = 1,
        SwitchOn = 2,
        SwitchOff = 3,
        Issue = 4,
        Return = 5,
        Sync = 6,
        ChangeDoseIncrement = 8,
        ChangeInterval = 9,
        ChangeEnables = 10,
        Dose = 0x10,
        DoseWarn = 0x18,
        DoseAlarm = 0x19,
        DoseOverrange = 0x1a,
        RateWarn = 0x1b,
        RateAlarm = 0x1c,
        RateOverrange = 0x1d
    }

    public enum DisplayCapabilities : byte
    {
        DefaultDisplay = 1,
        QuickDisplay = 2
    }

    public enum EpdGeneration : byte
    {
        None = 0,
        Mk2 = 1,
        Mk3 = 2
    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct EpdStatusData
    {
        /// <summary>
        /// Each flag enum is forced to four bytes here so the native layout does not depend on the
        /// enum's declared type.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public OperatingStatusFlags OperatingStatus;
        [MarshalAs(UnmanagedType.U4)]
        public FaultStatusFlags FaultStatus;
        [MarshalAs(UnmanagedType.U4)]
        public AlarmStatusFlags AlarmStatus;
        public ushort IssueCount;
        public ushort FaultCode;
        public StatusOtherBitsFlags OtherBits;
        public ushort NumberDoseAlarmWords;
        /// <summary>
        /// Marshalled as four inline entries regardless of NumberDoseAlarmWords.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public Mk3DoseAlarms[] DoseAlarms;
    }

    /// <summary>
    /// Each Mk3 value is its Mk2 counterpart plus 4: 0 to 4, 3 to 7, and 0x10 to 20 (0x14).
    /// </summary>
    public enum EpdType : byte
    {
        Mk2BetaGamma = 0,
        Mk2Neutron = 3,
        Mk3BetaGamma = 4,
        Mk3Neutron = 7,
        Mk2Gamma = 0x10,
        Mk3Gamma = 20
    }

    /// <summary>
    /// Packed to eight bytes: two ushorts, then a uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
    internal struct EventLog
    {
        public ushort eventId;
        public ushort info;
        public uint timestamp;
    }

    public enum EventLogLevel : byte
    {
        Verbose = 1,
        Debug = 2,
        Info = 3,
        Warning = 4,
        Error = 5,
        State = 6
    }

    /// <summary>
    /// Bits 0x2000 to 0x8000 are unassigned; RadioFail and BatteryCritical start at 0x10000.
    /// </summary>
    [Flags]
    public enum FaultStatusFlags
    {
        None = 0,
        NotInitialized = 1,
        BadThreshold = 2,
        BadSensitivities = 4,
        DetectorTestFail = 8,
        NotCalibrated = 0x10,
        EepromFailure = 0x20,
        ErrorLogged = 0x40,
        EpdFaulty = 0x80,
        TimeInvalid = 0x100,
        EarlyCommsTermination = 0x200,
        SounderFailure = 0x400,
        ResetWhileIssued = 0x800,
        DisabledBySystem = 0x1000,
        RadioFail = 0x10000,
        BatteryCritical = 0x20000
    }

    /// <summary>
    /// Takes 344 bytes: a six-byte GraphicSize, a two-byte DataLength and 336 bytes of Data.
    /// Marshalling copies all 336 bytes whatever DataLength says.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct GraphicBitmap
    {
        public GraphicSize Meta;
        public ushort DataLength;
        /// <summary>
        /// 0x150 is 336 bytes, held inline at a fixed size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x150)]
        public byte[] Data;
    }

    /// <summary>
    /// The base type is int while GraphicSize.Id is a ushort, so a value must be cast to move
    /// between them.
    /// </summary>
    public enum GraphicId
    {
        WearerName = 0,
        OffModeText = 1,
        ManufacturerLogo = 2,
        UserLogo = 3
    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct GraphicSize
    {
        /// <summary>
        /// Read as a GraphicId after a cast.
        /// </summary>
        public ushort Id;
        public ushort Height;
        public ushort Width;
    }
}
