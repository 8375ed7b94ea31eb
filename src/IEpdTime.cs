using System;

namespace Reader3Managed.Common
{

    /// <summary>
    /// Interface for every time got from EPD
    /// </summary>
    public interface IEpdTime
    {

        /// <summary>
        /// The epoch of the clock in UTC. <see cref="Utc" /> 
        /// </summary>
        DateTime EpdEpoch { get; }

        /// <summary>
        /// Dose/time epoch normally as UTC now,
        /// but could be as early as the epoch
        /// of the device. Setting this will
        /// both change the epoch, and also
        /// the values returned from
        /// <see cref="Native" />
        /// Setting this value will attempt to override untrusted value.
        /// </summary>
        DateTime Utc { get; set; }

        /// <summary>
        /// Represents if the current RTC time
        /// is untrusted due to a battery
        /// failure, and if the epoch has not
        /// been changed since the failure.
        /// This will return true if 
        /// untrusted, and false if trusted.
        /// </summary>
        /// <returns>
        /// <para><c>True</c> if value untrusted.</para>
        /// <para><c>False</c> if value trusted</para>
        /// </returns>
        bool Untrusted { get; }


        /// <summary>
        /// Dt is number of seconds after Epoch
        /// </summary>
        UInt32 Native { get; }


        /// <summary>
        /// DDt time in seconds. ALWAYS 0
        /// </summary>
        UInt32 NativeSeconds { get; }


        /// <summary>
        /// Representing the time in (D)dd.hh:mm:ss format Uses CurrentCulture
        /// </summary>
        String ToString();

        /// <summary>
        /// Representing the time in (D)dd.hh:mm:ss format Uses provider
        /// </summary>
        String ToString(IFormatProvider provider);

        /// <summary>
        /// No provider is passed here. For text that is stored or parsed later, the overload below
        /// with an explicit provider keeps the output independent of the machine's culture.
        /// </summary>
        String ToString(String fmt);

        /// <summary>
        /// Matches the IFormattable.ToString shape, but this interface does not inherit
        /// IFormattable. String.Format uses it only if the implementing type itself implements
        /// IFormattable.
        /// </summary>
        String ToString(String fmt, IFormatProvider provider);
    }
}
