using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Manages a connection to an NTRIP corrections stream.
    /// </summary>
    public class NtripStream : IDisposable
    {
        private const int BufferSize = 16384;
        private const int GgaSleepCycleTime = 50;
        private const int GgaWaitTime = 2500;
        private const int Icy200WaitTime = 2000;


        private readonly ILogger _logger;
        private readonly ISocketProvider _socketProvider;

        /// <summary>
        /// Cleared after the first V2 failure, so later reconnects of this instance go straight to
        /// V1.
        /// </summary>
        private bool _useVersion2 = true;

        private NtripStreamParser _streamParser;

        private NmeaStringGga _lastGga;

        private Task _readTask;

        private byte[] _recieveBuffer;

        private bool _shutdownFlag;
        private IStreamSocket _socket;
        private bool _useDirectIp;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NtripStream" /> class.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="port">The port.</param>
        /// <param name="mountpoint">The mountpoint.</param>
        /// <param name="socketProvider"></param>
        /// <param name="authenticationType">Type of the authentication.</param>
        /// <param name="credentials">The credentials.</param>
        /// <param name="sendGga">if set to <c>true</c> [send gga].</param>
        /// <param name="ggaProvider">The gga provider.</param>
        /// <param name="useTlsSsl">if set to <c>true</c> [use TLS SSL].</param>
        /// <param name="logger"></param>
        /// <param name="proxyCredentials">The proxy credentials.</param>
        /// <exception cref="System.ArgumentException">GgaProvider cannot be null when SendGga is set to true.</exception>
        public NtripStream(string hostName, int port, string mountpoint, ISocketProvider socketProvider,
            NTripAuthenticationType authenticationType, NetworkCredential credentials,
            bool sendGga, INmeaGnssDevice ggaProvider, bool useTlsSsl, ProxyCredentials proxyCredentials,
            ILogger logger)
        {
            // Make sure the GGA provider is valid
            if (sendGga && ggaProvider == null)
                throw new ArgumentException("GgaProvider cannot be null when SendGga is set to true.");

            _socketProvider = socketProvider;
            _logger = logger;
            AuthenticationType = authenticationType;
            Credentials = credentials;
            GgaProvider = ggaProvider;
            HostName = hostName;
            Mountpoint = mountpoint;
            Port = port;
            SendGga = sendGga;
            UseTlsSsl = useTlsSsl;
            ProxyCredentials = proxyCredentials;

            if (sendGga)
                HookGga();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the type of the authentication.
        /// </summary>
        /// <value>The type of the authentication.</value>
        public NTripAuthenticationType AuthenticationType { get; }

        /// <summary>
        /// Gets the credentials.
        /// </summary>
        /// <value>The credentials.</value>
        public NetworkCredential Credentials { get; }

        /// <summary>
        /// Gets the gga provider.
        /// </summary>
        /// <value>The gga provider.</value>
        public INmeaGnssDevice GgaProvider { get; }

        /// <summary>
        /// Gets the host address bytes.
        /// </summary>
        /// <value>The host address bytes.</value>
        public byte[] HostAddress { get; }

        /// <summary>
        /// Gets the NTRIP server host name.
        /// </summary>
        /// <value>The name of the host.</value>
        public string HostName { get; }

        /// <summary>
        /// Gets the mount point of the NTRIP stream.
        /// </summary>
        /// <value>The mountpoint.</value>
        public string Mountpoint { get; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the proxy credentials.
        /// </summary>
        /// <value>The proxy credentials.</value>
        public ProxyCredentials ProxyCredentials { get; }

        /// <summary>
        /// Indicates whether we are sending GGA messages back to the CORS server.
        /// </summary>
        /// <value><c>true</c> if [send gga]; otherwise, <c>false</c>.</value>
        public bool SendGga { get; }

        /// <summary>
        /// Indicates whether the socket should use TLS/SSL.
        /// </summary>
        /// <value><c>true</c> if [use TLS SSL]; otherwise, <c>false</c>.</value>
        public bool UseTlsSsl { get; }

        #endregion



        /// <summary>
        /// Tries V2 first and retries once with V1 on any V2 exception; a V1 failure propagates to
        /// the caller.
        /// </summary>
        public async Task ConnectAsync()
        {
            _useDirectIp = false;
            // In case the user is connecting to an NTRIP v2 supporting caster, always try v2 first
            if (!_useVersion2)
            {
                await InitializeConnection(NtripVersion.Version1);
            }
            else
            {
                try
                {
                    await InitializeConnection(NtripVersion.Version2);
                }
                catch (Exception ex)
                {
                    _logger.Warn("V2 connection failed. falling back to V1", ex);
                    _socket?.Shutdown();
                    await InitializeConnection(NtripVersion.Version1);
                    _useVersion2 = false;
                }
            }
        }

        public async Task ConnectDirectIpAsync()
        {
            _useDirectIp = true;
            _shutdownFlag = false;
            // Direct IP skips the request and response check; every received byte goes straight to
            // the read loop.
            await InitializeSocket(_socketProvider, UseTlsSsl);
            CreateStreamParser(false);
            InitializeReadTask();
        }
        /// <summary>
        /// Sets the shutdown flag first, so the read loop reports the disconnect as expected.
        /// </summary>
        public void Disconnect()
        {
            _shutdownFlag = true;

            // Also unhooks GGA; TryReconnect hooks it again.
            if (GgaProvider != null)
                GgaProvider.GgaReceived -= OnGgaStringReceived;

            if (_socket?.Connected == true)
                _socket.Shutdown();

            _streamParser?.Dispose();
            _streamParser = null;
        }
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            _shutdownFlag = true;

            if (_socket?.Connected == true)
                _socket.Shutdown();

            _streamParser?.Dispose();

            // Blocks until the read loop has ended and reported the disconnect.
            _readTask?.Wait();
        }

        #region Event Handlers

        public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Occurs when [RTCM data available].
        /// </summary>
        public event EventHandler<RtcmDataAvailableEventArgs> RtcmDataAvailable;

        #endregion

        #region Methods

        /// <summary>
        /// Hooks the GGA.
        /// </summary>
        private void HookGga()
        {
            GgaProvider.GgaReceived -= OnGgaStringReceived;
            GgaProvider.GgaReceived += OnGgaStringReceived;
        }

        /// <summary>
        /// Initializes the connection.
        /// </summary>
        /// <param name="ntripVersion">The NTRIP version.</param>
        /// <returns></returns>
        /// <exception cref="System.TimeoutException">Failed to receive GGA after 2.5 seconds.</exception>
        private async Task InitializeConnection(NtripVersion ntripVersion)
        {
            _shutdownFlag = false;
            await InitializeSocket(_socketProvider, UseTlsSsl);

            // The GGA wait comes after the socket connects, so a timeout here leaves the socket
            // connected.
            if (SendGga)
                await WaitGga();

            var requestFactory = new NtripRequestFactory(_logger)
            {
                NtripVersion = ntripVersion,
                MountPoint = Mountpoint,
                HostAddressAndPort = NtripSourceTable.GetKey(HostName, Port)
            };

            // add authentication
            if (AuthenticationType == NTripAuthenticationType.Basic)
            {
                requestFactory.AuthenticationType = NTripAuthenticationType.Basic;
                requestFactory.Username = Credentials.UserName;
                requestFactory.Password = Credentials.Password;
            }

            // add GGA sentence
            if (SendGga)
                requestFactory.GgaSentence = _lastGga.RawString;

            // build and send the message to the host
            await _socket.SendAsync(requestFactory.CreateNtripRequest());

            // The response sets up the stream parser; starting the reader before this would drop
            // data, because ProcessNtripData ignores data while the parser is null.
            await ValidateResponse(ntripVersion);
            InitializeReadTask();
        }

        private void InitializeReadTask()
        {
            # pragma warning disable 4014
            _readTask = Task.Run(() => ReadProc());
# pragma warning restore 4014
        }

        private async Task InitializeSocket(ISocketProvider socketProvider, bool useTlsSsl)
        {
            _recieveBuffer = new byte[BufferSize];

            if (ProxyCredentials != null)
            {
                // The caster is reached through the proxy's tunnel.
                var tunnel = await ProxyAuthenticator.AuthenticateAsync(HostName, Port, ProxyCredentials.HostName,
                    ProxyCredentials.Port, socketProvider, useTlsSsl, _logger);
                _socket = tunnel ?? throw new InvalidOperationException("Failed to authenticate with proxy server");
                return;
            }

            if (useTlsSsl)
                _socket = socketProvider.CreateSecureStream();
            else
                _socket = socketProvider.CreateStream();

            await _socket.ConnectAsync(HostName, Port);
        }

        /// <summary>
        /// Called when [disconnected].
        /// </summary>
        /// <param name="unexpected">if set to <c>true</c> [unexpected].</param>
        private void OnDisconnected(bool unexpected)
        {
            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }


        /// <summary>
        /// Called when [GGA string received].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NmeaGgaStringEventArgs"/> instance containing the event data.</param>
        private void OnGgaStringReceived(object sender, NmeaGgaStringEventArgs e)
        {
            // We want to filter out zeros
            var ggaString = e.GgaString;
            // Fixes marked Invalid are ignored, so the position sent is the last valid one, not
            // the newest.
            if (ggaString.FixQuality != FixQuality.Invalid)
                _lastGga = ggaString;
        }

        // This method send the first part of the readProc to the streamParser to deal with.


        /// <summary>
        /// Called when [data received].
        /// </summary>
        /// <param name="data">The data.</param>
        private async Task ProcessNtripData(byte[] data)
        {
            // Data that arrives before a valid response, or after Disconnect clears the parser, is
            // discarded.
            if (_streamParser == null)
                return;

            try
            {
                // Parser errors are logged at debug level and swallowed, so one bad chunk does not
                // stop the read loop.
                await _streamParser.ProcessNtripData(data).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Debug($"{ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads the proc.
        /// </summary>
        private async Task ReadProc()
        {
            _logger.Debug("Starting NTRIP socket read thread");

            // Uses a 4.5 s receive timeout; a timeout exception ends the loop through the catch
            // below.
            _socket.ReceiveTimeout = 4500;

            var timer = new Stopwatch();
            int byteCounter = 0;
            try
            {
                while (_socket.Connected)
                {
                    var recieveSize = await _socket.ReceiveAsync(_recieveBuffer);
                    // No bytes: the caster has closed the connection.
                    if (recieveSize <= 0)
                        break;
                    byteCounter += recieveSize;
                    var data = new byte[recieveSize];
                    Array.Copy(_recieveBuffer, data, recieveSize);
                    await ProcessNtripData(data).ConfigureAwait(false);

                    // The timer starts on the first chunk, then logs a byte count about every 5
                    // seconds.
                    if (timer.Elapsed.TotalSeconds > 5 || !timer.IsRunning)
                    {
                        _logger.Debug($"Received {byteCounter} bytes from the ntrip stream over last {timer.Elapsed.TotalSeconds} seconds");
                        timer.Restart();
                        byteCounter = 0;
                    }

                    // Ends when the GGA provider (the receiver) is disabled; without a provider, GGA
                    // sending is off and the loop runs on.
                    if (GgaProvider?.IsEnabled == false)
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
            finally
            {
                //we have exited the loop, the client should have been disconnected
                if (_socket.Connected)
                {
                    // Disconnect sets the flag, then it is cleared, so an exit with the socket
                    // still connected is reported as unexpected.
                    Disconnect();
                    _shutdownFlag = false;
                }

                // Reports unexpected unless Disconnect or Dispose set the shutdown flag from
                // outside the loop.
                OnDisconnected(!_shutdownFlag);

                _logger.Debug("Exiting NTRIP read thread");
            }
        }

        public async Task SendGgaData()
        {
            // Sends the last valid fix again with its CRLF terminator; this throws if no GGA has
            // been received.
            var ggaBytes = Encoding.UTF8.GetBytes(_lastGga.RawString + "\r\n");
            await _socket.SendAsync(ggaBytes);
        }

        /// <summary>
        /// Any failure is reported as false instead of thrown, and the same mode (direct IP or
        /// caster) is used again.
        /// </summary>
        public async Task<bool> TryReconnect()
        {
            try
            {
                if (_socket.Connected)
                    Disconnect();
                // The old read loop ends, reporting the disconnect as expected, before the new
                // connection clears the shutdown flag.
                if (_readTask != null)
                    await _readTask;
                if (SendGga)
                    HookGga();

                if (_useDirectIp)
                {
                    await ConnectDirectIpAsync();
                    return true;
                }
                await ConnectAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Validates the response.
        /// </summary>
        /// <param name="ntripVersion">The NTRIP version.</param>
        /// <exception cref="System.Exception"></exception>
        /// <exception cref="System.IO.IOException">Failed to initiate NTRIP connection.</exception>
        private async Task ValidateResponse(NtripVersion ntripVersion)
        {
            try
            {
                // Reads until the reply's header has come, each read within 2 seconds; bytes
                // that come after it are stream data.
                _socket.ReceiveTimeout = Icy200WaitTime;
                var reply = new MemoryStream();
                int received, headerLength;
                do
                {
                    received = await _socket.ReceiveAsync(_recieveBuffer);
                    reply.Write(_recieveBuffer, 0, Math.Max(received, 0));
                    headerLength = GetHeaderLength(Encoding.ASCII.GetString(reply.ToArray()));
                } while (headerLength < 0 && received > 0);

                var serverResponse = Encoding.UTF8.GetString(reply.ToArray());
                _logger.DebugFormatted("NTRIP response: {0}", serverResponse);

                // check the response
                // pattern match the text returned from the server to determine whether it's good, throw an error if we need
                // to change authentication because we've gotten an unauthorized response. 

                if (serverResponse.Contains("401 Unauthorized"))
                    throw new Exception(Resources.NtripUnauthorized);

                // A source table reply means the mount point was not accepted, so it is treated as
                // a failed connection, not as stream data.
                if (serverResponse.StartsWith("SOURCETABLE 200 OK") ||
                    serverResponse.TrimEnd().EndsWith("ENDSOURCETABLE"))
                    throw new IOException(Resources.FailedToInitiateNtripConnection,
                        new InvalidDataException("Invalid server reply:\\n" + serverResponse));

                // V1 casters reply "ICY 200 OK" and send raw data, so no chunk decoding is done.
                if (ntripVersion == NtripVersion.Version1 && serverResponse.StartsWith("ICY 200 OK"))
                {
                    CreateStreamParser(false);
                }
                else if (ntripVersion == NtripVersion.Version2 && serverResponse.StartsWith("HTTP/1.1 200 OK"))
                {
                    // V2 replies may use HTTP chunked encoding, which the parser must remove
                    // before the data is passed on.
                    CreateStreamParser(serverResponse.Contains("Transfer-Encoding: chunked"));
                }
                else
                {
                    throw new IOException(Resources.FailedToInitiateNtripConnection,
                        new InvalidDataException("Invalid server reply:\\n" + serverResponse));
                }

                if (headerLength > 0 && headerLength < reply.Length)
                    await ProcessNtripData(reply.ToArray().Skip(headerLength).ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// The length of a reply's header, through its blank line or, for a V1 "ICY 200 OK", its
        /// status line; -1 while it has not all come.
        /// </summary>
        private static int GetHeaderLength(string reply)
        {
            var end = reply.StartsWith("ICY") ? "\r\n" : "\r\n\r\n";
            var index = reply.IndexOf(end, StringComparison.Ordinal);
            return index < 0 ? -1 : index + end.Length;
        }

        /// <summary>
        /// Sets up the parser that hands the stream's RTCM on, removing the chunk framing when the
        /// stream is chunked.
        /// </summary>
        private void CreateStreamParser(bool chunked)
        {
            _streamParser = new NtripStreamParser(chunked, _logger);
            _streamParser.RtcmDataAvailable +=
                (sender, args) => { RtcmDataAvailable?.Invoke(sender, args); };
        }

        /// <summary>
        /// Waits the GGA.
        /// </summary>
        /// <exception cref="System.TimeoutException">Failed to receive GGA after 2.5 seconds.</exception>
        private async Task WaitGga()
        {
            // Polls up to 50 times at 50 ms and stops early once a valid GGA arrives.
            for (int elapsedWaitCycles = 0; _lastGga == null && elapsedWaitCycles < GgaWaitTime / GgaSleepCycleTime; elapsedWaitCycles++)
            {
                await Task.Delay(GgaSleepCycleTime);
            }
            if (_lastGga == null)
                throw new TimeoutException(Resources.FailedToReceiveGga);
        }


        #endregion
    }

    /// <summary>
    /// Represents the event args for when RTCM data is available
    /// from a stream.
    /// </summary>
    public class RtcmDataAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtcmDataAvailableEventArgs" /> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public RtcmDataAvailableEventArgs(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Represents the event data for when a <see cref="GARRINIX.Ntrip.NtripStream"/> disconnects.
    /// </summary>
    public class NtripStreamDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NtripStreamDisconnectedEventArgs" /> class.
        /// </summary>
        /// <param name="unexpected">if set to <c>true</c> the connection was disconnect unexpectedly.</param>
        public NtripStreamDisconnectedEventArgs(bool unexpected)
        {
            Unexpected = unexpected;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="NtripStreamDisconnectedEventArgs"/> was 
        /// disconnected unexpectedly.
        /// </summary>
        /// <value><c>true</c> if unexpected; otherwise, <c>false</c>.</value>
        public bool Unexpected { get; set; }
    }
}
