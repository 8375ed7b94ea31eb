/*
 * Drives one device per test through a Session, passing each Begin call's token straight to the
 * matching End, so every request completes before the next starts. Each test writes settings and
 * checks them by reading back, and Session.Refused asserts that a call fails with a given
 * DllReturnCode. Several tests depend on the state a fresh Session starts in, such as no password
 * being written yet and Bat0 reading 2400 mV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reader3Managed.Common;
using Xunit;

namespace Reader3Managed.Tests
{
    /// <summary>
    /// Wearer, access, power, display, zones, memory, logs and MK2 mode.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void WearerIdsNeedAdminOrAProtectedSession()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                string wearer;
                WearerIdType type;
                // Without admin access or a protected session, writing a wearer name is refused
                // with InsufficientPriv.
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndWriteWearerId(epd.BeginWriteWearerId(WearerIdType.Name, "Ana")));
                epd.EndEnableProtectedSession(epd.BeginEnableProtectedSession(true));
                // Accented characters must come back unchanged, so the name read back is compared
                // whole.
                epd.EndWriteWearerId(epd.BeginWriteWearerId(WearerIdType.Name, "Anaïs Núñez"));
                epd.EndReadWearerId(epd.BeginReadWearerId(WearerIdType.Name), out wearer, out type);
                Assert.Equal(new object[] { "Anaïs Núñez", WearerIdType.Name }, new object[] { wearer, type });
                // The protected session lets the Name id be read and written but still refuses the
                // Primary id.
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndReadWearerId(epd.BeginReadWearerId(WearerIdType.Primary), out wearer, out type));
                // Here the Begin call itself throws, so the length is checked before anything is
                // sent; 33 characters fail while the 32 below pass.
                Session.Refused(DllReturnCode.DataTooLongForBuffer, () => epd.BeginWriteWearerId(WearerIdType.Primary, new string('é', 33)));

                epd.EndEnableProtectedSession(epd.BeginEnableProtectedSession(false));
                // Admin is granted with any password here because none has been written in this
                // session.
                epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Admin, "none written yet"));
                // 32 characters is the longest Primary id this test shows being accepted.
                epd.EndWriteWearerId(epd.BeginWriteWearerId(WearerIdType.Primary, new string('é', 32)));
                epd.EndReadWearerId(epd.BeginReadWearerId(WearerIdType.Primary), out wearer, out type);
                Assert.Equal(new string('é', 32), wearer);
            }
        }

        [Fact]
        public void AccessLevelsFollowTheWrittenPasswordsAndKeys()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                AccessLevel level;
                // Writing a password needs admin access first.
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndWriteAccessPassword(epd.BeginWriteAccessPassword(AccessLevel.Admin, "secret")));
                // Any password works until one is written, so this grants Admin.
                epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Admin, "anything"));
                epd.EndWriteAccessPassword(epd.BeginWriteAccessPassword(AccessLevel.Admin, "secret"));
                epd.EndWriteAccessKey(epd.BeginWriteAccessKey(AccessLevel.User, new byte[] { 1, 2, 3 }));
                // The User key written just above now grants User access, which replaces Admin as
                // the current level.
                epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.User, new byte[] { 1, 2, 3 }));
                epd.EndReadAccessLevel(epd.BeginReadAccessLevel(), out level);
                Assert.Equal(AccessLevel.User, level);

                // These fail on the credentials: the password differs, the key {1, 2} is only a
                // prefix of {1, 2, 3}, so keys are compared whole, and Manufacturer can't be
                // requested by password, which gives InvalidParam.
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Admin, "wrong")));
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.User, new byte[] { 1, 2 })));
                Session.Refused(DllReturnCode.InvalidParam, () => epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Manufacturer, "secret")));
                // The written password brings Admin back even from User level.
                epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Admin, "secret"));
                epd.EndReadAccessLevel(epd.BeginReadAccessLevel(), out level);
                Assert.Equal(AccessLevel.Admin, level);
            }
        }

        [Fact]
        public void PowerSettingsReadBackPerBattery()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                ushort selfTest, batteryTest, millivolts, vBat0, vBat1, vCpu;
                BatteryType battery;
                epd.EndWriteSelfTestInterval(epd.BeginWriteSelfTestInterval(90));
                epd.EndWriteBatteryTestInterval(epd.BeginWriteBatteryTestInterval(720));
                epd.EndWriteBatteryLowThreshold(epd.BeginWriteBatteryLowThreshold(BatteryType.Bat1, 2650));
                epd.EndReadSelfTestInterval(epd.BeginReadSelfTestInterval(), out selfTest);
                epd.EndReadBatteryTestInterval(epd.BeginReadBatteryTestInterval(), out batteryTest);
                // The ushort values are widened into an int array because Assert.Equal compares
                // the int literals against int elements.
                Assert.Equal(new[] { 90, 720 }, new int[] { selfTest, batteryTest });
                epd.EndReadBatteryLowThreshold(epd.BeginReadBatteryLowThreshold(BatteryType.Bat1), out battery, out millivolts);
                Assert.Equal(new object[] { BatteryType.Bat1, (ushort)2650 }, new object[] { battery, millivolts });
                // Bat0 was never written, so 2400 is the threshold a fresh session starts with;
                // writing Bat1 left it alone.
                epd.EndReadBatteryLowThreshold(epd.BeginReadBatteryLowThreshold(BatteryType.Bat0), out battery, out millivolts);
                Assert.Equal(new object[] { BatteryType.Bat0, (ushort)2400 }, new object[] { battery, millivolts });
                epd.EndReadVoltages(epd.BeginReadVoltages(), out vBat0, out vBat1, out vCpu);
                // Live voltages vary, so each is only checked to lie between 2000 and 5000 mV.
                Assert.All(new[] { vBat0, vBat1, vCpu }, mv => Assert.InRange(mv, 2000, 5000));
            }
        }

        [Fact]
        public void DisplaySettingsReadBackAndEnablesChangeOnlyTheBitsWritten()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                MenuIds[] menus = { MenuIds.TopLevel, MenuIds.PresetAlarmsMenu };
                Dictionary<DisplayInformation, bool> enables;
                // Only three menu items are written; every other item in the two menus keeps the
                // enable it already had.
                epd.EndWriteDisplayEnables(epd.BeginWriteDisplayEnables(new Dictionary<DisplayInformation, bool>
                {
                    { new DisplayInformation(MenuIds.TopLevel, 3), false },
                    { new DisplayInformation(MenuIds.PresetAlarmsMenu, 15), false },
                    { new DisplayInformation(MenuIds.PresetAlarmsMenu, 0), true },
                }));
                epd.EndReadDisplayEnables(epd.BeginReadDisplayEnables(menus), out enables);
                // Reading both menus gives 32 entries, including item 15 of PresetAlarmsMenu, and
                // only the two items set false read false.
                Assert.Equal(32, enables.Count);
                // The comparison is order-sensitive, so the returned dictionary must list the
                // TopLevel entry before the PresetAlarmsMenu one.
                Assert.Equal(new[] { new DisplayInformation(MenuIds.TopLevel, 3), new DisplayInformation(MenuIds.PresetAlarmsMenu, 15) },
                    enables.Where(pair => !pair.Value).Select(pair => pair.Key));

                DisplayOptions options;
                bool backlight, switchOn;
                TimeSpan timeout;
                epd.EndWriteDisplayOptions(epd.BeginWriteDisplayOptions(new DisplayOptions { CalCoeff = 1.2f, AccuracyFactor = 2f }));
                epd.EndWriteBacklightEnable(epd.BeginWriteBacklightEnable(true));
                epd.EndWriteDisplayTimeout(epd.BeginWriteDisplayTimeout(TimeSpan.FromSeconds(45)));
                epd.EndWriteSwitchOnFromButton(epd.BeginWriteSwitchOnFromButton(true));
                epd.EndReadDisplayOptions(epd.BeginReadDisplayOptions(), out options);
                epd.EndReadBacklightEnable(epd.BeginReadBacklightEnable(), out backlight);
                epd.EndReadDisplayTimeout(epd.BeginReadDisplayTimeout(), out timeout);
                epd.EndReadSwitchOnFromButton(epd.BeginReadSwitchOnFromButton(), out switchOn);
                // Values are boxed into object arrays so floats, bools and a TimeSpan are checked
                // in one assertion; the floats must match exactly.
                Assert.Equal(new object[] { 1.2f, 2f, true, TimeSpan.FromSeconds(45), true },
                    new object[] { options.CalCoeff, options.AccuracyFactor, backlight, timeout, switchOn });
            }
        }

        [Fact]
        public void ZoneListsAndBitmapsDescribeTheSameSet()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                byte[] bitmap;
                List<int> zones;
                bool permitted;
                // Zone n is bit n % 8 of byte n / 8, lowest bit first: zone 0 gives 0x01 in byte
                // 0, zone 9 gives 0x02 in byte 1 and zone 63 gives 0x80 in byte 7.
                epd.EndWritePermittedZonesList(epd.BeginWritePermittedZonesList(new List<int> { 0, 9, 63 }));
                epd.EndReadPermittedZonesBitmap(epd.BeginReadPermittedZonesBitmap(), out bitmap);
                Assert.Equal(new byte[] { 0x01, 0x02, 0, 0, 0, 0, 0, 0x80 }, bitmap);
                // Adding 10 and removing 9 turns the set into {0, 10, 63}, and the list reads back
                // in ascending order.
                epd.EndAddPermittedZones(epd.BeginAddPermittedZones(new List<int> { 10 }));
                epd.EndRemovePermittedZones(epd.BeginRemovePermittedZones(new List<int> { 9 }));
                epd.EndReadPermittedZonesList(epd.BeginReadPermittedZonesList(), out zones);
                Assert.Equal(new[] { 0, 10, 63 }, zones);
                epd.EndReadIsZonePermitted(epd.BeginReadIsZonePermitted(10), out permitted);
                Assert.True(permitted);
                epd.EndReadIsZonePermitted(epd.BeginReadIsZonePermitted(9), out permitted);
                Assert.False(permitted);
                // Zones run 0 to 63, so 64 or -1 gives InvalidParam even when the list also holds
                // a valid zone.
                Session.Refused(DllReturnCode.InvalidParam, () => epd.EndAddPermittedZones(epd.BeginAddPermittedZones(new List<int> { 5, 64 })));
                Session.Refused(DllReturnCode.InvalidParam, () => epd.EndReadIsZonePermitted(epd.BeginReadIsZonePermitted(-1), out permitted));

                // An all-zero 8-byte bitmap permits nothing, while ClearZoneMap below permits all
                // 64 zones rather than none.
                epd.EndWritePermittedZonesBitmap(epd.BeginWritePermittedZonesBitmap(new byte[8]));
                epd.EndReadPermittedZonesList(epd.BeginReadPermittedZonesList(), out zones);
                Assert.Empty(zones);
                epd.EndClearZoneMap(epd.BeginClearZoneMap());
                epd.EndReadPermittedZonesList(epd.BeginReadPermittedZonesList(), out zones);
                Assert.Equal(Enumerable.Range(0, 64), zones);
            }
        }

        [Fact]
        public void MemoryBlocksReadBackAndTooLargeAnEEPromBlockWritesNothing()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                byte[] block = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), data;
                ushort address, size;
                // Sixteen bytes holding 1 to 16 are written at address 100 and read back along
                // with that same address.
                epd.EndWriteEEProm(epd.BeginWriteEEProm(100, block));
                epd.EndReadEEProm(epd.BeginReadEEProm(100, 16), out address, out data);
                Assert.Equal(new object[] { (ushort)100, block }, new object[] { address, data });
                // A 65-byte block is refused with PayloadTooBig, and address 0 still reads 0xFF
                // afterwards, so no part of it was stored.
                Session.Refused(DllReturnCode.PayloadTooBig, () => epd.EndWriteEEProm(epd.BeginWriteEEProm(0, new byte[65])));
                epd.EndReadEEProm(epd.BeginReadEEProm(0, 1), out address, out data);
                Assert.Equal(new byte[] { 0xFF }, data);

                epd.EndReadScratchpadSize(epd.BeginReadScratchpadSize(), out size);
                // Writing 12 bytes at size - 12 fills the last 12 bytes of the scratchpad; the
                // subtraction is done in int, so it is cast back to ushort.
                epd.EndWriteScratchpad(epd.BeginWriteScratchpad((ushort)(size - 12), block.Take(12).ToArray()));
                epd.EndReadScratchpad(epd.BeginReadScratchpad((ushort)(size - 12), 12), out address, out data);
                Assert.Equal(block.Take(12), data);
                // Clearing fills every scratchpad byte with the given value, here 0x5A, and the
                // read checks the whole size.
                epd.EndClearScratchpad(epd.BeginClearScratchpad(0x5A));
                epd.EndReadScratchpad(epd.BeginReadScratchpad(0, size), out address, out data);
                Assert.Equal(Enumerable.Repeat((byte)0x5A, size), data);
            }
        }

        [Fact]
        public void LogsRecordWhatHappenedInOrder()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                ushort interval;
                // The window opens two seconds early and closes two seconds late, so times cut to
                // whole seconds still fall inside.
                DateTime start = DateTime.UtcNow.AddSeconds(-2);
                // Each following step adds one dose profile record: the interval change, the clear
                // made at switch-on, switch-on, issue, the written dose, the explicit clear,
                // deissue as Return, and switch-off, giving the eight records checked below.
                epd.EndWriteDoseProfileInterval(epd.BeginWriteDoseProfileInterval(30));
                epd.EndReadDoseProfileInterval(epd.BeginReadDoseProfileInterval(), out interval);
                Assert.Equal(30, interval);
                epd.EndWriteClearDoseOnSwitchOn(epd.BeginWriteClearDoseOnSwitchOn(true));
                epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(true));
                epd.EndIssueEPD(epd.BeginIssueEPD());
                epd.EndWriteDoses(epd.BeginWriteDoses(new[] { new DoseValue { Id = MeasurementId.Meas_Hp07, Value = 1.5f } }));
                epd.EndClearDose(epd.BeginClearDose());
                epd.EndDeissueEPD(epd.BeginDeissueEPD());
                epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(false));

                DoseProfileRecordBase[] profile, window;
                epd.EndReadDoseProfile(epd.BeginReadDoseProfile(), out profile);
                Assert.Equal(new[] { DoseProfileRecordId.ChangeInterval, DoseProfileRecordId.DoseCleared, DoseProfileRecordId.SwitchOn, DoseProfileRecordId.Issue, DoseProfileRecordId.Dose,
                    DoseProfileRecordId.DoseCleared, DoseProfileRecordId.Return, DoseProfileRecordId.SwitchOff }, profile.Select(r => r.RecordType));
                // Index 4 is the dose written while issued, and the interval record at index 0
                // carries the new interval, 30, in Info.
                var dose = Assert.IsType<DoseProfileDoseRecord>(profile[4]);
                Assert.Equal(new object[] { MeasurementId.Meas_Hp07, 1.5f }, new object[] { dose.MeasurandId, dose.Dose });
                Assert.Equal(30u, Assert.IsType<DoseProfileEventRecord>(profile[0]).Info);
                Assert.All(profile, r => Assert.InRange(r.Time.Utc, start, DateTime.UtcNow.AddSeconds(2)));
                // A window spanning the whole test returns every record, while one starting an
                // hour later returns none.
                epd.EndReadDoseProfileByTime(epd.BeginReadDoseProfileByTime(start, DateTime.UtcNow.AddSeconds(2)), out window);
                Assert.Equal(profile.Length, window.Length);
                epd.EndReadDoseProfileByTime(epd.BeginReadDoseProfileByTime(start.AddHours(1), start.AddHours(2)), out window);
                Assert.Empty(window);

                EventLogEntry[] events, part;
                epd.EndReadEventLog(epd.BeginReadEventLog(), out events);
                // The event log holds the same events in the same order, and each event id equals
                // its profile record type numerically.
                Assert.Equal(profile.Select(r => (int)r.RecordType), events.Select(e => (int)e.EventId));
                Assert.All(events, e => Assert.InRange(e.Time.Utc, start, DateTime.UtcNow.AddSeconds(2)));
                // The arguments act as a start index and a count: 2 and 3 give events 2 to 4.
                epd.EndReadEventLog(epd.BeginReadEventLog(2, 3), out part);
                Assert.Equal(events.Skip(2).Take(3).Select(e => e.EventId), part.Select(e => e.EventId));
            }
        }

        [Fact]
        public void Mk2WritesReadBackThroughTheCalibrationReadsAndMfrLoginNeedsItsPassword()
        {
            // These Mk2 commands are run against a session created with serial 2002.
            using (var session = new Session(serial: 2002))
            {
                var epd = session.Epd;
                DetectorThreshold[] thresholds;
                CalFactor[] sensitivities;
                AlarmThresholds alarms;
                byte mode;
                epd.EndWriteMk2DetectorThresholds(epd.BeginWriteMk2DetectorThresholds(new[] { new DetectorThreshold { Id = CounterId.Sg1, Value = 750 } }));
                epd.EndWriteMk2Sensitivities(epd.BeginWriteMk2Sensitivities(new[] { new CalFactor { Id = SensitivityId.Fb1Sens07B, Value = 0.8f } }));
                epd.EndReadCalibrationData(epd.BeginReadCalibrationData(), out thresholds, out sensitivities);
                // Calibration data lists a threshold for every CounterId in enum order, the
                // written one among them.
                Assert.Equal(Enum.GetValues(typeof(CounterId)), thresholds.Select(t => t.Id).ToArray());
                Assert.Equal(750, thresholds.Single(t => t.Id == CounterId.Sg1).Value);
                Assert.Equal(0.8f, sensitivities.Single(s => s.Id == SensitivityId.Fb1Sens07B).Value);
                // The single-counter read returns the same 750 that the Mk2 write stored.
                epd.EndReadDetectorThresholds(epd.BeginReadDetectorThresholds(new[] { CounterId.Sg1 }), out thresholds);
                Assert.Equal(750, thresholds[0].Value);

                var hp10 = new AlarmThresholds { MeasId = MeasurementId.Meas_Hp10 };
                var hp07 = new AlarmThresholds { MeasId = MeasurementId.Meas_Hp07 };
                hp10.Thresholds[AlarmThresholdId.Thres_RateAlarm] = 10f;
                hp07.Thresholds[AlarmThresholdId.Thres_RateAlarm] = 70f;
                // One Mk2 write carries thresholds for two measurements, and reading Hp07 alone
                // returns its own 70 rather than Hp10's 10.
                epd.EndWriteMk2AlarmThresholds(epd.BeginWriteMk2AlarmThresholds(new[] { hp10, hp07 }));
                epd.EndReadAlarmThresholds(epd.BeginReadAlarmThresholds(MeasurementId.Meas_Hp07, new[] { AlarmThresholdId.Thres_RateAlarm }), out alarms);
                Assert.Equal(70f, alarms.Thresholds[AlarmThresholdId.Thres_RateAlarm]);

                // The mode travels as a byte, so the enum is cast on the way in and compared as a
                // byte.
                epd.EndWriteTelemetryMode(epd.BeginWriteTelemetryMode((byte)TelemetryOperatingMode.EpdOff));
                epd.EndReadTelemetryMode(epd.BeginReadTelemetryMode(), out mode);
                Assert.Equal((byte)TelemetryOperatingMode.EpdOff, mode);

                AccessLevel level;
                // Any password gains Admin here, since none is written, and Admin access is needed
                // to write the manufacturer key.
                epd.EndWriteAccessLevel(epd.BeginWriteAccessLevel(AccessLevel.Admin, "first"));
                // The key is the four bytes BitConverter gives for 31337, so MfrLogin with 31337
                // matches and 31338 is refused.
                epd.EndWriteAccessKey(epd.BeginWriteAccessKey(AccessLevel.Manufacturer, BitConverter.GetBytes(31337u)));
                Session.Refused(DllReturnCode.InsufficientPriv, () => epd.EndMfrLogin(epd.BeginMfrLogin(31338)));
                epd.EndMfrLogin(epd.BeginMfrLogin(31337));
                epd.EndReadAccessLevel(epd.BeginReadAccessLevel(), out level);
                Assert.Equal(AccessLevel.Manufacturer, level);
            }
        }
    }
}
