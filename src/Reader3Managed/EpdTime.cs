/*
 * Holds one device-reported time as an epoch plus a whole count of seconds, Native, with Utc
 * derived as epoch plus Native. Reply.ReadTime builds instances from a reply, and At makes further
 * times that keep the same epoch and untrusted flag. The static helpers convert between DateTime
 * and 32-bit seconds since 1970, and only Local kinds are converted before use.
 */
using System;
using System.Globalization;
using Reader3Managed.Common;

namespace Reader3Managed
{
    /// <summary>
    /// A time the device reports: seconds since the device's epoch.
    /// </summary>
    internal sealed class EpdTime : IEpdTime
    {
        private const string Format = @"dd\.hh\:mm\:ss";

        internal EpdTime(DateTime epoch, UInt32 native, bool untrusted)
        {
            EpdEpoch = epoch;
            Native = native;
            Untrusted = untrusted;
        }

        public DateTime EpdEpoch { get; private set; }

        public DateTime Utc
        {
            get { return EpdEpoch.AddSeconds(Native); }
            // Setting a time before the epoch moves the epoch to it, so Native is never negative.
            // On a 2000-01-01 epoch, setting 2000-01-03 keeps the epoch and gives Native 172800,
            // while setting 1999-12-31 makes that the epoch and gives Native 0. Fractions of a
            // second are truncated by the cast.
            set
            {
                DateTime utc = ToUtc(value);
                if (utc < EpdEpoch)
                {
                    EpdEpoch = utc;
                }
                Native = (UInt32)(utc - EpdEpoch).TotalSeconds;
                Untrusted = false;
            }
        }

        public bool Untrusted { get; private set; }

        public UInt32 Native { get; private set; }

        public UInt32 NativeSeconds
        {
            get { return 0; }
        }

        /// <summary>
        /// Another time on the same clock.
        /// </summary>
        internal EpdTime At(UInt32 native)
        {
            return new EpdTime(EpdEpoch, native, Untrusted);
        }

        internal static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        }

        internal static DateTime FromUnix(UInt32 seconds)
        {
            return DateTime.UnixEpoch.AddSeconds(seconds);
        }

        internal static UInt32 ToUnix(DateTime time)
        {
            return (UInt32)(ToUtc(time) - DateTime.UnixEpoch).TotalSeconds;
        }

        public override String ToString()
        {
            return ToString(Format, CultureInfo.CurrentCulture);
        }

        public String ToString(IFormatProvider provider)
        {
            return ToString(Format, provider);
        }

        public String ToString(String fmt)
        {
            return ToString(fmt, CultureInfo.CurrentCulture);
        }

        public String ToString(String fmt, IFormatProvider provider)
        {
            return TimeSpan.FromSeconds(Native).ToString(fmt, provider);
        }
    }
}
