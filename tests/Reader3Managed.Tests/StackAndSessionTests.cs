/*
 * Exercises the stack and EPD objects against the reader on COM3: discovery in single and multiple
 * modes, parameter and port checks, the rule that the port stays held while EPD objects remain,
 * connection events and Commit, completion-token ownership, and identity reads after a
 * serial-number write. Most tests rely on Session for setup. The first test drives a bare stack so
 * it can set the discovery mode before opening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Reader3Managed.Common;
using Xunit;

namespace Reader3Managed.Tests
{
    /// <summary>
    /// The reader and its port, EPD objects, the session and identity.
    /// </summary>
    public class StackAndSessionTests
    {
        [Fact]
        public void DiscoveryReportsTheReadersEpdsAsTheSettingsSay()
        {
            using (var stack = new EpdStack())
            {
                // The collection lets the test wait, with a timeout, for each report the event
                // delivers.
                var reports = new BlockingCollection<DiscoveryId[]>();
                stack.EpdsDiscovered += (sender, e) => reports.Add(e.DiscoveredIds);
                // With single mode set before Open, the first report must hold exactly one id.
                stack.MultipleDiscoveryMode = false;
                stack.Open("COM3");
                stack.StartDiscovery();
                DiscoveryId[] ids;
                Assert.True(reports.TryTake(out ids, Session.Timeout));
                Assert.Single(ids);

                // Multiple mode reports both EPDs, each formatted as serial:type. Discovery is
                // stopped before the check.
                stack.MultipleDiscoveryMode = true;
                stack.StartDiscovery();
                Assert.True(reports.TryTake(out ids, Session.Timeout));
                stack.StopDiscovery();
                Assert.Equal(new[] { "1001:Mk3BetaGamma", "2002:Mk2Gamma" }, ids.Select(id => id.ToString()));

                // 7 is rejected and 6 is accepted and read back.
                Session.Refused(DllReturnCode.InvalidParam, () => stack.LogLevel = 7);
                stack.LogLevel = 6;
                Assert.Equal(6u, stack.LogLevel);
                // Opening a port that is already open is refused. After Close, an empty name fails
                // as an invalid name instead.
                Session.Refused(DllReturnCode.PortAlreadyOpen, () => stack.Open("COM3"));
                stack.Close();
                Session.Refused(DllReturnCode.InvalidPortName, () => stack.Open(""));
            }
        }

        [Fact]
        public void LiveEpdObjectsHoldThePortUntilReleased()
        {
            using (var session = new Session())
            {
                DiscoveryId id = session.Find(1001);
                var removed = new List<DiscoveryId>();
                session.Stack.EpdRemoved += (sender, e) => removed.Add(e.Id);
                // The session's live EPD keeps the port busy, so both opening another port and
                // closing fail, and each message says why.
                Assert.Contains("still have some EPDs active", Assert.Throws<EpdException>(() => session.Stack.Open("COM4")).Message);
                Assert.Contains("Remove epds before closing", Assert.Throws<EpdException>(() => session.Stack.Close()).Message);

                // Removal raises EpdRemoved exactly once with the same id. The port is still held
                // until the EPD is disconnected and released, and only then do Close and an Open
                // on another port succeed.
                session.Stack.AwaitEpdRemoval(id, true);
                Assert.Equal(new[] { id }, removed);
                session.Epd.Disconnect();
                session.Stack.ReleaseEpd(session.Epd);
                session.Stack.Close();
                session.Stack.Open("COM4");
            }
        }

        [Fact]
        public void SessionRaisesItsEventsAndCommitWaitsForEveryRequest()
        {
            using (var session = new Session(connect: false))
            {
                var epd = session.Epd;
                var events = new BlockingCollection<string>();
                epd.Connected += (sender, e) => events.Add("connected " + e.Id.SerialNumber);
                epd.Disconnected += (sender, e) => events.Add("disconnected " + e.Id.SerialNumber);
                // Before Connect, any request is refused with NotConnected.
                Session.Refused(DllReturnCode.NotConnected, () => epd.BeginReadStatus());

                epd.Connect();
                string seen;
                // The timed take guards against the Connected event never arriving.
                Assert.True(events.TryTake(out seen, Session.Timeout));
                Assert.Equal("connected 1001", seen);
                epd.SetDllLogLevel(5);
                Session.Refused(DllReturnCode.InvalidParam, () => epd.SetDllLogLevel(7));
                // Fifty requests are queued without waiting. Commit returns only after every token
                // has completed, so the check needs no further wait.
                List<CompletionToken> tokens = Enumerable.Range(0, 50).Select(i => epd.BeginReadEpdSerialNum()).ToList();
                epd.Commit();
                Assert.All(tokens, token => Assert.True(token.IsCompleted));

                epd.Disconnect();
                // Take without a timeout blocks until Disconnect has raised its event.
                Assert.Equal("disconnected 1001", events.Take());
                Session.Refused(DllReturnCode.NotConnected, () => epd.BeginReadStatus());
                epd.Connect(true);
                Assert.Equal("connected 1001", events.Take());
                // The overload with an alarm configuration and a one-second span still raises
                // Disconnected.
                epd.Disconnect(new AlarmConfiguration { Id = AlarmConfigIdentifier.DoseAlarm, Sounder = true, ToneHz = 2000 }, TimeSpan.FromSeconds(1));
                Assert.Equal("disconnected 1001", events.Take());
            }
        }

        [Fact]
        public void EndTakesOnlyItsOwnTokenAndOnlyOnce()
        {
            using (var session = new Session())
            {
                var epd = session.Epd;
                IEpdInterface other = session.Stack.CreateEpd(session.Find(2002));
                other.Connect(true);
                var called = new BlockingCollection<CompletionToken>();
                // The callback receives the same token object that Begin returned.
                CompletionToken token = epd.BeginReadEpdSerialNum(called.Add), calledWith;
                Assert.True(called.TryTake(out calledWith, Session.Timeout));
                Assert.Same(token, calledWith);

                uint serial;
                // A token is refused by the End of another request type and by another EPD. The
                // correct End yields 1001 and consumes the token, so a second End is refused.
                Session.Refused(DllReturnCode.InvalidCompletionToken, () => epd.EndReadCapabilities(token, out serial));
                Session.Refused(DllReturnCode.InvalidCompletionToken, () => other.EndReadEpdSerialNum(token, out serial));
                epd.EndReadEpdSerialNum(token, out serial);
                Assert.Equal(1001u, serial);
                Session.Refused(DllReturnCode.InvalidCompletionToken, () => epd.EndReadEpdSerialNum(token, out serial));
            }
        }

        [Fact]
        public void IdentityReadsAgreeWithTheWrittenSerialNumber()
        {
            using (var session = new Session(serial: 2002))
            {
                var epd = session.Epd;
                // After writing 424242 to EPD 2002, each single read and the combined identities
                // read must agree with it.
                epd.EndWriteEpdSerialNumber(epd.BeginWriteEpdSerialNumber(424242));
                uint serial, capabilities, id, caps;
                EpdType type, idType;
                Version mark, firmware, idMark, idFirmware;
                string vcsRev;
                epd.EndReadEpdSerialNum(epd.BeginReadEpdSerialNum(), out serial);
                epd.EndReadEpdType(epd.BeginReadEpdType(), out type);
                epd.EndReadCapabilities(epd.BeginReadCapabilities(), out capabilities);
                epd.EndReadMarkNumber(epd.BeginReadMarkNumber(), out mark);
                epd.EndReadFirmwareVersion(epd.BeginReadFirmwareVersion(), out firmware);
                epd.EndReadEpdIdentities(epd.BeginReadEpdIdentities(), out id, out idType, out caps, out idMark, out idFirmware, out vcsRev);

                Assert.Equal(424242u, serial);
                Assert.Equal(EpdType.Mk2Gamma, type);
                Assert.Equal(new Version(3, 1, 2, 0), mark);
                Assert.Equal(new Version(2, 4, 1, 1234), firmware);
                // Boxed values are compared pairwise as arrays.
                Assert.Equal(new object[] { serial, type, capabilities, mark, firmware }, new object[] { id, idType, caps, idMark, idFirmware });
                Assert.NotEmpty(vcsRev);
            }
        }
    }
}
