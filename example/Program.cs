/*
 * Reads one EPD named by the command line: it opens the port given as the only argument, waits up
 * to ten seconds for a discovery event, and connects to the first EPD that event lists. It then
 * reads that EPD's identity, two doses and its status, prints them, and disconnects and releases
 * it. Exit code 2 means a wrong argument count, 1 means nothing was discovered in time, and 0
 * means success.
 */
using System;
using System.Threading.Tasks;
using Reader3Managed;
using Reader3Managed.Common;

namespace Reader3Example
{
    /// <summary>
    /// Opens a reader on the port named on the command line, reads the first EPD discovered and
    /// lets it go again.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- PORT");
                return 2;
            }
            using (var stack = new EpdStack())
            {
                var discovered = new TaskCompletionSource<DiscoveryId>();
                // TrySetResult keeps only the first discovery event; later events find the task
                // already completed and are ignored. The handler is attached before Open and
                // StartDiscovery, so no event raised after them is missed.
                stack.EpdsDiscovered += (sender, e) => discovered.TrySetResult(e.DiscoveredIds[0]);
                stack.Open(args[0]);
                stack.StartDiscovery();
                // Wait blocks this thread. Returning 1 from inside the using block still disposes
                // the stack.
                if (!discovered.Task.Wait(TimeSpan.FromSeconds(10)))
                {
                    Console.Error.WriteLine("No EPD was discovered on " + args[0]);
                    return 1;
                }
                stack.StopDiscovery();
                DiscoveryId id = discovered.Task.Result;

                IEpdInterface epd = stack.CreateEpd(id);
                epd.Connect(true);
                uint serial, capabilities;
                EpdType type;
                Version mark, firmware;
                string vcsRev;
                // Each Begin is handed straight to its End, which blocks until the reply arrives,
                // so the three reads run one after another.
                epd.EndReadEpdIdentities(epd.BeginReadEpdIdentities(), out serial, out type, out capabilities,
                    out mark, out firmware, out vcsRev);
                DoseValue[] doses;
                IEpdTime time;
                epd.EndReadDoses(epd.BeginReadDoses(new[] { MeasurementId.Meas_Hp10, MeasurementId.Meas_Hp07 }),
                    out doses, out time);
                EpdStatus status;
                epd.EndReadStatus(epd.BeginReadStatus(), out status);

                Console.WriteLine("Serial number:    " + serial);
                Console.WriteLine("Type:             " + type);
                Console.WriteLine("Mark number:      " + mark);
                Console.WriteLine("Firmware version: " + firmware);
                foreach (DoseValue dose in doses)
                {
                    Console.WriteLine("Dose {0}: {1} (at {2:u})", dose.Id, dose.Value, time.Utc);
                }
                Console.WriteLine("Operating status: " + status.OperatingStatus);
                Console.WriteLine("Fault status:     " + status.FaultStatus);
                Console.WriteLine("Alarm status:     " + status.AlarmStatus);
                Console.WriteLine("Issue count:      " + status.IssueCount);

                epd.Disconnect();
                stack.AwaitEpdRemoval(id, true);
                stack.ReleaseEpd(epd);
                stack.Close();
            }
            return 0;
        }
    }
}
