using System;
using System.Collections.Generic;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Counters named after the detectors that SensitivityId names; sent as ushort on the wire.
    /// </summary>
    public enum CounterId : ushort
    {
        Hg1 = 0,
        Hg2,
        Sg1,
        Sg2,
        Sg3,
        Fb1,
        Fb2,
        An1,
        Fn1,
        Fn2,
    };

    /// <summary>
    /// Access levels of an EPD. Manufacturer (05) is gained only through MfrLogin.
    /// </summary>
    public enum AccessLevel : byte
    {
        User = 1,
        Admin = 2,
        Manufacturer = 5,
    };

    /// <summary>
    /// The batteries whose voltages BeginReadVoltages reads as vBat0 and vBat1.
    /// </summary>
    public enum BatteryType : byte
    {
        Bat0 = 0,
        Bat1 = 1,
    };

    /// <summary>
    /// The alarms whose sound and signals an EPD lets you configure.
    /// </summary>
    public enum AlarmConfigIdentifier : byte
    {
        DoseWarning = 0,
        DoseAlarm,
        RateWarning,
        RateAlarm,
        Overrange,
        LowBattery,
        Fault,
    };

    /// <summary>
    /// How an EPD signals one alarm; Disconnect plays it as the parting beep.
    /// </summary>
    public class AlarmConfiguration
    {
        public AlarmConfigIdentifier Id { get; set; }
        public bool Sounder { get; set; }
        public bool Led { get; set; }
        public bool Vibrate { get; set; }
        public UInt16 ToneHz { get; set; }
    }

    public class CounterData
    {
        public CounterId Id { get; set; }
        public UInt32 Value { get; set; }
    }

    /// <summary>
    /// Maximum counts per second of one counter before the detector counts as faulty.
    /// </summary>
    public class DetectorThreshold
    {
        public CounterId Id { get; set; }
        public UInt16 Value { get; set; }
    }

    /// <summary>
    /// A sensitivity or a gain correction for one SensitivityId.
    /// </summary>
    public class CalFactor
    {
        public SensitivityId Id { get; set; }
        public float Value { get; set; }
    }

    /// <summary>
    /// A dose or a dose rate of one measurement.
    /// </summary>
    public class DoseValue
    {
        public MeasurementId Id { get; set; }
        public float Value { get; set; }
    }

    public class PeakDoseRate
    {
        public MeasurementId Id { get; set; }
        public float Value { get; set; }
        public IEpdTime Time { get; set; }
    }

    public class Mk3DoseQuality
    {
        public UInt16 PowerCycles { get; set; }
        public UInt16 Knocks { get; set; }
        public QualityFlags Flags { get; set; }
    }

    /// <summary>
    /// The alarm thresholds of one measurement; a blank object holds no thresholds.
    /// </summary>
    public class AlarmThresholds
    {
        public AlarmThresholds()
        {
            Thresholds = new Dictionary<AlarmThresholdId, float>();
        }

        public MeasurementId MeasId { get; set; }
        public Dictionary<AlarmThresholdId, float> Thresholds { get; set; }
    }

    /// <summary>
    /// Rate off percentage of one measurement; a blank entry has a Value of 0.
    /// </summary>
    public class Mk3RateOffPercentage
    {
        public MeasurementId Id { get; set; }
        public UInt16 Value { get; set; }
    }

    public class EpdStatus
    {
        public OperatingStatusFlags OperatingStatus { get; set; }
        public FaultStatusFlags FaultStatus { get; set; }
        public AlarmStatusFlags AlarmStatus { get; set; }
        public UInt16 IssueCount { get; set; }
        public UInt16 FaultCode { get; set; }
        public StatusOtherBitsFlags OtherBits { get; set; }
        public Dictionary<MeasurementId, DoseAlarmFlags> DoseAlarms { get; set; }
    }

    public class EventLogEntry
    {
        public DoseProfileEventId EventId { get; set; }
        public UInt16 Info { get; set; }
        public IEpdTime Time { get; set; }
    }

    /// <summary>
    /// One dose profile record. RecordType tells which derived record it is: Dose records are
    /// DoseProfileDoseRecord, every other type is DoseProfileEventRecord.
    /// </summary>
    public abstract class DoseProfileRecordBase
    {
        public DoseProfileRecordId RecordType { get; set; }
        public MeasurementId MeasurandId { get; set; }
        public IEpdTime Time { get; set; }
    }

    public class DoseProfileDoseRecord : DoseProfileRecordBase
    {
        public float Dose { get; set; }
    }

    public class DoseProfileEventRecord : DoseProfileRecordBase
    {
        public UInt32 Info { get; set; }
    }

    /// <summary>
    /// One enable bit (0 to 15) of one menu; the key of the display enables.
    /// </summary>
    public struct DisplayInformation : IEquatable<DisplayInformation>
    {
        public DisplayInformation(MenuIds menuId, int enableBit)
        {
            MenuId = menuId;
            EnableBit = enableBit;
        }

        public MenuIds MenuId { get; private set; }
        public int EnableBit { get; private set; }

        public bool Equals(DisplayInformation other)
        {
            return MenuId == other.MenuId && EnableBit == other.EnableBit;
        }

        public override bool Equals(object obj)
        {
            return obj is DisplayInformation && Equals((DisplayInformation)obj);
        }

        public override int GetHashCode()
        {
            return ((int)MenuId << 16) | EnableBit;
        }
    }

    /// <summary>
    /// The displayed result is doseResult * CalCoeff / AccuracyFactor.
    /// </summary>
    public class DisplayOptions
    {
        public float CalCoeff { get; set; }
        public float AccuracyFactor { get; set; }
    }
}
