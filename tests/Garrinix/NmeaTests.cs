/*
 * Feeds raw NMEA text straight into an NMEA device, or lets it read the simulated receiver, and
 * collects its events into lists. The tests cover checksum handling, a proprietary diagnostic
 * sentence, epoch assembly and re-enabling. Sentence frames a body into a valid sentence, and
 * Collect subscribes a handler that adds each event under a lock on its list. Tests poll those
 * lists with WaitUntil rather than reading them right after feeding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using HemisphereSimulator;
using LorroMex;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.Garrinix
{
    public class NmeaTests
    {
        /// <summary>
        /// The checksum covers only the body, without '$' and '*', and the sentence ends with CR
        /// LF.
        /// </summary>
        private static string Sentence(string body) => "$" + body + "*" + NmeaString.ComputeChecksum(body) + "\r\n";

        private static List<T> Collect<T>(Action<EventHandler<T>> subscribe)
        {
            var list = new List<T>();
            // Adds lock the list, and readers that clear it take the same lock.
            subscribe((s, e) => { lock (list) list.Add(e); });
            return list;
        }

        private static void Feed(NmeaGnssDevice device, string text)
        {
            // Passes the ASCII bytes as one received chunk, so several sentences arrive in a
            // single call.
            device.ProcessRawNmeaData(new GnssDataReceivedEventArgs(Encoding.ASCII.GetBytes(text), null));
        }

        [Fact]
        public void SentenceWithBadChecksumIsDroppedAndRd1NeedsNone()
        {
            var device = new NmeaGnssDevice(new DebugLogger());
            var failed = Collect<NmeaEventArgs>(h => device.NmeaChecksumFailed += h);
            var received = Collect<NmeaEventArgs>(h => device.NmeaReceived += h);
            var atlas = Collect<AtlasDiagnosticInfoRecievedEventArgs>(h => device.AtlasDiagnosticInfoReceived += h);
            device.Enable();

            var good = Sentence("GPGGA,120000.00,4530.0000000,N,07315.0000000,W,1,08,0.9,45.000,M,47.0,M,,");
            // Four sentences in one chunk: the first has '0' inserted before '*', so its checksum
            // no longer matches; then a good GGA, an RD1 with no checksum, and the good GGA again,
            // giving one failure, three received sentences and one diagnostic record.
            Feed(device, good.Replace("*", "0*") + good + "$RD1,469164,1515,1537.4400,1,10,83,76.9,0,1F,1F,0,99999\r\n" + good);

            WaitUntil(() => received.Count == 3);
            Assert.Single(failed);
            Assert.All(received, r => Assert.DoesNotContain("0*", r.NmeaStrings[0]));
            WaitUntil(() => atlas.Count == 1);
            Assert.True(atlas[0].NmeaStringJascD1.DspLocked);
            // Changing one digit of the body leaves the old checksum wrong, so the parser rejects
            // the sentence.
            Assert.False(NmeaString.TryParseString(good.Replace("4530", "4531"), out NmeaStringGga _));
            device.Dispose();
        }

        [Fact]
        public void SentencesOfOneTimeFormOneEpoch()
        {
            var device = new NmeaGnssDevice(new DebugLogger());
            var positions = Collect<GnssPositionReceivedEventArgs>(h => device.GnssPositionReceived += h);
            device.Enable();

            // GGA and RMC of 12:00:00 (RMC dated today), a GSA, then GGA at 12:00:01 closes the epoch.
            var today = DateTime.UtcNow.Date;
            // '4530.0000000' N is 45 degrees 30 minutes, read as 45.5, and '07315.0000000' W is
            // -73.25; GGA quality 4 maps to RTK and 5 to RTKFloat, and GSA mode 2 gives a 2D fix
            // with PDOP 1.6.
            Feed(device,
                Sentence("GNGGA,120000.00,4530.0000000,N,07315.0000000,W,4,08,0.9,45.000,M,47.0,M,1.0,0100") +
                Sentence("GNRMC,120000.00,A,4530.0000000,N,07315.0000000,W,10.0,90.0," + today.ToString("ddMMyy") + ",,,R") +
                Sentence("GNGSA,A,2,03,07,,,,,,,,,,,1.6,0.9,1.3") +
                Sentence("GNGGA,120001.00,4530.0060000,N,07315.0000000,W,5,08,0.9,45.000,M,47.0,M,1.0,0100"));

            WaitUntil(() => positions.Count >= 1);
            var first = positions[0].Position;
            // The GGA time carries no date, so the epoch takes the RMC's: today plus 12 hours.
            Assert.Equal(today.AddHours(12), first.TimeStamp);
            Assert.Equal(45.5, first.Latitude, 6);
            Assert.Equal(-73.25, first.Longitude, 6);
            Assert.Equal(FixQuality.RTK, first.FixQuality);
            Assert.Equal(FixType.TwoDimensional, first.FixType);
            Assert.Equal(10.0, first.Speed.Knots, 6);
            Assert.Equal(1.6, first.Accuracy.Pdop);

            // The next epoch is dated on the same basis as the RMC, so it follows the first.
            Feed(device, Sentence("GNGGA,120002.00,4530.0000000,N,07315.0000000,W,1,08,0.9,45.000,M,47.0,M,,"));
            WaitUntil(() => positions.Count >= 2);
            // The second position is the 12:00:01 epoch the first feed left open, closed by this
            // 12:00:02 GGA.
            Assert.Equal(today.AddHours(12).AddSeconds(1), positions[1].Position.TimeStamp);
            Assert.Equal(FixQuality.RTKFloat, positions[1].Position.FixQuality);
            device.Dispose();
        }

        [Fact]
        public void ADeviceEnabledAgainOnTheSameProvider_ReadsItAgain()
        {
            var sim = new SimulatedHemisphereReceiver();
            var device = new NmeaGnssDevice(sim, new DebugLogger());
            var received = Collect<NmeaEventArgs>(h => device.NmeaReceived += h);
            try
            {
                device.Enable();
                WaitUntil(() => received.Count > 0);
                device.Disable();
                // Disabling the device disables the provider it was given, and enabling turns the
                // same provider back on.
                Assert.False(sim.IsEnabled);

                // Cleared under the handler's lock, so only sentences read after re-enabling
                // count.
                lock (received) received.Clear();
                device.Enable();
                Assert.True(sim.IsEnabled);
                WaitUntil(() => received.Count > 0);
            }
            finally
            {
                device.Dispose();
                sim.Dispose();
            }
        }
    }
}
