/*
 * Manages one NTRIP corrections session for a GNSS device. Connect may read the caster's source
 * table to decide whether GGA must be sent, builds an NtripStream, waits up to 30 s for it to
 * connect, and then forwards the RTCM chunks it delivers to the current data provider. While
 * connected, GGA fix quality reported by the device drives the public State, and an optional
 * cancellable loop uploads GGA every 10 s. Stream disconnect events go through
 * HandleDisconnectEvent, which retries the same stream after unexpected drops unless the user
 * asked to disconnect or drops keep coming too quickly. Each log message is also kept in a capped
 * status log and raised as an event.
 */
using LorroMex.Core.IO;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Ntrip
{
    public class NtripController
    {
        /// <summary>
        /// Used both as the number of quick successive unexpected drops tolerated and as the number
        /// of TryReconnect calls made per drop.
        /// </summary>
        private const int MaxReconnectAttempts = 3;
        /// <summary>
        /// Group ids used by RegisterReceiverConfigurations; the advanced group is nested under
        /// NtripConfigurationGroup.
        /// </summary>
        public const int NtripAdvancedConfigurationGroup = int.MaxValue - 1;
        public const int NtripConfigurationGroup = int.MaxValue;
        /// <summary>
        /// Milliseconds StartSendGgaLoop waits between GGA uploads.
        /// </summary>
        private const int sendGgaDelay = 10000;
        /// <summary>
        /// Not running until the first RTCM chunk arrives, which makes the first chunk log its byte
        /// count at once; after that it times the gap since the last byte-count log.
        /// </summary>
        private readonly Stopwatch _lastByteCountLog = new Stopwatch();
        /// <summary>
        /// Time since the last unexpected drop that led to a reconnect attempt; while it has never
        /// run, ElapsedMilliseconds is 0, which the drop counter treats as "no recent drop".
        /// </summary>
        private readonly Stopwatch _lastUnexpectedDisconnect = new Stopwatch();
        /// <summary>
        /// Rolling history of the last 200 messages passed to Log, guarded by locking on the list
        /// itself.
        /// </summary>
        private readonly List<Tuple<DateTime, LogLevel, string>> _statusLog = new List<Tuple<DateTime, LogLevel, string>>();

        private readonly INmeaGnssDevice _device;

        private readonly ISocketProvider _socketProvider;

        /// <summary>
        /// Token of the current GGA loop; a new source is created on each Connect that starts the
        /// loop.
        /// </summary>
        private CancellationToken _cancellationToken;

        private CancellationTokenSource _cancellationTokenSource;

        private NtripConnectionState _connectionState;

        private IGnssDataProvider _dataProvider;

        /// <summary>
        /// Set by the public Disconnect and cleared at the start of Connect; while set, stream
        /// disconnect events tear down instead of reconnecting.
        /// </summary>
        private bool _isPermanantDisconnect;

        /// <summary>
        /// TotalBytesReceived at the last byte-count log, so the next log reports only the
        /// difference.
        /// </summary>
        private int _lastByteCount;

        private NtripStream _ntripStream;

        private NtripState _state;

        /// <summary>
        /// Number of unexpected drops in a row that each came within 10 s of the previous one.
        /// </summary>
        private int _subsequentDisconnects;

        public event EventHandler<NtripConnectionStateChangedEventArgs> ConnectionStateChanged;

        public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;

        public event EventHandler<Tuple<DateTime, LogLevel, string>> LogStatusChanged;

        public event EventHandler StateChanged;

        /// <summary>
        /// Subscribes to device position status so a disabled receiver also ends the NTRIP session.
        /// </summary>
        public NtripController(INmeaGnssDevice device, IGnssDataProvider dataProvider, ISocketProvider socketProvider, ILogger logger)
        {
            _dataProvider = dataProvider;
            _device = device;
            _device.GnssPositionStatusChanged += OnGnssStatusChanged;
            _socketProvider = socketProvider;
            Logger = logger;
            _connectionState = NtripConnectionState.Disconnected;
        }
        public bool Connected { get; private set; }
        /// <summary>
        /// The setter raises ConnectionStateChanged on every assignment, even when the value does
        /// not change.
        /// </summary>
        public NtripConnectionState ConnectionState 
        { 
            get => _connectionState; 
            set
            {
                var oldState = _connectionState;
                _connectionState = value;
                RaiseConnectionStateChanged(value, oldState);
            }
        }
        public ILogger Logger { get; }
        public NtripStartConfig StartNtripConfiguration { get; private set; }

        /// <summary>
        /// Unlike ConnectionState, StateChanged is raised only when the value actually changes.
        /// </summary>
        public NtripState State
        {
            get => _state;
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    RaiseStateChanged();
                }
            }
        }
        public IReadOnlyList<Tuple<DateTime, LogLevel, string>> StatusLog => _statusLog;
        public int TotalBytesReceived { get; private set; }
        /// <summary>
        /// Cancels only a source that exists and is not already cancelled; the loop disposes the
        /// source itself once it sees the cancellation.
        /// </summary>
        private void CancelGgaLoop()
        {
            var tokenSource = _cancellationTokenSource;
            if (tokenSource?.IsCancellationRequested == false)
            {
                tokenSource.Cancel();
            }
        }
        /// <summary>
        /// Returns true when the source table marks the mount point as NMEA-required and false when
        /// it is listed without that flag. It returns null when the table can't be fetched, the
        /// mount point is not listed, or anything throws, and Connect treats null as false.
        /// </summary>
        private async Task<bool?> CheckIfNmeaRequired(string hostName, int port, string mountpoint,
                             bool useTlsSsl, ProxyCredentials proxyCredentials)
        {
            try
            {
                var table = await NtripSourceTable.Fetch(hostName, port, _socketProvider, Logger, useTlsSsl,
                    proxyCredentials, false);
                if (table != null)
                {
                    NtripStreamDescriptor descriptor = null;

                    // Mount points are matched with exact, case-sensitive string equality, and the
                    // first match wins.
                    foreach (var s in table.Streams)
                    {
                        if (s.MountPoint == mountpoint)
                        {
                            descriptor = s;
                            break;
                        }
                    }

                    if (descriptor != null)
                    {
                        if (descriptor.NmeaRequired)
                        {
                            Log(LogLevel.Warn, "GGA is required for this caster although it was not specified");
                            return true;
                        }

                        return false;
                    }

                    Log(LogLevel.Warn, "Could not find {0} mount point in list of available mountpoints",
                        mountpoint);
                }
                else
                {
                    Logger.Warn("Failed to fetch source table");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }

            return null;
        }
        /// <summary>
        /// Any failure along the way is logged, the stream is torn down as an internal unexpected
        /// disconnect, and the exception is rethrown to the caller.
        /// </summary>
        public async Task Connect(string hostName, int port, string mountpoint, NTripAuthenticationType authenticationType,
                     NetworkCredential credentials, bool sendGga, bool useTlsSsl,
                     ProxyCredentials proxyCredentials, bool useDirectIp)
        {
            TotalBytesReceived = 0;
            _lastByteCount = 0;
            try
            {
                // Direct IP never sends GGA to the server, whatever sendGga says.
                var sendGgaToServer = sendGga && !useDirectIp; //don't need to send GGA over connection in autonomous mode as the NTRIP doesn't require location

                if (sendGga == false && !useDirectIp) //provider said not to send GGA, check if possible due to AOG user forgetting to set option
                {
                    // we will set the flag to true if the user "forgot" to select
                    // the option. Skip checking if sendGga is set, because that means he did select it
                    sendGgaToServer = await CheckIfNmeaRequired(hostName, port, mountpoint, useTlsSsl, proxyCredentials) ?? false;
                }

                State = NtripState.Connecting;
                _isPermanantDisconnect = false;
                _subsequentDisconnects = 0;

                Log(LogLevel.Info, useDirectIp ? "RTK Direct IP connection initiated." : "NTRIP connection initiated for mountpoint: " + mountpoint);
                
                // An earlier session is torn down as an internal, expected disconnect, so the
                // permanent-disconnect flag just cleared stays false.
                if (Connected)
                {
                    Logger.Warn(useDirectIp ? "NTRIP was connected previously when Direct IP connect was called.": "NTRIP was connected previously when connect was called for mountpoint " + mountpoint);
                    Disconnect(true, false);
                }

                // Detaches from the previous stream so its late events no longer reach this
                // controller.
                if (_ntripStream != null)
                {
                    _ntripStream.Disconnected -= OnNtripStreamDisconnected;
                    _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                }

                _ntripStream = new NtripStream(hostName, port, mountpoint, _socketProvider, authenticationType,
                    credentials, sendGgaToServer, _device, useTlsSsl, proxyCredentials, Logger);
                _ntripStream.Disconnected += OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable += OnRtcmDataReceived;

                var connectTask = useDirectIp ? _ntripStream.ConnectDirectIpAsync(): _ntripStream.ConnectAsync();

                var timer = Stopwatch.StartNew();
                // Polls every 100 ms instead of awaiting, so a hung connect ends in a
                // TimeoutException after 30 s. The catch block below then disconnects the stream.
                while (!connectTask.IsCompleted)
                {
                    if (timer.ElapsedMilliseconds > 30_000)
                    {
                        throw new TimeoutException("Time out connecting to " + (useDirectIp ? hostName : mountpoint));
                    }
                    
                    await Task.Delay(100);
                }

                if (connectTask.IsFaulted)
                {
                    // Prefers the inner exception's message, because the task wraps the real
                    // failure in an AggregateException.
                    var message = connectTask.Exception?.InnerException?.Message ?? connectTask.Exception?.Message;
                    throw new Exception("Failed to connect: " + message, connectTask.Exception);
                }

                ConnectionState = NtripConnectionState.Connected;
                Connected = true;

                // Hemisphere receivers have their correction match timestamp cleared for the new
                // session.
                var hemisphereReceiver = _device as HemisphereReceiver;
                if (hemisphereReceiver != null)
                {
                    hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
                }

                // GGA from the device is watched in both direct IP and caster modes; it maps fix
                // quality onto State.
                _device.GgaReceived += OnGgaReceived;
                // The periodic loop follows the caller's sendGga flag, not sendGgaToServer, so a
                // requirement found only in the source table is passed to the stream but starts no
                // loop here.
                if (sendGga && !useDirectIp)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;
                    // Not awaited; it runs until CancelGgaLoop cancels its token.
                    StartSendGgaLoop();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, ex.Message);
                State = NtripState.Disconnected;
                Disconnect(true, true);
                throw;
            }
        }
        /// <summary>
        /// A user-initiated disconnect, so the permanent flag keeps any pending stream disconnect
        /// event from reconnecting.
        /// </summary>
        public void Disconnect()
        {
            this.Disconnect(false, false);
        }
        /// <summary>
        /// isInternal false marks the disconnect as permanent. unexpected chooses the State set by
        /// RaiseDisconnected and is passed to Disconnected subscribers.
        /// </summary>
        private void Disconnect(bool isInternal, bool unexpected)
        {
            if (!isInternal)
            {
                _isPermanantDisconnect = true;
            }

            //store locally in case another thread disconnects in the meantime
            var ntripStream = _ntripStream; 
            if (ntripStream != null)
            {
                Log(LogLevel.Info, "NTRIP disconnecting: {0}", ntripStream.Mountpoint);
                // Handlers are removed before stopping the stream so its own Disconnected event
                // does not re-enter HandleDisconnectEvent.
                ntripStream.Disconnected -= OnNtripStreamDisconnected;
                ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                _device.GgaReceived -= OnGgaReceived;

                // Also after a failed or timed-out connect, so its socket does not stay open.
                try
                {
                    ntripStream.Disconnect();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    Log(LogLevel.Error, ex.Message);
                }

                ConnectionState = NtripConnectionState.Disconnected;
                RaiseDisconnected(unexpected);
            }
            else
            {
                if (Connected)
                {
                    Logger.Warn("NTRIP strip was null when disconnect requested");
                }
            }

            // Runs even without a stream, so any disconnect ends with State Inactive and Connected
            // false, replacing the Disconnected state RaiseDisconnected may have just set.
            CancelGgaLoop();
            State = NtripState.Inactive;
            Connected = false;
        }

        /// <summary>
        /// Decides what to do with a stream disconnect. After a user disconnect it tears down. On
        /// an unexpected drop it retries in place, unless drops are repeating too fast or the
        /// device is off. An expected drop is treated as a normal internal disconnect.
        /// </summary>
        private async Task HandleDisconnectEvent(NtripStreamDisconnectedEventArgs args)
        {
            if (_isPermanantDisconnect)
            {
                Disconnect(false, args.Unexpected);
                ConnectionState = NtripConnectionState.Disconnected;
                return;
            }

            if (args.Unexpected)
            {
                //if NTRIP is disconnecting due to user message we don't want to try and reconnect
                Logger.Debug("Unexpected NTRIP disconnect");

                // Worked example: drops at 0, 4, 8 and 12 s. The first finds the stopwatch idle (0
                // ms) and resets the count to 0. The drops at 4 and 8 s raise it to 1 and 2. The
                // drop at 12 s reaches 3 and gives up. Any drop more than 10 s after the previous
                // one resets the count to 0.
                if (_lastUnexpectedDisconnect.ElapsedMilliseconds > 0 &&
                    _lastUnexpectedDisconnect.ElapsedMilliseconds < 10000)
                {
                    _subsequentDisconnects++;
                    if (_subsequentDisconnects >= MaxReconnectAttempts)
                    {
                        Log(LogLevel.Warn, string.Format("Cannot maintain NTRIP connection for mount point: {0}",
                            _ntripStream.Mountpoint));
                        Disconnect(true, true);
                        ConnectionState = NtripConnectionState.Disconnected;
                        _subsequentDisconnects = 0;
                        // Resetting the stopwatch makes the next drop start a fresh count.
                        _lastUnexpectedDisconnect.Reset();
                        return;
                    }
                }
                else
                {
                    _subsequentDisconnects = 0;
                }

                // Reconnecting is pointless once the receiver is disabled, so the session is
                // closed as unexpected instead.
                if (!_device.IsEnabled)
                {
                    Log(LogLevel.Warn, "NTRIP connection lost because receiver is no longer connected");
                    Disconnect(true, true);
                    return;
                }

                _lastUnexpectedDisconnect.Restart();

                Log(LogLevel.Warn, "NTRIP connection lost, attempting to reconnect.");

                // Up to three TryReconnect calls on the same stream, 100 ms apart. The first
                // success returns and keeps the existing handlers and Connected state.
                for (var attempt = 0; attempt < MaxReconnectAttempts; attempt++)
                {
                    var reconnected = await _ntripStream.TryReconnect();

                    if (reconnected)
                    {
                        Logger.InfoFormatted("NTRIP connection restored for mountpoint: {0}.", _ntripStream.Mountpoint);
                        return;
                    }

                    if (attempt != MaxReconnectAttempts - 1)
                    {
                        Task.Delay(100).Wait();
                    }
                }
                ConnectionState = NtripConnectionState.Disconnected;
                Log(LogLevel.Warn, "Failed to restore NTRIP connection for mountpoint: {0}.", _ntripStream.Mountpoint);
                Disconnect(true, true);
            }
            else
            {
                // A drop the stream reports as expected is closed as an internal, expected
                // disconnect, which leaves State Inactive.
                ConnectionState = NtripConnectionState.Disconnected;
                Disconnect(true, false);
            }
        }

        /// <summary>
        /// Formats with string.Format, so literal braces in the format must be doubled.
        /// </summary>
        protected void Log(LogLevel level, string format, params object[] parameters)
        {
            var message = string.Format(format, parameters);
            Log(level, message);
        }

        /// <summary>
        /// Sends the message to the logger matching its level. AdvancedDebug goes only to the
        /// status log and the event. An unknown level throws before anything is recorded.
        /// </summary>
        protected void Log(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Info:
                    Logger.Info(message);
                    break;
                case LogLevel.Debug:
                    Logger.Debug(message);
                    break;
                case LogLevel.Warn:
                    Logger.Warn(message);
                    break;
                case LogLevel.Error:
                    Logger.Error(message);
                    break;
                case LogLevel.Fatal:
                    Logger.Fatal(message);
                    break;
                case LogLevel.AdvancedDebug:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("level", level, null);
            }

            lock (_statusLog)
            {
                _statusLog.Add(new Tuple<DateTime, LogLevel, string>
                    (DateTime.Now, level, message));
                // Each call adds one entry, so removing one oldest entry keeps the list at no more
                // than 200.
                if (_statusLog.Count > 200)
                {
                    _statusLog.RemoveAt(0);
                }
            }

            // Raised outside the lock with a fresh timestamp, which can differ slightly from the
            // one stored.
            RaiseLogStatusChanged(level, message);
        }

        /// <summary>
        /// RTK and RTK float fixes mean corrections are applied. Invalid and plain GPS fixes put
        /// State back to Connecting. Any other fix quality leaves State unchanged.
        /// </summary>
        private void OnGgaReceived(object sender,
            NmeaGgaStringEventArgs e)
        {
            if (Connected)
            {
                if (e.GgaString.FixQuality == FixQuality.RTK
                    || e.GgaString.FixQuality == FixQuality.RTKFloat)
                {
                    State = NtripState.CorrectionsApplied;
                }
                else if (e.GgaString.FixQuality == FixQuality.Invalid
                         || e.GgaString.FixQuality == FixQuality.GPS)
                {
                    State = NtripState.Connecting;
                }
            }
            else
            {
                State = NtripState.Disconnected;
                Logger.Warn("GGA received but NTRIP was not connected");
            }
        }

        /// <summary>
        /// Only a Disabled status acts. While connected it does a user-style Disconnect, which sets
        /// the permanent flag; otherwise it just forces State to Inactive.
        /// </summary>
        private void OnGnssStatusChanged(object sender, GnssPositionStatusChangedEventArgs e)
        {
            if (e.Status == GnssPositionStatus.Disabled)
            {
                if (Connected)
                {
                    Disconnect();
                    Log(LogLevel.Info, "Device disconnected so NTRIP connection was disconnected");
                }
                else
                {
                    if (State != NtripState.Inactive)
                    {
                        State = NtripState.Inactive;
                        Log(LogLevel.Info, "Device disconnected so NTRIP connection set to inactive");
                    }
                }
            }
        }

        private void OnNtripStreamDisconnected(
            object sender, NtripStreamDisconnectedEventArgs args)
        {
            // The async handler is started here without being awaited; the logger is handed to
            // DoNotAwait.
            HandleDisconnectEvent(args).DoNotAwait(Logger, true);
        }

        private void OnRtcmDataReceived(object sender,
            RtcmDataAvailableEventArgs args)
        {
            // The provider can be swapped by UpdateDataProvider. With none set, the data is
            // dropped with a warning but still counted in TotalBytesReceived.
            if (_dataProvider != null)
            {
                _dataProvider.SendCommand(args.Data);
            }
            else
            {
                Log(LogLevel.Warn, "Failed to find a GNSS receiver to send RTCM data to");
            }

            TotalBytesReceived += args.Data.Length;

            // Checked only when a chunk arrives, so gaps can exceed 5 s. Example: total 12000,
            // last count 9000, 5.3 s elapsed, which logs "Received 3000 bytes in last 5.3 sec".
            if (!_lastByteCountLog.IsRunning || _lastByteCountLog.Elapsed.TotalSeconds > 5)
            {
                var diff = TotalBytesReceived - _lastByteCount;
                Log(LogLevel.Debug, "Received {0} bytes in last {1:N1} sec",
                    diff, _lastByteCountLog.Elapsed.TotalSeconds);
                _lastByteCount = TotalBytesReceived;
                _lastByteCountLog.Restart();
            }
        }

        private void RaiseConnectionStateChanged(NtripConnectionState newState, NtripConnectionState oldState)
        {
            ConnectionStateChanged?.Invoke(this, new NtripConnectionStateChangedEventArgs(newState, oldState));
        }
        /// <summary>
        /// An unexpected disconnect sets State to Disconnected. An expected one sets Inactive and
        /// clears the Hemisphere correction timestamp. Subscribers get the flag either way.
        /// </summary>
        private void RaiseDisconnected(bool unexpected)
        {
            if (unexpected)
            {
                Log(LogLevel.Warn, "Unexpected NTRIP disconnect");

                State = NtripState.Disconnected;
            }
            else
            {
                State = NtripState.Inactive;
                var hemisphereReceiver = _device as HemisphereReceiver;
                if (hemisphereReceiver != null)
                {
                    hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
                }
            }

            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }

        protected void RaiseLogStatusChanged(LogLevel level, string message)
        {
            RaiseLogStatusChanged(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
        }

        /// <summary>
        /// Virtual so subclasses can change how log entries are published.
        /// </summary>
        protected virtual void RaiseLogStatusChanged(Tuple<DateTime, LogLevel, string> e)
        {
            LogStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Logs at debug level when nobody is subscribed, instead of raising the event.
        /// </summary>
        protected virtual void RaiseStateChanged()
        {
            var handler = StateChanged;
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Logger.DebugFormatted("No handlers to listen for NTRIP state change to {0}", State);
            }
        }

        /// <summary>
        /// The TLS and proxy settings objects are shared between NtripConfiguration and
        /// NtripStartConfig, so both see the same values. The main group is registered under the
        /// root with its four configurations. The advanced group is then nested under it and holds
        /// the TLS and proxy settings.
        /// </summary>
        public void RegisterReceiverConfigurations(IConfigurationManager configurationManager)
        {
            var proxyConfig = new NtripProxyServerConfiguration();
            var useTlsConfig = new NtripUseTlsConfiguration();
            var ntripConfiguration = new NtripConfiguration(useTlsConfig, proxyConfig, _socketProvider);

            var directIpConfig = new DirectIpConfiguration();

            var correctionsProtocol = new RtkProtocolConfiguration(ntripConfiguration, directIpConfig);

            this.StartNtripConfiguration = new NtripStartConfig(this, ntripConfiguration, useTlsConfig, proxyConfig, 
                correctionsProtocol, directIpConfig);

            configurationManager.RegisterGroup(NtripConfigurationGroup,
                Resources.NtripConfigurationGroup,
                ConfigurationContainer.RootGroup, ExpandableBehavior.Collapsed);

            configurationManager.Register(correctionsProtocol, NtripConfigurationGroup);

            configurationManager.Register(ntripConfiguration, NtripConfigurationGroup);

            configurationManager.Register(directIpConfig, NtripConfigurationGroup);

            configurationManager.Register(StartNtripConfiguration, NtripConfigurationGroup);

            configurationManager.RegisterGroup(NtripAdvancedConfigurationGroup,
                "Advanced",
                NtripConfigurationGroup, ExpandableBehavior.Collapsed);

            configurationManager.Register(useTlsConfig, NtripAdvancedConfigurationGroup);

            configurationManager.Register(proxyConfig, NtripAdvancedConfigurationGroup);
        }

        /// <summary>
        /// Sends GGA immediately, then every 10 s. Cancellation is seen only during the delay; a
        /// token already cancelled makes the delay throw at once. The source captured at the start
        /// is the one disposed, not a newer one from a later Connect.
        /// </summary>
        private async Task StartSendGgaLoop()
        {
            var cancellationTokenSource = _cancellationTokenSource;
            while (true)
            {
                await _ntripStream.SendGgaData();
                Console.WriteLine("Sent gga data");

                try
                {
                    await Task.Delay(sendGgaDelay, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("canceled gga");
                    cancellationTokenSource.Dispose();
                    break;
                }
            }
        }

        /// <summary>
        /// Later RTCM chunks go to the new provider.
        /// </summary>
        public void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }
    }
}
