/*
 * Gives each test a ready EPD. The constructor opens the stack on COM3, starts discovery and waits
 * for the first EpdsDiscovered report. It then creates the EPD whose serial matches and connects
 * it unless asked not to. Helpers read status synchronously and assert that an action throws
 * EpdException with a given code, and Dispose hands cleanup to the stack.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Reader3Managed.Common;
using Reader3Managed.MK2;
using Xunit;

namespace Reader3Managed.Tests
{
    /// <summary>
    /// A stack opened on the stand-in's reader (EPDs 1001 Mk3BetaGamma and 2002 Mk2Gamma, from
    /// stub.runsettings), discovery run, and one EPD created and, unless asked not to, connected.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        internal readonly EpdStack Stack = new EpdStack();
        internal readonly DiscoveryId[] Discovered;
        internal readonly IEpdMk2Interface Epd;

        internal Session(bool connect = true, uint serial = 1001)
        {
            var discovered = new TaskCompletionSource<DiscoveryId[]>();
            // TrySetResult keeps only the first report, so later discovery events are ignored
            // instead of throwing.
            Stack.EpdsDiscovered += (sender, e) => discovered.TrySetResult(e.DiscoveredIds);
            Stack.Open("COM3");
            Stack.StartDiscovery();
            // Fails the test after Timeout rather than letting Result below block forever.
            Assert.True(discovered.Task.Wait(Timeout));
            Discovered = discovered.Task.Result;
            Epd = (IEpdMk2Interface)Stack.CreateEpd(Find(serial));
            if (connect)
            {
                Epd.Connect(true);
            }
        }

        internal DiscoveryId Find(uint serial)
        {
            // Single throws if the serial is missing or reported more than once.
            return Discovered.Single(d => d.SerialNumber == serial);
        }

        internal EpdStatus ReadStatus()
        {
            EpdStatus status;
            // Begin and End are paired at once, so this blocks until the status has been read.
            Epd.EndReadStatus(Epd.BeginReadStatus(), out status);
            return status;
        }

        internal bool Operating(OperatingStatusFlags flags)
        {
            // HasFlag is true only when every bit in flags is set.
            return ReadStatus().OperatingStatus.HasFlag(flags);
        }

        internal static void Refused(DllReturnCode code, Action action)
        {
            Assert.Equal(code, Assert.Throws<EpdException>(action).ErrorCode);
        }

        public void Dispose()
        {
            Stack.Dispose();
        }
    }
}
