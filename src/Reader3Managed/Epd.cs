/*
 * Drives one discovered EPD through the native reader library with a Begin/End pattern. Each Begin
 * packs its arguments and calls Send, which registers a CompletionToken in pending under the
 * native request handle. The native completion callback, OnCompleted, removes that token, marks it
 * done, wakes Commit and then runs the caller's callback. Each End checks and waits on its token,
 * fetches the reply with R3_Result and reads its fields in wire order. Connect and Disconnect
 * instead wait on events set by the connect and disconnect callbacks, and several Begin/End pairs
 * share one command, so their tokens are interchangeable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Reader3Managed.Common;
using Reader3Managed.MK2;
using static Reader3Managed.Wire;

namespace Reader3Managed
{
    /// <summary>
    /// One EPD behind the reader. Each Begin sends one request and returns its token; the native
    /// completion callback completes the token and then calls the caller's callback; each End
    /// waits for its own token and unmarshals the reply.
    /// </summary>
    internal sealed class Epd : IEpdMk2Interface
    {
        /// <summary>
        /// Bytes allocated by each End call for R3_Result to fill; the native side reports the used
        /// length through its out parameter.
        /// </summary>
        private const int ReplyCapacity = 8192;
        /// <summary>
        /// Number of zones that EndReadPermittedZonesList tests, which spans eight bitmap bytes.
        /// </summary>
        private const int ZoneCount = 64;
        /// <summary>
        /// Fixed byte size of the wearer id buffer. BeginWriteWearerId rejects UTF-8 encodings
        /// longer than this and pads shorter ones with zero bytes.
        /// </summary>
        private const int IdStringLength = 64;

        private readonly EpdStack stack;
        private readonly DiscoveryId id;
        /// <summary>
        /// Requests sent and not yet completed, by native token.
        /// </summary>
        private readonly Dictionary<IntPtr, CompletionToken> pending = new Dictionary<IntPtr, CompletionToken>();
        /// <summary>
        /// The three native callbacks are kept in fields so the delegates handed to native code
        /// stay referenced for the object's lifetime, instead of becoming collectable while the
        /// library may still call them.
        /// </summary>
        private readonly CompletionCallback completed;
        private readonly ConnectCallback connected;
        private readonly DisconnectCallback disconnected;
        /// <summary>
        /// Signalled by the connect callback. Connect resets it before each attempt and waits on it
        /// only when asked to.
        /// </summary>
        private readonly ManualResetEventSlim connectedEvent = new ManualResetEventSlim();
        /// <summary>
        /// Signalled by the disconnect callback after the Disconnected handlers have run. Every
        /// Disconnect resets it and then waits on it with no timeout.
        /// </summary>
        private readonly ManualResetEventSlim disconnectedEvent = new ManualResetEventSlim();

        internal Epd(EpdStack stack, DiscoveryId id)
        {
            this.stack = stack;
            this.id = id;
            // Bound once per Epd. Each Send passes this same delegate, and OnCompleted tells
            // requests apart by their native handle.
            completed = OnCompleted;
            connected = (hComms, identifier) =>
            {
                // The event is set before the Connected handlers run, so Connect(true) can return
                // while those handlers are still executing.
                connectedEvent.Set();
                Connected?.Invoke(this, new ConnectEventArgs(new DiscoveryId(identifier)));
            };
            disconnected = (hComms, identifier) =>
            {
                // Here the handlers run first and the event is set afterwards, so Disconnect
                // returns only after the Disconnected handlers have finished.
                Disconnected?.Invoke(this, new ConnectEventArgs(new DiscoveryId(identifier)));
                disconnectedEvent.Set();
            };
        }

        public event EventHandler<ConnectEventArgs> Connected;

        public event EventHandler<ConnectEventArgs> Disconnected;

        #region Requests and replies

        private CompletionToken Send(Command command, Action<CompletionToken> callback, byte[] payload = null, object state = null)
        {
            // A missing payload becomes an empty array, so R3_Send always receives a buffer, with
            // a length of 0 in that case.
            payload = payload ?? new byte[0];
            var token = new CompletionToken(this, command, callback, state);
            // The lock spans both R3_Send and the Add. A completion arriving on another thread
            // therefore blocks in OnCompleted until the token is in pending, so its lookup finds
            // it. If Check throws, nothing is added and the exception leaves the Begin call.
            lock (pending)
            {
                IntPtr native;
                NativeMethods.Check(NativeMethods.R3_Send(stack.Handle, id.Identifier, command,
                    payload, payload.Length, completed, out native));
                token.Native = native;
                pending.Add(native, token);
            }
            return token;
        }

        private void OnCompleted(IntPtr hComms, IntPtr native)
        {
            CompletionToken token;
            lock (pending)
            {
                // Removing each token as it completes is what lets the pending count that Commit
                // watches fall to zero.
                token = pending[native];
                pending.Remove(native);
                // Done is set and waiters are pulsed while the lock is held, so Commit rechecks
                // the count only after this token is gone, and any End already waiting on Done is
                // released.
                token.Done.Set();
                Monitor.PulseAll(pending);
            }
            // The caller's callback runs outside the lock and after Done is set, so it can call
            // End without blocking and can issue further Begin calls.
            token.Callback?.Invoke(token);
        }

        /// <summary>
        /// Waits for the token of this EPD's request of the given command, once, and throws
        /// EpdException when its result is not OK.
        /// </summary>
        private Reply End(CompletionToken token, Command command)
        {
            // The checks short-circuit, so the Exchange that marks the token ended runs only for a
            // token of this EPD and this command. A mismatched token is rejected without being
            // spent. Exchange returns the old value atomically, so when two End calls race on one
            // token, only the first proceeds.
            if (token == null || token.Owner != this || token.Command != command
                || Interlocked.Exchange(ref token.Ended, 1) != 0)
            {
                throw new EpdException(DllReturnCode.InvalidCompletionToken);
            }
            // Waits with no timeout until OnCompleted sets Done; if Done is already set, this
            // returns at once.
            token.Done.Wait();
            // A fresh buffer is allocated per call, and R3_Result reports through length how many
            // bytes of it hold the reply.
            byte[] reply = new byte[ReplyCapacity];
            int length;
            NativeMethods.Check(NativeMethods.R3_Result(stack.Handle, token.Native, reply, reply.Length, out length));
            return new Reply(reply, length);
        }

        private static CounterData[] Counters(Reply reply)
        {
            // Reads counter records from the reply's current position, so callers must read any
            // leading fields first.
            return Array.ConvertAll(reply.ReadAll<Counter>(), c => new CounterData { Id = c.counterId, Value = c.value });
        }

        private static DetectorThreshold[] Thresholds(DetectorThresholdData[] data)
        {
            return Array.ConvertAll(data, t => new DetectorThreshold { Id = t.counterId, Value = t.value });
        }

        private static CalSensitivity[] Sensitivities(CalFactor[] factors)
        {
            return Array.ConvertAll(factors, f => new CalSensitivity { id = f.Id, value = f.Value });
        }

        private static CalFactor[] Factors(CalSensitivity[] data)
        {
            return Array.ConvertAll(data, s => new CalFactor { Id = s.id, Value = s.value });
        }

        private static DoseValue[] Doses(Reply reply)
        {
            return Array.ConvertAll(reply.ReadAll<MeasValue>(), v => new DoseValue { Id = v.id, Value = v.value });
        }

        private static Mk3AlarmThresholds ToWire(AlarmThresholds thresholds)
        {
            // Thresholds always has four slots and NumberThresholds carries the real count. A
            // dictionary of two entries fills slots 0 and 1 and leaves 2 and 3 unset. More than
            // four entries make the loop index past the array and throw IndexOutOfRangeException.
            var wire = new Mk3AlarmThresholds
            {
                MeasId = thresholds.MeasId,
                NumberThresholds = (ushort)thresholds.Thresholds.Count,
                Thresholds = new Mk3AlarmThreshold[4],
            };
            int i = 0;
            foreach (KeyValuePair<AlarmThresholdId, float> pair in thresholds.Thresholds)
            {
                wire.Thresholds[i++] = new Mk3AlarmThreshold { Id = pair.Key, Value = pair.Value };
            }
            return wire;
        }

        private static byte[] Alarm(AlarmConfiguration alarm)
        {
            // The field order matches what EndReadAlarmConfiguration reads back: id, the three
            // signal flags, then the tone.
            return Pack(alarm.Id, alarm.Sounder, alarm.Led, alarm.Vibrate, alarm.ToneHz);
        }

        private static Version Mark(MarkNumber mark)
        {
            // Maps the four mark fields one to one onto Version, so Major 2, Minor 1, Build 0,
            // Revision 4 becomes 2.1.0.4.
            return new Version(mark.Major, mark.Minor, mark.Build, mark.Revision);
        }

        private static Version Firmware(VersionNumber version)
        {
            // Patch lands in Version.Build and Build in Version.Revision, so Major 3, Minor 2,
            // Patch 1, Build 57 becomes 3.2.1.57.
            return new Version(version.Major, version.Minor, version.Patch, version.Build);
        }

        #endregion

        #region Session

        public void SetDllLogLevel(UInt32 level)
        {
            // Goes straight to the native library, with no token and no reply to wait for.
            NativeMethods.Check(NativeMethods.R3_SetEpdLogLevel(stack.Handle, id.Identifier, level));
        }

        public void Connect(bool wait = false)
        {
            // Reset first, so a signal left over from an earlier connection cannot satisfy this
            // wait. With wait false, the method returns as soon as R3_Connect returns, and the
            // Connected event reports the link later.
            connectedEvent.Reset();
            NativeMethods.Check(NativeMethods.R3_Connect(stack.Handle, id.Identifier, connected, disconnected));
            if (wait)
            {
                // There is no timeout: if the connect callback never fires, this call does not
                // return.
                connectedEvent.Wait();
            }
        }

        public void Disconnect()
        {
            // The parameterless form plays no alarm; it sends an empty alarm block and a duration
            // of 0 ms.
            Disconnect(new byte[0], 0);
        }

        public void Disconnect(AlarmConfiguration sound, TimeSpan duration)
        {
            // The cast truncates TotalMilliseconds, so a 1.5 s duration is sent as 1500 and 0.4 ms
            // as 0.
            Disconnect(Alarm(sound), (uint)duration.TotalMilliseconds);
        }

        private void Disconnect(byte[] alarm, uint durationms)
        {
            // Unlike Connect, every Disconnect waits for the disconnect callback, with no timeout.
            disconnectedEvent.Reset();
            NativeMethods.Check(NativeMethods.R3_Disconnect(stack.Handle, id.Identifier, alarm, alarm.Length, durationms));
            disconnectedEvent.Wait();
        }

        public void Commit()
        {
            // pending doubles as the monitor that OnCompleted pulses. Monitor.Wait releases the
            // lock while waiting so completions can proceed, and the loop rechecks the count after
            // each pulse. Requests begun by other threads in the meantime keep it waiting. Commit
            // does not call End, so each reply still has to be collected by its End call.
            lock (pending)
            {
                while (pending.Count > 0)
                {
                    Monitor.Wait(pending);
                }
            }
        }

        #endregion

        #region Identity

        public CompletionToken BeginReadEpdIdentities(Action<CompletionToken> callback = null) => Send(Command.ReadEpdIdentities, callback);
        public void EndReadEpdIdentities(CompletionToken token, out UInt32 epdId, out EpdType epdType, out UInt32 capabilites,
            out Version markNumber, out Version firmwareVersion, out string vcsRev)
        {
            // The identity reply is read in one fixed order: serial number, a type byte,
            // capabilities, mark number and firmware version. Every remaining byte then becomes
            // the ASCII revision string.
            Reply reply = End(token, Command.ReadEpdIdentities);
            epdId = reply.ReadUInt32();
            epdType = (EpdType)reply.ReadByte();
            capabilites = reply.ReadUInt32();
            markNumber = Mark(reply.Read<MarkNumber>());
            firmwareVersion = Firmware(reply.Read<VersionNumber>());
            vcsRev = Encoding.ASCII.GetString(reply.ReadRest());
        }

        public CompletionToken BeginWriteEpdSerialNumber(UInt32 epdId, Action<CompletionToken> callback = null) => Send(Command.WriteEpdSerialNumber, callback, Pack(epdId));
        public void EndWriteEpdSerialNumber(CompletionToken token) => End(token, Command.WriteEpdSerialNumber);

        public CompletionToken BeginReadEpdSerialNum(Action<CompletionToken> callback = null) => Send(Command.ReadEpdSerialNum, callback);
        public void EndReadEpdSerialNum(CompletionToken token, out UInt32 epdId)
        {
            epdId = End(token, Command.ReadEpdSerialNum).ReadUInt32();
        }

        public CompletionToken BeginReadCapabilities(Action<CompletionToken> callback = null) => Send(Command.ReadCapabilities, callback);
        public void EndReadCapabilities(CompletionToken token, out UInt32 capabilities)
        {
            capabilities = End(token, Command.ReadCapabilities).ReadUInt32();
        }

        public CompletionToken BeginReadMarkNumber(Action<CompletionToken> callback = null) => Send(Command.ReadMarkNumber, callback);
        public void EndReadMarkNumber(CompletionToken token, out Version markNumber)
        {
            markNumber = Mark(End(token, Command.ReadMarkNumber).Read<MarkNumber>());
        }

        public CompletionToken BeginReadEpdType(Action<CompletionToken> callback = null) => Send(Command.ReadEpdType, callback);
        public void EndReadEpdType(CompletionToken token, out EpdType epdType)
        {
            epdType = (EpdType)End(token, Command.ReadEpdType).ReadByte();
        }

        public CompletionToken BeginReadFirmwareVersion(Action<CompletionToken> callback = null) => Send(Command.ReadFirmwareVersion, callback);
        public void EndReadFirmwareVersion(CompletionToken token, out Version version)
        {
            version = Firmware(End(token, Command.ReadFirmwareVersion).Read<VersionNumber>());
        }

        #endregion

        #region Clock

        public CompletionToken BeginReadRealTimeClock(Action<CompletionToken> callback = null) => Send(Command.ReadRealTimeClock, callback);
        public void EndReadRealTimeClock(CompletionToken token, out IEpdTime rtc)
        {
            rtc = End(token, Command.ReadRealTimeClock).ReadTime();
        }

        /// <summary>
        /// The flag is packed before the time, the same order EndReadReturnForReadTime reads them
        /// in. The DateTime goes out through EpdTime.ToUnix and comes back through FromUnix of a
        /// UInt32.
        /// </summary>
        public CompletionToken BeginWriteReturnForReadTime(bool enabled, DateTime utc, Action<CompletionToken> callback = null) => Send(Command.WriteReturnForReadTime, callback, Pack(enabled, EpdTime.ToUnix(utc)));
        public void EndWriteReturnForReadTime(CompletionToken token) => End(token, Command.WriteReturnForReadTime);

        public CompletionToken BeginReadReturnForReadTime(Action<CompletionToken> callback = null) => Send(Command.ReadReturnForReadTime, callback);
        public void EndReadReturnForReadTime(CompletionToken token, out bool enabled, out DateTime utc)
        {
            Reply reply = End(token, Command.ReadReturnForReadTime);
            enabled = reply.ReadBoolean();
            utc = EpdTime.FromUnix(reply.ReadUInt32());
        }

        #endregion

        #region Counters

        /// <summary>
        /// The requested ids are packed as the payload. The reply is not matched against them, so
        /// counts come back in whatever order and number the EPD sends.
        /// </summary>
        public CompletionToken BeginReadCounters(CounterId[] counterIds, Action<CompletionToken> callback = null) => Send(Command.ReadCounters, callback, Pack(counterIds));
        public void EndReadCounters(CompletionToken token, out CounterData[] counts, out IEpdTime utc, out UInt32 secondsSinceBaseline)
        {
            Reply reply = End(token, Command.ReadCounters);
            // Fields are read in wire order: the clock, the seconds since baseline, then the
            // counter records.
            utc = reply.ReadTime();
            secondsSinceBaseline = reply.ReadUInt32();
            counts = Counters(reply);
        }

        public CompletionToken BeginReadBaselineCounters(Action<CompletionToken> callback = null) => Send(Command.ReadBaselineCounters, callback);
        public void EndReadBaselineCounters(CompletionToken token, out CounterData[] counts, out IEpdTime timestamp)
        {
            Reply reply = End(token, Command.ReadBaselineCounters);
            // Same layout as a counter read, but without the seconds field.
            timestamp = reply.ReadTime();
            counts = Counters(reply);
        }

        public CompletionToken BeginWriteBaselineCounters(Action<CompletionToken> callback = null) => Send(Command.WriteBaselineCounters, callback);
        public void EndWriteBaselineCounters(CompletionToken token) => End(token, Command.WriteBaselineCounters);

        public CompletionToken BeginDetectorTestStart(Action<CompletionToken> callback = null) => Send(Command.DetectorTestStart, callback);
        public void EndDetectorTestStart(CompletionToken token) => End(token, Command.DetectorTestStart);

        public CompletionToken BeginReadDetectorThresholds(CounterId[] counterIds, Action<CompletionToken> callback = null) => Send(Command.ReadDetectorThresholds, callback, Pack(counterIds));
        public void EndReadDetectorThresholds(CompletionToken token, out DetectorThreshold[] thresholds)
        {
            thresholds = Thresholds(End(token, Command.ReadDetectorThresholds).ReadAll<DetectorThresholdData>());
        }

        #endregion

        #region Calibration

        public CompletionToken BeginWriteChirpSensitivity(float sensitivity, Action<CompletionToken> callback = null) => Send(Command.WriteChirpSensitivity, callback, Pack(sensitivity));
        public void EndWriteChirpSensitivity(CompletionToken token) => End(token, Command.WriteChirpSensitivity);

        public CompletionToken BeginReadChirpSensitivity(Action<CompletionToken> callback = null) => Send(Command.ReadChirpSensitivity, callback);
        public void EndReadChirpSensitivity(CompletionToken token, out float sensitivity)
        {
            sensitivity = End(token, Command.ReadChirpSensitivity).ReadSingle();
        }

        public CompletionToken BeginReadSensitivities(SensitivityId[] sensIds, Action<CompletionToken> callback = null) => Send(Command.ReadSensitivities, callback, Pack(sensIds));
        public void EndReadSensitivities(CompletionToken token, out CalFactor[] sensitivities)
        {
            sensitivities = Factors(End(token, Command.ReadSensitivities).ReadAll<CalSensitivity>());
        }

        /// <summary>
        /// Converts to CalSensitivity records, the same wire form that BeginWriteMk2Sensitivities
        /// sends under a different command.
        /// </summary>
        public CompletionToken BeginWriteSensitivities(CalFactor[] sensitivities, Action<CompletionToken> callback = null) => Send(Command.WriteSensitivities, callback, Pack(Sensitivities(sensitivities)));
        public void EndWriteSensitivities(CompletionToken token) => End(token, Command.WriteSensitivities);

        public CompletionToken BeginWriteFactoryCalDate(DateTime set, Action<CompletionToken> callback = null) => Send(Command.WriteFactoryCalDate, callback, Pack(EpdTime.ToUnix(set)));
        public void EndWriteFactoryCalDate(CompletionToken token) => End(token, Command.WriteFactoryCalDate);

        public CompletionToken BeginReadFactoryCalDate(Action<CompletionToken> callback = null) => Send(Command.ReadFactoryCalDate, callback);
        public void EndReadFactoryCalDate(CompletionToken token, out DateTime utc)
        {
            utc = EpdTime.FromUnix(End(token, Command.ReadFactoryCalDate).ReadUInt32());
        }

        public CompletionToken BeginWriteCalDueDate(DateTime date, Action<CompletionToken> callback = null) => Send(Command.WriteCalDueDate, callback, Pack(EpdTime.ToUnix(date)));
        public void EndWriteCalDueDate(CompletionToken token) => End(token, Command.WriteCalDueDate);

        public CompletionToken BeginReadCalDueDate(Action<CompletionToken> callback = null) => Send(Command.ReadCalDueDate, callback);
        public void EndReadCalDueDate(CompletionToken token, out DateTime dueDateUtc)
        {
            dueDateUtc = EpdTime.FromUnix(End(token, Command.ReadCalDueDate).ReadUInt32());
        }

        public CompletionToken BeginWriteGoldenFlag(bool state, Action<CompletionToken> callback = null) => Send(Command.WriteGoldenFlag, callback, Pack(state));
        public void EndWriteGoldenFlag(CompletionToken token) => End(token, Command.WriteGoldenFlag);

        public CompletionToken BeginReadGains(SensitivityId[] ids, Action<CompletionToken> callback = null) => Send(Command.ReadGains, callback, Pack(ids));
        public void EndReadGains(CompletionToken token, out CalFactor[] gains)
        {
            // Gains use their own CalGain wire record but surface as CalFactor, the same type used
            // for sensitivities.
            gains = Array.ConvertAll(End(token, Command.ReadGains).ReadAll<CalGain>(), g => new CalFactor { Id = g.id, Value = g.value });
        }

        public CompletionToken BeginWriteGains(CalFactor[] gains, Action<CompletionToken> callback = null) => Send(Command.WriteGains, callback, Pack(Array.ConvertAll(gains, g => new CalGain { id = g.Id, value = g.Value })));
        public void EndWriteGains(CompletionToken token) => End(token, Command.WriteGains);

        #endregion

        #region Doses

        /// <summary>
        /// Measurement ids go out as the payload. EndReadDoses returns the values in reply order,
        /// each tagged with its id.
        /// </summary>
        public CompletionToken BeginReadDoses(MeasurementId[] ids, Action<CompletionToken> callback = null) => Send(Command.ReadDoses, callback, Pack(ids));
        public void EndReadDoses(CompletionToken token, out DoseValue[] doses, out IEpdTime utc)
        {
            Reply reply = End(token, Command.ReadDoses);
            // The reply starts with its clock reading, followed by the measurement values.
            utc = reply.ReadTime();
            doses = Doses(reply);
        }

        /// <summary>
        /// Total doses use the ReadDoses command, so EndReadDoses accepts this token and
        /// EndReadTotalDoses accepts a BeginReadDoses token.
        /// </summary>
        public CompletionToken BeginReadTotalDoses(MeasurementId[] ids, Action<CompletionToken> callback = null) => BeginReadDoses(ids, callback);
        public void EndReadTotalDoses(CompletionToken token, out DoseValue[] doses, out IEpdTime utc) => EndReadDoses(token, out doses, out utc);

        public CompletionToken BeginClearDose(Action<CompletionToken> callback = null) => Send(Command.ClearDose, callback);
        public void EndClearDose(CompletionToken token) => End(token, Command.ClearDose);

        public CompletionToken BeginClearTotalDose(Action<CompletionToken> callback = null) => Send(Command.ClearTotalDose, callback);
        public void EndClearTotalDose(CompletionToken token) => End(token, Command.ClearTotalDose);

        public CompletionToken BeginClearPeakRates(Action<CompletionToken> callback = null) => Send(Command.ClearPeakRates, callback);
        public void EndClearPeakRates(CompletionToken token) => End(token, Command.ClearPeakRates);

        public CompletionToken BeginWriteDoses(DoseValue[] doses, Action<CompletionToken> callback = null) => Send(Command.WriteDoses, callback, Pack(Array.ConvertAll(doses, d => new MeasValue { id = d.Id, value = d.Value })));
        public void EndWriteDoses(CompletionToken token) => End(token, Command.WriteDoses);

        /// <summary>
        /// Shares the WriteDoses command with BeginWriteDoses, so the two End calls accept each
        /// other's tokens.
        /// </summary>
        public CompletionToken BeginWriteTotalDoses(DoseValue[] doses, Action<CompletionToken> callback = null) => BeginWriteDoses(doses, callback);
        public void EndWriteTotalDoses(CompletionToken token) => EndWriteDoses(token);

        public CompletionToken BeginReadRates(MeasurementId[] ids, Action<CompletionToken> callback = null) => Send(Command.ReadRates, callback, Pack(ids));
        public void EndReadRates(CompletionToken token, out DoseValue[] rates, out IEpdTime utc)
        {
            Reply reply = End(token, Command.ReadRates);
            utc = reply.ReadTime();
            rates = Doses(reply);
        }

        public CompletionToken BeginReadPeakRates(MeasurementId[] ids, Action<CompletionToken> callback = null) => Send(Command.ReadPeakRates, callback, Pack(ids));
        public void EndReadPeakRates(CompletionToken token, out PeakDoseRate[] rates)
        {
            Reply reply = End(token, Command.ReadPeakRates);
            // clock.At turns each peak's raw timestamp into an IEpdTime, using the clock reading
            // at the head of the reply.
            EpdTime clock = reply.ReadTime();
            rates = Array.ConvertAll(reply.ReadAll<PeakRate>(), p => new PeakDoseRate { Id = p.id, Value = p.value, Time = clock.At(p.timestamp) });
        }

        public CompletionToken BeginReadQualityData(Action<CompletionToken> callback = null) => Send(Command.ReadQualityData, callback);
        public void EndReadQualityData(CompletionToken token, out Mk3DoseQuality quality)
        {
            // Copied field by field from the wire record into the public type.
            Mk3QualityData data = End(token, Command.ReadQualityData).Read<Mk3QualityData>();
            quality = new Mk3DoseQuality { PowerCycles = data.PowerCycles, Knocks = data.Knocks, Flags = data.Flags };
        }

        public CompletionToken BeginWriteDoseWriteEnable(bool enabled, Action<CompletionToken> callback = null) => Send(Command.WriteDoseWriteEnable, callback, Pack(enabled));
        public void EndWriteDoseWriteEnable(CompletionToken token) => End(token, Command.WriteDoseWriteEnable);

        public CompletionToken BeginWriteClearDoseOnSwitchOn(bool enabled, Action<CompletionToken> callback = null) => Send(Command.WriteClearDoseOnSwitchOn, callback, Pack(enabled));
        public void EndWriteClearDoseOnSwitchOn(CompletionToken token) => End(token, Command.WriteClearDoseOnSwitchOn);

        #endregion

        #region Alarms

        /// <summary>
        /// The measurement id is also kept as token state, so End can label the empty result it
        /// returns on a timeout.
        /// </summary>
        public CompletionToken BeginReadAlarmThresholds(MeasurementId measId, AlarmThresholdId[] thresholdIds, Action<CompletionToken> callback = null) => Send(Command.ReadAlarmThresholds, callback, Pack(measId, thresholdIds), measId);
        public void EndReadAlarmThresholds(CompletionToken token, out AlarmThresholds thresholds)
        {
            Mk3AlarmThresholds wire;
            try
            {
                wire = End(token, Command.ReadAlarmThresholds).Read<Mk3AlarmThresholds>();
            }
            catch (EpdException e) when (e.ErrorCode == DllReturnCode.OperationTimeout)
            {
                // Only on OperationTimeout does End yield a blank result for the requested
                // measurement instead of throwing; every other error code propagates. The token is
                // already spent, so it cannot be ended again.
                wire = new Mk3AlarmThresholds { MeasId = (MeasurementId)token.State };
            }
            thresholds = new AlarmThresholds { MeasId = wire.MeasId };
            // The loop uses NumberThresholds, not the array length, so a blank wire value with a
            // count of 0 never touches the array. An Id repeated in the reply keeps its last
            // value.
            for (int i = 0; i < wire.NumberThresholds; i++)
            {
                thresholds.Thresholds[wire.Thresholds[i].Id] = wire.Thresholds[i].Value;
            }
        }

        /// <summary>
        /// Wraps the single set in an array and goes through the Mk2 path; both share the
        /// WriteAlarmThresholds command.
        /// </summary>
        public CompletionToken BeginWriteAlarmThresholds(AlarmThresholds thresholds, Action<CompletionToken> callback = null) => BeginWriteMk2AlarmThresholds(new[] { thresholds }, callback);
        public void EndWriteAlarmThresholds(CompletionToken token) => EndWriteMk2AlarmThresholds(token);

        /// <summary>
        /// The requested ids ride along as token state because End builds its result from them.
        /// </summary>
        public CompletionToken BeginReadRateOffPercentage(MeasurementId[] measIds, Action<CompletionToken> callback = null) => Send(Command.ReadRateOffPercentage, callback, Pack(measIds), measIds);
        public void EndReadRateOffPercentage(CompletionToken token, out Mk3RateOffPercentage[] thresholds)
        {
            Mk3RatePercentage[] held = End(token, Command.ReadRateOffPercentage).ReadAll<Mk3RatePercentage>();
            // The result follows the request: one entry per requested id, in request order, each
            // taking the value of the first reply record with that id. Asking for [A, B] when the
            // reply lists B then A still yields A first.
            thresholds = Array.ConvertAll((MeasurementId[])token.State,
                measId => new Mk3RateOffPercentage { Id = measId, Value = Array.Find(held, h => h.id == measId).value });
        }

        public CompletionToken BeginWriteRateOffPercentage(Mk3RateOffPercentage[] thresholds, Action<CompletionToken> callback = null) => Send(Command.WriteRateOffPercentage, callback, Pack(Array.ConvertAll(thresholds, t => new Mk3RatePercentage { id = t.Id, value = t.Value })));
        public void EndWriteRateOffPercentage(CompletionToken token) => End(token, Command.WriteRateOffPercentage);

        /// <summary>
        /// A null id list is sent as an empty list.
        /// </summary>
        public CompletionToken BeginReadAlarmConfiguration(List<AlarmConfigIdentifier> requestedIds, Action<CompletionToken> callback = null) => Send(Command.ReadAlarmConfiguration, callback, Pack(requestedIds ?? new List<AlarmConfigIdentifier>()));
        public void EndReadAlarmConfiguration(CompletionToken token, out AlarmConfiguration[] alarmConfigs)
        {
            Reply reply = End(token, Command.ReadAlarmConfiguration);
            var configs = new List<AlarmConfiguration>();
            // Records are read until the stream is exhausted, five fields each in the order Alarm
            // packs them. No record count is read.
            while (reply.BaseStream.Position < reply.BaseStream.Length)
            {
                configs.Add(new AlarmConfiguration
                {
                    Id = (AlarmConfigIdentifier)reply.ReadByte(),
                    Sounder = reply.ReadBoolean(),
                    Led = reply.ReadBoolean(),
                    Vibrate = reply.ReadBoolean(),
                    ToneHz = reply.ReadUInt16(),
                });
            }
            alarmConfigs = configs.ToArray();
        }

        /// <summary>
        /// Each configuration is packed by Alarm, the same encoding Disconnect uses for its parting
        /// sound.
        /// </summary>
        public CompletionToken BeginWriteAlarmConfiguration(AlarmConfiguration[] alarmConfigs, Action<CompletionToken> callback = null) => Send(Command.WriteAlarmConfiguration, callback, Pack(alarmConfigs.Select(Alarm)));
        public void EndWriteAlarmConfiguration(CompletionToken token) => End(token, Command.WriteAlarmConfiguration);

        #endregion

        #region Status

        public CompletionToken BeginWriteEpdOnOffState(bool onState, Action<CompletionToken> callback = null) => Send(Command.WriteEpdOnOffState, callback, Pack(onState));
        public void EndWriteEpdOnOffState(CompletionToken token) => End(token, Command.WriteEpdOnOffState);

        public CompletionToken BeginReadStatus(Action<CompletionToken> callback = null) => Send(Command.ReadStatus, callback);
        public void EndReadStatus(CompletionToken token, out EpdStatus status)
        {
            // Only the first NumberDoseAlarmWords entries of the dose alarm array are used.
            // ToDictionary throws ArgumentException if two of them share an Id.
            EpdStatusData data = End(token, Command.ReadStatus).Read<EpdStatusData>();
            status = new EpdStatus
            {
                OperatingStatus = data.OperatingStatus,
                FaultStatus = data.FaultStatus,
                AlarmStatus = data.AlarmStatus,
                IssueCount = data.IssueCount,
                FaultCode = data.FaultCode,
                OtherBits = data.OtherBits,
                DoseAlarms = data.DoseAlarms.Take(data.NumberDoseAlarmWords).ToDictionary(a => a.Id, a => a.Flags),
            };
        }

        public CompletionToken BeginClearFaultStatus(Action<CompletionToken> callback = null) => Send(Command.ClearFaultStatus, callback);
        public void EndClearFaultStatus(CompletionToken token) => End(token, Command.ClearFaultStatus);

        public CompletionToken BeginClearLatchedAlarms(Action<CompletionToken> callback = null) => Send(Command.ClearLatchedAlarms, callback);
        public void EndClearLatchedAlarms(CompletionToken token) => End(token, Command.ClearLatchedAlarms);

        public CompletionToken BeginClearAllStatus(Action<CompletionToken> callback = null) => Send(Command.ClearAllStatus, callback);
        public void EndClearAllStatus(CompletionToken token) => End(token, Command.ClearAllStatus);

        public CompletionToken BeginIssueEPD(Action<CompletionToken> callback = null) => Send(Command.IssueEpd, callback);
        public void EndIssueEPD(CompletionToken token) => End(token, Command.IssueEpd);

        public CompletionToken BeginDeissueEPD(Action<CompletionToken> callback = null) => Send(Command.DeissueEpd, callback);
        public void EndDeissueEPD(CompletionToken token) => End(token, Command.DeissueEpd);

        #endregion

        #region Wearer and access

        public CompletionToken BeginReadWearerId(WearerIdType type, Action<CompletionToken> callback = null) => Send(Command.ReadWearerId, callback, Pack(type));
        public void EndReadWearerId(CompletionToken token, out string wearer, out WearerIdType type)
        {
            IdString data = End(token, Command.ReadWearerId).Read<IdString>();
            // Only the first Length bytes of the fixed buffer are decoded, so the zero padding
            // written by BeginWriteWearerId never reaches the string.
            wearer = Encoding.UTF8.GetString(data.Utf8String, 0, data.Length);
            type = (WearerIdType)data.IdType;
        }

        public CompletionToken BeginWriteWearerId(WearerIdType type, string wearer, Action<CompletionToken> callback = null)
        {
            byte[] text = Encoding.UTF8.GetBytes(wearer);
            // The limit applies to UTF-8 bytes, not characters. Forty characters that each encode
            // to two bytes make 80 bytes and are rejected here, before anything is sent.
            if (text.Length > IdStringLength)
            {
                throw new EpdException(DllReturnCode.DataTooLongForBuffer);
            }
            // Length records the real byte count, and the 64-byte buffer stays zero after the
            // text, which EndReadWearerId relies on.
            var data = new IdString { IdType = (ushort)type, Length = (ushort)text.Length, Utf8String = new byte[IdStringLength] };
            text.CopyTo(data.Utf8String, 0);
            return Send(Command.WriteWearerId, callback, Pack(data));
        }
        public void EndWriteWearerId(CompletionToken token) => End(token, Command.WriteWearerId);

        public CompletionToken BeginEnableProtectedSession(bool onState, Action<CompletionToken> callback = null) => Send(Command.EnableProtectedSession, callback, Pack(onState));
        public void EndEnableProtectedSession(CompletionToken token) => End(token, Command.EnableProtectedSession);

        /// <summary>
        /// A string password is reduced to its UTF-8 bytes and sent through the byte array
        /// overload.
        /// </summary>
        public CompletionToken BeginWriteAccessLevel(AccessLevel level, string password, Action<CompletionToken> callback = null) => BeginWriteAccessLevel(level, Encoding.UTF8.GetBytes(password), callback);
        public CompletionToken BeginWriteAccessLevel(AccessLevel level, byte[] key, Action<CompletionToken> callback = null) => Send(Command.WriteAccessLevel, callback, Pack(level, key));
        public void EndWriteAccessLevel(CompletionToken token) => End(token, Command.WriteAccessLevel);

        public CompletionToken BeginReadAccessLevel(Action<CompletionToken> callback = null) => Send(Command.ReadAccessLevel, callback);
        public void EndReadAccessLevel(CompletionToken token, out AccessLevel level)
        {
            level = (AccessLevel)End(token, Command.ReadAccessLevel).ReadByte();
        }

        /// <summary>
        /// Passwords go out as WriteAccessKey, so EndWriteAccessPassword and EndWriteAccessKey
        /// accept each other's tokens.
        /// </summary>
        public CompletionToken BeginWriteAccessPassword(AccessLevel level, string password, Action<CompletionToken> callback = null) => BeginWriteAccessKey(level, Encoding.UTF8.GetBytes(password), callback);
        public void EndWriteAccessPassword(CompletionToken token) => EndWriteAccessKey(token);

        public CompletionToken BeginWriteAccessKey(AccessLevel level, byte[] key, Action<CompletionToken> callback = null) => Send(Command.WriteAccessKey, callback, Pack(level, key));
        public void EndWriteAccessKey(CompletionToken token) => End(token, Command.WriteAccessKey);

        #endregion

        #region Power and self tests

        public CompletionToken BeginReadSelfTestInterval(Action<CompletionToken> callback = null) => Send(Command.ReadSelfTestInterval, callback);
        public void EndReadSelfTestInterval(CompletionToken token, out UInt16 minutes)
        {
            minutes = End(token, Command.ReadSelfTestInterval).ReadUInt16();
        }

        public CompletionToken BeginWriteSelfTestInterval(UInt16 minutes, Action<CompletionToken> callback = null) => Send(Command.WriteSelfTestInterval, callback, Pack(minutes));
        public void EndWriteSelfTestInterval(CompletionToken token) => End(token, Command.WriteSelfTestInterval);

        public CompletionToken BeginWriteBatteryTestInterval(UInt16 minutes, Action<CompletionToken> callback = null) => Send(Command.WriteBatteryTestInterval, callback, Pack(minutes));
        public void EndWriteBatteryTestInterval(CompletionToken token) => End(token, Command.WriteBatteryTestInterval);

        public CompletionToken BeginReadBatteryTestInterval(Action<CompletionToken> callback = null) => Send(Command.ReadBatteryTestInterval, callback);
        public void EndReadBatteryTestInterval(CompletionToken token, out UInt16 minutes)
        {
            minutes = End(token, Command.ReadBatteryTestInterval).ReadUInt16();
        }

        /// <summary>
        /// Packed as battery, then millivolts; the read reply likewise gives the battery before the
        /// threshold.
        /// </summary>
        public CompletionToken BeginWriteBatteryLowThreshold(BatteryType battType, UInt16 mV, Action<CompletionToken> callback = null) => Send(Command.WriteBatteryLowThreshold, callback, Pack(battType, mV));
        public void EndWriteBatteryLowThreshold(CompletionToken token) => End(token, Command.WriteBatteryLowThreshold);

        public CompletionToken BeginReadBatteryLowThreshold(BatteryType battType, Action<CompletionToken> callback = null) => Send(Command.ReadBatteryLowThreshold, callback, Pack(battType));
        public void EndReadBatteryLowThreshold(CompletionToken token, out BatteryType battType, out UInt16 mV)
        {
            Reply reply = End(token, Command.ReadBatteryLowThreshold);
            battType = (BatteryType)reply.ReadByte();
            mV = reply.ReadUInt16();
        }

        public CompletionToken BeginReadVoltages(Action<CompletionToken> callback = null) => Send(Command.ReadVoltages, callback);
        public void EndReadVoltages(CompletionToken token, out UInt16 vBat0mv, out UInt16 vBat1mv, out UInt16 vCpumv)
        {
            Reply reply = End(token, Command.ReadVoltages);
            // Three UInt16 millivolt readings in a fixed order: battery 0, battery 1, then CPU.
            vBat0mv = reply.ReadUInt16();
            vBat1mv = reply.ReadUInt16();
            vCpumv = reply.ReadUInt16();
        }

        #endregion

        #region Display

        /// <summary>
        /// Menu ids are packed as they are; which bits come back is decided by each returned mask.
        /// </summary>
        public CompletionToken BeginReadDisplayEnables(MenuIds[] menuIds, Action<CompletionToken> callback = null) => Send(Command.ReadDisplayEnables, callback, Pack(menuIds));
        public void EndReadDisplayEnables(CompletionToken token, out Dictionary<DisplayInformation, bool> enables)
        {
            enables = new Dictionary<DisplayInformation, bool>();
            foreach (DisplayAttributeMapData map in End(token, Command.ReadDisplayEnables).ReadAll<DisplayAttributeMapData>())
            {
                // Each menu record pairs EnableMask, which says which bits are reported, with
                // Enables, which holds their values. Only masked bits produce entries: mask 0x0005
                // with enables 0x0004 gives bit 0 false and bit 2 true, and bit 1 is absent. Shift
                // binds tighter than &, so each test is (value >> bit) & 1.
                for (int bit = 0; bit < 16; bit++)
                {
                    if ((map.EnableMask >> bit & 1) != 0)
                    {
                        enables[new DisplayInformation((MenuIds)map.MenuId, bit)] = (map.Enables >> bit & 1) != 0;
                    }
                }
            }
        }

        public CompletionToken BeginWriteDisplayEnables(Dictionary<DisplayInformation, bool> enables, Action<CompletionToken> callback = null)
        {
            var maps = new Dictionary<MenuIds, DisplayAttributeMapData>();
            foreach (KeyValuePair<DisplayInformation, bool> pair in enables)
            {
                DisplayAttributeMapData map;
                // A menu seen for the first time starts from the default record. The updated
                // record is stored back at the end of each pass, so all entries of one menu merge
                // into one record: {(M,1)=true, (M,3)=false} yields EnableMask 0x000A and Enables
                // 0x0002.
                maps.TryGetValue(pair.Key.MenuId, out map);
                map.MenuId = (byte)pair.Key.MenuId;
                // Every listed bit is set in the mask whether its value is true or false, so a
                // false entry is still sent, with its mask bit set and its enable bit clear.
                map.EnableMask |= (ushort)(1 << pair.Key.EnableBit);
                if (pair.Value)
                {
                    map.Enables |= (ushort)(1 << pair.Key.EnableBit);
                }
                maps[pair.Key.MenuId] = map;
            }
            return Send(Command.WriteDisplayEnables, callback, Pack(maps.Values));
        }
        public void EndWriteDisplayEnables(CompletionToken token) => End(token, Command.WriteDisplayEnables);

        public CompletionToken BeginReadDisplayOptions(Action<CompletionToken> callback = null) => Send(Command.ReadDisplayOptions, callback);
        public void EndReadDisplayOptions(CompletionToken token, out DisplayOptions options)
        {
            Reply reply = End(token, Command.ReadDisplayOptions);
            // CalCoeff is read before AccuracyFactor, the order in which BeginWriteDisplayOptions
            // packs them.
            options = new DisplayOptions { CalCoeff = reply.ReadSingle(), AccuracyFactor = reply.ReadSingle() };
        }

        public CompletionToken BeginWriteDisplayOptions(DisplayOptions options, Action<CompletionToken> callback = null) => Send(Command.WriteDisplayOptions, callback, Pack(options.CalCoeff, options.AccuracyFactor));
        public void EndWriteDisplayOptions(CompletionToken token) => End(token, Command.WriteDisplayOptions);

        public CompletionToken BeginReadBacklightEnable(Action<CompletionToken> callback = null) => Send(Command.ReadBacklightEnable, callback);
        public void EndReadBacklightEnable(CompletionToken token, out bool enabled)
        {
            enabled = End(token, Command.ReadBacklightEnable).ReadBoolean();
        }

        public CompletionToken BeginWriteBacklightEnable(bool enable, Action<CompletionToken> callback = null) => Send(Command.WriteBacklightEnable, callback, Pack(enable));
        public void EndWriteBacklightEnable(CompletionToken token) => End(token, Command.WriteBacklightEnable);

        public CompletionToken BeginReadDisplayTimeout(Action<CompletionToken> callback = null) => Send(Command.ReadDisplayTimeout, callback);
        public void EndReadDisplayTimeout(CompletionToken token, out TimeSpan timeout)
        {
            // The timeout travels as whole seconds in a UInt16.
            timeout = TimeSpan.FromSeconds(End(token, Command.ReadDisplayTimeout).ReadUInt16());
        }

        /// <summary>
        /// The cast truncates fractional seconds, so 90.7 s is sent as 90.
        /// </summary>
        public CompletionToken BeginWriteDisplayTimeout(TimeSpan timeout, Action<CompletionToken> callback = null) => Send(Command.WriteDisplayTimeout, callback, Pack((ushort)timeout.TotalSeconds));
        public void EndWriteDisplayTimeout(CompletionToken token) => End(token, Command.WriteDisplayTimeout);

        public CompletionToken BeginWriteSwitchOnFromButton(bool enable, Action<CompletionToken> callback = null) => Send(Command.WriteSwitchOnFromButton, callback, Pack(enable));
        public void EndWriteSwitchOnFromButton(CompletionToken token) => End(token, Command.WriteSwitchOnFromButton);

        public CompletionToken BeginReadSwitchOnFromButton(Action<CompletionToken> callback = null) => Send(Command.ReadSwitchOnFromButton, callback);
        public void EndReadSwitchOnFromButton(CompletionToken token, out bool enabled)
        {
            enabled = End(token, Command.ReadSwitchOnFromButton).ReadBoolean();
        }

        #endregion

        #region Zones

        public CompletionToken BeginClearZoneMap(Action<CompletionToken> callback = null) => Send(Command.ClearZoneMap, callback);
        public void EndClearZoneMap(CompletionToken token) => End(token, Command.ClearZoneMap);

        public CompletionToken BeginReadPermittedZonesBitmap(Action<CompletionToken> callback = null) => Send(Command.ReadPermittedZonesBitmap, callback);
        public void EndReadPermittedZonesBitmap(CompletionToken token, out byte[] bitmap)
        {
            // The bitmap is all remaining reply bytes, so its length is whatever the EPD sent.
            bitmap = End(token, Command.ReadPermittedZonesBitmap).ReadRest();
        }

        /// <summary>
        /// Reads the bitmap; the End call lists its zones.
        /// </summary>
        public CompletionToken BeginReadPermittedZonesList(Action<CompletionToken> callback = null) => BeginReadPermittedZonesBitmap(callback);
        public void EndReadPermittedZonesList(CompletionToken token, out List<int> zones)
        {
            byte[] bitmap;
            EndReadPermittedZonesBitmap(token, out bitmap);
            // Zone n is bit n % 8 of byte n / 8, least significant bit first. A first byte of 0x05
            // and a second of 0x01 give zones 0, 2 and 8. All 64 zones are tested, so the bitmap
            // must hold at least eight bytes.
            zones = Enumerable.Range(0, ZoneCount).Where(zone => (bitmap[zone / 8] >> (zone % 8) & 1) != 0).ToList();
        }

        public CompletionToken BeginWritePermittedZonesBitmap(byte[] bitmap, Action<CompletionToken> callback = null) => Send(Command.WritePermittedZonesBitmap, callback, Pack(bitmap));
        public void EndWritePermittedZonesBitmap(CompletionToken token) => End(token, Command.WritePermittedZonesBitmap);

        /// <summary>
        /// Lists are sent as they are to their own commands; no bitmap is built here.
        /// </summary>
        public CompletionToken BeginWritePermittedZonesList(List<int> zones, Action<CompletionToken> callback = null) => Send(Command.WritePermittedZonesList, callback, Pack(zones));
        public void EndWritePermittedZonesList(CompletionToken token) => End(token, Command.WritePermittedZonesList);

        public CompletionToken BeginAddPermittedZones(List<int> zones, Action<CompletionToken> callback = null) => Send(Command.AddPermittedZones, callback, Pack(zones));
        public void EndAddPermittedZones(CompletionToken token) => End(token, Command.AddPermittedZones);

        public CompletionToken BeginRemovePermittedZones(List<int> zones, Action<CompletionToken> callback = null) => Send(Command.RemovePermittedZones, callback, Pack(zones));
        public void EndRemovePermittedZones(CompletionToken token) => End(token, Command.RemovePermittedZones);

        public CompletionToken BeginReadIsZonePermitted(int zone, Action<CompletionToken> callback = null) => Send(Command.ReadIsZonePermitted, callback, Pack(zone));
        public void EndReadIsZonePermitted(CompletionToken token, out bool permitted)
        {
            permitted = End(token, Command.ReadIsZonePermitted).ReadBoolean();
        }

        #endregion

        #region Memory

        /// <summary>
        /// The address is packed as a UInt16 and the length as a byte, so one read asks for at most
        /// 255 bytes.
        /// </summary>
        public CompletionToken BeginReadEEProm(UInt16 address, byte length, Action<CompletionToken> callback = null) => Send(Command.ReadEEProm, callback, Pack(address, length));
        public void EndReadEEProm(CompletionToken token, out UInt16 address, out byte[] data)
        {
            data = Block(End(token, Command.ReadEEProm), out address);
        }

        public CompletionToken BeginWriteEEProm(UInt16 address, byte[] data, Action<CompletionToken> callback = null) => Send(Command.WriteEEProm, callback, Pack(address, data));
        public void EndWriteEEProm(CompletionToken token)
        {
            // The reply's first UInt16 is taken as the number of bytes written. A count of 0 is
            // reported as PayloadTooBig, and any other count passes.
            if (End(token, Command.WriteEEProm).ReadUInt16() == 0)
            {
                throw new EpdException(DllReturnCode.PayloadTooBig, "The EPD wrote 0 bytes: the block is larger than it accepts.");
            }
        }

        public CompletionToken BeginReadScratchpad(UInt16 address, UInt16 length, Action<CompletionToken> callback = null) => Send(Command.ReadScratchpad, callback, Pack(address, length));
        public void EndReadScratchpad(CompletionToken token, out UInt16 address, out byte[] data)
        {
            data = Block(End(token, Command.ReadScratchpad), out address);
        }

        public CompletionToken BeginWriteScratchpad(UInt16 address, byte[] data, Action<CompletionToken> callback = null) => Send(Command.WriteScratchpad, callback, Pack(address, data));
        public void EndWriteScratchpad(CompletionToken token) => End(token, Command.WriteScratchpad);

        /// <summary>
        /// The fill byte defaults to 0xFF when none is given.
        /// </summary>
        public CompletionToken BeginClearScratchpad(byte fillChar = 0xFF, Action<CompletionToken> callback = null) => Send(Command.ClearScratchpad, callback, Pack(fillChar));
        public void EndClearScratchpad(CompletionToken token) => End(token, Command.ClearScratchpad);

        public CompletionToken BeginReadScratchpadSize(Action<CompletionToken> callback = null) => Send(Command.ReadScratchpadSize, callback);
        public void EndReadScratchpadSize(CompletionToken token, out UInt16 size)
        {
            size = End(token, Command.ReadScratchpadSize).ReadUInt16();
        }

        /// <summary>
        /// A block of memory as the EPD returns it: its address, then its bytes.
        /// </summary>
        private static byte[] Block(Reply reply, out UInt16 address)
        {
            // Shared by EEPROM and scratchpad reads, so both report the address found in the reply
            // rather than the one passed to Begin.
            address = reply.ReadUInt16();
            return reply.ReadRest();
        }

        #endregion

        #region Logs

        public CompletionToken BeginReadDoseProfile(Action<CompletionToken> callback = null) => Send(Command.ReadDoseProfile, callback);
        public void EndReadDoseProfile(CompletionToken token, out DoseProfileRecordBase[] profile)
        {
            Reply reply = End(token, Command.ReadDoseProfile);
            // The profile starts with a clock reading, and each record's TimeStamp is added to its
            // Native value: with Native 1000, a record stamped 60 is placed at At(1060).
            EpdTime start = reply.ReadTime();
            // Only tokens from BeginReadDoseProfileByTime carry a two-element window. Other tokens
            // have no state, so the cast yields null and every record is kept. Both window bounds
            // are inclusive.
            var window = token.State as DateTime[];
            profile = reply.ReadAll<MK3DoseProfileRecord>().Select(record => Record(record, start.At(start.Native + (uint)record.TimeStamp)))
                .Where(record => window == null || (record.Time.Utc >= window[0] && record.Time.Utc <= window[1])).ToArray();
        }

        /// <summary>
        /// The value is read as a dose only for Dose records; other records carry event info.
        /// </summary>
        private static DoseProfileRecordBase Record(MK3DoseProfileRecord record, IEpdTime time)
        {
            DoseProfileRecordBase result;
            if (record.RecordType == (byte)DoseProfileRecordId.Dose)
            {
                // BitConverter reads the first four bytes of Value in the machine's byte order, as
                // a float for Dose records and as a UInt32 otherwise.
                result = new DoseProfileDoseRecord { Dose = BitConverter.ToSingle(record.Value, 0) };
            }
            else
            {
                result = new DoseProfileEventRecord { Info = BitConverter.ToUInt32(record.Value, 0) };
            }
            // RecordType and MeasurandId are cast straight from the raw bytes; a value with no
            // matching enum member still converts.
            result.RecordType = (DoseProfileRecordId)record.RecordType;
            result.MeasurandId = (MeasurementId)record.MeasurandId;
            result.Time = time;
            return result;
        }

        /// <summary>
        /// Reads the whole profile in UTC; the End call keeps the records inside the window.
        /// </summary>
        public CompletionToken BeginReadDoseProfileByTime(DateTime startTime, DateTime endTime, Action<CompletionToken> callback = null) => Send(Command.ReadDoseProfile, callback, null, new[] { EpdTime.ToUtc(startTime), EpdTime.ToUtc(endTime) });
        /// <summary>
        /// Both Begin overloads use the ReadDoseProfile command, so either End accepts either
        /// token. A plain profile token ended here returns every record.
        /// </summary>
        public void EndReadDoseProfileByTime(CompletionToken token, out DoseProfileRecordBase[] profile) => EndReadDoseProfile(token, out profile);

        public CompletionToken BeginWriteDoseProfileInterval(UInt16 interval, Action<CompletionToken> callback = null) => Send(Command.WriteDoseProfileInterval, callback, Pack(interval));
        public void EndWriteDoseProfileInterval(CompletionToken token) => End(token, Command.WriteDoseProfileInterval);

        public CompletionToken BeginReadDoseProfileInterval(Action<CompletionToken> callback = null) => Send(Command.ReadDoseProfileInterval, callback);
        public void EndReadDoseProfileInterval(CompletionToken token, out UInt16 interval)
        {
            interval = End(token, Command.ReadDoseProfileInterval).ReadUInt16();
        }

        /// <summary>
        /// With no arguments, the request asks for index 0 and count ushort.MaxValue, the largest
        /// count the field holds. The other overload widens its byte arguments into the same two
        /// UInt16 fields.
        /// </summary>
        public CompletionToken BeginReadEventLog(Action<CompletionToken> callback = null) => Send(Command.ReadEventLog, callback, Pack((ushort)0, ushort.MaxValue));
        public CompletionToken BeginReadEventLog(byte index, byte count, Action<CompletionToken> callback = null) => Send(Command.ReadEventLog, callback, Pack((ushort)index, (ushort)count));
        public void EndReadEventLog(CompletionToken token, out EventLogEntry[] logs)
        {
            Reply reply = End(token, Command.ReadEventLog);
            // As with peak rates, each entry's raw timestamp becomes an IEpdTime through the clock
            // at the head of the reply.
            EpdTime clock = reply.ReadTime();
            logs = Array.ConvertAll(reply.ReadAll<EventLog>(), e => new EventLogEntry { EventId = (DoseProfileEventId)e.eventId, Info = e.info, Time = clock.At(e.timestamp) });
        }

        #endregion

        #region MK2 Mode

        public CompletionToken BeginReadCalibrationData(Action<CompletionToken> callback = null) => Send(Command.ReadCalibrationData, callback);
        public void EndReadCalibrationData(CompletionToken token, out DetectorThreshold[] thresholds, out CalFactor[] sensitivities)
        {
            Reply reply = End(token, Command.ReadCalibrationData);
            // The reply holds a UInt16 count, that many threshold records, and then sensitivity
            // records for the rest. The count is read as the argument, so the threshold read stops
            // in the right place.
            thresholds = Thresholds(reply.ReadAll<DetectorThresholdData>(reply.ReadUInt16()));
            sensitivities = Factors(reply.ReadAll<CalSensitivity>());
        }

        /// <summary>
        /// Each AlarmThresholds goes through ToWire, which limits every set to four thresholds.
        /// </summary>
        public CompletionToken BeginWriteMk2AlarmThresholds(AlarmThresholds[] thresholds, Action<CompletionToken> callback = null) => Send(Command.WriteAlarmThresholds, callback, Pack(thresholds.Select(ToWire)));
        public void EndWriteMk2AlarmThresholds(CompletionToken token) => End(token, Command.WriteAlarmThresholds);

        public CompletionToken BeginWriteMk2DetectorThresholds(DetectorThreshold[] thresholds, Action<CompletionToken> callback = null) => Send(Command.WriteMk2DetectorThresholds, callback, Pack(Array.ConvertAll(thresholds, t => new DetectorThresholdData { counterId = t.Id, value = t.Value })));
        public void EndWriteMk2DetectorThresholds(CompletionToken token) => End(token, Command.WriteMk2DetectorThresholds);

        public CompletionToken BeginWriteMk2Sensitivities(CalFactor[] sensitivities, Action<CompletionToken> callback = null) => Send(Command.WriteMk2Sensitivities, callback, Pack(Sensitivities(sensitivities)));
        public void EndWriteMk2Sensitivities(CompletionToken token) => End(token, Command.WriteMk2Sensitivities);

        public CompletionToken BeginReadTelemetryMode(Action<CompletionToken> callback = null) => Send(Command.ReadTelemetryMode, callback);
        public void EndReadTelemetryMode(CompletionToken token, out byte mode)
        {
            // Only the operating mode is kept from the telemetry configuration record; the write
            // side sends that single byte.
            mode = End(token, Command.ReadTelemetryMode).Read<TeleAdvConfig>().operatingMode;
        }

        public CompletionToken BeginWriteTelemetryMode(byte mode, Action<CompletionToken> callback = null) => Send(Command.WriteTelemetryMode, callback, Pack(mode));
        public void EndWriteTelemetryMode(CompletionToken token) => End(token, Command.WriteTelemetryMode);

        /// <summary>
        /// The manufacturer password is a UInt32, not the byte or string keys used by
        /// BeginWriteAccessLevel.
        /// </summary>
        public CompletionToken BeginMfrLogin(uint password, Action<CompletionToken> callback = null) => Send(Command.MfrLogin, callback, Pack(password));
        public void EndMfrLogin(CompletionToken token) => End(token, Command.MfrLogin);

        #endregion
    }
}
