// Stand-in for the hardware-info web service, a server that cannot be had here. On 127.0.0.1 it
// answers GET <path>/<serial> with the part it holds for that receiver serial number, as the JSON
// the app reads (Esn, PartDescription, PartNumber, SerialNumber), and 404 for a serial it does not
// hold. Run by hand: dotnet run --project stubs/HardwareInfoService -- <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareInfoService
{
    public class HardwarePart
    {
        public string Esn { get; set; }
        public string PartDescription { get; set; }
        public string PartNumber { get; set; }
        public string SerialNumber { get; set; }
    }

    public sealed class HardwareInfoServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<string, HardwarePart> _parts;

        /// <param name="port">The port to listen on; 0 takes a free one (see <see cref="Port"/>).</param>
        public HardwareInfoServer(int port, IEnumerable<HardwarePart> parts)
        {
            _parts = parts.ToDictionary(p => p.SerialNumber);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }

        /// <summary>
        /// Serves the simulated receiver's unit (serial 1234-5678) on the port given, 5080 by
        /// default, as the app's hardware_info_service_url expects, until Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var unit = new HardwarePart { Esn = "6510-1234-5678", PartDescription = "Geode GNS3 Multi-Frequency Receiver", PartNumber = "GNS3M-001", SerialNumber = "1234-5678" };
            using (var server = new HardwareInfoServer(port, new[] { unit }))
            {
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (_, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                Console.WriteLine($"Hardware-info service on http://127.0.0.1:{server.Port}/hardware/");
                stop.Wait();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        /// <summary>
        /// One request a connection: the request line names the method and path, the headers are
        /// read past, and the answer closes the connection.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (await reader.ReadLineAsync() ?? string.Empty).Split(' ');
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }

                string status, body = string.Empty;
                if (request.Length < 2 || request[0] != "GET")
                {
                    status = "405 Method Not Allowed";
                }
                else if (_parts.TryGetValue(Uri.UnescapeDataString(request[1].Substring(request[1].LastIndexOf('/') + 1)), out var part))
                {
                    status = "200 OK";
                    body = JsonSerializer.Serialize(part);
                }
                else
                {
                    status = "404 Not Found";
                }

                var content = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length);
                await stream.WriteAsync(content, 0, content.Length);
            }
        }
    }
}
