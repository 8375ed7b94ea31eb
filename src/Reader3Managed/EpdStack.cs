/*
 * Wraps a native reader port handle. Option values live in managed memory and are pushed to the
 * native library when the port opens and on each change while it is open. Native discovery and
 * removal callbacks are raised as events, and each removal also wakes threads blocked in
 * AwaitEpdRemoval. Open and Close refuse while any EPD object made by CreateEpd is still
 * registered, so each must be passed to ReleaseEpd first, unless Dispose clears them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Reader3Managed.Common;

namespace Reader3Managed
{
    /// <summary>
    /// The reader and its port, through the native comms library.
    /// </summary>
    public class EpdStack : IEpdStack
    {
        /// <summary>
        /// Kept in fields so the delegates handed to R3_Open stay reachable for as long as this
        /// stack lives, since native code calls back through them.
        /// </summary>
        private readonly DiscoveryCallback discovered;
        private readonly RemovedCallback removed;
        private readonly HashSet<IEpdInterface> epds = new HashSet<IEpdInterface>();
        /// <summary>
        /// Holds ids that native code reported as removed, and also serves as the monitor that
        /// AwaitEpdRemoval waits on and OnRemoved pulses.
        /// </summary>
        private readonly HashSet<DiscoveryId> removedIds = new HashSet<DiscoveryId>();
        /// <summary>
        /// Indexed by StackOption; handed to the native library at Open and on every change.
        /// </summary>
        private readonly uint[] options = { 0, 1000, 16, 1, 30000 };

        public EpdStack()
        {
            discovered = OnDiscovered;
            removed = OnRemoved;
        }

        internal IntPtr Handle { get; private set; }

        public UInt32 LogLevel
        {
            get { return options[(int)StackOption.LogLevel]; }
            set { SetOption(StackOption.LogLevel, value); }
        }

        public UInt32 ResponseTimeOutms
        {
            get { return options[(int)StackOption.ResponseTimeOutms]; }
            set { SetOption(StackOption.ResponseTimeOutms, value); }
        }

        public UInt32 DiscoveryTimeslots
        {
            get { return options[(int)StackOption.DiscoveryTimeslots]; }
            set { SetOption(StackOption.DiscoveryTimeslots, value); }
        }

        public bool MultipleDiscoveryMode
        {
            get { return options[(int)StackOption.MultipleDiscoveryMode] != 0; }
            set { SetOption(StackOption.MultipleDiscoveryMode, value ? 1u : 0u); }
        }

        public TimeSpan DiscoveryCacheTimeOut
        {
            get { return TimeSpan.FromMilliseconds(options[(int)StackOption.DiscoveryCacheTimeOutms]); }
            // The cast truncates fractional milliseconds, so 1.9 ms is stored as 1.
            set { SetOption(StackOption.DiscoveryCacheTimeOutms, (uint)value.TotalMilliseconds); }
        }

        public event EventHandler<DiscoveryEventArgs> EpdsDiscovered;

        public event EventHandler<ConnectEventArgs> EpdRemoved;

        /// <summary>
        /// While closed, the value is only cached and is applied at the next Open. While open, a
        /// native failure throws before the cache is updated, so the old value is kept.
        /// </summary>
        private void SetOption(StackOption option, uint value)
        {
            if (Handle != IntPtr.Zero)
            {
                NativeMethods.Check(NativeMethods.R3_SetOption(Handle, option, value));
            }
            options[(int)option] = value;
        }

        /// <summary>
        /// The count is checked under the same lock that CreateEpd and ReleaseEpd use.
        /// </summary>
        private void RefuseWhileEpdsLive(string message)
        {
            lock (epds)
            {
                if (epds.Count > 0)
                {
                    throw new EpdException(DllReturnCode.InvalidState, message);
                }
            }
        }

        public void Open(String portName)
        {
            RefuseWhileEpdsLive("Cannot open a stack you still have some EPDs active!");
            if (Handle != IntPtr.Zero)
            {
                throw new EpdException(DllReturnCode.PortAlreadyOpen);
            }
            IntPtr handle;
            // Handle is set before the options are replayed, because SetOption sends nothing to
            // native code while Handle is zero.
            NativeMethods.Check(NativeMethods.R3_Open(portName, discovered, removed, out handle));
            Handle = handle;
            try
            {
                for (int i = 0; i < options.Length; i++)
                {
                    SetOption((StackOption)i, options[i]);
                }
            }
            catch (EpdException)
            {
                // If replaying any option fails, the port is closed and Handle reset, and the
                // original exception propagates.
                Close();
                throw;
            }
        }

        public void Close()
        {
            RefuseWhileEpdsLive("Stack is invalid. Remove epds before closing the port.");
            NativeMethods.Check(NativeMethods.R3_Close(Handle));
            // Reached only after the native close succeeds, so Handle keeps its value if Check
            // throws.
            Handle = IntPtr.Zero;
        }

        public void StartDiscovery()
        {
            NativeMethods.Check(NativeMethods.R3_StartDiscovery(Handle));
        }

        public void StopDiscovery()
        {
            NativeMethods.Check(NativeMethods.R3_StopDiscovery(Handle));
        }

        public IEpdInterface CreateEpd(DiscoveryId id)
        {
            var epd = new Epd(this, id);
            lock (epds)
            {
                // While this object is registered, Open and Close throw InvalidState.
                epds.Add(epd);
            }
            return epd;
        }

        public void ReleaseEpd(IEpdInterface epd)
        {
            lock (epds)
            {
                epds.Remove(epd);
            }
        }

        public void AwaitEpdRemoval(DiscoveryId id, bool wait = false)
        {
            lock (removedIds)
            {
                // Clearing any earlier report for this id first means that only a removal arriving
                // after this call can end the wait.
                removedIds.Remove(id);
            }
            NativeMethods.Check(NativeMethods.R3_AwaitRemoval(Handle, id.Identifier));
            if (wait)
            {
                lock (removedIds)
                {
                    // PulseAll wakes every waiter on any removal, so each waiter rechecks for its
                    // own id. There is no timeout.
                    while (!removedIds.Contains(id))
                    {
                        Monitor.Wait(removedIds);
                    }
                }
            }
        }

        private void OnDiscovered(IntPtr hComms, DiscoveryIdentifier[] ids, int count)
        {
            // Each native identifier is wrapped in a DiscoveryId. The handler runs on whatever
            // thread the native library calls back on.
            EpdsDiscovered?.Invoke(this, new DiscoveryEventArgs(Array.ConvertAll(ids, i => new DiscoveryId(i))));
        }

        private void OnRemoved(IntPtr hComms, DiscoveryIdentifier identifier)
        {
            var id = new DiscoveryId(identifier);
            // Subscribers are notified before the id is recorded, so handlers run before
            // AwaitEpdRemoval waiters wake.
            EpdRemoved?.Invoke(this, new ConnectEventArgs(id));
            lock (removedIds)
            {
                removedIds.Add(id);
                Monitor.PulseAll(removedIds);
            }
        }

        /// <summary>
        /// Forgets the EPD objects still live and closes the port if it is open.
        /// </summary>
        public void Dispose()
        {
            lock (epds)
            {
                // Clearing first lets the Close below pass its live-EPD check.
                epds.Clear();
            }
            if (Handle != IntPtr.Zero)
            {
                Close();
            }
        }
    }
}
