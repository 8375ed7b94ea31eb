/*
 * Extends IEpdInterface with MK2-mode operations, each split into a Begin call that returns a
 * CompletionToken and a matching End call that takes that token. Results come back through the End
 * method's out parameters, and the optional callback receives the same token.
 */
using System;
using Reader3Managed.Common;

namespace Reader3Managed.MK2
{
    public interface IEpdMk2Interface : IEpdInterface
    {
        #region MK2 Mode

        CompletionToken BeginReadCalibrationData(Action<CompletionToken> callback = null);
        /// <summary>
        /// Both arrays are filled from a single read: detector thresholds and calibration factors
        /// arrive together.
        /// </summary>
        void EndReadCalibrationData(CompletionToken token, out DetectorThreshold[] thresholds, out CalFactor[] sensitivities);

        CompletionToken BeginWriteMk2AlarmThresholds(AlarmThresholds[] thresholds, Action<CompletionToken> callback = null);
        void EndWriteMk2AlarmThresholds(CompletionToken token);

        CompletionToken BeginWriteMk2DetectorThresholds(DetectorThreshold[] thresholds, Action<CompletionToken> callback = null);
        void EndWriteMk2DetectorThresholds(CompletionToken token);

        CompletionToken BeginWriteMk2Sensitivities(CalFactor[] sensitivities, Action<CompletionToken> callback = null);
        void EndWriteMk2Sensitivities(CompletionToken token);

        CompletionToken BeginReadTelemetryMode(Action<CompletionToken> callback = null);
        void EndReadTelemetryMode(CompletionToken token, out byte mode);

        CompletionToken BeginWriteTelemetryMode(byte mode, Action<CompletionToken> callback = null);
        void EndWriteTelemetryMode(CompletionToken token);

        /// <summary>
        /// The password is passed as a uint rather than as a string.
        /// </summary>
        CompletionToken BeginMfrLogin(uint password, Action<CompletionToken> callback = null);
        void EndMfrLogin(CompletionToken token);
        #endregion //MK2 Mode
    }

}
