/*
 * Exercises GNSS receiver detection, command replies and live data tracking against a simulated
 * Hemisphere receiver. Simulator() builds a simulator at a fixed position with five satellites.
 * Tests hand it to a GnssReceiverHost, whose service provider creates receivers through Activator,
 * or hand it to a receiver directly. WithDetectedReceiver wraps the detect, run and dispose
 * sequence that several tests share. Because receiver state is checked by polling through
 * WaitUntil, and each read of sim.CommandsReceived takes a lock on that list, the tests read both
 * while data keeps flowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Geode;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Devices.Ublox;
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
        /// <summary>
        /// Shared by the nested classes below, including AnyReceiver, which names it through the
        /// outer class.
        /// </summary>
        internal static readonly ILogger Logger = new DebugLogger();

        /// <summary>
        /// Creates receivers as the application's container does.
        /// </summary>
        private class Services : IAppServiceProvider
        {
            /// <summary>
            /// Each requested type needs a public constructor taking a logger and a second argument
            /// that accepts null; otherwise Activator throws MissingMethodException.
            /// </summary>
            public object Get(Type type) => Activator.CreateInstance(type, Logger, (ISocketProvider)null);
        }

        /// <summary>
        /// Creates each receiver type the host asks for, with the short wait for data of a quick
        /// probe, and keeps the order they were asked for in.
        /// </summary>
        private class RecordingServices : IAppServiceProvider
        {
            /// <summary>
            /// Filled in call order, so a test can check which receiver types the host tried and in
            /// what sequence.
            /// </summary>
            public List<Type> Asked { get; } = new List<Type>();

            public object Get(Type type)
            {
                Asked.Add(type);
                // Only the Hemisphere receiver goes through Services with the extra null argument;
                // every other type must have a constructor taking just the logger.
                var receiver = (GnssReceiver)(type == typeof(HemisphereReceiver) ? new Services().Get(type) : Activator.CreateInstance(type, Logger));
                // Set before the host gets the receiver, so it already applies to that receiver's
                // first detection.
                receiver.DetectionTimeout = 100;
                return receiver;
            }
        }

        /// <summary>
        /// A receiver that takes whatever answers as detected, even after its wait for data ran out.
        /// </summary>
        private class AnyReceiver : NmeaGnssReceiver
        {
            public AnyReceiver() : base(ReceiverTests.Logger)
            {
                DetectionTimeout = 100;
            }

            /// <summary>
            /// Detection with a silent simulator reaches this hook, and answering true turns that
            /// run into DetectionResult.Success, as the test further down relies on.
            /// </summary>
            protected override bool OnDetectionCompleted() => true;

            protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e) => false;
        }

        /// <summary>
        /// The module's build query, made through the constructor that takes the sentence as bytes.
        /// </summary>
        private class BuildQueryFromBytes : JsiAsciiCommand
        {
            /// <summary>
            /// The name and bytes given here do not go out as they stand: a test below expects the
            /// simulator to record "$JRELAY,A,$PJSI,BUILD".
            /// </summary>
            public BuildQueryFromBytes() : base("BUILD", Encoding.ASCII.GetBytes("$BUILD"))
            {
            }
        }

        /// <summary>
        /// The last satellite argument marks use in the fix. PRNs 3, 7, 70 and 71 are true and PRN
        /// 9 is false, so a test expects four satellites in the fix and five in view. FixQuality 1
        /// is read back as FixQuality.GPS.
        /// </summary>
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

        /// <summary>
        /// Checks the condition before the deadline, so a condition that is already true returns at
        /// once even with zero seconds. It polls every 50 ms and fails through Assert once the time
        /// runs out. UtcNow keeps the deadline unaffected by the time-zone change that one test
        /// makes.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs the test on the receiver that the host detects on a new simulator, then disposes
        /// both.
        /// </summary>
        private static void WithDetectedReceiver(Action<SimulatedHemisphereReceiver, GnssReceiver> test)
        {
            var sim = Simulator();
            var host = new GnssReceiverHost(new Services(), Logger);
            host.UpdateDataProvider(sim);
            try
            {
                // With no hint, detection runs on the provider given through UpdateDataProvider.
                Assert.True(host.DetectReceiverType());
                test(sim, (GnssReceiver)host.Current);
            }
            finally
            {
                // The host is disposed before the simulator it reads from.
                host.Dispose();
                sim.Dispose();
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
                // The hint "Geode" still yields a HemisphereReceiver, and the simulator must have
                // seen a $JT query during detection.
                Assert.True(host.DetectReceiverType("Geode"));
                var receiver = Assert.IsType<HemisphereReceiver>(host.Current);
                Assert.Equal(GpsEngine.DF5r, receiver.InfoCommand.GpsEngine);
                lock (sim.CommandsReceived) Assert.Contains(sim.CommandsReceived, c => c.StartsWith("$JT"));

                // Position and satellite data arrive after detection returns, so they are polled
                // for rather than read at once.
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
                // Take(3) keeps PRNs 3, 7 and 9, so only 3 and 7 stay in the fix and three are in
                // view.
                sim.Satellites = sim.Satellites.Take(3).ToList();
                // Waits on all three changes together, so the asserts after it never read a state
                // where only some have arrived.
                WaitUntil(() => receiver.FixQuality == FixQuality.RTK && receiver.Position?.Latitude < 0
                                && receiver.SatelliteInfo.SatellitesInView.Count == 3);
                Assert.Equal(-33.75, receiver.Position.Latitude, 6);
                Assert.Equal(151.125, receiver.Position.Longitude, 6);
                // The test expects an RTK fix (simulator quality 4) to be reported as a
                // three-dimensional fix.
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
            // The JK show query finds no reply of its own in the data, so it reports
            // PartiallyHandled and leaves every byte unhandled.
            var other = HemisphereCommands.JkShowCommand("");
            var otherArgs = new ReceiverReplyArgs(System.Text.Encoding.ASCII.GetBytes(data), TimeSpan.Zero, Logger);
            Assert.Equal(ParseResult.PartiallyHandled, other.TryParse(otherArgs));
            Assert.Equal(data, System.Text.Encoding.ASCII.GetString(otherArgs.UnhandledData.ToArray()));

            // The JT query takes only the "$>JT,DF5r,AUTO" line, reads DF5r from it and leaves the
            // two NMEA lines joined as the remainder.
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

            // The provider is never attached to the host here; it is only passed to this detection
            // call.
            Assert.Null(host.DetectReceiverType(sim));
            Assert.Equal(new[] { DetectionResult.NoData }, host.GetDetectionResults(sim));
            // After a failed detection the simulator is expected to be left disabled and no
            // receiver to be current.
            Assert.False(sim.IsEnabled);
            Assert.Null(host.Current);
        }

        [Fact]
        public void ACommandWithoutReplyTimesOut() => WithDetectedReceiver((sim, receiver) =>
        {
            ReceiverCommand timedOut = null;
            receiver.CommandTimeout += (s, c) => timedOut = c;
            // No reply ever matches this command, so its 300 ms timeout is what completes it.
            var command = new ReceiverCommand("JUNKNOWN", "$JUNKNOWN\r\n") { Timeout = TimeSpan.FromMilliseconds(300) };

            var result = receiver.SendCommand(command);

            // The handle is signalled on timeout as well as on success, so the outcome is read
            // from CompletedSuccessfully and Exception.
            Assert.True(result.CommandWaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.False(result.CompletedSuccessfully);
            Assert.IsType<TimeoutException>(result.Exception);
            // Polled rather than checked right after the handle, so the test does not depend on
            // the order of the event and the signal.
            WaitUntil(() => timedOut == command);
        });

        [Fact]
        public void AHint_PutsTheTypesItNames_FirstAndInTheirOrder()
        {
            var sim = Simulator();
            var services = new RecordingServices();
            var host = new GnssReceiverHost(services, Logger);
            // Each registration goes in front: Slim, u-blox, then the Hemisphere receiver.
            host.RegisterReceiver<UbloxReceiver>();
            host.RegisterReceiver<HemisphereReceiverSlim>();
            try
            {
                // The "Hemisphere" hint puts HemisphereReceiverSlim ahead of the other registered
                // types. Since it answers, it is the only type created. The host is not disposed,
                // so the receiver is disposed here.
                using (var receiver = (GnssReceiver)host.DetectReceiverType(sim, false, "Hemisphere"))
                {
                    Assert.IsType<HemisphereReceiverSlim>(receiver);
                    Assert.Equal(new[] { typeof(HemisphereReceiverSlim) }, services.Asked);
                }
            }
            finally
            {
                sim.Dispose();
            }
        }

        [Fact]
        public void AReceiverTakenAsDetectedAfterItsWaitRanOut_StillFollowsTheData()
        {
            var sim = Simulator();
            sim.Silent = true;
            var receiver = new AnyReceiver();
            try
            {
                // Detection succeeds with no data at all because AnyReceiver accepts any outcome.
                Assert.Equal(DetectionResult.Success, receiver.Detect(sim));
                sim.Silent = false;
                // The position arriving after the simulator speaks shows that the receiver kept
                // listening past its detection.
                WaitUntil(() => receiver.Position != null);
                Assert.Equal(45.5, receiver.Position.Latitude, 6);
            }
            finally
            {
                receiver.Dispose();
                sim.Dispose();
            }
        }

        [Fact]
        public void AReceiverDetectedAgainAfterADisable_PollsItsCorrectionSourceAgain() => WithDetectedReceiver((sim, receiver) =>
        {
            int Polls()
            {
                // Counts each "$JDIFF" the simulator recorded, under the list's lock.
                lock (sim.CommandsReceived) return sim.CommandsReceived.Count(c => c == "$JDIFF");
            }

            // As a new baud rate does: the receiver is disabled, then detected again.
            receiver.Disable();
            Assert.Equal(DetectionResult.Success, receiver.Detect(sim));
            var polls = Polls();
            // Two new polls rather than one show that polling keeps running after re-detection,
            // not just a single send.
            WaitUntil(() => Polls() >= polls + 2);
        });

        [Fact]
        public void TheAtlasActivation_WhileTheSubscriptionQueryGoesUnanswered_TurnsTheDiagnosticsOff() => WithDetectedReceiver((sim, detected) =>
        {
            var receiver = (HemisphereReceiver)detected;
            // Turned off so correction-source polls do not add to the command traffic.
            receiver.PollCorrectionSource = false;
            // The simulator still records commands while silent; it just sends nothing back, so
            // the subscription query stays unanswered.
            sim.Silent = true;
            receiver.ForceActiveSubscriptionRefresh = true;
            receiver.RetrieveJkShowSubscriptionInfo();

            receiver.SendJascD1CommandActivationEvent();

            // The activation is expected, in the end, to send "$JASC,D1,0" even though the
            // subscription query never completes.
            WaitUntil(() => { lock (sim.CommandsReceived) return sim.CommandsReceived.Contains("$JASC,D1,0"); });
        });

        [Fact]
        public void AModuleQueryMadeFromBytes_GoesOutAsALine_AndIsAnswered() => WithDetectedReceiver((sim, receiver) =>
        {
            // The result is read at once, without waiting on its handle.
            Assert.True(receiver.SendCommand(new BuildQueryFromBytes(), true).CompletedSuccessfully);
            lock (sim.CommandsReceived) Assert.Contains("$JRELAY,A,$PJSI,BUILD", sim.CommandsReceived);
        });

        [Fact]
        public void TheProductionDate_IsTheDayTheReceiverTells_InATimeZoneBehindUtc()
        {
            // The process time zone comes from TZ, read again once the cache is cleared.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Confirms that the zone change took effect before the date check depends on it.
                Assert.True(TimeZoneInfo.Local.BaseUtcOffset < TimeSpan.Zero);
                var info = HemisphereCommands.ReceiverInfo;
                var reply = "$>JI,1234-5678,1,7,05032019,01/01/2020,12/31/2099,6.4Aa02,1.0\r\n";
                info.TryParse(new ReceiverReplyArgs(Encoding.ASCII.GetBytes(reply), TimeSpan.Zero, Logger));
                // The field 05032019 is read day first as 5 March 2019. Read as UTC midnight and
                // shown in this zone, that date would fall on 4 March; the test requires the day
                // the receiver sent.
                Assert.Equal(new DateTime(2019, 3, 5), info.ProductionDateCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Clearing again makes later code see the restored zone rather than the cached New
                // York one.
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
