using System;

namespace Reader3Managed.Common
{
    /* IMPLEMENTATION OF THIS INTERFACE MUST BE ASYNC. METHODS OF 
     * THIS INTERFACE MUST BE ASYNC.
     * THE APP MUST NOT BLOCK DUE TO AN IMMEDIATE RETURN. 
     * THE APP MUST NOT BLOCK DUE TO CALLING END-ABLE FUNCTION.
     * APP IS NOT SUPPOSED TO CALL ENDX FUNCTION MULTIPLE TIMES 
     * ON SAME TOKEN.
     * APP MUST CALL ENDX FUNCTION TO AVOID RESOURCE LEAK.
     */
    public interface IEpdInterface
    {

        /// <summary>
        /// Sets logging for this one epd only. IEpdStack.LogLevel sets it for the whole stack and
        /// documents a range of 0 to 6.
        /// </summary>
        void SetDllLogLevel(UInt32 level);
        /// <summary>
        /// Connected, Disconnected and IEpdStack.EpdRemoved all carry ConnectEventArgs, so one
        /// handler signature serves all three.
        /// </summary>
        event EventHandler<ConnectEventArgs> Connected;

        /// <summary>
        /// Being disconnected does not release this object. It still has to go back through
        /// IEpdStack.ReleaseEpd, or the stack refuses to close or reopen the port.
        /// </summary>
        event EventHandler<ConnectEventArgs> Disconnected;

        /// <summary>
        /// Blocking. Connect to the epd. It should be called 
        /// after epd is discovered and made available.
        /// </summary>
        void Connect(bool wait = false);

        /// <summary>
        /// Blocking. Disconnect the epd. It should be called first when 
        /// device removal event is received from the stack
        /// </summary>
        void Disconnect();


        /// <summary>
        /// Blocking. Disconnect the epd and make it beep to it's alarm configuration.
        /// </summary>
        void Disconnect(AlarmConfiguration sound, TimeSpan duration);


        /// <summary>
        /// Ensure all writes are saved externally
        /// e.g for EER5 this will wait until the EEPROM is written.
        /// For MMGR this function does nothing.
        /// </summary>
        void Commit();


        #region Synchronized wrappers for Api able functions
        /* Wrapper functions for Api able function.
         * These function will wait for command to complete
         */
        /// <summary>
        /// Read detector rtc.
        /// </summary>
        CompletionToken BeginReadRealTimeClock(Action<CompletionToken> callback = null);
        /// <summary>
        /// Each End method takes the token from its matching Begin and must be called exactly once
        /// for that token, or resources leak. Results arrive only through the out parameters.
        /// Untrusted on the returned time flags a clock whose battery failed.
        /// </summary>
        void EndReadRealTimeClock(CompletionToken token, out IEpdTime rtc);
        /// <summary>
        /// Read snapshot of all the counters. Pre-set it to a value then wait for the response, timeout if no response after some timeout given in the results
        /// </summary>
        CompletionToken BeginReadCounters(CounterId[] counterIds, Action<CompletionToken> callback = null);

        /// <param name="secondsSinceBaseline">
        /// Count of time between the baseline timestamp and the counter snapshot retrieval timestamp in seconds,
        /// saturates at <c>UInt32.MaxValue</c>
        /// which is roughly 136 years.
        /// </param>
        void EndReadCounters(CompletionToken token, out CounterData[] counts,
                           out IEpdTime utc, out UInt32 secondsSinceBaseline);

        /// <summary>
        /// Read baseline counters
        /// </summary>
        CompletionToken BeginReadBaselineCounters(Action<CompletionToken> callback = null);

        /// <summary>
        /// Dose since the baseline comes from subtracting these counts, per counter id, from a
        /// fresh EndReadCounters result. For example, 1500 counts now against a baseline of 1200
        /// leaves 300, and over a secondsSinceBaseline of 600 that is 0.5 counts per second.
        /// </summary>
        void EndReadBaselineCounters(CompletionToken token,
            out CounterData[] counts, out IEpdTime timestamp);

        /// <summary>
        /// saves the current counters to the "baseline" memory within
        /// the instrument. This allows easy subtraction of the baseline
        /// from the current counters when calculating dose.
        /// </summary>
        CompletionToken BeginWriteBaselineCounters(Action<CompletionToken> callback = null);
        /// <summary>
        /// Replaces the previous baseline, so differences and secondsSinceBaseline from later
        /// counter reads are measured from this snapshot onward.
        /// </summary>
        void EndWriteBaselineCounters(CompletionToken token);

        /// <summary>
        /// starts (or restarts ) the instrument's internal counter testing hardware.
        /// </summary>
        CompletionToken BeginDetectorTestStart(Action<CompletionToken> callback = null);
        void EndDetectorTestStart(CompletionToken token);


        /// <summary>
        /// Reads the interval which defines how often the detector and 
        /// batteries are tested for correct operation.
        /// </summary>
        CompletionToken BeginReadSelfTestInterval(Action<CompletionToken> callback = null);
        /// <summary>
        /// The interval is a UInt16 count of minutes, so the longest setting is 65535 minutes,
        /// about 45.5 days.
        /// </summary>
        void EndReadSelfTestInterval(CompletionToken token, out UInt16 minutes);

        /// <summary>
        /// Writes the interval which defines how often the detector and batteries
        /// are tested for correct operation.
        /// </summary>
        CompletionToken BeginWriteSelfTestInterval(
            UInt16 minutes, Action<CompletionToken> callback = null);
        void EndWriteSelfTestInterval(CompletionToken token);


        /// <summary>
        /// Sets the chirp detector sensitivity.
        /// </summary>
        CompletionToken BeginWriteChirpSensitivity(
            float sensitivity, Action<CompletionToken> callback = null);
        void EndWriteChirpSensitivity(CompletionToken token);

        /// <summary>
        /// Get the currently configured chirp detector sensitivity.
        /// </summary>
        CompletionToken BeginReadChirpSensitivity(Action<CompletionToken> callback = null);
        void EndReadChirpSensitivity(CompletionToken token, out float sensitivity);







        /// <summary>
        /// Reads the conversion factors from CPS to uSv/hr and from uSv/hr to uSv.
        /// </summary>
        CompletionToken BeginReadSensitivities(
            SensitivityId[] sensIds, Action<CompletionToken> callback = null);
        /// <summary>
        /// Results are per SensitivityId. As an example of the first conversion, a factor of 0.02
        /// uSv/hr per count per second turns 50 counts per second into 1 uSv/hr.
        /// </summary>
        void EndReadSensitivities(CompletionToken token, out CalFactor[] sensitivities);

        /// <summary>
        /// The call to write the sensitivity coefficients to the EPD.
        /// It is turned off for Reader 3*.
        /// </summary>
        CompletionToken BeginWriteSensitivities(
            CalFactor[] sensitivities, Action<CompletionToken> callback = null);

        void EndWriteSensitivities(CompletionToken token);



        /// <summary>
        /// Detector thresholds are maximum CPS value for each detector
        /// counter beyond which the detector is considered faulty and
        /// typically the EPD will show a fault status condition.
        /// This readis the detector thresholds of the counters defined
        /// with counting ids.
        /// </summary>
        CompletionToken BeginReadDetectorThresholds(
            CounterId[] counterIds, Action<CompletionToken> callback = null);
        /// <summary>
        /// A counter whose counts per second rise past its threshold is treated as faulty, which
        /// shows as the fault status that BeginClearFaultStatus clears.
        /// </summary>
        void EndReadDetectorThresholds(
            CompletionToken token, out DetectorThreshold[] thresholds);


        /// <summary>
        /// call to write factory calibration date.
        /// </summary>
        CompletionToken BeginWriteFactoryCalDate(DateTime set, Action<CompletionToken> callback = null);
        /// <summary>
        /// The read side returns this date as utc, so pass a DateTime in UTC to keep writes and
        /// reads in the same kind.
        /// </summary>
        void EndWriteFactoryCalDate(CompletionToken token);

        /// <summary>
        /// Call to Read factory calibration date.
        /// </summary>
        CompletionToken BeginReadFactoryCalDate(Action<CompletionToken> callback = null);
        void EndReadFactoryCalDate(CompletionToken token, out DateTime utc);


        /// <summary>
        /// Schedule next calibration. When set to not-in-future,EPD will show 
        /// an alarm. It will also display reminder before it.
        /// </summary>
        CompletionToken BeginWriteCalDueDate(DateTime date, Action<CompletionToken> callback = null);
        /// <summary>
        /// The value is read back as dueDateUtc, so pass a UTC date here as well.
        /// </summary>
        void EndWriteCalDueDate(CompletionToken token);

        /// <summary>
        /// Call to read due date for calibration
        /// </summary>
        CompletionToken BeginReadCalDueDate(Action<CompletionToken> callback = null);
        void EndReadCalDueDate(CompletionToken token, out DateTime dueDateUtc);

        CompletionToken BeginWriteGoldenFlag(bool state, Action<CompletionToken> callback = null);
        void EndWriteGoldenFlag(CompletionToken token);

        /// <summary>
        /// Reads calibration gain correction from EPD
        /// </summary>
        CompletionToken BeginReadGains(
            SensitivityId[] ids, Action<CompletionToken> callback = null);
        /// <summary>
        /// Gains use the same SensitivityId keys as BeginReadSensitivities, so one id list can
        /// drive both reads.
        /// </summary>
        void EndReadGains(CompletionToken token, out CalFactor[] gains);

        /// <summary>
        /// Writes calibration gain corrections to EPD
        /// </summary>
        CompletionToken BeginWriteGains(CalFactor[] gains, Action<CompletionToken> callback = null);
        void EndWriteGains(CompletionToken token);


        /// <summary>
        /// Read dose values
        /// </summary>
        CompletionToken BeginReadDoses(
            MeasurementId[] ids, Action<CompletionToken> callback = null);
        /// <summary>
        /// BeginWriteReturnForReadTime chooses whether utc is device clock time or time supplied by
        /// the SDK.
        /// </summary>
        void EndReadDoses(CompletionToken token, out DoseValue[] doses, out IEpdTime utc);

        /* Just to name the function better */
        /// <summary>
        /// Synonym of BeginReadDoses
        /// </summary>
        CompletionToken BeginReadTotalDoses(
            MeasurementId[] ids, Action<CompletionToken> callback = null);

        /// <summary>
        /// Synonym of EndReadDoses
        /// </summary>
        void EndReadTotalDoses(CompletionToken token,
            out DoseValue[] doses, out IEpdTime utc);

        /// <summary>
        /// Clears all the dose. <see cref="BeginClearTotalDose"/>
        /// </summary>
        CompletionToken BeginClearDose(Action<CompletionToken> callback = null);
        /// <summary>
        /// When dose writes are disabled through BeginWriteDoseWriteEnable, the device is meant to
        /// refuse clearing as well as adjusting dose.
        /// </summary>
        void EndClearDose(CompletionToken token);

        /// <summary>
        /// Clears total doses. <see cref="BeginClearDose"/>
        /// </summary>
        CompletionToken BeginClearTotalDose(Action<CompletionToken> callback = null);
        void EndClearTotalDose(CompletionToken token);

        /// <summary>
        /// Clear peak dose rates available with Reader
        /// </summary>
        CompletionToken BeginClearPeakRates(Action<CompletionToken> callback = null);
        /// <summary>
        /// Peak rates can only be read and cleared, never written, so this is the only way to reset
        /// what BeginReadPeakRates returns.
        /// </summary>
        void EndClearPeakRates(CompletionToken token);


        /// <summary>
        /// Set the dose values
        /// </summary>
        CompletionToken BeginWriteDoses(DoseValue[] doses,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Subject to the same dose write enable as the clear commands above.
        /// </summary>
        void EndWriteDoses(CompletionToken token);

        /// <summary>
        /// Synonym of BeginWriteDoses
        /// </summary>
        CompletionToken BeginWriteTotalDoses(DoseValue[] doses,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Same operation as EndWriteDoses. A change to one path must be mirrored in the other.
        /// </summary>
        void EndWriteTotalDoses(CompletionToken token);

        /// <summary>
        /// Call to Read dose rate values
        /// </summary>
        CompletionToken BeginReadRates(MeasurementId[] ids,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Uses the same id type and result type as EndReadDoses, so doses and rates can be read
        /// for one MeasurementId set.
        /// </summary>
        void EndReadRates(CompletionToken token, out DoseValue[] rates, out IEpdTime utc);
        

        /// <summary>
        /// Read peak dose rate. Readonly.
        /// </summary>
        CompletionToken BeginReadPeakRates(MeasurementId[] ids,
            Action<CompletionToken> callback = null);

        void EndReadPeakRates(
            CompletionToken token, out PeakDoseRate[] rates);


        /// <summary>
        /// Read quality data
        /// </summary>
        CompletionToken BeginReadQualityData(Action<CompletionToken> callback = null);
        void EndReadQualityData(CompletionToken token, out Mk3DoseQuality quality);


        /// <summary>
        /// Reads the alarm thresholds of an instrument by MeasurementId
        /// <returns>Always returns a list containing the five thresholds as read
        /// from the instrument. If the instrument doesn't respond in time 
        /// a blank <see cref="AlarmThresholds"/> object will be returned.</returns>
        /// </summary>
        CompletionToken BeginReadAlarmThresholds(MeasurementId measId,
            AlarmThresholdId[] thresholdIds, Action<CompletionToken> callback = null);
        /// <summary>
        /// A timeout yields a blank AlarmThresholds rather than a failure. Check for a blank result
        /// before treating its values as the device's thresholds.
        /// </summary>
        void EndReadAlarmThresholds(
            CompletionToken token, out AlarmThresholds thresholds);


        /// <summary>
        /// Writes the alarm thresholds of given MeasurementId
        /// </summary>
        CompletionToken BeginWriteAlarmThresholds(
            AlarmThresholds thresholds, Action<CompletionToken> callback = null);
        /// <summary>
        /// There is no MeasurementId parameter, so the target measurement is whatever the
        /// thresholds object names. Reading the object first keeps that pairing intact.
        /// </summary>
        void EndWriteAlarmThresholds(CompletionToken token);


        /// <summary>
        /// Reads the alarm thresholds for rate off percentage along with the dose rate alarms.
        /// A blank <see cref="Mk3RateOffPercentage"/> object will be returned
        /// if the id is unknown or is not supported on this device..
        /// </summary>
        CompletionToken BeginReadRateOffPercentage(MeasurementId[] measIds,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Unknown or unsupported ids also give blank entries, so a blank entry does not show that
        /// the device answered with zero.
        /// </summary>
        void EndReadRateOffPercentage(
            CompletionToken token, out Mk3RateOffPercentage[] thresholds);

        /// <summary>
        /// Writes the alarm thresholds for rate off percentage along with the dose rate alarms
        /// </summary>
        CompletionToken BeginWriteRateOffPercentage(
            Mk3RateOffPercentage[] thresholds, Action<CompletionToken> callback = null);
        void EndWriteRateOffPercentage(CompletionToken token);


        /// <summary>
        /// Write EPD OnOff State 
        /// </summary>
        CompletionToken BeginWriteEpdOnOffState(bool onState,
            Action<CompletionToken> callback = null);
        void EndWriteEpdOnOffState(CompletionToken token);


        /// <summary>
        /// Read status of EPD
        /// </summary>
        CompletionToken BeginReadStatus(Action<CompletionToken> callback = null);
        void EndReadStatus(CompletionToken token, out EpdStatus status);


        /// <summary>
        /// Clear fault status bit. Does not clear ALARM STATUS bit
        /// </summary>
        CompletionToken BeginClearFaultStatus(Action<CompletionToken> callback = null);
        void EndClearFaultStatus(CompletionToken token);

        /// <summary>
        /// Clear latched alarm status bit. Does not clear FAULT STATUS bit
        /// </summary>
        CompletionToken BeginClearLatchedAlarms(Action<CompletionToken> callback = null);
        void EndClearLatchedAlarms(CompletionToken token);

        /// <summary>
        /// Clear latched alarm and fault status bit
        /// </summary>
        CompletionToken BeginClearAllStatus(Action<CompletionToken> callback = null);
        /// <summary>
        /// Covers both bits in one command. Each of the two single clears above leaves the other
        /// bit alone.
        /// </summary>
        void EndClearAllStatus(CompletionToken token);



        /// <summary>
        /// Reads all the identification data available from the EPD
        /// in a single function call.
        /// </summary>
        CompletionToken BeginReadEpdIdentities(Action<CompletionToken> callback = null);
        /// <summary>
        /// Bundles what EndReadEpdSerialNum, EndReadEpdType, EndReadCapabilities, EndReadMarkNumber
        /// and EndReadFirmwareVersion return one at a time. vcsRev has no single reader of its own.
        /// </summary>
        void EndReadEpdIdentities(CompletionToken token,
            out UInt32 epdId,
            out EpdType epdType,
            out UInt32 capabilites,
            out Version markNumber,
            out Version firmwareVersion,
            out string vcsRev);


        /// <summary>
        /// Writes the ESN to the instrument.
        /// </summary>
        CompletionToken BeginWriteEpdSerialNumber(UInt32 epdId,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// This is the ESN later returned by EndReadEpdSerialNum, and as epdId by
        /// EndReadEpdIdentities.
        /// </summary>
        void EndWriteEpdSerialNumber(CompletionToken token);

         /// <summary>
        ///  Reads the ESN from the instrument.
        /// </summary>
        CompletionToken BeginReadEpdSerialNum(
            Action<CompletionToken> callback = null);
        void EndReadEpdSerialNum(CompletionToken token, out UInt32 epdId);

        /// <summary>
        /// Returns information about the specific features enabled
        /// for this instrument.
        /// </summary>
        CompletionToken BeginReadCapabilities(
            Action<CompletionToken> callback = null);
        void EndReadCapabilities(CompletionToken token, out UInt32 capabilities);

        /// <summary>
        /// Returns the mark number of EPD
        /// </summary>
        CompletionToken BeginReadMarkNumber(
            Action<CompletionToken> callback = null);
        void EndReadMarkNumber(
            CompletionToken token, out Version markNumber);

        /// <summary>
        /// Returns the device type
        /// </summary>
        CompletionToken BeginReadEpdType(
            Action<CompletionToken> callback = null);
        void EndReadEpdType(CompletionToken token, out EpdType epdType);

        /// <summary>
        /// Reads the firmware version
        /// </summary>
        CompletionToken BeginReadFirmwareVersion(
            Action<CompletionToken> callback = null);
        void EndReadFirmwareVersion(
            CompletionToken token, out Version version);


        /// <summary>
        /// Mark the given EPD as issued. Typically writes a bit to a status register.
        /// </summary>
        CompletionToken BeginIssueEPD(Action<CompletionToken> callback = null);
        void EndIssueEPD(CompletionToken token);

        /// <summary>
        /// Mark the given EPD as not in use. Typically clears a bit to a status register.
        /// </summary>
        CompletionToken BeginDeissueEPD(Action<CompletionToken> callback = null);
        void EndDeissueEPD(CompletionToken token);



        /// <summary>
        /// Query wearer info. Wearer info (SIN, case id only accessible to admin)
        /// </summary>
        CompletionToken BeginReadWearerId(WearerIdType type,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// The type is returned with the text, so a shared callback can tell which wearer field a
        /// completed read holds. Reading SIN or case id first needs admin access from
        /// BeginWriteAccessLevel.
        /// </summary>
        void EndReadWearerId(
            CompletionToken token, out string wearer, out WearerIdType type);

        /// <summary>
        /// Writes Wearer Identification - Wearer Info accessible to either admin or user in protected session
        /// </summary>
        CompletionToken BeginWriteWearerId(WearerIdType type, string wearer,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Needs admin access, or user access with BeginEnableProtectedSession turned on.
        /// </summary>
        void EndWriteWearerId(CompletionToken token);

        /// <summary>
        /// Controls whether or not the EPD accepts dose value write commands.
        /// This is mainly for workplace use when an instrument is being used to 
        /// monitor the worker's dose and the employer does not want them to be 
        /// able to adjust or clear dose.
        /// By default the option is ON for SA3s and OFF for EER5s
        /// </summary>
        /// <param name="enabled">Boolean value where
        /// <c>true</c> will allow writes to the EPD
        /// <c>false</c> will prevent writes to EPD</param>
        CompletionToken BeginWriteDoseWriteEnable(bool enabled,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Defaults differ between SA3 and EER5, so read EpdType rather than assume the starting
        /// state.
        /// </summary>
        void EndWriteDoseWriteEnable(CompletionToken token);


        /// <summary>
        /// Defines which measurement set cleared on Switch On
        /// </summary>
        /// <param name="enabled">
        /// <c>true</c> Clears all measurements,
        /// <c>false</c> Clears just the daily dose</param>
        CompletionToken BeginWriteClearDoseOnSwitchOn(bool enabled,
            Action<CompletionToken> callback = null);
        void EndWriteClearDoseOnSwitchOn(CompletionToken token);


        /// <summary>
        /// Defines whether to send the timestamp on next read.
        /// </summary>
        /// <param name="enabled">
        /// <c>true</c> Data time stamp will be in RTC time,
        /// <c>false</c> SDK provided time will be returned.</param>
        CompletionToken BeginWriteReturnForReadTime(bool enabled, DateTime utc,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// The enabled flag decides the source of later read timestamps, such as utc from
        /// EndReadDoses.
        /// </summary>
        void EndWriteReturnForReadTime(CompletionToken token);

        /// <summary>
        /// Reads whether to send timestamp on next read.
        /// </summary>
        CompletionToken BeginReadReturnForReadTime(
            Action<CompletionToken> callback = null);
        void EndReadReturnForReadTime(CompletionToken token,
            out bool enabled, out DateTime utc);


        /// <summary>
        /// Reads the configured alarms.
        /// Use lis as empty for 1 chunk read.
        /// Use il as list to skip chunks.
        /// </summary>
        CompletionToken BeginReadAlarmConfiguration(
            System.Collections.Generic.List<AlarmConfigIdentifier>
            requestedIds,
            Action<CompletionToken> callback = null);
        void EndReadAlarmConfiguration(CompletionToken token,
            out AlarmConfiguration[] alarmConfigs);


        /// <summary>
        /// Takes the same AlarmConfiguration type that EndReadAlarmConfiguration returns and that
        /// Disconnect uses to choose the beep. Entries read can therefore be written back or played
        /// directly.
        /// </summary>
        CompletionToken BeginWriteAlarmConfiguration(AlarmConfiguration[] alarmConfigs,
            Action<CompletionToken> callback = null);
        void EndWriteAlarmConfiguration(CompletionToken token);



        /// <summary>
        /// returns Dose Profiles
        /// </summary>
        CompletionToken BeginReadDoseProfile(Action<CompletionToken> callback = null);
        void EndReadDoseProfile(CompletionToken token,
            out DoseProfileRecordBase[] profile);


        /// <summary>
        /// <para>
        /// For Window based time zone users, this functions results in calling ReadDoseProfile
        /// with Utc
        /// </para>
        /// <para>
        /// For POSIX TZ # based users, has to iterate through the profiles in local time.
        /// Converts the time back to local after writing the profile.
        /// Kludge use if zones on user OS is changed on the fly. Most users wont have it.
        /// </para>
        /// </summary>
        CompletionToken BeginReadDoseProfileByTime(
            DateTime startTime, DateTime endTime,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// For Windows time zone users the read runs in UTC, so pass startTime and endTime in UTC
        /// on that path.
        /// </summary>
        void EndReadDoseProfileByTime(CompletionToken token,
            out DoseProfileRecordBase[] profile);


        /// <summary>
        /// Writes the dose profile interval.
        /// </summary>
        CompletionToken BeginWriteDoseProfileInterval(UInt16 interval,
            Action<CompletionToken> callback = null);
        void EndWriteDoseProfileInterval(CompletionToken token);


        /// <summary>
        /// Reads the dose profile interval.
        /// </summary>
        CompletionToken BeginReadDoseProfileInterval(
            Action<CompletionToken> callback = null);
        void EndReadDoseProfileInterval(CompletionToken token,
            out UInt16 interval);


        /// <summary>
        /// Reads complete event log.
        /// </summary>
        CompletionToken BeginReadEventLog(Action<CompletionToken> callback = null);

        /// <summary>
        /// Reads some of event log
        /// </summary>
        /// <include file=".\WrapperDocs.xml" 
        /// path='docs/WrapperFunction[@name="BeginReadEventLog"]/*'/>
        CompletionToken BeginReadEventLog(byte index, byte count,
            Action<CompletionToken> callback = null);

        /// <summary>
        /// Both BeginReadEventLog overloads end here. The partial form takes a byte index and a
        /// byte count, so one call asks for at most 255 entries, starting at an index from 0 to
        /// 255.
        /// </summary>
        void EndReadEventLog(CompletionToken token,
            out EventLogEntry[] logs);

        /// <summary>
        /// <para>Reads a block from the scratchpad area of EEPROM region.</para>
        /// </summary>
        CompletionToken BeginReadScratchpad(UInt16 address, UInt16 length,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// The address comes back with the data, so a shared callback can place each block when
        /// several reads are outstanding.
        /// </summary>
        void EndReadScratchpad(CompletionToken token,
            out UInt16 address, out byte[] data);

        /// <summary>
        /// Writes a block into scratch pad area of EEPROM.
        /// </summary>
        CompletionToken BeginWriteScratchpad(UInt16 address,
            byte[] data, Action<CompletionToken> callback = null);
        /// <summary>
        /// Keep address plus data length within the size from EndReadScratchpadSize. With a size of
        /// 512, address 500 leaves room for 12 bytes.
        /// </summary>
        void EndWriteScratchpad(CompletionToken token);


        /// <summary>
        /// Writes one sector of ScratchPad area with filler character.
        /// This is used for EER5 only. Other device does noting when this function is
        /// called
        /// </summary>
        CompletionToken BeginClearScratchpad(byte fillChar = 0xFF,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// fillChar defaults to 0xFF. On devices other than EER5, completing this writes nothing.
        /// </summary>
        void EndClearScratchpad(CompletionToken token);


        /// <summary>
        /// Reads the scratchpad size.
        /// </summary>
        CompletionToken BeginReadScratchpadSize(
            Action<CompletionToken> callback = null);
        void EndReadScratchpadSize(CompletionToken token, out UInt16 size);


        /// <summary>
        /// Changes the access level.
        /// </summary>
        /// <param name="level">Desired access level</param>
        /// <param name="password">Attempt to gain privilege with given password.
        /// password with privilege value of 05 is not allowed and will return error.
        /// </param>
        /// <param name="level">Desired access level</param>
        /// <param name="password">password with given privilege level.
        /// There is no way to write password using SDK. Use reader to write password.</param>
        CompletionToken BeginWriteAccessLevel(
            AccessLevel level, string password,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Byte key form of the password overload above. Both end at EndWriteAccessLevel.
        /// </summary>
        CompletionToken BeginWriteAccessLevel(
            AccessLevel level, byte[] key,
            Action<CompletionToken> callback = null);
        void EndWriteAccessLevel(CompletionToken token);

        /// <summary>
        /// Read the current access level.
        /// </summary>
        CompletionToken BeginReadAccessLevel(
            Action<CompletionToken> callback = null);
        void EndReadAccessLevel(CompletionToken token, out AccessLevel level);

        /// <summary>
        /// Sets the access password. Requires admin privilege
        /// </summary>
        CompletionToken BeginWriteAccessPassword(
            AccessLevel level, string password,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Needs admin level first, gained through BeginWriteAccessLevel.
        /// </summary>
        void EndWriteAccessPassword(CompletionToken token);

        /// <summary>
        /// Sets the access key. Requires admin privilege
        /// </summary>
        CompletionToken BeginWriteAccessKey(
            AccessLevel level, byte[] key,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Byte key counterpart of BeginWriteAccessPassword, matching the byte key
        /// BeginWriteAccessLevel overload.
        /// </summary>
        void EndWriteAccessKey(CompletionToken token);



        /// <summary>
        /// Configures the battery test interval
        /// </summary>
        CompletionToken BeginWriteBatteryTestInterval(UInt16 minutes,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Also UInt16 minutes, so the longest setting is 65535 minutes, about 45.5 days.
        /// </summary>
        void EndWriteBatteryTestInterval(CompletionToken token);

        /// <summary>
        /// Reads configured battery self test interval.
        /// </summary>
        CompletionToken BeginReadBatteryTestInterval(
            Action<CompletionToken> callback = null);
        void EndReadBatteryTestInterval(CompletionToken token, out UInt16 minutes);


        /// <summary>
        /// Sets the minimum voltage to be reached to tell the battery is low
        /// </summary>
        CompletionToken BeginWriteBatteryLowThreshold(BatteryType battType, UInt16 mV,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// mV is a UInt16, so 3.0 V is written as 3000 and the ceiling is 65535 mV.
        /// </summary>
        void EndWriteBatteryLowThreshold(CompletionToken token);

        /// <summary>
        /// Reads the minimum voltage at which the battery is considered to be low
        /// </summary>
        CompletionToken BeginReadBatteryLowThreshold(BatteryType battType,
            Action<CompletionToken> callback = null);
        void EndReadBatteryLowThreshold(CompletionToken token,
            out BatteryType battType, out UInt16 mV);


        /// <summary>
        /// Reads the Battery Capacity for bat1 and bat2 and 
        /// CPU current voltage. Units are in millivolt.
        /// </summary>
        CompletionToken BeginReadVoltages(Action<CompletionToken> callback = null);
        /// <summary>
        /// All three values are millivolts, so 3300 means 3.3 V.
        /// </summary>
        void EndReadVoltages(CompletionToken token, out UInt16 vBat0mv,
            out UInt16 vBat1mv, out UInt16 vCpumv);


        /// <summary>
        /// Read configurable menu items
        /// </summary>
        CompletionToken BeginReadDisplayEnables(MenuIds[] menuIds,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// The request names MenuIds, but the result is keyed by DisplayInformation, so look
        /// results up by that key.
        /// </summary>
        void EndReadDisplayEnables(CompletionToken token,
            out System.Collections.Generic.Dictionary<DisplayInformation, bool>
            enables);


        /// <summary>
        /// Write configurable menu items
        /// </summary>
        CompletionToken BeginWriteDisplayEnables(
            System.Collections.Generic.Dictionary<DisplayInformation, bool>
            enables, Action<CompletionToken> callback = null);
        /// <summary>
        /// Takes the dictionary shape that EndReadDisplayEnables returns, so reading, changing and
        /// writing back needs no conversion.
        /// </summary>
        void EndWriteDisplayEnables(CompletionToken token);


        /// <summary>
        /// Reads display options
        /// Unlike dose calibration, this function does not apply calibration fully.
        /// Final calibrated result is doseResult * calCoeff / accuracyFactor
        /// </summary>
        CompletionToken BeginReadDisplayOptions(Action<CompletionToken> callback = null);
        /// <summary>
        /// By the formula above, a doseResult of 10 with a calCoeff of 1.2 and an accuracyFactor of
        /// 2 shows as 6.
        /// </summary>
        void EndReadDisplayOptions(CompletionToken token,
            out DisplayOptions options);

        /// <summary>
        /// Writes Display Options
        /// Unlike dose calibration, this function does not apply calibration fully.
        /// Final calibrated result is doseResult * calCoeff / accuracyFactor
        /// </summary>
        CompletionToken BeginWriteDisplayOptions(DisplayOptions options,
            Action<CompletionToken> callback = null);
        void EndWriteDisplayOptions(CompletionToken token);


        /// <summary>
        /// Reads back-light enable
        /// </summary>
        CompletionToken BeginReadBacklightEnable(
            Action<CompletionToken> callback = null);
        void EndReadBacklightEnable(CompletionToken token, out bool enabled);


        /// <summary>
        /// Writes back-light enable
        /// </summary>
        CompletionToken BeginWriteBacklightEnable(bool enable,
            Action<CompletionToken> callback = null);
        void EndWriteBacklightEnable(CompletionToken token);


        /// <summary>
        /// Reads the display timeout
        /// </summary>
        CompletionToken BeginReadDisplayTimeout(
            Action<CompletionToken> callback = null);
        void EndReadDisplayTimeout(CompletionToken token,
            out TimeSpan timeout);


        /// <summary>
        /// Writes the display timeout
        /// </summary>
        CompletionToken BeginWriteDisplayTimeout(TimeSpan timeout,
            Action<CompletionToken> callback = null);
        void EndWriteDisplayTimeout(CompletionToken token);


        /// <summary>
        /// Clears permitted zone map i.e. permits all 64 zones
        /// </summary>
        CompletionToken BeginClearZoneMap(Action<CompletionToken> callback = null);
        /// <summary>
        /// Leaves all 64 zones permitted, the same state as an 8-byte bitmap of all 0xFF.
        /// </summary>
        void EndClearZoneMap(CompletionToken token);


        /// <summary>
        /// Reads the Permitted Zone Map. A permitted zone map is a
        /// compressed array of zones where each of the 64 possible
        /// zones takes up 1 bit. A value of 1 indicates permitted,
        /// and a value of 0 indicates not permitted.
        /// One byte covers 8 zones
        /// </summary>
        CompletionToken BeginReadPermittedZonesBitmap(
            Action<CompletionToken> callback = null);
        /// <summary>
        /// 64 zones at one bit each fill 8 bytes. All 0xFF permits every zone, and all 0x00 permits
        /// none.
        /// </summary>
        void EndReadPermittedZonesBitmap(CompletionToken token, out byte[] bitmap);


        /// <summary>
        /// Get's the permitted zones from the EPD in list format.
        /// </summary>
        CompletionToken BeginReadPermittedZonesList(
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Holds zone numbers rather than bits. It describes the same permitted set as the bitmap
        /// read.
        /// </summary>
        void EndReadPermittedZonesList(CompletionToken token,
            out System.Collections.Generic.List<int> zones);


        /// <summary>
        /// Writes the permitted zone map
        /// </summary>
        CompletionToken BeginWritePermittedZonesBitmap(byte[] bitmap,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Replaces the whole map. BeginAddPermittedZones and BeginRemovePermittedZones change
        /// single zones without restating the rest.
        /// </summary>
        void EndWritePermittedZonesBitmap(CompletionToken token);

        /// <summary>
        /// Writes the list of permitted zones to the EPD in list format.
        /// </summary>
        CompletionToken BeginWritePermittedZonesList(
            System.Collections.Generic.List<int> zones,
            Action<CompletionToken> callback = null);
        void EndWritePermittedZonesList(CompletionToken token);


        /// <summary>
        /// Adds Zones To Permitted zones
        /// </summary>
        CompletionToken BeginAddPermittedZones(
            System.Collections.Generic.List<int> zones,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// Unlike BeginWritePermittedZonesList, zones not named in the list keep their current
        /// state.
        /// </summary>
        void EndAddPermittedZones(CompletionToken token);


        /// <summary>
        /// Removes Zones For Permitted zones in list format.
        /// </summary>
        CompletionToken BeginRemovePermittedZones(
            System.Collections.Generic.List<int> zones,
            Action<CompletionToken> callback = null);
        void EndRemovePermittedZones(CompletionToken token);



        /// <summary>
        /// Determines whether the requested zone number
        /// is permitted or not
        /// </summary>
        CompletionToken BeginReadIsZonePermitted(int zone,
            Action<CompletionToken> callback = null);
        void EndReadIsZonePermitted(CompletionToken token, out bool permitted);


        /// <summary>
        /// <para>Reads a block from the EEPROM.</para>
        /// <para>WARNING</para>
        /// <para>Firmwares shipped with EPDs checks numbers of
        /// bytes requested. Reading from floats reads bytes from
        /// address specified.
        /// If over-the-air update scheme is efficient, it is recommended for service
        /// technicians to update the firmware of devices in the field when required
        /// rather than repairing them to change it's mark number.</para>
        /// <para>WARNING</para>
        /// </summary>
        CompletionToken BeginReadEEProm(UInt16 address, byte length,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// length is a byte, so one read returns at most 255 bytes. Larger regions take several
        /// reads, stepping address by the number of bytes returned.
        /// </summary>
        void EndReadEEProm(CompletionToken token,
            out UInt16 address, out byte[] data);

        /// <summary>
        /// <para>Writes a block to the EEPROM.</para>
        /// <para>If data length specified exceed firmware's block size
        /// EPD will generate response with number of bytes written = 0.</para>
        /// <para>WARNING</para>
        /// <para>Firmwares shipped with EPDs checks numbers of
        /// bytes requested. Reading from floats reads bytes from
        /// address specified.
        /// If over-the-air update scheme is efficient, it is recommended for service
        /// technicians to update the firmware of devices in the field when required
        /// rather than repairing them to change it's mark number.</para>
        /// <para>WARNING</para>
        /// </summary>
        CompletionToken BeginWriteEEProm(UInt16 address, byte[] data,
            Action<CompletionToken> callback = null);
        /// <summary>
        /// A reply of zero bytes written means the block was larger than the firmware accepts.
        /// Split the data and write it in smaller pieces.
        /// </summary>
        void EndWriteEEProm(CompletionToken token);


        /// <summary>
        /// Set protected session.
        /// </summary>
        /// <param name="onState">true = Protect, false = Un-protect</param>
        CompletionToken BeginEnableProtectedSession(
            bool onState,
            Action<CompletionToken> callback = null);
        void EndEnableProtectedSession(CompletionToken token);


        /// <summary>
        /// Write Switch-On from button enable setting
        /// </summary>
        /// <param name="enable">true = Enabled, false = Disabled</param>
        CompletionToken BeginWriteSwitchOnFromButton(bool enable,
            Action<CompletionToken> callback = null);
        void EndWriteSwitchOnFromButton(CompletionToken token);

        /// <summary>
        /// Read Switch-On from button setting
        /// </summary>
        /// <param name="enabled">true = Enabled, false = Disabled</param>
        CompletionToken BeginReadSwitchOnFromButton(
            Action<CompletionToken> callback = null);
        void EndReadSwitchOnFromButton(CompletionToken token, out bool enabled);




        #endregion // Synchronized wrappers for IReqParser functions
    }
}
