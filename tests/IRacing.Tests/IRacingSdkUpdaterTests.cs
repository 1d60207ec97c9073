using IRacingSim;
using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;

namespace IRacing.Tests
{
    public class IRacingSdkUpdaterTests
    {
        /// <summary>
        /// A missed event fails the test after this long instead of hanging it.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void FollowsTheSimulator()
        {
            var events = new BlockingCollection<string>();
            var sessionInfos = new BlockingCollection<YamlQuery>();
            // Run waits 1 / 20 seconds, so 50 ms, between polls.
            var updater = new IRacingSdkUpdater { TelemetryUpdateFrequency = 20d };
            updater.Connected += (sender, e) => events.Add("connected");
            updater.Disconnected += (sender, e) => events.Add("disconnected");
            updater.SessionInfoUpdated += (sender, e) => sessionInfos.Add(e.SessionInfo);
            // Every connected poll raises this, so repeated entries pile up; WaitFor skips past
            // them.
            updater.TelemetryUpdated += (sender, e) => events.Add("replay " + e.TelemetryInfo.IsReplayPlaying.Value);

            using (var simulator = new SimulatorMemoryMap(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.yaml"))))
            {
                updater.Start();
                try
                {
                    // Connect and read the driver as the window does.
                    WaitFor(events, "connected");
                    // The first connected poll always raises SessionInfoUpdated, because Poll
                    // resets the last update count to null on connecting.
                    Assert.True(sessionInfos.TryTake(out YamlQuery sessionInfo, timeout));
                    Assert.Equal("123456", sessionInfo["DriverInfo"]["DriverUserID"].Value);
                    // The two-key indexer compares Convert.ToString of this value with each item's
                    // CarIdx text.
                    int? carIdx = int.Parse(sessionInfo["DriverInfo"]["DriverCarIdx"].Value);
                    Assert.Equal("Sam Driver", sessionInfo["DriverInfo"]["Drivers"]["CarIdx", carIdx]["UserName"].Value);

                    // Follow replay playing both ways.
                    WaitFor(events, "replay False");
                    simulator.ReplayPlaying = true;
                    WaitFor(events, "replay True");
                    simulator.ReplayPlaying = false;
                    WaitFor(events, "replay False");

                    // Disconnect when the simulator stops.
                    simulator.Stop();
                    // Stop clears the status at offset 4, so the next poll closes the view and
                    // raises Disconnected once.
                    WaitFor(events, "disconnected");
                }
                finally
                {
                    // Joins the polling thread, which closes its view before the using block
                    // disposes the simulator's map.
                    updater.Stop();
                }
            }
        }

        /// <summary>
        /// Each take may wait up to the timeout, and the loop ends only on a match or a failed
        /// assertion.
        /// </summary>
        private static void WaitFor(BlockingCollection<string> events, string expected)
        {
            string actual;
            do
            {
                Assert.True(events.TryTake(out actual, timeout), "No event while waiting for " + expected);
            }
            while (actual != expected);
        }
    }
}
