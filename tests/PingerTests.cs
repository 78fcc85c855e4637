/*
 * Checks Pinger against loopback addresses only. Each test builds a pinger for an asset, queues
 * every StatusRetrieved report in a blocking collection and takes reports within a fixed bound.
 * Meanwhile Console.Out is redirected into a StringWriter so logged lines can be compared exactly.
 * The constructor swaps that writer in and Dispose restores the original. The cases cover a single
 * Up report, three logged attempts before Down, re-sending from inside a handler, an asset without
 * an address parameter, 10000 overlapping sends, and sends on a disposed pinger.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils.Tests
{
    // One class, so these tests never run in parallel and share Console.Out safely.
    // Only loopback is pinged: 127.255.255.255 is refused by the kernel at once.
    public class PingerTests : IDisposable
    {
        /// <summary>
        /// Caps each wait for a report, so a missing event fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

        private readonly TextWriter originalOut = Console.Out;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Filled by the event handler and drained by NextReport; TryTake blocks until a report
        /// arrives or the bound passes.
        /// </summary>
        private readonly BlockingCollection<Tuple<PingerStatus, Asset>> reports = new BlockingCollection<Tuple<PingerStatus, Asset>>();

        public PingerTests()
        {
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(originalOut);
        }

        private static Asset AssetWithAddress(string uid, string address)
        {
            var asset = new Asset { Uid = uid };
            asset.Parameters.Add(new AssetParameter { Name = "IP_ADDRESS", Value = address });
            return asset;
        }

        private Pinger NewPinger(string address, Asset asset)
        {
            var pinger = new Pinger(IPAddress.Parse(address), asset);
            pinger.StatusRetrieved += (status, reportedAsset) => reports.Add(Tuple.Create(status, reportedAsset));
            return pinger;
        }

        private Tuple<PingerStatus, Asset> NextReport()
        {
            // Fails with the message on timeout; otherwise removes and returns the oldest queued
            // report.
            Assert.True(reports.TryTake(out var report, Bound), "no StatusRetrieved within the bound");
            return report;
        }

        private string[] LogLines()
        {
            // RemoveEmptyEntries drops the empty piece after the final newline, so three WriteLine
            // calls give exactly three lines and no output gives none.
            return log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void Loopback_ReportsUpOnceForTheAsset_AndLogsOneReply()
        {
            var asset = AssetWithAddress("robot-1", "127.0.0.1");
            NewPinger("127.0.0.1", asset).SendAsync();

            var report = NextReport();
            Assert.Equal(PingerStatus.Up, report.Item1);
            Assert.Same(asset, report.Item2);
            // Waits a further 1.5 seconds to show the single cycle raised the event only once.
            Assert.False(reports.TryTake(out _, TimeSpan.FromSeconds(1.5)), "StatusRetrieved raised twice");
            Assert.Equal(new[] { "Pinger: uid robot-1 with address 127.0.0.1 status Up - Actual Received: Success" }, LogLines());
        }

        [Fact]
        public void RefusedAddress_ReportsDownAfterExactlyThreeAttempts()
        {
            NewPinger("127.255.255.255", AssetWithAddress("robot-2", "127.255.255.255")).SendAsync();

            Assert.Equal(PingerStatus.Down, NextReport().Item1);
            var lines = LogLines();
            // One logged Down line is expected per attempt, three in all, before the single Down
            // report.
            Assert.Equal(3, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("Pinger: uid robot-2 with address 127.255.255.255 status Down", line));
        }

        [Fact]
        public void HandlerThatSendsAgain_StartsASecondCycleThatReportsToo()
        {
            var pinger = NewPinger("127.0.0.1", AssetWithAddress("robot-3", "127.0.0.1"));
            var cycles = 0;
            pinger.StatusRetrieved += (status, asset) =>
            {
                // Interlocked keeps the count correct if handlers run on different threads; only
                // the first report sends again, so exactly two reports are expected.
                if (Interlocked.Increment(ref cycles) == 1)
                {
                    pinger.SendAsync();
                }
            };
            pinger.SendAsync();

            Assert.Equal(PingerStatus.Up, NextReport().Item1);
            Assert.Equal(PingerStatus.Up, NextReport().Item1);
        }

        [Fact]
        public void AssetWithoutIpAddressParameter_IsStillPinged_AndLogsAnEmptyAddress()
        {
            // The asset has no IP_ADDRESS parameter, so the expected line has an empty address
            // between "address" and "status" while the ping still reaches 127.0.0.1.
            NewPinger("127.0.0.1", new Asset { Uid = "robot-4" }).SendAsync();

            Assert.Equal(PingerStatus.Up, NextReport().Item1);
            Assert.Equal(new[] { "Pinger: uid robot-4 with address  status Up - Actual Received: Success" }, LogLines());
        }

        [Fact]
        public void CallersWaitingOnACycle_EachReportTheirOwnStatus()
        {
            var pinger = NewPinger("127.0.0.1", new Asset());
            // All 10000 sends start without waiting, and each one must still produce its own
            // report.
            for (var i = 0; i < 10000; i++)
            {
                pinger.SendAsync();
            }
            for (var i = 0; i < 10000; i++)
            {
                Assert.Equal(PingerStatus.Up, NextReport().Item1);
            }
        }

        [Fact]
        public void SendThatThrows_ReportsDown_AndReleasesTheNextCycle()
        {
            var pinger = NewPinger("127.0.0.1", new Asset());
            // Sending on a disposed pinger fails; the second send, started from another thread,
            // must still report Down.
            pinger.Dispose();
            pinger.SendAsync();
            Task.Run(pinger.SendAsync);
            Assert.Equal(PingerStatus.Down, NextReport().Item1);
            Assert.Equal(PingerStatus.Down, NextReport().Item1);
        }
    }
}
