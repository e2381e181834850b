/*
 * Drives the receiver's NTRIP configuration pages inside a started app module, filling them in as
 * a user would, against a local in-process Caster. It checks that the correction bytes the caster
 * sends reach the simulated receiver. Pages owns the module, the simulator and any certificate
 * added to the user's root store, and its Dispose disconnects the controller before disposing
 * those. Lower-level tests build an NtripStream or controller over ScriptedCaster, whose sockets
 * return canned replies, to check chunked parsing, disposal, reconnect and socket cleanup. The
 * last two tests check that descriptor parsing does not depend on a comma-decimal culture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Geode.Core.IoC;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Ntrip;
using GARRINIX.Properties;
using HemisphereSimulator;
using LorroMex.Core.IO;
using Mvvm.Core.Notification;
using NtripCaster;
using Tests.App;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.Garrinix
{
    /// <summary>
    /// The NTRIP pages the simulated receiver gets in the app, against the caster stand-in.
    /// </summary>
    public class NtripTests
    {
        private sealed class Pages : IDisposable
        {
            /// <summary>
            /// Each Pages gets its own module on a fresh temporary data directory, so settings do
            /// not carry between tests.
            /// </summary>
            private readonly MainModule _module = MainModule.Initialize(new AppTests.Platform(Directory.CreateTempSubdirectory("geode-ntrip-").FullName));
            /// <summary>
            /// Set only when a TLS caster was entered; Dispose removes it from the store.
            /// </summary>
            private X509Certificate2 _trusted;

            public Pages()
            {
                // Connected as the app connects a receiver: detected through the module's host.
                Receiver = (HemisphereReceiver)_module.Get<IGnssReceiverHost>().DetectReceiverType(Sim, true);
                // Item3 of the status event is the log text the reconnect tests look for.
                Controller.LogStatusChanged += (_, e) => Log.Enqueue(e.Item3);
            }

            /// <summary>
            /// Property initializers run before the constructor body, so Sim exists when it is
            /// passed to detection.
            /// </summary>
            public SimulatedHemisphereReceiver Sim { get; } = new SimulatedHemisphereReceiver { Latitude = 45.5, Longitude = -73.25 };
            public HemisphereReceiver Receiver { get; }
            public NtripController Controller => Receiver.NtripController;
            public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
            /// <summary>
            /// Page throws unless exactly one configuration of the type is in the group.
            /// </summary>
            public NtripConfiguration Ntrip => Page<NtripConfiguration>(NtripController.NtripConfigurationGroup);
            public NtripProxyServerConfiguration Proxy => Page<NtripProxyServerConfiguration>(NtripController.NtripAdvancedConfigurationGroup);

            public int Corrections
            {
                // Counted under the list's own lock, the same one WaitForEveryByte takes.
                get { lock (Sim.Corrections) return Sim.Corrections.Count; }
            }

            public T Page<T>(int group) => Receiver.GetConfigurationGroup(group).Configurations.OfType<T>().Single();

            /// <summary>
            /// Types the caster in as a user does; with TLS the caster's certificate is trusted by this
            /// user for the test (the client takes only certificates without errors).
            /// </summary>
            public void Caster(Caster caster, string user = "rover", string password = "secret")
            {
                // The caster listens on loopback; Caster is built with port 0, so its actual port
                // is read back from caster.Port.
                Ntrip.CasterParameter.Value = "127.0.0.1";
                Ntrip.PortParameter.Value = caster.Port.ToString();
                Ntrip.UsernameParameter.Value = user;
                Ntrip.PasswordParameter.Value = password;
                Page<NtripUseTlsConfiguration>(NtripController.NtripAdvancedConfigurationGroup).UseTlsSslParameter.IsChecked = caster.Certificate != null;
                if (caster.Certificate != null)
                {
                    // A copy is loaded from the raw bytes, so the store gets the public
                    // certificate only, and this same instance is removed later.
                    _trusted = X509CertificateLoader.LoadCertificate(caster.Certificate.RawData);
                    using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(_trusted);
                    }
                }
            }

            /// <summary>
            /// The mount point field, the page's last text field.
            /// </summary>
            public StringConfigurationParameter MountPoint => Ntrip.Parameters.OfType<StringConfigurationParameter>().Last();

            /// <summary>
            /// Runs the button's first action with the receiver, as clicking it would; the task
            /// completes when that action does.
            /// </summary>
            public Task Press(ButtonConfigurationParameter button) => button.Actions[0].Action(Receiver);

            public Task Start() => Press(Controller.StartNtripConfiguration.StartButtonParameter);

            /// <summary>
            /// Waits until the receiver has been sent every byte the caster sent, a few frames' worth.
            /// </summary>
            public void WaitForEveryByte(Caster caster) => WaitUntil(() =>
            {
                var sent = caster.Sent;
                // Compares the whole byte list, not just lengths, and requires more than 100 bytes
                // so a match is not declared on the first frame.
                lock (Sim.Corrections) return sent.Length > 100 && Sim.Corrections.SequenceEqual(sent);
            });

            public void Dispose()
            {
                // Disconnects while the receiver the stream writes to still exists, before the
                // module and simulator are disposed.
                Controller.Disconnect();
                _module.Dispose();
                Sim.Dispose();
                if (_trusted != null)
                {
                    using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Remove(_trusted);
                    }
                }
            }
        }

        [Theory]
        [InlineData("NTRIP 2")]
        [InlineData("NTRIP 1")]
        [InlineData("NTRIP 1 over TLS")]
        [InlineData("Direct IP")]
        public async Task Start_SendsTheReceiverEveryByteTheCasterSent_UntilCorrectionsAreApplied(string source)
        {
            // Port 0 lets the system choose a free port; TLS, NTRIP 1 only and raw Direct IP
            // follow from the case name, two mount points are offered, and the credentials match
            // Caster's default user and password.
            using var caster = new Caster(0, source.EndsWith("TLS"), "GEODE1", "GEODE2")
                { Credentials = "rover:secret", Version1Only = source.StartsWith("NTRIP 1"), Raw = source == "Direct IP" };
            using var pages = new Pages();
            if (source == "Direct IP")
            {
                // Direct IP skips the mount point list: the protocol selector is set to DirectIp
                // and the host and port fields are filled in instead.
                var protocol = pages.Page<RtkProtocolConfiguration>(NtripController.NtripConfigurationGroup).Parameter;
                protocol.SelectedItem = protocol.AvailableItems.First(i => (RtkProtocol)i.Item == RtkProtocol.DirectIp);
                var directIp = pages.Page<DirectIpConfiguration>(NtripController.NtripConfigurationGroup);
                directIp.HostNameParameter.Value = "127.0.0.1";
                directIp.PortParameter.Value = caster.Port.ToString();
            }
            else
            {
                pages.Caster(caster);
                // The page's only button reads the source table, which fills the mount point
                // choices with the caster's two mount points.
                await pages.Press(pages.Ntrip.Parameters.OfType<ButtonConfigurationParameter>().Single());
                Assert.Equal(caster.MountPoints, pages.MountPoint.SelectableItems);
                pages.MountPoint.Value = "GEODE2";
            }

            await pages.Start();

            // The state changes before every byte has arrived, so the byte check follows; GGA is
            // checked only in the NTRIP cases, where the caster records the position sent.
            WaitUntil(() => pages.Controller.State == NtripState.CorrectionsApplied);
            pages.WaitForEveryByte(caster);
            if (source != "Direct IP")
            {
                WaitUntil(() => { lock (caster.Gga) return caster.Gga.Any(l => l.StartsWith("$GNGGA,")); });
            }
        }

        [Fact]
        public async Task WrongCredentials_AreRefused()
        {
            using var caster = new Caster(0, false, "GEODE1") { Credentials = "rover:secret" };
            using var pages = new Pages();
            pages.Caster(caster, password: "guess");
            pages.MountPoint.Value = "GEODE1";

            // Start is passed as a method group, so Assert awaits its task and captures the
            // exception carrying the unauthorized message.
            var error = await Assert.ThrowsAnyAsync<Exception>(pages.Start);

            Assert.Contains(Resources.NtripUnauthorized, error.Message);
            // The failure leaves the controller inactive, the start button unchecked and no
            // corrections written.
            Assert.Equal(NtripState.Inactive, pages.Controller.State);
            Assert.False(pages.Controller.StartNtripConfiguration.StartButtonParameter.IsChecked);
            Assert.Equal(0, pages.Corrections);
        }

        [Fact]
        public async Task ACasterThatDropsTheConnection_IsReconnectedTo_UntilItIsGone()
        {
            using var caster = new Caster(0, false, "GEODE1");
            using var pages = new Pages();
            pages.Caster(caster);
            pages.MountPoint.Value = "GEODE1";
            await pages.Start();
            WaitUntil(() => pages.Corrections > 0);

            // After the drop the count rises by more than 100 only if the controller reconnected,
            // which the log line and a second GET for the mount point confirm.
            caster.DropClients();
            var dropped = pages.Corrections;
            WaitUntil(() => pages.Corrections > dropped + 100);
            WaitUntil(() => pages.Log.Contains("NTRIP connection lost, attempting to reconnect."));
            Assert.Equal(2, caster.Requests.Count(r => r.StartsWith("GET /GEODE1")));
            // The reconnected stream sends the receiver's new position.
            pages.Sim.Latitude = 46.5;
            // 46.5 degrees is 46 degrees 30 minutes, so the GGA latitude field starts with 4630.
            WaitUntil(() => { lock (caster.Gga) return caster.Gga.Any(g => g.Contains(",4630.")); });

            NtripStreamDisconnectedEventArgs lost = null;
            NotificationRequest told = null;
            EventHandler<NotificationRequest> onSent = (_, n) => told = n;
            // The hub is static, so the handler is removed again before the assertions run.
            NotificationHub.NotificationSent += onSent;
            pages.Controller.Disconnected += (_, e) => lost = e;
            // Disposing the caster closes it for good, so reconnecting fails and the controller
            // reports an unexpected disconnect.
            caster.Dispose();
            WaitUntil(() => lost != null && told != null);
            NotificationHub.NotificationSent -= onSent;
            Assert.True(lost.Unexpected);
            Assert.False(pages.Controller.Connected);
            // The receiver tells the user, through the app's notifications.
            Assert.Equal(Resources.LostNtripConnectionError, told?.Message);
        }

        [Fact]
        public async Task ASilentCaster_IsGivenUpOn_BeforeAndAfterItsStream()
        {
            // Silent makes the caster keep connections open without answering or sending; the flag
            // is toggled during the test.
            using var caster = new Caster(0, false, "GEODE1") { Silent = true };
            using var pages = new Pages();
            pages.Caster(caster);
            pages.MountPoint.Value = "GEODE1";

            // The reply waits: 2 s for NTRIP 2, then 2 s for NTRIP 1 (the controller's own limit is 30 s).
            var watch = Stopwatch.StartNew();
            await Assert.ThrowsAnyAsync<Exception>(pages.Start);
            // Two 2-second waits give about 4 seconds; the upper bound of 20 seconds stays below
            // the controller's 30-second limit, so waiting on that limit would fail the range.
            Assert.InRange(watch.Elapsed.TotalSeconds, 3.5, 20);

            // The stream wait: 4.5 s without data, then a reconnect.
            caster.Silent = false;
            await pages.Start();
            WaitUntil(() => pages.Corrections > 0);
            // Silent for longer than the stream wait, then sending again so the reconnected stream
            // can resume.
            caster.Silent = true;
            WaitUntil(() => pages.Log.Contains("NTRIP connection lost, attempting to reconnect."));
            caster.Silent = false;
            var resumed = pages.Corrections;
            WaitUntil(() => pages.Corrections > resumed);
            Assert.True(pages.Controller.Connected);
        }

        [Fact]
        public async Task TheProxy_CarriesTheSourceTableAndTheStream()
        {
            using var caster = new Caster(0, true, "GEODE1");
            using var proxy = new Caster(0, false);
            using var pages = new Pages();
            pages.Caster(caster);
            pages.MountPoint.Value = "GEODE1";
            // Without GGA the controller first reads the source table, to see whether the mount point needs it.
            pages.Ntrip.SendGgaParameter.IsChecked = false;
            pages.Proxy.ProxyEnabledParameter.IsChecked = true;
            pages.Proxy.ProxyHostNameParameter.Value = "127.0.0.1";
            pages.Proxy.ProxyPortParameter.Value = proxy.Port.ToString();

            await pages.Start();

            pages.WaitForEveryByte(caster);
            // The caster sees two requests, the source table then the stream, each reaching it
            // through its own CONNECT tunnel on the proxy.
            Assert.Equal(new[] { "GET / HTTP/1.1", "GET /GEODE1 HTTP/1.1" }, caster.Requests);
            Assert.Equal(2, proxy.Requests.Count(r => r == $"CONNECT 127.0.0.1:{caster.Port} HTTP/1.1"));
            // The proxy relays the TLS records and HTTP exchange too, so it carries more bytes
            // than the receiver gets.
            Assert.True(proxy.Relayed > pages.Corrections);
        }

        /// <summary>
        /// A caster as the stream's sockets see it: each connection's reads give the replies in turn,
        /// each after a short pause (so what came before is handled first), then wait until the
        /// socket is shut.
        /// </summary>
        private sealed class ScriptedCaster : ISocketProvider
        {
            private readonly string[] _replies;

            public ScriptedCaster(params string[] replies) => _replies = replies;

            public List<Socket> Sockets { get; } = new List<Socket>();

            public IStreamSocket CreateStream()
            {
                var socket = new Socket(_replies);
                lock (Sockets) Sockets.Add(socket);
                return socket;
            }

            /// <summary>
            /// TLS is not simulated: the secure stream is the same scripted socket.
            /// </summary>
            public IStreamSocket CreateSecureStream() => CreateStream();

            public byte[] GetHostAddress(string casterAddress) => null;

            public sealed class Socket : IStreamSocket
            {
                private readonly Queue<string> _replies;
                /// <summary>
                /// Completed by Shutdown; RunContinuationsAsynchronously keeps a waiting read from
                /// resuming inside Shutdown's caller.
                /// </summary>
                private readonly TaskCompletionSource<int> _shut = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

                public Socket(string[] replies) => _replies = new Queue<string>(replies);

                public bool Connected { get; private set; }

                public int ReceiveTimeout { get; set; }

                public Task ConnectAsync(string hostName, int port)
                {
                    Connected = true;
                    return Task.CompletedTask;
                }

                public async Task<int> ReceiveAsync(byte[] buffer)
                {
                    // Once the replies run out, reads wait until Shutdown and then return 0, the
                    // usual end-of-stream value.
                    if (_replies.Count == 0)
                        return await _shut.Task;
                    await Task.Delay(200);
                    // A reply is written as Latin-1 into the caller's buffer; if the socket was
                    // shut during the pause, 0 is returned and the reply stays queued.
                    return Connected ? Encoding.Latin1.GetBytes(_replies.Dequeue(), buffer) : 0;
                }

                /// <summary>
                /// Every send succeeds in full and its bytes are discarded.
                /// </summary>
                public Task<int> SendAsync(byte[] buffer) => Task.FromResult(buffer.Length);

                public void Shutdown()
                {
                    Connected = false;
                    _shut.TrySetResult(0);
                }
            }
        }

        private static NtripStream Stream(ScriptedCaster caster, INmeaGnssDevice ggaProvider, StringBuilder received)
        {
            // A stream over the scripted sockets with no authentication; the GGA provider may be
            // null.
            var stream = new NtripStream("caster.example", 2101, "GEODE1", caster, NTripAuthenticationType.None, null,
                false, ggaProvider, false, null, Logger);
            // Data is appended as Latin-1 under a lock, matching the socket's encoding, so test
            // strings compare byte for byte.
            stream.RtcmDataAvailable += (_, e) => { lock (received) received.Append(Encoding.Latin1.GetString(e.Data)); };
            return stream;
        }

        private static string Text(StringBuilder received)
        {
            lock (received) return received.ToString();
        }

        [Fact]
        public async Task AStreamWithoutGgaOrAGgaProvider_ReadsOn()
        {
            var received = new StringBuilder();
            // Status line and empty header, then three one-character reads; with no GGA provider
            // the loop keeps reading.
            var stream = Stream(new ScriptedCaster("HTTP/1.1 200 OK\r\n\r\n", "a", "b", "c"), null, received);

            await stream.ConnectAsync();

            WaitUntil(() => Text(received) == "abc");
            stream.Dispose();
        }

        [Fact]
        public async Task AChunkSizeLine_SplitAfterItsCarriageReturn_IsStillRead()
        {
            var received = new StringBuilder();
            // Chunk size '3' is split after its CR: the reader must join the LF from the next read
            // before taking the three bytes 'abc' and the trailing CR LF.
            var stream = Stream(new ScriptedCaster("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n", "3\r", "\nabc\r\n"), null, received);

            await stream.ConnectAsync();

            WaitUntil(() => Text(received) == "abc");
            stream.Dispose();
        }

        [Fact]
        public void Dispose_OfAStreamThatNeverConnected_DoesNotThrow()
        {
            // Disposed without ConnectAsync, so there is no socket or read loop to stop.
            Stream(new ScriptedCaster(), null, new StringBuilder()).Dispose();
        }

        [Fact]
        public async Task Dispose_ReturnsOnceTheReadLoopHasReportedItsEnd()
        {
            using var pages = new Pages();
            var received = new StringBuilder();
            var stream = Stream(new ScriptedCaster("HTTP/1.1 200 OK\r\n\r\n", "a"), pages.Receiver, received);
            NtripStreamDisconnectedEventArgs ended = null;
            // The handler sleeps 200 ms before recording, so ended is set by the time Dispose
            // returns only if Dispose waits for the handler.
            stream.Disconnected += (_, e) =>
            {
                Thread.Sleep(200);
                ended = e;
            };
            await stream.ConnectAsync();
            WaitUntil(() => Text(received) == "a");

            stream.Dispose();

            // Null, meaning Dispose returned before the handler finished, counts as a failure.
            Assert.False(ended?.Unexpected ?? true);
        }

        [Fact]
        public async Task TryReconnect_WhileTheStreamRuns_ReportsAnExpectedDisconnectOnly()
        {
            using var pages = new Pages();
            var received = new StringBuilder();
            var stream = Stream(new ScriptedCaster("HTTP/1.1 200 OK\r\n\r\n", "a"), pages.Receiver, received);
            var ended = new ConcurrentQueue<NtripStreamDisconnectedEventArgs>();
            stream.Disconnected += (_, e) => ended.Enqueue(e);
            await stream.ConnectAsync();
            WaitUntil(() => Text(received) == "a");

            // The same replies play again on the new socket, so 'a' arrives twice, and the single
            // disconnect reported is the expected one.
            Assert.True(await stream.TryReconnect());

            WaitUntil(() => Text(received) == "aa");
            Assert.Equal(new[] { false }, ended.Select(e => e.Unexpected));
            stream.Dispose();
        }

        [Fact]
        public async Task AFailedConnect_LeavesNoSocketOpen()
        {
            using var pages = new Pages();
            var caster = new ScriptedCaster("HTTP/1.1 401 Unauthorized\r\n\r\n");
            // The controller gets the scripted caster, so every socket it opens is recorded.
            var controller = new NtripController(pages.Receiver, pages.Sim, caster, Logger);

            // Each socket gets the same 401 reply, so every attempt fails and the connect throws.
            await Assert.ThrowsAnyAsync<Exception>(() => controller.Connect("failing.example", 2101, "GEODE1",
                NTripAuthenticationType.None, null, false, false, null, false));

            // The source table's, then NTRIP 2's and NTRIP 1's.
            Assert.Equal(3, caster.Sockets.Count);
            // Each socket was shut, so none stays connected.
            Assert.All(caster.Sockets, s => Assert.False(s.Connected));
        }

        /// <summary>
        /// Runs the action under a culture whose decimal separator is a comma.
        /// </summary>
        private static void InFrench(Action action)
        {
            var culture = CultureInfo.CurrentCulture;
            // fr-FR uses a comma as decimal separator, so a parse that followed the current
            // culture would misread '45.50'.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ACasterLine_IsReadTheSame_UnderACommaDecimalCulture() => InFrench(() =>
        {
            // The last two fields are latitude and longitude, 45.50 reading as 45.5.
            var caster = NtripCasterDescriptor.FromString("CAS;caster.example;2101;EX;Operator;0;CAN;45.50;-73.25");

            Assert.Equal(45.5, caster.Latitude);
            Assert.Equal(-73.25, caster.Longitude);
        });

        [Fact]
        public void AStreamLine_IsReadTheSame_UnderACommaDecimalCulture() => InFrench(() =>
        {
            // Latitude, longitude and bitrate stay strings, and the '1' after the longitude sets
            // NmeaRequired.
            var stream = NtripStreamDescriptor.FromString("STR;GEODE1;GEODE1;RTCM 3.2;1004(1);2;GPS;SIM;GBR;51.48;-0.12;1;0;stand-in;none;N;N;9600;");

            Assert.Equal("51.48", stream.Latitude);
            Assert.Equal("-0.12", stream.Longitude);
            Assert.True(stream.NmeaRequired);
            Assert.Equal("9600", stream.Bitrate);
        });
    }
}
