using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using HemisphereSimulator;
using LorroMex;
using LorroMex.Core.IO;
using LorroMex.Logging;
using Xunit;

namespace Tests.Garrinix
{
    public class ReceiverTests
    {
        private static readonly ILogger Logger = new DebugLogger();

        /// <summary>
        /// Creates receivers as the application's container does.
        /// </summary>
        private class Services : IAppServiceProvider
        {
            public object Get(Type type) => Activator.CreateInstance(type, Logger, (ISocketProvider)null);
        }

        private static SimulatedHemisphereReceiver Simulator() => new SimulatedHemisphereReceiver
        {
            Latitude = 45.5,
            Longitude = -73.25,
            FixQuality = 1,
            Satellites = new List<SimulatedSatellite>
            {
                new SimulatedSatellite("GP", 3, 40, 120, 44, true),
                new SimulatedSatellite("GP", 7, 20, 60, 38, true),
                new SimulatedSatellite("GP", 9, 10, 300, 30, false),
                new SimulatedSatellite("GL", 70, 55, 200, 41, true),
                new SimulatedSatellite("GL", 71, 15, 20, 33, true),
            }
        };

        internal static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void HostDetectsTheSimulatedReceiverAndFollowsItsPositionFixAndSatellites()
        {
            var sim = Simulator();
            var host = new GnssReceiverHost(new Services(), Logger);
            host.UpdateDataProvider(sim);
            try
            {
                Assert.True(host.DetectReceiverType("Geode"));
                var receiver = Assert.IsType<HemisphereReceiver>(host.Current);
                Assert.Equal(GpsEngine.DF5r, receiver.InfoCommand.GpsEngine);
                lock (sim.CommandsReceived) Assert.Contains(sim.CommandsReceived, c => c.StartsWith("$JT"));

                WaitUntil(() => receiver.Position != null && receiver.SatelliteInfo != null);
                Assert.Equal(45.5, receiver.Position.Latitude, 6);
                Assert.Equal(-73.25, receiver.Position.Longitude, 6);
                Assert.Equal(FixQuality.GPS, receiver.FixQuality);
                Assert.Equal(4, receiver.Position.SatellitesInFix);
                Assert.Equal(new[] { 3, 7, 70, 71 }, receiver.SatelliteInfo.SatellitesInFix.OrderBy(p => p));
                Assert.Equal(5, receiver.SatelliteInfo.SatellitesInView.Count);

                sim.Latitude = -33.75;
                sim.Longitude = 151.125;
                sim.FixQuality = 4;
                sim.Satellites = sim.Satellites.Take(3).ToList();
                WaitUntil(() => receiver.FixQuality == FixQuality.RTK && receiver.Position?.Latitude < 0
                                && receiver.SatelliteInfo.SatellitesInView.Count == 3);
                Assert.Equal(-33.75, receiver.Position.Latitude, 6);
                Assert.Equal(151.125, receiver.Position.Longitude, 6);
                Assert.Equal(FixType.ThreeDimensional, receiver.FixType);
                Assert.Equal(new[] { 3, 7 }, receiver.SatelliteInfo.SatellitesInFix.OrderBy(p => p));
            }
            finally
            {
                host.Dispose();
                sim.Dispose();
            }
        }

        [Fact]
        public void ReplyIsTakenFromAmidOtherDataAndTheRestIsLeftIntact()
        {
            var nmea = "$GPGGA,1*00\r\n";
            var data = nmea + "$>JT,DF5r,AUTO\r\n" + nmea;
            var other = HemisphereCommands.JkShowCommand("");
            var otherArgs = new ReceiverReplyArgs(System.Text.Encoding.ASCII.GetBytes(data), TimeSpan.Zero, Logger);
            Assert.Equal(ParseResult.PartiallyHandled, other.TryParse(otherArgs));
            Assert.Equal(data, System.Text.Encoding.ASCII.GetString(otherArgs.UnhandledData.ToArray()));

            var jt = HemisphereCommands.JtCommand;
            var args = new ReceiverReplyArgs(System.Text.Encoding.ASCII.GetBytes(data), TimeSpan.Zero, Logger);
            Assert.Equal(ParseResult.CompleteWithRemainder, jt.TryParse(args));
            Assert.Equal(GpsEngine.DF5r, jt.GpsEngine);
            Assert.Equal(nmea + nmea, System.Text.Encoding.ASCII.GetString(args.UnhandledData.ToArray()));
        }

        [Fact]
        public void NothingIsDetectedOnASilentProvider()
        {
            var sim = new SimulatedHemisphereReceiver { Silent = true };
            var host = new GnssReceiverHost(new Services(), Logger);

            Assert.Null(host.DetectReceiverType(sim));
            Assert.Equal(new[] { DetectionResult.NoData }, host.GetDetectionResults(sim));
            Assert.False(sim.IsEnabled);
            Assert.Null(host.Current);
        }

        [Fact]
        public void ACommandWithoutReplyTimesOut()
        {
            var sim = Simulator();
            var host = new GnssReceiverHost(new Services(), Logger);
            host.UpdateDataProvider(sim);
            try
            {
                Assert.True(host.DetectReceiverType());
                var receiver = (GnssReceiver)host.Current;
                ReceiverCommand timedOut = null;
                receiver.CommandTimeout += (s, c) => timedOut = c;
                var command = new ReceiverCommand("JUNKNOWN", "$JUNKNOWN\r\n") { Timeout = TimeSpan.FromMilliseconds(300) };

                var result = receiver.SendCommand(command);

                Assert.True(result.CommandWaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.False(result.CompletedSuccessfully);
                Assert.IsType<TimeoutException>(result.Exception);
                WaitUntil(() => timedOut == command);
            }
            finally
            {
                host.Dispose();
                sim.Dispose();
            }
        }
    }
}
