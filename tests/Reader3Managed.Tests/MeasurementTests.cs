/*
 * Checks measurement commands on a fresh Session per test, finishing each Begin at once with its
 * End. Two helpers read doses: DoseTime returns only the time stamp of an Hp10 dose read, and
 * Doses returns total dose values after asserting that they arrive in the order asked. Tests write
 * a setting, then read it back or read status through Session.Operating and Session.ReadStatus,
 * and use Session.Refused for calls that must fail with a given code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Reader3Managed.Common;
using Xunit;

namespace Reader3Managed.Tests
{
    /// <summary>
    /// Clock, counters, calibration, doses, alarms and status.
    /// </summary>
    public class MeasurementTests
    {
        /// <summary>
        /// Shared single-measurement list for reads that only need Hp10.
        /// </summary>
        private static readonly MeasurementId[] Hp10 = { MeasurementId.Meas_Hp10 };

        private static IEpdTime DoseTime(IEpdInterface epd)
        {
            DoseValue[] doses;
            IEpdTime utc;
            // The dose values are dropped; only the time stamp that the read reports is returned.
            epd.EndReadDoses(epd.BeginReadDoses(Hp10), out doses, out utc);
            return utc;
        }

        private static float[] Doses(IEpdInterface epd, MeasurementId[] ids)
        {
            DoseValue[] doses;
            IEpdTime utc;
            epd.EndReadTotalDoses(epd.BeginReadTotalDoses(ids), out doses, out utc);
            // Fails the calling test unless the doses come back in the requested id order, so the
            // returned values line up with ids.
            Assert.Equal(ids, doses.Select(d => d.Id));
            return doses.Select(d => d.Value).ToArray();
        }

        [Fact]
        public void ClockTimesAndReturnForReadTimeGiveTheTimesReadsReport()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                IEpdTime rtc;
                epd.EndReadRealTimeClock(epd.BeginReadRealTimeClock(), out rtc);
                // The device epoch is 2000-01-01 UTC, and the clock must be within five seconds of
                // the test machine.
                Assert.Equal(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), rtc.EpdEpoch);
                Assert.InRange(rtc.Utc, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
                Assert.False(rtc.Untrusted);
                // NativeSeconds reads 0, unlike Native, which counts seconds since the epoch.
                Assert.Equal(0u, rtc.NativeSeconds);
                TimeSpan since = TimeSpan.FromSeconds(rtc.Native);
                // With no format the time prints Native as days.hours:minutes:seconds, so 90061
                // seconds prints as 01.01:01:01; explicit formats go straight to TimeSpan.
                Assert.Equal(since.ToString(@"dd\.hh\:mm\:ss", CultureInfo.InvariantCulture), rtc.ToString(CultureInfo.InvariantCulture));
                Assert.Equal(rtc.ToString(CultureInfo.CurrentCulture), rtc.ToString());
                Assert.Equal(since.ToString("g", CultureInfo.CurrentCulture), rtc.ToString("g"));
                Assert.Equal(since.ToString("c", CultureInfo.InvariantCulture), rtc.ToString("c", CultureInfo.InvariantCulture));
                // Two days after the epoch gives Native 172800; the earlier time set next then
                // becomes the epoch itself, with Native 0.
                rtc.Utc = new DateTime(2000, 1, 3, 0, 0, 0, DateTimeKind.Utc);
                Assert.Equal(2 * 86400u, rtc.Native);
                rtc.Utc = new DateTime(1999, 12, 31, 0, 0, 0, DateTimeKind.Utc);
                Assert.Equal(new object[] { rtc.Utc, 0u }, new object[] { rtc.EpdEpoch, rtc.Native });

                var given = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                // With return-for-read disabled, the given time is stored and read back unchanged,
                // and dose reads report it as their time.
                epd.EndWriteReturnForReadTime(epd.BeginWriteReturnForReadTime(false, given));
                bool enabled;
                DateTime utc;
                epd.EndReadReturnForReadTime(epd.BeginReadReturnForReadTime(), out enabled, out utc);
                Assert.False(enabled);
                Assert.Equal(given, utc);
                Assert.Equal(given, DoseTime(epd).Utc);
                // Once enabled, dose reads report the current time instead, and the upper bound is
                // now itself, with no slack.
                epd.EndWriteReturnForReadTime(epd.BeginWriteReturnForReadTime(true, given));
                Assert.InRange(DoseTime(epd).Utc, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
            }
        }

        [Fact]
        public void BaselineCopiesTheCountersAndDetectorTestShowsInTheStatus()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                CounterId[] ids = { CounterId.Hg1, CounterId.Sg2 };
                CounterData[] before, after, baseline;
                IEpdTime utc, baselineTime;
                uint secondsBefore, secondsAfter;
                // The pause lets the seconds count that the counter read reports grow past three,
                // so the baseline write can make the later count smaller.
                Thread.Sleep(3100);
                epd.EndReadCounters(epd.BeginReadCounters(ids), out before, out utc, out secondsBefore);
                epd.EndWriteBaselineCounters(epd.BeginWriteBaselineCounters());
                epd.EndReadBaselineCounters(epd.BeginReadBaselineCounters(), out baseline, out baselineTime);
                epd.EndReadCounters(epd.BeginReadCounters(ids), out after, out utc, out secondsAfter);

                Assert.Equal(ids, after.Select(c => c.Id));
                // Writing the baseline restarts the seconds count that the counter read reports,
                // so it must drop.
                Assert.True(secondsAfter < secondsBefore);
                // The baseline time must lie within the two seconds up to the later counter read.
                Assert.InRange(baselineTime.Utc, utc.Utc.AddSeconds(-2), utc.Utc);
                for (int i = 0; i < ids.Length; i++)
                {
                    // Each baseline value must be at least 1 and lie between the counts read
                    // before and after the baseline write, so counters are copied at the moment of
                    // the write.
                    Assert.InRange(baseline.Single(c => c.Id == ids[i]).Value, Math.Max(1, before[i].Value), after[i].Value);
                }

                Assert.False(session.Operating(OperatingStatusFlags.DetectorTestRequested));
                // Starting a detector test raises DetectorTestRequested in the status, which was
                // clear just before.
                epd.EndDetectorTestStart(epd.BeginDetectorTestStart());
                Assert.True(session.Operating(OperatingStatusFlags.DetectorTestRequested));
            }
        }

        [Fact]
        public void CalibrationReadsBackWhatIsWrittenAndSensitivityWritesAreRefused()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                float chirp;
                epd.EndWriteChirpSensitivity(epd.BeginWriteChirpSensitivity(2.5f));
                epd.EndReadChirpSensitivity(epd.BeginReadChirpSensitivity(), out chirp);
                Assert.Equal(2.5f, chirp);

                SensitivityId[] ids = { SensitivityId.Hg1Sens10G, SensitivityId.Fn2Sens10N };
                CalFactor[] factors, gains;
                // Begin accepts the request, and the UnsupportedOp refusal comes only when End
                // fetches the result.
                CompletionToken refused = epd.BeginWriteSensitivities(new[] { new CalFactor { Id = ids[0], Value = 9f } });
                Session.Refused(DllReturnCode.UnsupportedOp, () => epd.EndWriteSensitivities(refused));
                epd.EndReadSensitivities(epd.BeginReadSensitivities(ids), out factors);
                // The refused write changed nothing, so both sensitivities keep their value of 1.
                Assert.Equal(new[] { 1f, 1f }, factors.Select(f => f.Value));
                epd.EndWriteGains(epd.BeginWriteGains(new[] { new CalFactor { Id = ids[1], Value = 1.25f } }));
                epd.EndReadGains(epd.BeginReadGains(ids), out gains);
                Assert.Equal(ids, gains.Select(g => g.Id));
                // Only the second gain was written, so the first keeps 1 and the second reads
                // 1.25.
                Assert.Equal(new[] { 1f, 1.25f }, gains.Select(g => g.Value));

                var factoryDate = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
                DateTime readDate;
                epd.EndWriteFactoryCalDate(epd.BeginWriteFactoryCalDate(factoryDate));
                epd.EndReadFactoryCalDate(epd.BeginReadFactoryCalDate(), out readDate);
                Assert.Equal(factoryDate, readDate);

                foreach (DateTime due in new[] { DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30) })
                {
                    epd.EndWriteCalDueDate(epd.BeginWriteCalDueDate(due));
                    epd.EndReadCalDueDate(epd.BeginReadCalDueDate(), out readDate);
                    // Due dates come back cut to whole seconds: the ticks past the last full
                    // second are removed, so 12:00:00.7 reads back as 12:00:00.
                    Assert.Equal(due.AddTicks(-(due.Ticks % TimeSpan.TicksPerSecond)), readDate);
                    // CalibrationDue is set only while the due date lies in the past: yesterday
                    // sets it, and 30 days ahead clears it.
                    Assert.Equal(due < DateTime.UtcNow, session.Operating(OperatingStatusFlags.CalibrationDue));
                }
                foreach (bool golden in new[] { true, false })
                {
                    epd.EndWriteGoldenFlag(epd.BeginWriteGoldenFlag(golden));
                    // The Golden status bit follows the written flag both ways.
                    Assert.Equal(golden, session.Operating(OperatingStatusFlags.Golden));
                }
            }
        }

        [Fact]
        public void DosesReadBackWhatIsWrittenAndTheClearsClearThemWhileDoseWritesAreOn()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                MeasurementId[] ids = { MeasurementId.Meas_Hp10, MeasurementId.Meas_Hp07 };
                epd.EndWriteDoses(epd.BeginWriteDoses(new[] { new DoseValue { Id = ids[0], Value = 12.5f }, new DoseValue { Id = ids[1], Value = 3f } }));
                // Doses reads totals, and a plain dose write shows there too; ClearDose zeroes
                // both ids, WriteTotalDoses then sets only Hp07 to 7, and ClearTotalDose zeroes it
                // again.
                Assert.Equal(new[] { 12.5f, 3f }, Doses(epd, ids));
                epd.EndClearDose(epd.BeginClearDose());
                Assert.Equal(new[] { 0f, 0f }, Doses(epd, ids));
                epd.EndWriteTotalDoses(epd.BeginWriteTotalDoses(new[] { new DoseValue { Id = ids[1], Value = 7f } }));
                Assert.Equal(new[] { 0f, 7f }, Doses(epd, ids));
                epd.EndClearTotalDose(epd.BeginClearTotalDose());
                Assert.Equal(new[] { 0f, 0f }, Doses(epd, ids));

                // With clear-on-switch-on false the written 4 survives switching on, and with true
                // it reads 0; switching off each time lets the next pass switch on again.
                foreach (bool clearAll in new[] { false, true })
                {
                    epd.EndWriteDoses(epd.BeginWriteDoses(new[] { new DoseValue { Id = ids[0], Value = 4f } }));
                    epd.EndWriteClearDoseOnSwitchOn(epd.BeginWriteClearDoseOnSwitchOn(clearAll));
                    epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(true));
                    Assert.Equal(clearAll ? 0f : 4f, Doses(epd, Hp10)[0]);
                    epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(false));
                }

                DoseValue[] rates;
                IEpdTime utc;
                PeakDoseRate[] peaks;
                epd.EndReadRates(epd.BeginReadRates(ids), out rates, out utc);
                Assert.Equal(ids, rates.Select(r => r.Id));
                // Rates and peaks are live values, so only positivity and a peak time within the
                // last five minutes are checked.
                Assert.All(rates, r => Assert.True(r.Value > 0));
                epd.EndReadPeakRates(epd.BeginReadPeakRates(ids), out peaks);
                Assert.All(peaks, p => Assert.True(p.Value > 0 && p.Time.Utc > DateTime.UtcNow.AddMinutes(-5)));
                epd.EndClearPeakRates(epd.BeginClearPeakRates());
                epd.EndReadPeakRates(epd.BeginReadPeakRates(ids), out peaks);
                // After clearing, each requested id is still reported, but with a peak of 0.
                Assert.Equal(ids, peaks.Select(p => p.Id));
                Assert.All(peaks, p => Assert.Equal(0f, p.Value));

                Mk3DoseQuality quality;
                epd.EndReadQualityData(epd.BeginReadQualityData(), out quality);
                // The quality data counts one power cycle at this point.
                Assert.Equal(1, quality.PowerCycles);

                epd.EndWriteDoses(epd.BeginWriteDoses(new[] { new DoseValue { Id = ids[0], Value = 2f } }));
                // Disabling dose writes clears DoseWriteEnabled; the three Begin calls still
                // succeed, each End fails with InvalidState, and the dose stays at 2.
                epd.EndWriteDoseWriteEnable(epd.BeginWriteDoseWriteEnable(false));
                Assert.False(session.Operating(OperatingStatusFlags.DoseWriteEnabled));
                CompletionToken write = epd.BeginWriteDoses(new[] { new DoseValue { Id = ids[0], Value = 9f } });
                CompletionToken clear = epd.BeginClearDose(), clearTotal = epd.BeginClearTotalDose();
                Session.Refused(DllReturnCode.InvalidState, () => epd.EndWriteDoses(write));
                Session.Refused(DllReturnCode.InvalidState, () => epd.EndClearDose(clear));
                Session.Refused(DllReturnCode.InvalidState, () => epd.EndClearTotalDose(clearTotal));
                Assert.Equal(2f, Doses(epd, Hp10)[0]);
            }
        }

        [Fact]
        public void AlarmSettingsReadBackPerMeasurementAndId()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                var written = new AlarmThresholds { MeasId = MeasurementId.Meas_Hp07 };
                written.Thresholds[AlarmThresholdId.Thres_DoseAlarm] = 5f;
                written.Thresholds[AlarmThresholdId.Thres_RateWarning] = 0.5f;
                AlarmThresholds read;
                epd.EndWriteAlarmThresholds(epd.BeginWriteAlarmThresholds(written));
                epd.EndReadAlarmThresholds(epd.BeginReadAlarmThresholds(MeasurementId.Meas_Hp07,
                    new[] { AlarmThresholdId.Thres_RateWarning, AlarmThresholdId.Thres_DoseAlarm, AlarmThresholdId.Thres_DoseWarning }), out read);
                // Thresholds come back in the requested order, and DoseWarning, never written,
                // reads 0.
                Assert.Equal(MeasurementId.Meas_Hp07, read.MeasId);
                Assert.Equal(new[] { 0.5f, 5f, 0f }, new[] { read.Thresholds[AlarmThresholdId.Thres_RateWarning],
                    read.Thresholds[AlarmThresholdId.Thres_DoseAlarm], read.Thresholds[AlarmThresholdId.Thres_DoseWarning] });

                Mk3RateOffPercentage[] percentages;
                epd.EndWriteRateOffPercentage(epd.BeginWriteRateOffPercentage(new[] {
                    new Mk3RateOffPercentage { Id = MeasurementId.Meas_Hp10, Value = 40 },
                    new Mk3RateOffPercentage { Id = MeasurementId.Meas_Hp10N, Value = 30 } }));
                epd.EndReadRateOffPercentage(epd.BeginReadRateOffPercentage(new[] { MeasurementId.Meas_Hp10N, MeasurementId.Meas_Hp10 }), out percentages);
                // Rate-off percentages come back in the requested order; Hp10 keeps 40, while the
                // 30 written for Hp10N reads 0.
                Assert.Equal(new[] { MeasurementId.Meas_Hp10N, MeasurementId.Meas_Hp10 }, percentages.Select(p => p.Id));
                Assert.Equal(new[] { 0, 40 }, percentages.Select(p => (int)p.Value));

                AlarmConfiguration[] configs;
                // An empty id list returns a configuration for every AlarmConfigIdentifier, in
                // enum order.
                epd.EndReadAlarmConfiguration(epd.BeginReadAlarmConfiguration(new List<AlarmConfigIdentifier>()), out configs);
                Assert.Equal(Enum.GetValues(typeof(AlarmConfigIdentifier)), configs.Select(c => c.Id).ToArray());
                var config = new AlarmConfiguration { Id = AlarmConfigIdentifier.RateAlarm, Led = true, Vibrate = true, ToneHz = 3100 };
                epd.EndWriteAlarmConfiguration(epd.BeginWriteAlarmConfiguration(new[] { config }));
                epd.EndReadAlarmConfiguration(epd.BeginReadAlarmConfiguration(new List<AlarmConfigIdentifier> { config.Id }), out configs);
                AlarmConfiguration back = Assert.Single(configs);
                // Sounder, never set, reads false, while Led, Vibrate and the 3100 Hz tone come
                // back as written.
                Assert.Equal(new object[] { config.Id, false, true, true, (ushort)3100 }, new object[] { back.Id, back.Sounder, back.Led, back.Vibrate, back.ToneHz });
            }
        }

        [Fact]
        public void StatusFollowsSwitchingIssuingAndDoseAlarms()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(true));
                epd.EndIssueEPD(epd.BeginIssueEPD());
                EpdStatus status = session.ReadStatus();
                // HasFlag on the combined value passes only when both EpdOn and EpdIssued are set.
                Assert.True(status.OperatingStatus.HasFlag(OperatingStatusFlags.EpdOn | OperatingStatusFlags.EpdIssued));
                Assert.Equal(1, status.IssueCount);
                epd.EndDeissueEPD(epd.BeginDeissueEPD());
                epd.EndWriteEpdOnOffState(epd.BeginWriteEpdOnOffState(false));
                // Masking with the two bits checks that both are clear while ignoring all other
                // status bits.
                Assert.Equal(OperatingStatusFlags.None, session.ReadStatus().OperatingStatus & (OperatingStatusFlags.EpdOn | OperatingStatusFlags.EpdIssued));

                var thresholds = new AlarmThresholds { MeasId = MeasurementId.Meas_Hp10 };
                thresholds.Thresholds[AlarmThresholdId.Thres_DoseWarning] = 2f;
                thresholds.Thresholds[AlarmThresholdId.Thres_DoseAlarm] = 5f;
                epd.EndWriteAlarmThresholds(epd.BeginWriteAlarmThresholds(thresholds));
                // A dose of 3 is past the warning at 2 but under the alarm at 5, so Hp10 shows
                // only DoseWarning, and Hp07, with no dose written, shows none.
                epd.EndWriteDoses(epd.BeginWriteDoses(new[] { new DoseValue { Id = MeasurementId.Meas_Hp10, Value = 3f } }));
                status = session.ReadStatus();
                Assert.Equal(DoseAlarmFlags.DoseWarning, status.DoseAlarms[MeasurementId.Meas_Hp10]);
                Assert.Equal(DoseAlarmFlags.None, status.DoseAlarms[MeasurementId.Meas_Hp07]);
                Assert.True(status.AlarmStatus.HasFlag(AlarmStatusFlags.DoseWarning));
            }
        }

        [Fact]
        public void EachStatusClearLeavesTheOtherBitsAlone()
        {
            // Each clear runs in its own new session, so one clear can't affect the next.
            Action<IEpdInterface>[] clears =
            {
                epd => epd.EndClearFaultStatus(epd.BeginClearFaultStatus()),
                epd => epd.EndClearLatchedAlarms(epd.BeginClearLatchedAlarms()),
                epd => epd.EndClearAllStatus(epd.BeginClearAllStatus()),
            };
            // Expected results per clear, by index: clearing faults leaves LatchedRateWarning,
            // clearing latched alarms leaves ErrorLogged, and clearing all leaves neither, so a
            // new session starts with both set.
            FaultStatusFlags[] faults = { FaultStatusFlags.None, FaultStatusFlags.ErrorLogged, FaultStatusFlags.None };
            AlarmStatusFlags[] alarms = { AlarmStatusFlags.LatchedRateWarning, AlarmStatusFlags.None, AlarmStatusFlags.None };
            for (int i = 0; i < clears.Length; i++)
            {
                using (var session = new Session())
                {
                    clears[i](session.Epd);
                    EpdStatus status = session.ReadStatus();
                    Assert.Equal(new object[] { faults[i], alarms[i] }, new object[] { status.FaultStatus, status.AlarmStatus });
                }
            }
        }
    }
}
