/*
 * Implements the shared behaviour of a GNSS receiver on top of an NMEA processor and a pluggable
 * data provider. Raw data arrives through the provider's DataReceived event and passes through
 * WhenDataReceived and the subclass preview hook. It is then offered to the registered command
 * reply handlers, and only if none handles it does it go to the NMEA processor, whose events are
 * relayed or forwarded to subscribers. Commands register a reply handler and result in a
 * lock-guarded list before being sent, and an optional background watchdog completes them with a
 * timeout. Detection attaches a provider, lets the subclass probe it, and waits on a reset event;
 * only a successful detection keeps the provider attached and enables NMEA processing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Subclasses supply the receiver name, the detection start and completion decisions, and a
    /// preview hook that can claim raw data before command handlers and NMEA parsing see it.
    /// </summary>
    public abstract class GnssReceiver : IGnssReceiver
    {
        /// <summary>
        /// Queue of handler entries to drop from CommandHandlers. Removal is deferred so a reply
        /// handler can remove itself while HandleReplyData is iterating the list. Entries are
        /// applied and cleared only in RemoveExpiredCommandHandlers.
        /// </summary>
        private readonly List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>> _commandHandlersToRemove =
            new List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>();

        private readonly ConfigurationContainer _configurations;
        /// <summary>
        /// Provider attached by this receiver; when null, the DataProvider getter falls back to the
        /// NMEA processor's provider.
        /// </summary>
        private IGnssDataProvider _dataProvider;
        /// <summary>
        /// Signalled to end Detect's wait early. It is created fresh for each Detect call and
        /// disposed and cleared when that call ends, so other methods copy it into a local before
        /// use and tolerate null.
        /// </summary>
        private ManualResetEvent _detectDataEvent;

        protected GnssReceiver(ILogger logger, INmeaProcessor nmeaProcessor = null)
        {
            Logger = logger;
            // Defaults: during detection the provider is dropped after more than four provider
            // errors, and Detect first waits 1250 ms for a detection response.
            MaxDetectionErrorCount = 4;
            DetectionTimeout = 1250;
            _configurations = new ConfigurationContainer(logger);
            // Only the four handlers attached here are re-raised with this receiver as sender;
            // Dispose(true) detaches the same four.
            NmeaProcessor = nmeaProcessor ?? new NmeaGnssDevice(logger);
            NmeaProcessor.Error += OnNmeaProcessorError;
            NmeaProcessor.NmeaParseFailed += OnNmeaParseFailed;
            NmeaProcessor.GnssPositionReceived += OnNmeaProcessorPositionReceived;
            NmeaProcessor.NmeaReceived += OnNmeaDataReceived;
        }

        public ConfigurationGroup Configurations => _configurations.Configurations;
        ConfigurationContainer IConfigurationManager.Container => _configurations;

        public IGnssDataProvider DataProvider
        {
            // Until a provider is assigned here, or after it is cleared, reads fall through to the
            // NMEA processor's provider, so this can be non-null even when no detection has
            // attached one.
            get => _dataProvider ?? NmeaProcessor.DataProvider;
            protected set
            {
                // Assigning the provider already held does not call OnDataProviderChanged.
                if (_dataProvider != value)
                {
                    var previous = _dataProvider;
                    _dataProvider = value;
                    OnDataProviderChanged(previous, value);
                }
            }
        }

        /// <summary>
        ///     Measure of amount of data received during
        ///     a single detection.  This value is accumulated when
        ///     the receiver is detecting receiver data is received
        ///     and this value is reset when the detection completes
        /// </summary>
        protected uint DetectionDataReceived { get; private set; }

        internal string DetectionHint { get; set; }

        /// <summary>
        ///     Determines if receiver is detected on
        ///     connected serial port successfully
        /// </summary>
        public bool DetectionSuccessful { get; protected set; }

        /// <summary>
        ///     Gets or sets the recommended time in milliseconds  
        ///     to wait before attempting to detect receiver data
        ///     or waiting for a response from a command
        /// </summary>
        public int DetectionTimeout { get; set; }

        /// <summary>
        /// If true preventing any commands from being sent with <see cref="SendCommand(ReceiverCommand)"/>
        /// to the receiver.
        /// </summary>
        public bool DisableSendCommand { get; set; }

        /// <summary>
        ///     Gets the count of errors encountered thusfar while
        ///     attempting to detect receiver data
        /// </summary>
        protected int ErrorCount { get; private set; }

        /// <summary>
        ///     Gets guess-timate of the current update rates of the receiver
        /// </summary>
        public ReceiverUpdateRates EstimatedUpdateRate => NmeaProcessor.EstimatedUpdateRate;

        /// <summary>
        ///     Gets the quality of the current position
        /// </summary>
        public FixQuality FixQuality => NmeaProcessor.FixQuality;

        /// <summary>
        ///     Gets the Fix type (2D or 3D)
        /// </summary>
        public FixType FixType => NmeaProcessor.FixType;

        /// <summary>
        /// Gets if <see cref="DataProvider"/> was connected
        /// and was receiving data
        /// </summary>
        public bool IsConnected => DataProvider?.IsEnabled ?? false;

        /// <summary>
        /// True only from the start of Detect until its cleanup. It switches on data counting,
        /// break-state error checks, quieter logging and the detection tiers in GetTimeoutOffset.
        /// </summary>
        protected bool IsDetecting { get; private set; }

        /// <summary>
        ///     Gets if GNSS receiver processing is enabled or disabled
        /// </summary>
        public bool IsEnabled => NmeaProcessor.IsEnabled;

        /// <summary>
        ///     Gets the logger for messages
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        ///     Gets or sets the count of errors found before detection ends automatically
        /// </summary>
        protected int MaxDetectionErrorCount { get; set; }

        /// <summary>
        ///     Gets the precision of the NMEA data
        /// </summary>
        public int? NmeaPrecision => NmeaProcessor.NmeaPrecision;

        /// <summary>
        ///     Gets the NMEA processor being used to process received NMEA sentences
        /// </summary>
        public INmeaProcessor NmeaProcessor { get; }

        /// <summary>
        ///     Gets the current GNSS receiver position
        /// </summary>
        public GnssPosition Position => NmeaProcessor.Position;

        /// <summary>
        /// Empty unless a subclass overrides it.
        /// </summary>
        public virtual string ReceiverModel => string.Empty;

        /// <summary>
        /// Gets the name of the GNSS receiver in a nice format
        /// </summary>
        public abstract string ReceiverName { get; }

        /// <summary>
        ///     Gets the current GNSS satellite system information
        /// </summary>
        public GnssSatelliteInfo SatelliteInfo => NmeaProcessor.SatelliteInfo;

        /// <summary>
        ///     Gets the total number of commands sent to the receiver
        /// </summary>
        protected int SaveCommandsSent { get; private set; }

        /// <summary>
        ///     Gets the GNSS positional status
        /// </summary>
        public GnssPositionStatus Status => NmeaProcessor.Status;

        /// <summary>
        ///     Gets the total count of configurations
        /// </summary>
        public int TotalConfigurations => _configurations.TotalConfigurations;

        /// <summary>
        ///     Gets the total amount of receiver data received since 
        ///     the receiver detection started.  This value is accumulated
        ///     while the receiver is detecting data but is not reset
        ///     when detection completes   
        /// </summary>
        protected uint TotalDetectionDataReceived { get; private set; }

        /// <summary>
        /// Events declared with add and remove accessors attach the caller's handler directly to
        /// the NMEA processor, so this receiver does not raise them itself.
        /// </summary>
        public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs> AtlasDiagnosticInfoReceived
        {
            add => NmeaProcessor.AtlasDiagnosticInfoReceived += value;
            remove => NmeaProcessor.AtlasDiagnosticInfoReceived -= value;
        }

        public event EventHandler<BatteryInfoReceivedEventArgs> BatteryInfoReceived
        {
            add => NmeaProcessor.BatteryInfoReceived += value;
            remove => NmeaProcessor.BatteryInfoReceived -= value;
        }
        /// <summary>
        /// Raised through RaiseBaudRateChanged; no method in this class calls it.
        /// </summary>
        public event EventHandler<int> BaudRateChanged;
        /// <summary>
        /// Raised by the command watchdog when a command times out and is not marked to fail
        /// silently.
        /// </summary>
        public event EventHandler<ReceiverCommand> CommandTimeout;
        /// <summary>
        /// Raised for each sentence the NMEA processor reports through NmeaReceived, wrapped in
        /// GnssProcessedDataEventArgs.
        /// </summary>
        public event EventHandler<GnssProcessedDataEventArgs> DataProcessed;
        /// <summary>
        /// Relays NMEA processor errors and provider errors, except the provider error that ends
        /// detection by exceeding MaxDetectionErrorCount.
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public event EventHandler<NmeaGgaStringEventArgs> GgaReceived
        {
            add => NmeaProcessor.GgaReceived += value;
            remove => NmeaProcessor.GgaReceived -= value;
        }

        public event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged
        {
            add => NmeaProcessor.GnssFixQualityChanged += value;
            remove => NmeaProcessor.GnssFixQualityChanged -= value;
        }

        public event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

        public event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged
        {
            add => NmeaProcessor.GnssPositionStatusChanged += value;
            remove => NmeaProcessor.GnssPositionStatusChanged -= value;
        }

        public event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived
        {
            add => NmeaProcessor.GnssSatelliteInfoReceived += value;
            remove => NmeaProcessor.GnssSatelliteInfoReceived -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaChecksumFailed
        {
            add => NmeaProcessor.NmeaChecksumFailed += value;
            remove => NmeaProcessor.NmeaChecksumFailed -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaParseFailed;

        public event EventHandler<NmeaEventArgs> NmeaReceived
        {
            add => NmeaProcessor.NmeaReceived += value;
            remove => NmeaProcessor.NmeaReceived -= value;
        }

        /// <summary>
        ///     Thread safe list of command handlers 
        /// </summary>
        protected readonly List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>> CommandHandlers =
            new List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>();

        /// <summary>
        /// The finalizer path disposes only the NMEA processor and the detection event; event
        /// handlers and the provider are left as they are.
        /// </summary>
        ~GnssReceiver()
        {
            Dispose(false);
        }

        /// <summary>
        /// Adds a reply handler unless the first entry for an equal command has a result that is
        /// not yet complete; in that case it only logs. An entry whose result is complete is not
        /// replaced, and the new one is added beside it. Inserted entries go to the front, so the
        /// newest command is offered replies first, while insert false queues the entry behind
        /// existing ones.
        /// </summary>
        protected void AddHandler(ReceiverCommand command, EventHandler<ReceiverReplyArgs> handler, DeviceCommandResult result,
            bool insert = true)
        {
            lock (CommandHandlers)
            {
                var oustanding =
                    CommandHandlers.FirstOrDefault(h => h.Item1.Equals(command));
                if (oustanding == null || oustanding.Item3.IsComplete)
                {
                    var item = new Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>(command, handler,
                        result);
                    if (insert)
                    {
                        CommandHandlers.Insert(0, item);
                    }
                    else
                    {
                        CommandHandlers.Add(item);
                    }
                }
                else
                {
                    Logger.WarnFormatted("The command {0} already has an oustanding handler", command);
                }
            }
        }

        /// <summary>
        ///     Attempts to detect a GNSS receiver on the given serial port
        /// </summary>
        public virtual DetectionResult Detect(IGnssDataProvider dataProvider)
        {
            // This branch can also run when no provider was set here, because the getter falls
            // back to the NMEA processor's provider.
            if (DataProvider != null)
            {
                Logger.Warn("Data provider was not previously unsubscribed before detection");
                UnsubscribeDataProvider(DataProvider);
            }
            // Assigning here calls OnDataProviderChanged and makes GetTimeoutOffset use this
            // provider for commands sent during detection.
            DataProvider = dataProvider;

            var wasEnabled = false;
            DetectionResult? result = null;
            DetectionSuccessful = false;
            Logger.DebugFormatted("Detecting {0} receiver data", ReceiverName);
            _detectDataEvent?.Dispose();
            // A fresh unsignalled event for each call; any event left from an earlier call is
            // disposed first.
            _detectDataEvent = new ManualResetEvent(false);

            IsDetecting = true;
            // ErrorCount is cleared here, while DetectionDataReceived was cleared at the end of
            // the previous call, so each Detect call counts only its own errors and data.
            ErrorCount = 0;

            try
            {
                SubscribeDataProvider(dataProvider);

                // A provider that was off is switched on for the probe and switched off again if
                // detection fails; one that was already on is left on.
                if (!dataProvider.IsEnabled)
                {
                    Logger.Info("Enabling data provider for detection");
                    dataProvider.Enable();
                    wasEnabled = true;
                }

                // The subclass starts its probe here. The wait below ends early only when
                // something sets the detection event, such as SignalDetectionResponseReceived, a
                // provider being disabled, or too many provider errors.
                OnDetectionStart(dataProvider);

                // If nothing sets the event within DetectionTimeout, the check below chooses
                // between giving up at once, a grace wait, or leaving the outcome to the finally
                // block.
                if (!_detectDataEvent.WaitOne(DetectionTimeout))
                {
                    // With no data at all it gives up at once. With data and fewer errors than
                    // MaxDetectionErrorCount, it waits another DetectionTimeout / 2 (625 ms with
                    // the default 1250) before giving up. With data but errors already at the
                    // limit, no result is set here, and the finally block reports the error count.
                    if (DetectionDataReceived == 0 ||
                        DetectionDataReceived > 0 && ErrorCount < MaxDetectionErrorCount &&
                        !_detectDataEvent.WaitOne(DetectionTimeout / 2))
                    {
                        Logger.DebugFormatted("No receiver data detected on {0}", ReceiverName);
                        UnsubscribeDataProvider(dataProvider);
                        OnDetectionTimeout();
                        // Silence gives NoData, and data that never satisfied the subclass gives
                        // Timeout; a successful OnDetectionCompleted still overrides either.
                        if (DetectionDataReceived == 0)
                        {
                            result = DetectionResult.NoData;
                        }
                        else
                        {
                            result = DetectionResult.Timeout;
                        }
                    }
                }
            }
            finally
            {
                // Runs whether the wait succeeded, timed out, or the try block threw; in the last
                // case this cleanup runs and the exception then propagates instead of a result
                // being returned. The subclass decides success from what it saw, independent of
                // any timeout result above.
                var detectionComplete = OnDetectionCompleted();
                if (detectionComplete)
                {
                    DetectionSuccessful = true;
                    // Reassigned because UnsubscribeDataProvider or the error handler may have
                    // cleared DataProvider during detection; they detached its handlers too, so
                    // those are attached again.
                    if (_dataProvider != dataProvider)
                    {
                        SubscribeDataProvider(dataProvider);
                    }
                    DataProvider = dataProvider;
                    // The subclass's success result replaces any NoData or Timeout set above; the
                    // base version also enables NMEA processing.
                    result = OnDetectionSuccessful();
                }
                else
                {
                    DetectionSuccessful = false;
                    UnsubscribeDataProvider(dataProvider);
                    OnDetectionFailed();
                    // A NoData or Timeout result from the wait is kept unless the error limit was
                    // reached. Example with MaxDetectionErrorCount 4: ErrorCount 4 gives
                    // ErrorCountExceeded; ErrorCount 1 with no earlier result gives Failed; no
                    // errors and no data gives NoData.
                    if (result == null || ErrorCount >= MaxDetectionErrorCount)
                    {
                        result = ErrorCount >= MaxDetectionErrorCount ? DetectionResult.ErrorCountExceeded : DetectionResult.Failed;
                        if (ErrorCount == 0 && DetectionDataReceived == 0)
                        {
                            result = DetectionResult.NoData;
                        }
                    }

                    // Turns the provider off again only when this call turned it on.
                    if (wasEnabled)
                    {
                        dataProvider.Disable();
                    }

                    // Cleared so a failed detection leaves no provider attached here.
                    DataProvider = null;
                }
                // Once the event is disposed and nulled, later signals find null and skip it.
                // DetectionDataReceived restarts at zero, while TotalDetectionDataReceived keeps
                // counting until the provider is unsubscribed or disabled.
                IsDetecting = false;
                _detectDataEvent.Dispose();
                _detectDataEvent = null;
                ErrorCount = 0;
                DetectionDataReceived = 0;
            }
            // Every path through the finally block assigns result, so reading Value does not throw
            // here.
            return result.Value;
        }
        /// <summary>
        ///     Call to disable usage of the GNSS receiver
        /// </summary>
        public virtual void Disable()
        {
            // Only the NMEA processor is switched off; the data provider stays as it is.
            NmeaProcessor.Disable();
        }

        /// <summary>
        ///     Call to asynchronously disable usage of the GNSS receiver
        /// </summary>
        public Task DisableAsync()
        {
            return NmeaProcessor.DisableAsync();
        }

        /// <summary>
        ///     Releases all resources used by this <see cref="GnssReceiver" />
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        ///     Releases all unmanaged and - optionally - managed resources used by this <see cref="GnssReceiver" />.
        /// </summary>
        /// <param name="disposing">
        ///     true to release unmanaged and managed resources; or false to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The NMEA processor is disposed on both the Dispose and finalizer paths; detaching
            // handlers and shutting down the provider happen only when disposing is true.
            NmeaProcessor.Dispose();
            if (disposing)
            {
                NmeaProcessor.Error -= OnNmeaProcessorError;
                NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;
                // Uses the DataProvider getter, so a provider reached through the NMEA processor
                // fallback is disabled and detached too.
                if (DataProvider != null)
                {
                    if (DataProvider.IsEnabled)
                    {
                        DataProvider.Disable();
                    }
                    DataProvider.DataReceived -= WhenDataReceived;
                    DataProvider.Error -= WhenErrorReceived;
                    DataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;
                    DataProvider = null;
                }
            }
            _detectDataEvent?.Dispose();
            _detectDataEvent = null;
        }

        /// <summary>
        ///     Call to enable usage of the GNSS receiver
        /// </summary>
        public virtual void Enable()
        {
            NmeaProcessor.Enable();
        }

        /// <summary>
        ///     Call to asynchronously enable usage of the GNSS receiver
        /// </summary>
        public Task EnableAsync()
        {
            return NmeaProcessor.EnableAsync();
        }

        public ReceiverConfiguration GetConfiguration(int key)
        {
            return _configurations.GetConfiguration(key);
        }

        public ConfigurationGroup GetConfigurationGroup(int key)
        {
            return _configurations.GetConfigurationGroup(key);
        }

        /// <summary>
        /// Extra wait added to command timeouts, chosen by baud rate and detection state. Up to
        /// 4800 baud it gives 25 s normally, 4 s while detecting, and 12 s once more than one data
        /// chunk has arrived during detection; up to 9600 baud it gives 10 s, 2.5 s and 6 s. A
        /// non-positive baud rate gives 500 ms, and faster ports and non-serial providers give
        /// zero.
        /// </summary>
        protected virtual TimeSpan GetTimeoutOffset()
        {
            if (DataProvider is SerialPortGnssDataProvider serial)
            {
                if (serial.BaudRate <= 0)
                {
                    return TimeSpan.FromMilliseconds(500);
                }
                if (serial.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(12);
                        }
                        return TimeSpan.FromSeconds(4);
                    }
                    return TimeSpan.FromSeconds(25);
                }
                if (serial.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(6);
                        }
                        return TimeSpan.FromSeconds(2.5);
                    }
                    return TimeSpan.FromSeconds(10);
                }
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Wraps each raw chunk in a fresh ReceiverReplyArgs, offers it to the command handlers,
        /// and passes it to the NMEA processor only if none marked it handled.
        /// </summary>
        protected virtual void HandleReplyData(GnssDataReceivedEventArgs e)
        {
            if (IsDetecting)
            {
                Logger.DebugFormatted("Detecting receiver data '{0}'", e.AsciiData);
            }
            var args = new ReceiverReplyArgs(e.Data, e.ReceiveTimeElapsed, Logger);
            var hasHandler = HandleReplyData(args);
            if (!hasHandler)
            {
                if (NmeaProcessor.IsEnabled)
                {
                    // Built from args rather than e, so the processor gets the args' current
                    // BinaryData after every handler has run.
                    NmeaProcessor.ProcessRawNmeaData(new GnssDataReceivedEventArgs(args.BinaryData, args.Elapsed));
                }
                else
                {
                    if (IsDetecting)
                    {
                        Logger.DebugFormatted("Receieved data '{0}' but the NMEA processor is not enabled", args);
                    }
                    else
                    {
                        Logger.WarnFormatted("Receieved data '{0}' but the NMEA processor is not enabled", args);
                    }
                }
            }
        }

        /// <summary>
        /// Offers the reply to each pending handler in list order until one sets Handled. Queued
        /// removals are applied before the pass and again after it, so entries removed during the
        /// pass, including those this reply completed, leave the list only once the loop is done.
        /// The lock is re-entrant on the same thread, so a handler calling
        /// RemoveHandler(ReceiverCommand) inside the loop does not block.
        /// </summary>
        private bool HandleReplyData(ReceiverReplyArgs args)
        {
            lock (CommandHandlers)
            {
                RemoveExpiredCommandHandlers();

                foreach (var cmd in CommandHandlers)
                {
                    // A completed entry still in the list is queued for removal and skipped;
                    // RemoveHandler only queues, so the foreach sees no change to the list.
                    if (cmd.Item3.IsComplete)
                    {
                        Logger.WarnFormatted("{0} was completed and should have been removed previously", cmd.Item1);
                        RemoveHandler(cmd.Item1);
                        continue;
                    }

                    cmd.Item2(this, args);
                    if (args.Handled)
                    {
                        break;
                    }
                }
                RemoveExpiredCommandHandlers();
            }
            return args.Handled;
        }

        public bool HasConfiguration(int key)
        {
            return _configurations.HasConfiguration(key);
        }

        /// <summary>
        /// Waits for the command's own timeout plus 500 ms plus GetTimeoutOffset. Example: a 2 s
        /// timeout on a 9600 baud port outside detection waits 2000 + 500 + 10000 = 12500 ms. When
        /// waiting, the result is disposed before it is returned, and commands without a reply add
        /// a 5 ms pause after sending.
        /// </summary>
        private DeviceCommandResult InnerSendCommand(bool isConfigurationCommand, ReceiverCommand command, bool wait)
        {
            var result = InnerSendCommand(isConfigurationCommand, command);
            if (wait)
            {
                if (!result.CommandWaitHandle.WaitOne((int)(command.Timeout.TotalMilliseconds + 500.0d + GetTimeoutOffset().TotalMilliseconds)))
                {
                    Logger.ErrorFormatted("Timeout waiting for {0}", command);
                }
                if (!result.CompletedSuccessfully)
                {
                    Logger.WarnFormatted("Command {0} failed. '{1}'", command, result.Exception);
                }
                result.Dispose();
                if (!command.HasReply)
                {
                    Task.Delay(5).Wait();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the existing result without sending when a live handler for an equal command
        /// already exists, and also skips sending when DisableSendCommand is set.
        /// </summary>
        private DeviceCommandResult InnerSendCommand(bool isConfigurationCommand, ReceiverCommand command)
        {
            DeviceCommandResult result;
            if (!SetupCommandHandler(command, out result) || DisableSendCommand)
            {
                return result;
            }
            Logger.DebugFormatted("OUT: {0}", command);
            // With no enabled provider, the result completes at once with an IOException built
            // from the SerialPortClosedError resource, and removal of the handler is queued.
            if (DataProvider == null || !DataProvider.IsEnabled)
            {
                result.Complete(
                    new IOException(string.Format(Resources.SerialPortClosedError, command)),
                    true);
                RemoveHandler(command);
            }
            else
            {
                // Counts only commands handed to OnSend; OnPreviewSave resets the count to zero.
                SaveCommandsSent++;
                command.OnSend(this, isConfigurationCommand);
            }
            // Commands without a reply have no registered handler, so their result completes right
            // after sending.
            if (!command.HasReply)
            {
                result.Complete(true);
            }
            return result;
        }

        /// <summary>
        /// Hook called from a reply handler after a command completes or fails parsing; since
        /// handlers run only inside HandleReplyData, the CommandHandlers lock is held at that
        /// point.
        /// </summary>
        protected virtual void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args, DeviceCommandResult result)
        {
        }

        /// <summary>
        /// Called by the DataProvider setter only when the provider actually changes, with the old
        /// and new values, either of which may be null.
        /// </summary>
        protected virtual void OnDataProviderChanged(IGnssDataProvider previous, IGnssDataProvider value)
        {
        }

        /// <summary>
        /// Decides after the wait whether detection succeeded; its answer alone picks between the
        /// success and failure branches of Detect.
        /// </summary>
        protected abstract bool OnDetectionCompleted();

        protected virtual void OnDetectionFailed()
        {
        }

        /// <summary>
        /// Called after the provider is subscribed and enabled, before Detect starts waiting.
        /// </summary>
        protected abstract void OnDetectionStart(IGnssDataProvider dataProvider);

        /// <summary>
        /// Enabling the NMEA processor here is what lets HandleReplyData forward unclaimed data to
        /// it after detection.
        /// </summary>
        protected virtual DetectionResult OnDetectionSuccessful()
        {
            Logger.Debug("Receiver type (" + GetType().Name + ") detected successfully. Enabling NMEA processing");
            NmeaProcessor.Enable();
            return DetectionResult.Success;
        }

        /// <summary>
        /// Called only from the no-data or timeout branch of Detect, after the provider is
        /// unsubscribed and before OnDetectionCompleted.
        /// </summary>
        protected virtual void OnDetectionTimeout()
        {
        }

        private void OnNmeaDataReceived(object sender, NmeaEventArgs e)
        {
            RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        private void OnNmeaParseFailed(object sender, NmeaEventArgs e)
        {
            RaiseNmeaParseFailed(e);
        }

        private void OnNmeaProcessorError(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseError(e);
        }

        private void OnNmeaProcessorPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            RaiseGnssPositionReceived(e);
        }

        /// <summary>
        /// Returning true claims the chunk, so it skips command handlers and NMEA processing.
        /// </summary>
        protected abstract bool OnPreviewDataReceived(GnssDataReceivedEventArgs e);

        public virtual void OnPreviewSave()
        {
            SaveCommandsSent = 0;
        }

        protected virtual void RaiseBaudRateChanged(int rate)
        {
            BaudRateChanged?.Invoke(this, rate);
        }

        protected virtual void RaiseCommandTimeout(ReceiverCommand command)
        {
            CommandTimeout?.Invoke(this, command);
        }

        /// <summary>
        /// Wraps NMEA args before raising DataProcessed through the virtual overload.
        /// </summary>
        protected void RaiseDataProcessed(NmeaEventArgs e)
        {
            RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        protected virtual void RaiseDataProcessed(GnssProcessedDataEventArgs e)
        {
            DataProcessed?.Invoke(this, e);
        }

        protected virtual void RaiseError(GnssDeviceErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
        {
            GnssPositionReceived?.Invoke(this, e);
        }

        protected virtual void RaiseNmeaParseFailed(NmeaEventArgs e)
        {
            NmeaParseFailed?.Invoke(this, e);
        }

        /// <summary>
        /// Takes no lock itself; the calls in this class make it while holding the CommandHandlers
        /// lock. Removal matches an equal tuple, so an entry queued twice logs a warning the second
        /// time.
        /// </summary>
        protected void RemoveExpiredCommandHandlers()
        {
            foreach (var expiredCommand in _commandHandlersToRemove)
            {
                if (!CommandHandlers.Remove(expiredCommand))
                {
                    Logger.WarnFormatted("Command handler {0} was removed previously", expiredCommand.Item1);
                }
            }
            _commandHandlersToRemove.Clear();
        }

        /// <summary>
        /// Queues the first entry for an equal command; it leaves the list on the next
        /// RemoveExpiredCommandHandlers call, not immediately.
        /// </summary>
        private void RemoveHandler(ReceiverCommand command)
        {
            lock (CommandHandlers)
            {
                var oustanding = CommandHandlers
                    .FirstOrDefault(h => h.Item1.Equals(command));
                if (oustanding != null)
                {
                    _commandHandlersToRemove.Add(oustanding);
                }
                else
                {
                    Logger.WarnFormatted("Failed to remove command handler for {0} because it did not exist", command);
                }
            }
        }

        /// <summary>
        /// Queues the given entry without taking the CommandHandlers lock.
        /// </summary>
        protected void RemoveHandler(Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult> handler)
        {
            _commandHandlersToRemove.Add(handler);
        }

        public virtual void Save(ISettingStore storage)
        {
            _configurations.Save(storage);
        }

        public DeviceCommandResult SendCommand(ReceiverCommand command, bool wait)
        {
            return InnerSendCommand(false, command, wait);
        }

        public virtual DeviceCommandResult SendCommand(ReceiverCommand command)
        {
            return InnerSendCommand(false, command);
        }

        /// <summary>
        /// Sends a raw command string. Text like '{0x0A, 0x1F}' is first collapsed to '[0A-1F]',
        /// and any bracketed text is sent as bytes parsed from its dash-separated hex parts, here
        /// 0x0A and 0x1F. If a part fails to parse, the original string is sent as text; for
        /// example, '{0x0A,0x1F}' without a space becomes the single part '0A,1F'. Nothing is sent
        /// when no enabled provider is attached.
        /// </summary>
        public virtual void SendCommand(string command)
        {
            if (DataProvider != null && DataProvider.IsEnabled)
            {
                var collapsed = command.Trim();
                if (collapsed.StartsWith("{") && collapsed.EndsWith("}") && collapsed.Contains("0x"))
                {
                    collapsed = "[" + collapsed
                                .TrimStart('{')
                                .TrimEnd('}')
                                .Trim()
                                .Replace("0x", string.Empty)
                                .Replace(", ", "-") + "]";
                }
                if (collapsed.StartsWith("[") && collapsed.EndsWith("]"))
                {
                    try
                    {
                        var data = new List<byte>();
                        var parts = collapsed.TrimStart('[').TrimEnd(']').Split(new[] { '-' });
                        foreach (var part in parts)
                        {
                            data.Add(byte.Parse(part, System.Globalization.NumberStyles.HexNumber));
                        }
                        DataProvider.SendCommand(data.ToArray());
                    }
                    catch (Exception e)
                    {
                        Logger.WarnFormatted("Failed to send {0} as binary data", command);
                        Logger.Warn(e.Message, e);
                        DataProvider.SendCommand(command);
                    }
                }
                else
                {
                    DataProvider.SendCommand(command);
                }
            }
        }

        public DeviceCommandResult SendConfigurationCommand(ReceiverCommand command, bool wait)
        {
            return InnerSendCommand(true, command, wait);
        }

        /// <summary>
        ///     Registers a handler for the replies to the given <paramref name="command"/>
        ///     and starts a watchdog for its timeout
        /// </summary>
        public DeviceCommandResult SetupCommandHandler(ReceiverCommand command)
        {
            // Starts the command's timer before registering and appends the handler behind
            // existing ones instead of at the front; unlike InnerSendCommand, it does not send the
            // command.
            command.StartTimer();
            SetupCommandHandler(command, out DeviceCommandResult result, false);
            return result;
        }

        /// <summary>
        /// Returns false with the existing result when the first entry for an equal command has a
        /// result not yet disposed. Otherwise it creates a new result; for commands with a reply it
        /// also registers a handler and, if the timeout is positive, starts a watchdog. Commands
        /// without a reply get a result but no handler or watchdog.
        /// </summary>
        protected internal bool SetupCommandHandler(ReceiverCommand command, out DeviceCommandResult result, bool insert = true)
        {
            Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult> oustanding;
            lock (CommandHandlers)
            {
                oustanding =
                    CommandHandlers.FirstOrDefault(h => h.Item1.Equals(command));
            }
            // This checks Disposed while AddHandler checks IsComplete, so a completed but
            // undisposed entry is reused here rather than replaced.
            if (oustanding != null && !oustanding.Item3.Disposed)
            {
                Logger.WarnFormatted("Command handler for {0} already exists.  Using existing result",
                    command.CommandId);
                result = oustanding.Item3;
                return false;
            }

            result = new DeviceCommandResult(command.CommandId);
            if (!command.HasReply)
            {
                return true;
            }

            // Captured by the handler and watchdog closures, since C# does not allow an out
            // parameter to be used inside a lambda.
            var commandResult = result;

            EventHandler<ReceiverReplyArgs> handler = (sender, args) =>
            {
                if (args.Handled)
                {
                    Logger.Error("Command handler should not have been invoked, as it was handled previously.");
                    return;
                }
                // TryParse's result decides whether the reply stops here, passes on, or ends the
                // command.
                var code = command.TryParse(args);

                switch (code)
                {
                    // Unhandled and PartiallyHandled leave the reply for later handlers and the
                    // NMEA processor; Handled consumes it but keeps the command pending.
                    case ParseResult.Unhandled:
                    case ParseResult.PartiallyHandled:
                        args.Handled = false;
                        break;
                    case ParseResult.Handled:
                        args.Handled = true;
                        break;
                    // Both complete the command; CompleteWithRemainder leaves Handled false, so
                    // the reply continues to later handlers and, if none takes it, to the NMEA
                    // processor.
                    case ParseResult.Complete:
                    case ParseResult.CompleteWithRemainder:
                        args.Handled = code == ParseResult.Complete;
                        Logger.DebugFormatted("Completed {0} in {1} ms", command, command.Elapsed.TotalMilliseconds);
                        // The removal is only queued; HandleReplyData applies it after its loop.
                        RemoveHandler(command);
                        commandResult.Complete(false);
                        OnCommandCompleted(command, args, commandResult);
                        break;
                    // A parse failure completes the result with a ReceiverCommandFailedException
                    // and leaves the data unhandled for other consumers.
                    case ParseResult.Failed:
                        args.Handled = false;
                        var message = $"Command {command} failed parsing data [{args}]";
                        Logger.WarnFormatted(message);
                        RemoveHandler(command);
                        commandResult.Complete(
                            new ReceiverCommandFailedException(message, command),
                            false);
                        OnCommandCompleted(command, args, commandResult);
                        break;
                    default:
                        // shouldn't end up here unless a new parse result type is added later
                        throw new ArgumentOutOfRangeException();
                }

                // UpdateToUnhandledData is called on the shared args, which later handlers in the
                // loop and the NMEA fallback then receive.
                if (args.UnhandledData.Count > 0)
                {
                    args.UpdateToUnhandledData();
                    Logger.WarnFormatted("'{0}' unhandled data after being parsed by {1}",
                        args, command);
                }
            };

            // A still-pending entry for an equal command blocks the add, although the result
            // created above is still returned.
            AddHandler(command, handler, result, insert);

            if (command.HasReply && command.Timeout > TimeSpan.Zero)
            {
                Logger.DebugFormatted("Starting watchdog for {0}", command.CommandId);
                // Runs in the background so the caller is not blocked; it holds a lock on the
                // result object for the whole of its wait.
                Task.Run(() =>
                {
                    if (!commandResult.IsComplete)
                    {
                        // The offset is read once when the watchdog starts, so a later change of
                        // baud rate or detection state does not alter this wait.
                        var compensation = GetTimeoutOffset();
                        Logger.DebugFormatted("Waiting on command {0} with timeout {1} + {2} ms",
                            command.CommandId, command.Timeout, compensation.TotalMilliseconds);
                        lock (commandResult)
                        {
                            if (commandResult.Disposed)
                            {
                                Logger.DebugFormatted("Command {0} was already disposed when watchdog was starting", command.CommandId);
                                return;
                            }
                            // Example: a 1 s timeout at 4800 baud during detection, after more
                            // than one data chunk, waits 1 s + 12 s = 13 s before timing out.
                            if (!commandResult.CommandWaitHandle.WaitOne(command.Timeout + compensation))
                            {
                                var message = $"Timeout after {command.Timeout.TotalMilliseconds} ms on command key {command.CommandId}";
                                Logger.Warn(message);

                                // Send last chance data to command for resolution
                                var lastChance = new ReceiverReplyArgs(new byte[0], TimeSpan.Zero, Logger);
                                // OnTimeout receives an empty reply and returns a further grace
                                // period; the command still has that long to complete before it is
                                // failed.
                                var timeoutOffset = command.OnTimeout(lastChance);
                                if (!commandResult.CommandWaitHandle.WaitOne(timeoutOffset))
                                {
                                    // The empty reply is run through every pending handler under
                                    // the CommandHandlers lock before this command is removed and
                                    // failed with a TimeoutException.
                                    HandleReplyData(lastChance);

                                    RemoveHandler(command);
                                    commandResult.Complete(new TimeoutException(message), false);

                                    if (!command.FailSilently)
                                    {
                                        RaiseCommandTimeout(command);
                                    }
                                }
                            }
                            else
                            {
                                Logger.DebugFormatted("Exiting watchdog for {0}", command.CommandId);
                            }
                        }
                    }
                    else
                    {
                        Logger.WarnFormatted("Command '{0}' completed before watchdog could be created", command.CommandId);
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Wakes Detect's wait. The field is copied first because Detect may dispose and clear it
        /// at the same time, and a set on an already disposed event is caught and logged.
        /// </summary>
        protected void SignalDetectionResponseReceived()
        {
            var waitHandle = _detectDataEvent;
            try
            {
                waitHandle?.Set();
            }
            catch (ObjectDisposedException odex)
            {
                Logger.Error(odex.Message, odex);
            }
        }

        private void SubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            dataProvider.DataReceived += WhenDataReceived;
            dataProvider.Error += WhenErrorReceived;
            dataProvider.IsEnabledChanged += WhenDataProviderEnabledChanges;
        }

        /// <summary>
        /// Detaches the three handlers and clears DataProvider only when it is this provider. It
        /// also resets TotalDetectionDataReceived, which drops GetTimeoutOffset back to its shorter
        /// detection tier.
        /// </summary>
        protected void UnsubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            if (dataProvider == null)
            {
                Logger.Warn("Data provider was null when attempting to unsubscribe");
                return;
            }
            dataProvider.DataReceived -= WhenDataReceived;
            dataProvider.Error -= WhenErrorReceived;
            dataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;
            if (DataProvider == dataProvider)
            {
                DataProvider = null;
            }
            TotalDetectionDataReceived = 0;
        }

        /// <summary>
        /// Lets subclass code wait for a detection signal; returns false at once when not detecting
        /// or when no event exists.
        /// </summary>
        protected bool WaitDetectionResponse(int timeout = 100)
        {
            if (IsDetecting)
            {
                var detectEvent = _detectDataEvent;
                if (detectEvent != null)
                {
                    return detectEvent.WaitOne(timeout);
                }
            }

            return false;
        }

        /// <summary>
        /// On disable, every pending command whose result is not disposed fails with an
        /// IOException, and the list is cleared directly rather than through the removal queue. The
        /// detection event is set so Detect stops waiting, and TotalDetectionDataReceived restarts
        /// at zero. Enabling changes nothing here.
        /// </summary>
        protected virtual void WhenDataProviderEnabledChanges(object sender, bool e)
        {
            if (!e)
            {
                lock (CommandHandlers)
                {
                    Logger.InfoFormatted("GNSS receiver data provider disabled with {0} pending commands", CommandHandlers.Count);
                    foreach (var command in CommandHandlers)
                    {
                        if (!command.Item3.Disposed)
                        {
                            command.Item3.Complete(new IOException("Data provider disabled"), false);
                        }
                    }
                    CommandHandlers.Clear();
                }
                var waitHandle = _detectDataEvent;
                waitHandle?.Set();
                TotalDetectionDataReceived = 0;
            }
        }

        /// <summary>
        /// During detection, each chunk raises both data counters, and on a serial provider a break
        /// state, or an exception while reading it, counts as a detection error. Every chunk then
        /// goes to the preview hook and, if unclaimed, to reply handling.
        /// </summary>
        internal void WhenDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            if (IsDetecting)
            {
                DetectionDataReceived++;
                TotalDetectionDataReceived++;
                if (DataProvider is SerialPortGnssDataProvider serialDataProvider)
                {
                    try
                    {
                        if (serialDataProvider.SerialPort.BreakState)
                        {
                            ErrorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex.Message, ex);
                        ErrorCount++;
                    }
                }
            }
            if (!OnPreviewDataReceived(e))
            {
                HandleReplyData(e);
            }
        }

        /// <summary>
        /// Every provider error raises ErrorCount. During detection, the error that takes it above
        /// MaxDetectionErrorCount (the fifth with the default of four) unsubscribes the provider
        /// and wakes Detect instead of raising Error. Detect then reports ErrorCountExceeded unless
        /// the subclass declares success.
        /// </summary>
        private void WhenErrorReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            ErrorCount++;
            if (IsDetecting && ErrorCount > MaxDetectionErrorCount)
            {
                Logger.Warn("Exceeded maximum detection error count");
                UnsubscribeDataProvider(DataProvider);
                DetectionSuccessful = false;
                SignalDetectionResponseReceived();
                return;
            }
            RaiseError(e);
        }
    }
}
