using System;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Disposable, and it opens and closes the port. Every epd from CreateEpd has to go back
    /// through ReleaseEpd before the port is closed or opened again, or the stack raises the errors
    /// listed on EpdRemoved.
    /// </summary>
    public interface IEpdStack : IDisposable
    {
        /// <summary>
        /// Assigns log level for the whole stack.
        /// <seealso cref="IEpdInterface.SetDllLogLevel"/> to
        /// assign log level on individual epds.
        /// </summary>
        /// <value>The log level.(Range : 0-6))</value>
        UInt32 LogLevel { get; set; }

        /// <summary>
        /// The timeout for response frame form active EPD.
        /// </summary>
        UInt32 ResponseTimeOutms { get; set; }


        /// <summary>
        /// The number of slots used during discovery process.
        /// </summary>
        UInt32 DiscoveryTimeslots { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether this 
        /// <see cref="Reader3Managed.Common.IEpdStack"/> is operating
        /// with multiple discovery mode.
        /// </summary>
        /// <value><c>true</c> if operating with multiple discovery mode;
        /// otherwise, <c>false</c>.</value>
        bool MultipleDiscoveryMode { get; set; }

        /// <summary>
        /// <para>Duration after which the device is removed from cache if removal is
        /// not detected by host.
        /// </para>
        /// <para>For software failure, user warning is removal is not detected.</para>
        /// </summary>
        /// <value>The timeout.</value>
        TimeSpan DiscoveryCacheTimeOut { get; set; }


        /// <summary>
        /// Opens the port with given port name.
        /// If not called discovery will keep on happening.
        /// </summary>
        /// <param name="portName">Port name.</param>
        void Open(String portName);

        /// <summary>
        /// Close the port.
        /// </summary>
        void Close();

        /// <summary>
        /// Call this function to start discovery. 
        /// <see cref="StopDiscovery"/>
        /// </summary>
        void StartDiscovery();


        /// <summary>
        /// <para>Call this function to stop discovery</para>
        /// <para>This ensures no epd is added and reduces routing traffic.</para>
        /// </summary>
        void StopDiscovery();


        /// <summary>
        /// The DiscoveryId values reported here are the ones CreateEpd accepts. Create an epd only
        /// after its id has appeared in this event.
        /// </summary>
        event EventHandler<DiscoveryEventArgs> EpdsDiscovered;


        /// <summary>
        /// Creates the epd. Call this function only when epd is reported as discovered
        /// <see cref="EpdsDiscovered"/>
        /// </summary>
        IEpdInterface CreateEpd(DiscoveryId id);



        /// <summary>
        /// Releases the epd object. Call this function only when <see cref="EpdRemoved"/>
        /// event is received. Releasing EPD not supplied by stack
        /// may not release resources hence may leak memory.
        /// </summary>
        void ReleaseEpd(IEpdInterface epd);


        /// <summary>
        /// Takes a DiscoveryId rather than an IEpdInterface, so it applies to a device whether or
        /// not CreateEpd was called for it. wait defaults to false, as in IEpdInterface.Connect.
        /// </summary>
        void AwaitEpdRemoval(DiscoveryId id, bool wait = false);

        /// <summary>
        /// <para>Events is fired when the EPD is removed from EPD tree.</para>
        /// <para>It doesnt mean the EPD is disconnected properly or EPD object
        /// and it's related resources released.</para>
        /// <para>ALWAYS ALWAYS ALWAYS call <see cref="ReleaseEpd"/> function
        /// to release resources properly </para>
        /// <para>Else error like below will occur</para>
        /// <pre>ERROR ONE : 
        /// Unhandled Exception: Cannot open a stack you still have
        /// some EPDs active! </pre>
        /// <pre>ERROR TWO : 
        /// Stack is invalid. Remove epds before closing the port. </pre>
        /// </summary>
        event EventHandler<ConnectEventArgs> EpdRemoved;


    }


}
