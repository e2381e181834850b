// Stand-in: an NTRIP caster on 127.0.0.1. There is no caster to reach here. It serves a source table
// of its own mount points, NTRIP 2 (HTTP/1.1, chunked) and NTRIP 1 (ICY 200 OK) streams of frames it
// generates, basic authentication (401 otherwise), HTTP CONNECT tunnels (it is then the proxy) and,
// as a Direct IP source, a stream sent to whoever connects. It keeps the GGA lines its clients send
// and can drop them. By hand: dotnet run --project stubs/NtripCaster -- <port> [user:password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NtripCaster
{
    public class Caster : IDisposable
    {
        private static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(200);
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<List<byte>> _streams = new List<List<byte>>();
        private int _relayed;

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0: one the system picks). With tls every connection is
        /// TLS, with a self-signed certificate for 127.0.0.1 made here.
        /// </summary>
        public Caster(int port, bool tls, params string[] mountPoints)
        {
            MountPoints = mountPoints;
            if (tls)
            {
                Certificate = CreateCertificate();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Accept();
        }

        public int Port { get; }
        public string[] MountPoints { get; }
        public X509Certificate2 Certificate { get; }
        /// <summary>"user:password" a stream request must carry (basic authentication), or null.</summary>
        public string Credentials { get; set; }
        /// <summary>When true it speaks NTRIP 1 only, whatever the request.</summary>
        public bool Version1Only { get; set; }
        /// <summary>When true it is a Direct IP source: it streams to each client at once, unasked.</summary>
        public bool Raw { get; set; }
        /// <summary>When true it answers nothing and sends nothing, and keeps its connections open.</summary>
        public bool Silent { get; set; }
        /// <summary>The first line of every request.</summary>
        public List<string> Requests { get; } = new List<string>();
        /// <summary>The GGA lines the stream clients sent.</summary>
        public List<string> Gga { get; } = new List<string>();
        /// <summary>The bytes the tunnels carried from their targets to their clients.</summary>
        public int Relayed => _relayed;

        /// <summary>
        /// Every frame byte the latest stream sent, in order.
        /// </summary>
        public byte[] Sent
        {
            get
            {
                lock (_streams)
                {
                    return _streams.LastOrDefault()?.ToArray() ?? Array.Empty<byte>();
                }
            }
        }

        public void DropClients()
        {
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            DropClients();
        }

        public static void Main(string[] args)
        {
            using (var caster = new Caster(int.Parse(args[0]), false, "GEODE1", "GEODE2") { Credentials = args.ElementAtOrDefault(1) })
            {
                Console.WriteLine($"NTRIP caster on 127.0.0.1:{caster.Port}, mount points {string.Join(", ", caster.MountPoints)}; Enter stops it.");
                Console.ReadLine();
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private async void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                Serve(client);
            }
        }

        private async void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (Certificate != null)
                {
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(Certificate);
                    stream = tls;
                }
                if (Raw)
                {
                    await StreamFrames(stream, null, string.Empty, false);
                    return;
                }

                var reader = new StreamReader(stream, Encoding.ASCII);
                var lines = new List<string>();
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    lines.Add(line);
                }
                lock (Requests)
                {
                    Requests.AddRange(lines.Take(1));
                }
                if (Silent || lines.Count == 0)
                {
                    return;
                }

                var request = lines[0].Split(' ');
                var version2 = !Version1Only && lines.Contains("Ntrip-Version: Ntrip/2.0");
                var mountPoint = request[1].TrimStart('/');
                var authorization = Credentials == null ? null : "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Credentials));
                if (request[0] == "CONNECT")
                {
                    await Tunnel(stream, request[1]);
                }
                else if (!MountPoints.Contains(mountPoint))
                {
                    await Write(stream, SourceTable(version2));
                }
                else if (authorization != null && !lines.Contains(authorization))
                {
                    await Write(stream, (version2 ? "HTTP/1.1" : "HTTP/1.0") + " 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"/" + mountPoint + "\"\r\nConnection: close\r\n\r\n");
                }
                else
                {
                    KeepGga(reader);
                    // NTRIP 2: the status line goes on its own, the headers with the first frame.
                    await (version2
                        ? StreamFrames(stream, "HTTP/1.1 200 OK\r\n", "Ntrip-Version: Ntrip/2.0\r\nTransfer-Encoding: chunked\r\nContent-Type: gnss/data\r\n\r\n", true)
                        : StreamFrames(stream, null, "ICY 200 OK\r\n", false));
                }
                client.Close();
            }
            catch (Exception)
            {
                // The client has gone, or was dropped.
                client.Close();
            }
        }

        private string SourceTable(bool version2)
        {
            var table = string.Concat(MountPoints.Select(m => $"STR;{m};{m};RTCM 3.2;1004(1),1005(10);2;GPS+GLO;SIM;GBR;51.48;0.00;1;0;stand-in;none;{(Credentials == null ? "N" : "B")};N;9600;\r\n"))
                        + "ENDSOURCETABLE\r\n";
            return (version2 ? "HTTP/1.1 200 OK\r\nNtrip-Version: Ntrip/2.0\r\nContent-Type: gnss/sourcetable\r\n" : "SOURCETABLE 200 OK\r\nContent-Type: text/plain\r\n")
                   + $"Content-Length: {table.Length}\r\nConnection: close\r\n\r\n" + table;
        }

        private async void KeepGga(StreamReader reader)
        {
            try
            {
                for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
                {
                    if (line.Contains("GGA"))
                    {
                        lock (Gga)
                        {
                            Gga.Add(line);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        /// <summary>
        /// Sends the status line (when given) on its own, then a frame each FramePeriod while not
        /// silent, the first one after the header; until the client goes.
        /// </summary>
        private async Task StreamFrames(Stream stream, string status, string header, bool chunked)
        {
            var sent = new List<byte>();
            lock (_streams)
            {
                _streams.Add(sent);
            }
            if (status != null)
            {
                await Write(stream, status);
            }
            while (true)
            {
                if (!Silent)
                {
                    // RTCM 3 framing (preamble, length) around random bytes.
                    var frame = new byte[3 + Random.Shared.Next(8, 64)];
                    Random.Shared.NextBytes(frame);
                    frame[0] = 0xD3;
                    frame[1] = 0;
                    frame[2] = (byte)(frame.Length - 3);
                    var framed = chunked ? $"{frame.Length:X}\r\n" + Encoding.Latin1.GetString(frame) + "\r\n" : Encoding.Latin1.GetString(frame);
                    await Write(stream, header + framed);
                    header = string.Empty;
                    lock (_streams)
                    {
                        sent.AddRange(frame);
                    }
                }
                await Task.Delay(FramePeriod);
            }
        }

        private async Task Tunnel(Stream client, string target)
        {
            var hostAndPort = target.Split(':');
            using (var onward = new TcpClient())
            {
                await onward.ConnectAsync(hostAndPort[0], int.Parse(hostAndPort[1]));
                await Write(client, "HTTP/1.1 200 Connection established\r\n\r\n");
                await Task.WhenAny(Relay(client, onward.GetStream(), false), Relay(onward.GetStream(), client, true));
            }
        }

        private async Task Relay(Stream from, Stream to, bool count)
        {
            var buffer = new byte[4096];
            int read;
            while ((read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await to.WriteAsync(buffer, 0, read);
                if (count)
                {
                    Interlocked.Add(ref _relayed, read);
                }
            }
        }

        private static Task Write(Stream stream, string text)
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
