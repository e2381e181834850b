/*
 * Drives a Hemisphere GNSS receiver through a data provider. It detects the device with a JT
 * query, registers its configurations, and then runs a background loop that polls JDIFF about
 * every two seconds to track the active and requested correction sources. Positions arrive through
 * the base NMEA path or, once "BIN" shows up in failed NMEA parses, through a binary handler that
 * turns Binary1 messages into positions. A change of correction source raises
 * CorrectionSourceChange, which re-applies the Atlas horizontal limit from the cached JK,SHOW
 * subscription. Replies such as JSHOW, JK,SHOW, JI and JWAASPRN are cached in fields and refreshed
 * lazily, and one cancellation token source shared by Disable, Dispose and detection stops and
 * restarts the poll loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Geometry;
using GARRINIX.Ntrip;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace GARRINIX.Devices.Hemisphere
{
    public class HemisphereReceiver : GnssReceiver, INtripDevice
    {
        /// <summary>
        /// Number of back-to-back JDIFF timeout or I/O failures after which the poll loop drops the
        /// connection, counted only while DisconnectOnJDIFFTimeout is set.
        /// </summary>
        private const int JDIFFTimeoutCountForDisconnect = 5;
        /// <summary>
        /// Cancelled by Disable and Dispose to stop the correction source loop;
        /// OnDetectionCompleted replaces it with a fresh source once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly object _activeConfigurationLock = new object();
        /// <summary>
        /// Cached JSHOW reply; GetValidActiveConfiguration sends JSHOW again when this is null or
        /// marked expired.
        /// </summary>
        private JshowCommand _activeConfiguration;
        private CorrectionSourceType _activeCorrectionSource;
        /// <summary>
        /// Cached JK,SHOW reply; null means not yet retrieved, or cleared for a forced refresh.
        /// </summary>
        private JkShowCommand _activeSubscription;
        /// <summary>
        /// Counts failed detection attempts so OnDetectionStart retries at most once; reset after
        /// detection completes and when the provider is disabled.
        /// </summary>
        private int _attempt;
        /// <summary>
        /// Set once binary output has been requested; from then on failed NMEA parses skip the
        /// binary sniffing in RaiseNmeaParseFailed.
        /// </summary>
        private bool _binaryHandlerRegistered;
        /// <summary>
        /// While a retrieval is running, a nested or repeated call to
        /// RetrieveJkShowSubscriptionInfo returns at once, for example one made through the
        /// ActiveSubscription getter.
        /// </summary>
        private bool _isRetrievingJkShowSubscriptionInfo;
        /// <summary>
        /// Set when a failed parse chunk ended in "B" or "BI", so a following chunk that starts
        /// with "IN" is read as a split "BIN" marker.
        /// </summary>
        private bool _possibleBinaryDataDetected;
        private ReceiverInfoCommand _receiverInfo;
        private string _receiverName = "Hemisphere";
        private CorrectionSourceType _requestedCorrectionSource;
        /// <summary>
        /// Cached SBAS mode; null means unknown and makes the SbasCorrectionMode getter query
        /// JWAASPRN. The one-argument SendCommand override clears it after any other command.
        /// </summary>
        private SBAS? _sbasCorrectionMode;
        /// <summary>
        /// When true, the next RetrieveJkShowSubscriptionInfo drops the cached subscription and
        /// fetches a new one without the near-expiration notice, then clears this flag on success.
        /// </summary>
        public bool ForceActiveSubscriptionRefresh;
        public EventHandler SbasCorrectionModeChanged;
        public event EventHandler CorrectionSourceChange;
        public event EventHandler DisconnectedForJDIFFTimeout;
        public event EventHandler<GenerateActivationRequestArgs> GenerateActivationRequestClicked;
        public event EventHandler JascD1CommandActivationEvent;
        public event EventHandler OpenWebViewMessage;
        public event EventHandler TogglePointCaptureVisibilityEvent;

        public string GeodeModel { get; set; } = "NotRetrieved";
        public bool PollCorrectionSource { get; set; } = true;

        /// <summary>
        /// Wires the NTRIP controller to this receiver and subscribes to the events that keep its
        /// data provider current; Dispose removes these same handlers. The token source created
        /// here lets Disable cancel even before the first detection.
        /// </summary>
        public HemisphereReceiver(ILogger logger, ISocketProvider socketProvider) : base(logger)
        {
            NtripController = new NtripController(this, DataProvider, socketProvider, logger);
            NtripController.Disconnected += OnNtripControllerDisconnected;
            NtripController.StateChanged += OnNtripControllerStateChanged;
            TargetUpdateRate = ReceiverUpdateRates.One;
            DetectionTimeout = 1000;
            NmeaProcessor.DataProviderChanged += OnNmeaProcessorOnDataProviderChanged;
            _cancellationTokenSource = new CancellationTokenSource();
            JascD1CommandActivationEvent += OnJascD1CommandActivationEvent;
            CorrectionSourceChange += OnCorrectionSourceChange;


        }

        /// <summary>
        /// Setting a different value raises CorrectionSourceChange, whose own handler re-applies
        /// the Atlas limit when the new source is ATLAS; setting the same value does nothing.
        /// </summary>
        public CorrectionSourceType ActiveCorrectionSource
        {
            get { return _activeCorrectionSource; }
            set
            {
                if (_activeCorrectionSource != value)
                {
                    _activeCorrectionSource = value;
                    CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Fetches the subscription on first read; if that JK,SHOW query fails, or a retrieval is
        /// already in progress, this returns null.
        /// </summary>
        public JkShowCommand ActiveSubscription
        {
            get
            {
                if (_activeSubscription == null)
                {
                    RetrieveJkShowSubscriptionInfo();
                }
                return _activeSubscription;
            }
        }

        public CaptureDataStream CaptureDataStream { get; set; }

        /// <summary>
        /// Initial port for <see cref="GnssReceiver.DataProvider"/>
        /// Detection always assumes the port is <see cref="Port.PORTA"/>
        /// </summary>
        public Port? ConnectedPort { get; private set; }

        /// <summary>
        /// Reads the cached active source. Writing sends JDIFF with the value and SAVE (ATLAS
        /// becomes ",ATLAS,SAVE"), and updates ActiveCorrectionSource from the command only if the
        /// command succeeded.
        /// </summary>
        public CorrectionSourceType DifferentialCorrectionMode
        {
            get { return ActiveCorrectionSource; }
            set
            {
                var command = new JDiffCommand(string.Format(",{0},SAVE", value));
                var cmdResult = SendCommand(command, true);
                if (cmdResult.CompletedSuccessfully)
                {
                    ActiveCorrectionSource = command.ActiveCorrectionSource;
                }
            }
        }

        public bool DisconnectOnJDIFFTimeout { get; set; }
        public int GeodeSerialNumber { get; set; }
        public JtCommand InfoCommand { get; set; }

        /// <summary>
        /// True when the port chosen for configuration is the one this connection uses; with no
        /// known connected port it assumes true.
        /// </summary>
        public bool IsConfiguringConnectedPort
        {
            get
            {
                if (ConnectedPort.HasValue)
                {
                    return PortToConfigure == ConnectedPort.Value;
                }
                return true;
            }
        }

        public DateTime? LastCorrectionMatchTimeStamp { get; set; }
        public NtripController NtripController { get; }
        public Port PortToConfigure { get; set; }

        /// <summary>
        /// Queries receiver info once, on first read; OnCommandCompleted also fills this cache
        /// whenever any JI command completes.
        /// </summary>
        public ReceiverInfoCommand ReceiverInfo
        {
            get
            {
                if (_receiverInfo == null)
                {
                    RetrieveReceiverInfo();
                }
                return _receiverInfo;
            }
        }

        /// <summary>
        /// Stays "NotRetrieved" unless the DF-5R model query during detection succeeded.
        /// </summary>
        public override string ReceiverModel
        {
            get { return GeodeModel; }
        }

        /// <summary>
        /// Defaults to "Hemisphere" and switches to the Geode resource name when detection finds an
        /// engine other than X5.
        /// </summary>
        public override string ReceiverName
        {
            get { return _receiverName; }
        }

        /// <summary>
        /// The change event is raised only for the two NTRIP values; other requested sources are
        /// stored without notice.
        /// </summary>
        public CorrectionSourceType RequestedCorrectionSource
        {
            get { return _requestedCorrectionSource; }
            private set
            {
                if (_requestedCorrectionSource != value)
                {
                    _requestedCorrectionSource = value;
                    if (value == CorrectionSourceType.NTRIP_CONNECTING ||
                        value == CorrectionSourceType.NTRIP)
                    {
                        CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// The getter queries JWAASPRN only while the cache is empty and falls back to SBAS.None if
        /// that fails. The setter compares against the cache, so with an empty cache it always
        /// sends. Both raise SbasCorrectionModeChanged only on success.
        /// </summary>
        public SBAS SbasCorrectionMode
        {
            get
            {
                if (!_sbasCorrectionMode.HasValue)
                {
                    var command = HemisphereCommands.JWaasPrn;
                    var result = SendCommand(command, true);
                    if (result.CompletedSuccessfully)
                    {
                        _sbasCorrectionMode = command.Mode;
                        SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                if (_sbasCorrectionMode.HasValue)
                {
                    return _sbasCorrectionMode.Value;
                }
                return SBAS.None;
            }
            set
            {
                if (_sbasCorrectionMode != value)
                {
                    var command = HemisphereCommands.JWaasPrn;
                    command.Mode = value;
                    var result = SendCommand(command, true);
                    if (result.CompletedSuccessfully)
                    {
                        _sbasCorrectionMode = command.Mode;
                        SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        public ReceiverUpdateRates TargetUpdateRate { get; protected internal set; }

        /// <summary>
        /// Maps the Binary1 navigation mode to a nav mode. Values above 255 give NoFix before
        /// Convert.ToByte could overflow. Bit 7 set gives Manual whatever the low bits hold.
        /// Otherwise 1 to 6 select the fix kinds: 4 gives Fix3DDiff, while 0 or 7 give NoFix.
        /// </summary>
        private static HemisphereNavMode ConvertToNavMode(Binary1Message msg)
        {
            if (msg.NavMode > 255)
            {
                return HemisphereNavMode.NoFix;
            }
            HemisphereNavMode modeToSet;
            var mode = Convert.ToByte(msg.NavMode);
            if (mode.IsBitSet(7))
            {
                // Manual mode overrides all of these, manual is turned on for when
                // other correction sources are disabled and manual corrections sent via NTRIP
                modeToSet = HemisphereNavMode.Manual;
            }
            else
            {
                switch (mode)
                {
                    case 1:
                        modeToSet = HemisphereNavMode.Fix2DNoDiff;
                        break;
                    case 2:
                        modeToSet = HemisphereNavMode.Fix3DNoDiff;
                        break;
                    case 3:
                        modeToSet = HemisphereNavMode.Fix2DDiff;
                        break;
                    case 4:
                        modeToSet = HemisphereNavMode.Fix3DDiff;
                        break;
                    case 5:
                        modeToSet = HemisphereNavMode.RtkFloat;
                        break;
                    case 6:
                        modeToSet = HemisphereNavMode.RtkFixed;
                        break;
                    default:
                        modeToSet = HemisphereNavMode.NoFix;
                        break;
                }
            }
            return modeToSet;
        }

        /// <summary>
        /// Disconnects NTRIP before cancelling the poll loop token and handing off to the base
        /// disable.
        /// </summary>
        public override void Disable()
        {
            if (NtripController.Connected)
            {
                NtripController.Disconnect();
            }
            // Stops the correction source poll; a later detection on this instance starts it again
            // with a new source.
            _cancellationTokenSource?.Cancel();
            base.Disable();
        }

        /// <summary>
        /// Disposes the base first, then drops NTRIP, cancels the poll loop and removes every
        /// handler the constructor attached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (NtripController != null)
            {
                if (NtripController.Connected)
                {
                    NtripController.Disconnect();
                }
            }
            _cancellationTokenSource.Cancel();
            NtripController.Disconnected -= OnNtripControllerDisconnected;
            NtripController.StateChanged -= OnNtripControllerStateChanged;
            NmeaProcessor.DataProviderChanged -= OnNmeaProcessorOnDataProviderChanged;
            JascD1CommandActivationEvent -= OnJascD1CommandActivationEvent;
            CorrectionSourceChange -= OnCorrectionSourceChange;
        }

        /// <summary>
        /// Removes configuration 3 only if it is registered, so a second call does nothing.
        /// </summary>
        private void EnsureBaudRateConfigurationRemoved()
        {
            if (HasConfiguration(3))
            {
                var baudrateConfiguration = GetConfiguration(3);
                this.RemoveConfiguration(baudrateConfiguration);
            }
        }

        /// <summary>
        /// Aligns the receiver's stored Atlas horizontal limit with the subscription tier.
        /// Unexpired H10 gives 0.150, unexpired H30 gives 0.400, and basic gives 0.500. H10 is
        /// checked before H30, so the tighter limit wins when both flags are set. The 100 ms delays
        /// space the commands apart. Any other subscription state, or none (a failed query), leaves
        /// the limit untouched.
        /// </summary>
        public async Task EnsureProperAtlasLimitConfigured(JkShowCommand activeSubscription)
        {
            if (activeSubscription?.IsAtlasSubscriptionActive == true)
            {
                // Spaces this query apart from whatever command was sent just before.
                await Task.Delay(100);
                var getCmd = HemisphereCommands.JAtlasLimit("");
                getCmd.FailSilently = true;
                var getResult = SendCommand(getCmd, true);
                // A failed limit query returns here with a debug log, so no new limit is written
                // without first reading the current one.
                if (!getResult.CompletedSuccessfully)
                {
                    Logger.Debug("EnsureProperAtlasLimitConfigured: Get Atlas Limit failed");
                    return;
                }
                Logger.Debug("EnsureProperAtlasLimitConfigured: checking if any change is needed - Option: " + getCmd.Option + ", Threshold: " + getCmd.Threshold);
                JAtlasLimitCommand updatedLimitCommand = null;
                if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH10) 
                    && activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
                {
                    Logger.Debug("EnsureProperAtlasLimitConfigured: Entered Atlas H10");
                    // A SAVE command is built only when IsUpdateNeeded reports a difference from
                    // HORI 0.150.
                    if (getCmd.IsUpdateNeeded("HORI", "0.150"))
                    {
                        updatedLimitCommand = new JAtlasLimitCommand(",HORI,0.150,SAVE");
                    }
                }
                else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH30)
                    && activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
                {
                    Logger.Debug("EnsureProperAtlasLimitConfigured: Entered Atlas H30");
                    if (getCmd.IsUpdateNeeded("HORI", "0.400"))
                    {
                        updatedLimitCommand = new JAtlasLimitCommand(",HORI,0.400,SAVE");
                    }
                }
                else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasBasic))
                {
                    if(getCmd.IsUpdateNeeded("HORI", "0.500"))
                    {
                        updatedLimitCommand = new JAtlasLimitCommand(",HORI,0.500,SAVE");
                    }
                }
                // Null when no tier branch matched or no change was needed, and then nothing more
                // is sent.
                if (updatedLimitCommand != null)
                {
                    await Task.Delay(100);
                    Logger.Debug("EnsureProperAtlasLimitConfigured: Sending command " + updatedLimitCommand.AsciiCommand);
                    var updateResult = SendCommand(updatedLimitCommand, true);
                    if(!updateResult.CompletedSuccessfully)
                        Logger.Debug("EnsureProperAtlasLimitConfigured: Command failed: " + updateResult.Exception?.Message);
                }
            }
        }

        /// <summary>
        /// Runs before the poll loop stores the new values, so ActiveCorrectionSource still holds
        /// the previous source here. A timestamp starts when NTRIP corrections are applied, or when
        /// a pending mismatch resolves to ATLAS or SBAS; the &amp;&amp; terms bind before the ||.
        /// If a later poll without applied NTRIP corrections shows active and requested differing,
        /// the user is warned only when the match lasted over five minutes, and the timestamp is
        /// cleared either way.
        /// </summary>
        private void EvaluateCorrectionSourceUpdate(CorrectionSourceType newActive, CorrectionSourceType newRequested)
        {
            if (LastCorrectionMatchTimeStamp is null)
            {
                if (NtripController.State == NtripState.CorrectionsApplied || 
                    ActiveCorrectionSource != RequestedCorrectionSource && 
                    newActive == newRequested &&
                    (newActive == CorrectionSourceType.ATLAS ||
                    newActive == CorrectionSourceType.SBAS))
                {
                    LastCorrectionMatchTimeStamp = DateTime.Now;
                }
            }
            if (LastCorrectionMatchTimeStamp != null)
            {
                if (NtripController.State != NtripState.CorrectionsApplied)
                {
                    if (newActive != newRequested)
                    {
                        // A match stamped seven minutes ago warns the user; one stamped three
                        // minutes ago is cleared without a warning.
                        if (DateTime.Now > LastCorrectionMatchTimeStamp?.AddMinutes(5))
                        {
                            NotificationHelper.SendUser(this,
                                new NotificationArgs(
                                    $"Previous correction source of {ActiveCorrectionSource} has changed to {newActive}",
                                    "Corrections Source Changed", Severity.Warning, UserNotificationActionGroup.None));
                        }
                        LastCorrectionMatchTimeStamp = null;
                    }
                }
            }
        }

        /// <summary>
        /// Calling this method forces and update of <see cref="GetValidActiveConfiguration"/>
        /// This should be a pretty inexpensive call as a cache of the last result is typically returned.
        /// </summary>
        public void ExpireActiveConfiguration()
        {
            // With nothing cached there is nothing to mark; the next GetValidActiveConfiguration
            // call queries anyway.
            if (_activeConfiguration != null)
            {
                _activeConfiguration.Expired = true;
            }
        }

        /// <summary>
        /// Adds extra reply time only for serial providers, more as the baud rate falls. A live
        /// NTRIP connection gives 10 s at any baud, and an unset baud (0 or less) gives 0.5 s. At
        /// 4800 or below, detection allows 4 s before data arrives and 12 s once more than one unit
        /// has arrived, otherwise 25 s. At 9600 or below these become 2.5 s, 6 s and 10 s.
        /// </summary>
        protected override TimeSpan GetTimeoutOffset()
        {
            var serialDataProvider = DataProvider as SerialPortGnssDataProvider;
            if (serialDataProvider != null)
            {
                if (NtripController != null)
                {
                    if (NtripController.Connected)
                    {
                        // NTRIP setup commands take a while
                        return TimeSpan.FromSeconds(10);
                    }
                }
                if (serialDataProvider.BaudRate <= 0)
                {
                    return TimeSpan.FromMilliseconds(500);
                }
                if (serialDataProvider.BaudRate <= 4800)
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
                if (serialDataProvider.BaudRate <= 9600)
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
            // A faster serial link, such as 115200 baud, or a non-serial provider lands here;
            // OnDetectionStart reads this zero as a reason to still retry.
            return TimeSpan.Zero;
        }

        /// <summary>
        /// If the active configuration has expired or was not successful a new JSHOW command is sent
        /// If the new command was not successful, the method returns null
        /// If no command is needed then the last active configuration is returned
        /// </summary>
        public JshowCommand GetValidActiveConfiguration(bool returnNullIfFailed=false)
        {
            if (_activeConfiguration == null || _activeConfiguration.Expired)
            {
                var jshowCommand = HemisphereCommands.Jshow;
                var result = SendCommand(jshowCommand, true);
                // The reply is cached only when it has a response and the result is successful.
                if (jshowCommand.Response != null && result.CompletedSuccessfully)
                {
                    _activeConfiguration = jshowCommand;

                    // We must have detected on a different port and then selected a new one
                    if (!ConnectedPort.HasValue)
                    {
                        // Only the first successful JSHOW sets the port here; later replies on
                        // this instance leave it unchanged.
                        ConnectedPort = jshowCommand.ConnectedPort;
                    }
                }
                else
                {
                    Logger.Warn("Failed to invalidate JSHOW command to refresh configurations");
                    if (returnNullIfFailed)
                        return null;
                }
                // The failed command is returned but not cached, so the next call sends JSHOW
                // again.
                return jshowCommand;
            }
            return _activeConfiguration;
        }

        /// <summary>
        /// Turns a Binary1 message into a position update. A no-fix message only produces a text
        /// line with the hex nav mode. Otherwise the current Position object is updated in place,
        /// or a new one is made, and both a processed text line and a position event are raised.
        /// ReceiveTime is set back by the elapsed time.
        /// </summary>
        public void HandleBinaryPositionData(Binary1Message msg, TimeSpan elapsed, byte[] messageData)
        {
            var mode = ConvertToNavMode(msg);
            if (mode == HemisphereNavMode.NoFix)
            {
                // A nav mode of 0 gives the line "BIN1-NO FIX 00".
                RaiseDataProcessed(new GnssProcessedDataEventArgs(
                    string.Format("BIN1-NO FIX {0:X2}\r\n", msg.NavMode),
                    messageData));
                return;
            }
            var currentPosition = Position;
            if (currentPosition == null)
            {
                currentPosition = new GnssPosition();
            }

            currentPosition.Latitude = msg.Latitude;
            currentPosition.Longitude = msg.Longitude;
            currentPosition.SatellitesInFix = msg.NumberOfSatellites;
            currentPosition.SeaLevelAltitude = msg.Height;

            // Heading comes from the velocity vector, with east as x and north as y, and is turned
            // into a compass bearing as 90 minus the angle. An angle of 135 gives -45, wrapped to
            // 315; an angle of -300 gives 390, pulled back to 30.
            var line = new CartesianLine(new Point2D(0, 0), new Point2D(msg.VelocityEast, msg.VelocityNorth));

            double heading = 90 - line.AngleInDegrees;
            if (heading < 0)
            {
                heading = 360 + heading;
            }
            if (heading > 360)
            {
                heading -= 360;
            }

            currentPosition.TrueHeading = heading;
            currentPosition.ReceiveTime = DateTime.UtcNow.Subtract(elapsed);

            // Manual mode matches no case, so FixType and FixQuality keep whatever the reused
            // Position object held.
            switch (mode)
            {
                case HemisphereNavMode.Fix2DNoDiff:
                    currentPosition.FixType = FixType.TwoDimensional;
                    currentPosition.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix3DNoDiff:
                    currentPosition.FixType = FixType.ThreeDimensional;
                    currentPosition.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix2DDiff:
                    currentPosition.FixType = FixType.TwoDimensional;
                    currentPosition.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.Fix3DDiff:
                    currentPosition.FixType = FixType.ThreeDimensional;
                    currentPosition.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.RtkFloat:
                    currentPosition.FixQuality = FixQuality.RTKFloat;
                    currentPosition.FixType = FixType.ThreeDimensional;
                    break;
                case HemisphereNavMode.RtkFixed:
                    currentPosition.FixType = FixType.ThreeDimensional;
                    currentPosition.FixQuality = FixQuality.RTK;
                    break;
            }

            // Coordinates are printed with seven decimals, for example "BIN1-45.1234567,
            // -75.1234567".
            RaiseDataProcessed(new GnssProcessedDataEventArgs(
                string.Format("BIN1-{0:N7}, {1:N7}\r\n", currentPosition.Latitude, currentPosition.Longitude),
                messageData));

            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(currentPosition));
        }

        /// <summary>
        /// Delays the JK,SHOW query by 500 ms; OnDetectionCompleted starts this without awaiting
        /// it, so the BDSOFFSET command goes out in the meantime.
        /// </summary>
        public async Task InitiateJkShowSubscriptionInfoRetrievalAfterDelay()
        {
            await Task.Delay(500);
            RetrieveJkShowSubscriptionInfo();
        }

        private void InvalidateNtripDataProvider()
        {
            NtripController.UpdateDataProvider(DataProvider);
        }

        /// <summary>
        /// Any completed command with id "JI" replaces the cached receiver info, and every result
        /// gets the command's response string after the base handling.
        /// </summary>
        protected override void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args, DeviceCommandResult result)
        {
            base.OnCommandCompleted(command, args, result);
            if (command.CommandId == "JI")
            {
                _receiverInfo = (ReceiverInfoCommand)command;
            }
            result.Response = command.ResponseString;
        }
        /// <summary>
        /// Runs on every ActiveCorrectionSource change. Only a switch to ATLAS reads
        /// ActiveSubscription, which may query the receiver, and starts the limit check without
        /// awaiting it.
        /// </summary>
        private void OnCorrectionSourceChange(object sender, EventArgs e)
        {
            if (ActiveCorrectionSource == CorrectionSourceType.ATLAS)
            {
                EnsureProperAtlasLimitConfigured(ActiveSubscription);
            }
        }

        /// <summary>
        /// Keeps the NTRIP controller pointed at the current provider; a provider change in the
        /// NMEA processor does the same through its own handler.
        /// </summary>
        protected override void OnDataProviderChanged(IGnssDataProvider previous, IGnssDataProvider value)
        {
            base.OnDataProviderChanged(previous, value);
            InvalidateNtripDataProvider();
        }

        /// <summary>
        /// On success, registers configurations, restarts the poll loop with a fresh token source
        /// if the old one was cancelled, schedules the subscription query, sets BDSOFFSET to 200
        /// and, on DF-5R engines, reads the model name into GeodeModel. The retry counter is reset
        /// whether or not detection succeeded.
        /// </summary>
        protected override bool OnDetectionCompleted()
        {
            if (DetectionSuccessful)
            {
                RegisterConfigurations();
                Logger.Debug("Hemisphere receiver detected.");
                // A cancelled source would end the new loop at its first wait, so a Disable
                // followed by a new detection needs a replacement here.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                StartCorrectionSourceLoop().DoNotAwait();
                InitiateJkShowSubscriptionInfoRetrievalAfterDelay().DoNotAwait();
                Thread.Sleep(150);
                var command = new JNmeaCommand(",BDSOFFSET,200")
                {
                    FailSilently = true
                };
                SendCommand(command);

                // DF-5R
                if (InfoCommand?.GpsEngine == GpsEngine.DF5r)
                {
                    Thread.Sleep(150);
                    var modelCommand = new ConfigCommand("MODEL");
                    var modelResult = SendCommand(modelCommand, true);
                    if (modelResult.CompletedSuccessfully)
                    {
                        GeodeModel = modelCommand.Value;
                    }
                }
            }
            _attempt = 0;
            return DetectionSuccessful;
        }

        /// <summary>
        /// Detects by sending JT with a 4 s timeout. Success records the engine, picks the receiver
        /// name and signals the waiting detection. After a first failure it calls itself once,
        /// unless a serial provider has received no data and GetTimeoutOffset is positive (a slow
        /// or unset baud rate, or live NTRIP). A second failure just returns, since _attempt is
        /// then 1.
        /// </summary>
        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
            var command = HemisphereCommands.JtCommand;
            command.Timeout = TimeSpan.FromMilliseconds(4000);
            var result = SendCommand(command, true);
            if (result.CompletedSuccessfully)
            {
                DetectionSuccessful = true;
                if (command.GpsEngine != GpsEngine.X5)
                {
                    _receiverName = Properties.Resources.GeodeReceiverName;
                }
                Logger.InfoFormatted("Detected hemisphere receiver: {0}:{1}", command.GpsEngine, command.GpsMode);
                InfoCommand = command;
                SignalDetectionResponseReceived();
            }
            else
            {
                if (_attempt == 0)
                {
                    _attempt++;
                    if (dataProvider is SerialPortGnssDataProvider && TotalDetectionDataReceived == 0 && GetTimeoutOffset() > TimeSpan.Zero)
                    {
                        Logger.Warn("No data was received on the serial port so a 2nd attempt will be skipped to speed up detection");
                    }
                    else
                    {
                        Logger.Warn("First attempt failed in detecting hemisphere data");
                        OnDetectionStart(dataProvider);
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs the Atlas enable sequence each time SendJascD1CommandActivationEvent raises the
        /// event.
        /// </summary>
        private async void OnJascD1CommandActivationEvent(object sender, EventArgs e)
        {
            await SendEnableAtlasCommands();
        }

        private void OnNmeaProcessorOnDataProviderChanged(object sender, EventArgs e)
        {
            InvalidateNtripDataProvider();
        }

        /// <summary>
        /// Only unexpected drops are reported, both as a device error and as a user warning that
        /// points to NTRIP configuration; a requested disconnect passes without notice.
        /// </summary>
        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            if (ntripStreamDisconnectedEventArgs.Unexpected)
            {
                Logger.Warn("Receiver lost NTRIP connection unexpectedly");
                RaiseError(new GnssDeviceErrorEventArgs(new Exception(Properties.Resources.LostNtripConnectionError), false));
                NotificationHelper.SendUser(this, new NotificationArgs(
                    Properties.Resources.LostNtripConnectionError,
                    Properties.Resources.NtripRtkConnection,
                    Severity.Warning,
                    UserNotificationActionGroup.NtripConfiguration
                    ));
            }
        }

        /// <summary>
        /// On DF-5R engines, each NTRIP state change to Connecting while the provider is enabled
        /// sends RTKFIXMODE,SUREFIX.
        /// </summary>
        private void OnNtripControllerStateChanged(object sender, EventArgs e)
        {
            if (DataProvider.IsEnabled)
            {
                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    if (NtripController.State == NtripState.Connecting)
                    {
                        var command = new JPhoenixCommand("RTKFIXMODE,SUREFIX");
                        SendCommand(command, true);
                    }
                }
            }
        }

        public Task OnOpenWebViewMessage(IGnssReceiver arg = null)
        {
            OpenWebViewMessage?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Prints a binary message that no handler claimed as hex; ID 99 with bytes 0A FF gives
        /// "BIN99-0AFF".
        /// </summary>
        public void OnUnhandledBinaryDataReceived(BinaryMessageHeader header, byte[] data)
        {
            RaiseDataProcessed(new GnssProcessedDataEventArgs(
                string.Format("BIN{0}-{1}\r\n", header.ID, BitConverter.ToString(data).Replace("-", string.Empty)),
                data));
        }

        public void RaiseGenerateActivationRequestClicked(GenerateActivationRequestArgs e)
        {
            var handler = GenerateActivationRequestClicked;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Searches failed NMEA input for the start of binary output. The first parsed string is
        /// checked for "BIN", or else the raw bytes are decoded as UTF-8 and checked. A hit, or
        /// "IN" at the start after a chunk that ended in "B" or "BI", sends JBIN to register the
        /// binary handler and offers the text to its parser, and the failure is not passed to the
        /// base. Every other case, including all of them after registration, goes to the base.
        /// </summary>
        protected override void RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            // After first JAT,BIN has be sent don't process any more
            // here and focus solely on the data received handler
            if (!_binaryHandlerRegistered)
            {
                if (args.RawData != null || (args.NmeaStrings != null && args.NmeaStrings.Count > 0))
                {
                    string contents = null;
                    if (args.NmeaStrings != null)
                    {
                        contents = args.NmeaStrings.FirstOrDefault();
                    }

                    // With no "BIN" in the parsed string and no raw bytes there is nothing else to
                    // search, so the failure is passed on at once.
                    if (contents == null || !contents.Contains("BIN"))
                    {
                        if (args.RawData == null)
                        {
                            base.RaiseNmeaParseFailed(args);
                            return;
                        }
                        contents = Encoding.UTF8.GetString(args.RawData, 0, args.RawData.Length);
                    }
                    
                    if (contents.Contains("BIN") ||
                        (_possibleBinaryDataDetected && contents.StartsWith("IN")))
                    {
                        Logger.InfoFormatted("Detected binary data, adding binary data handler");
                        _binaryHandlerRegistered = true;
                        // Enable binary output for receiver
                        var jat = new JBinCommand(HemisphereBinaryMessages.Handler, ReceiverUpdateRates.Zero);
                        SendCommand(jat);

                        // Attempt to parse any partial BIN1 there was chance for
                        // we ignore any exceptions in this call
                        jat.TryParse(new ReceiverReplyArgs(contents.TrimEnd() + "\r\n", TimeSpan.Zero, Logger));

                        return;
                    }
                    // A chunk ending in "...B" sets the flag, and a next chunk that starts with
                    // "IN1" is taken as binary; any chunk that does not end this way clears the
                    // flag.
                    if (contents.EndsWith("B") || contents.EndsWith("BI"))
                    {
                        _possibleBinaryDataDetected = true;
                    }
                    else
                    {
                        _possibleBinaryDataDetected = false;
                    }
                }
            }

            base.RaiseNmeaParseFailed(args);
        }

        /// <summary>
        /// Builds the configuration set the first time, when none exist. DF-5R adds correction,
        /// subscription and firmware entries, and the battery report is added only when the BAT
        /// config query succeeds. The baud rate entry is checked on every call and is skipped on
        /// bluetooth serial links and when JSHOW names this port PORTU. Reset, firmware and the
        /// NTRIP controller's configurations come last, again only on the first build.
        /// </summary>
        private void RegisterConfigurations()
        {
            // If this receiver has no configurations registered
            // created the configurations and register them
            var registerConfigs = false;
            if (Configurations == null || TotalConfigurations == 0)
            {
                registerConfigs = true;
                this.RegisterGroup(2, Properties.Resources.AdvancedConfigGroup);
                this.Register(new NmeaTalkerConfiguration());
                this.Register(new NmeaStringsConfiguration());
                this.Register(new NmeaPrecisionConfiguration(), 2);
                this.Register(new UpdateRateConfiguration());
                this.Register(new MaskAngleConfiguration(), 2);

                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.Register(new CorrectionConfiguration(this), 2);
                }

                this.Register(new SbasConfiguration(), 2);
                this.Register(new ModeConfiguration(), 2);

                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.RegisterGroup(3, "Manage Subscriptions");
                    this.Register(new HemisphereSubscriptionConfiguration(), 3);
                    this.Register(new HemisphereSubscriptionApplyCodeConfiguration(), 3);
                    this.Register(new HemisphereFeatureUpgradeConfiguration(this), 3);
                }

                var battery = new ConfigCommand("BAT");
                var configBatteryResult = SendCommand(battery, true);
                if (configBatteryResult.CompletedSuccessfully)
                {
                    this.Register(new BatteryReportConfiguration(), 2);
                }
            }
            var serialDataProvider = DataProvider as SerialPortGnssDataProvider;
            // With false, a failed query still returns the command object rather than null.
            var command = GetValidActiveConfiguration(false);
            // If the data provider is bluetooth on Windows, it may not matter which port is the configurable one
            if (serialDataProvider == null || !serialDataProvider.IsBlueTooth)
            {
                if (!HasConfiguration(3))
                {
                    if (command?.GetThisPortName() != "PORTU")
                    {
                        // Hemisphere does not support the JBAUD command on ports other than COM
                        // this is an Atlas95/GG-04 internal USB port
                        this.Register(new BuadRateConfiguration());
                    }
                }
            }
            else
            {
                Logger.Debug("Not registering baud rate because the connection is via bluetooth");
            }

            if (registerConfigs)
            {
                this.Register(new ResetReceiverConfiguration(), 2);
                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.Register(new FirmwareUpdateConfiguration(), 2);
                }
                NtripController.RegisterReceiverConfigurations(this);
            }
        }

        /// <summary>
        /// Under the CommandHandlers lock, counts pending JBIN handlers and finds the one for
        /// jBinCommand. Only when more than one exists is the matching handler completed and
        /// removed, returning true. A lone handler is kept, and duplicates without a match are
        /// logged. Two JBIN handlers, one of them matching, give true and leave one behind.
        /// </summary>
        internal bool RemoveHandlerIfMultipleExist(JBinCommand jBinCommand)
        {
            int handlersFound = 0;
            Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult> existingHandler = null;
            lock (CommandHandlers)
            {
                foreach (var handler in CommandHandlers)
                {
                    if (handler.Item1 is JBinCommand)
                    {
                        handlersFound++;
                    }
                    if (handler.Item1 == jBinCommand)
                    {
                        existingHandler = handler;
                    }
                }
                if (handlersFound > 1)
                {
                    if (existingHandler != null)
                    {
                        existingHandler.Item3.Complete(true);
                        RemoveHandler(existingHandler);
                        return true;
                    }
                    Logger.ErrorFormatted("Multiple binary handlers ({0}) exist but failed to find one matching {1}", handlersFound, jBinCommand);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends JK,SHOW, reusing the cached command object when there is one so it is refreshed in
        /// place, or a new one otherwise. Only a new command that succeeds becomes the cache, gives
        /// the near-expiration notice (unless the refresh was forced) and starts the Atlas limit
        /// check without awaiting it. The in-progress flag is cleared in finally, so an exception
        /// does not block later calls.
        /// </summary>
        public void RetrieveJkShowSubscriptionInfo()
        {
            if (_isRetrievingJkShowSubscriptionInfo)
            {
                return;
            }
            _isRetrievingJkShowSubscriptionInfo = true;
            Logger.Debug("RetrieveJkShowSubscriptionInfo: beginning retrieve");
            try
            {
                if (ForceActiveSubscriptionRefresh)
                {
                    _activeSubscription = null;
                }
                var command = _activeSubscription ?? HemisphereCommands.JkShowCommand("");
                var cmdResult = SendCommand(command, true);
                if (cmdResult.CompletedSuccessfully)
                {
                    if (_activeSubscription == null)
                    {
                        Logger.Debug("RetrieveJkShowSubscriptionInfo: _activeSubscription was null, replacing with new value");
                        _activeSubscription = command;
                        if (!ForceActiveSubscriptionRefresh)
                        {
                            _activeSubscription.NotifyUserIfNearExpiration();
                        }
                        Logger.Debug("RetrieveJkShowSubscriptionInfo: Atlas is active");
                        EnsureProperAtlasLimitConfigured(_activeSubscription);
                    }
                    ForceActiveSubscriptionRefresh = false;
                } 
                else
                {
                    Logger.Debug("RetrieveJkShowSubscriptionInfo: jk,show command failed");
                }
            }
            finally
            {
                _isRetrievingJkShowSubscriptionInfo = false;
            }
        }

        /// <summary>
        /// Follows the same pattern as the subscription: a cached reply is sent again and refreshed
        /// in place, and a new command is cached only on success.
        /// </summary>
        public void RetrieveReceiverInfo()
        {
            var command = _receiverInfo ?? HemisphereCommands.ReceiverInfo;
            var result = SendCommand(command, true);
            if (result.CompletedSuccessfully)
            {
                if (_receiverInfo == null)
                {
                    _receiverInfo = command;
                }
            }
        }

        /// <summary>
        /// This method sends a JSAVE command if the super method indicates one or
        /// more commands were sent. The JSAVE command should not be sent if no other commands
        /// were sent during this save iteration.
        /// </summary>
        public override void Save(ISettingStore storage)
        {
            base.Save(storage);

            if (SaveCommandsSent > 0)
            {
                var saveCommand = HemisphereCommands.JSave;
                var saveCommandResult = SendCommand(saveCommand, true);
                Logger.InfoFormatted("Saved complete on Hemisphere Receiver with result:{0}", saveCommandResult.CompletedSuccessfully);
            }
            else
            {
                Logger.Info("Save called on hemisphere but no commands were sent so JSave command will not be sent.");
            }
        }

        /// <summary>
        /// Queries JFREQ and, unless auto frequency is already reported, sends JFREQ,0 with a 5 s
        /// timeout. With tryagain, a failed query or a failed set runs the whole method once more
        /// with tryagain false, so the retries stop there.
        /// </summary>
        public void SendAutoJFreqCommand(bool tryagain = false)
        {
            JFreqCommand getCommand = new JFreqCommand();
            var result = SendCommand(getCommand, true);
            // The non-short-circuit & evaluates both sides but gives the same result as && for
            // these bools.
            if (!result.CompletedSuccessfully & tryagain)
            {
                SendAutoJFreqCommand();
                return;
            }

            if (!getCommand.AutoEnabled)
            {
                JFreqCommand autoFreqCommand = new JFreqCommand(",0")
                {
                    FailSilently = true,
                    Timeout = new TimeSpan(0, 0, 0, 5),
                };

                var autoFreqResult = SendCommand(autoFreqCommand, true);

                if (autoFreqResult.CompletedSuccessfully)
                    Logger.Debug("JFREQ,0 command successfully completed, AUTO frequency now active");
                else
                {
                    if (tryagain)
                        SendAutoJFreqCommand();
                }
            }
            else
                Logger.Debug("JFREQ reports AUTO frequency currently activated");
        }

        /// <summary>
        /// After sending, any command other than JWAASPRN clears the cached SBAS mode, so the next
        /// SbasCorrectionMode read asks the receiver again.
        /// </summary>
        public override DeviceCommandResult SendCommand(ReceiverCommand command)
        {
            var result = base.SendCommand(command);
            if (_sbasCorrectionMode.HasValue)
            {
                if (command.CommandId != "JWAASPRN")
                {
                    _sbasCorrectionMode = null;
                }
            }
            return result;
        }

        /// <summary>
        /// D1 at rate Zero turns off the Atlas diagnostic output that
        /// SendEnableAtlasDiagnosticOutput turns on at rate One.
        /// </summary>
        public void SendDisableAtlasDiagnosticOutput()
        {
            var j_command = new JascCommand("D1", ReceiverUpdateRates.Zero);
            SendCommand(j_command, true);
        }

        /// <summary>
        /// Atlas setup order is include the Atlas sources, then auto frequency, then select LBAND,
        /// then turn on D1 diagnostics, with 100 ms between commands. Without an active
        /// subscription, D1 output is turned off instead. Reading ActiveSubscription may query the
        /// receiver and return null if that query fails, which counts as no subscription.
        /// </summary>
        public async Task SendEnableAtlasCommands()
        {
            if (ActiveSubscription?.IsAtlasSubscriptionActive == true)
            {
                var includeCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AtlasSources);
                SendCommand(includeCommand, true);
                await Task.Delay(100);

                // With tryagain true, one extra JFREQ round is allowed before the sequence moves
                // on.
                SendAutoJFreqCommand(true);
                await Task.Delay(100);

                var jdiff = new JDiffCommand(",LBAND,SAVE");
                SendCommand(jdiff, true);
                await Task.Delay(100);
                SendEnableAtlasDiagnosticOutput();
            }
            else
            {
                SendDisableAtlasDiagnosticOutput();
            }
        }

        public void SendEnableAtlasDiagnosticOutput()
        {
            var j_command = new JascCommand("D1", ReceiverUpdateRates.One);
            SendCommand(j_command, true);
        }

        /// <summary>
        /// Raising this event runs OnJascD1CommandActivationEvent, which starts the Atlas enable
        /// sequence.
        /// </summary>
        public void SendJascD1CommandActivationEvent()
        {
            var handler = JascD1CommandActivationEvent;
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Polls JDIFF while PollCorrectionSource is true, waiting 2 s between polls, until the
        /// captured token is cancelled. Each poll waits in 250 ms steps while other commands are
        /// pending. It then maps NTRIP state onto the requested source, evaluates the change and
        /// stores both sources.
        /// </summary>
        private async Task StartCorrectionSourceLoop()
        {
            Logger.Debug("Starting JDIFF correction source polling");
            // Taken once, so a loop that Disable stopped neither runs on nor cancels the loop of a
            // later detection.
            var cancellationTokenSource = _cancellationTokenSource;
            var timer = Stopwatch.StartNew();
            var consecutiveTimeouts = 0;
            while (true)
            {
                if (PollCorrectionSource)
                {
                    var command = HemisphereCommands.JDiffCommand;
                    command.FailSilently = true;
                    var waitFor = false;
                    lock (CommandHandlers)
                    {
                        // Pending handlers other than JBIN0 and JI postpone the poll.
                        waitFor =
                            CommandHandlers
                                .Where(
                                    x => x.Item1.CommandId != "JBIN0" && x.Item1.CommandId != "JI")
                                .ToList()
                                .Count > 0;
                    }
                    if (waitFor)
                    {
                        // continue skips the 2 s wait; a cancellation during this 250 ms wait
                        // leaves the method through the exception instead of through the catch
                        // below.
                        await Task.Delay(250, cancellationTokenSource.Token);
                        continue;
                    }
                    var result = SendCommand(command, true);
                    var newRequestedSource = command.RequestedCorrectionSource;
                    var newActiveSource = command.ActiveCorrectionSource;
                    // NTRIP state overrides what the receiver reports: Connecting or Disconnected
                    // count as NTRIP_CONNECTING, CorrectionsApplied counts as NTRIP, and any other
                    // state keeps the JDIFF value.
                    if (NtripController?.State == NtripState.Connecting ||
                        NtripController?.State == NtripState.Disconnected)
                    {
                        newRequestedSource = CorrectionSourceType.NTRIP_CONNECTING;
                    }
                    else if (NtripController?.State == NtripState.CorrectionsApplied)
                    {
                        newRequestedSource = CorrectionSourceType.NTRIP;
                    }

                    EvaluateCorrectionSourceUpdate(newActiveSource, newRequestedSource);

                    // Assigned after the evaluation above, so that call still compared against the
                    // previous ActiveCorrectionSource; each setter raises CorrectionSourceChange
                    // under its own rules.
                    ActiveCorrectionSource = newActiveSource;
                    RequestedCorrectionSource = newRequestedSource;
                    if (DisconnectOnJDIFFTimeout == true)
                    {
                        // Only timeouts and I/O errors count, and a success or any other failure
                        // resets the count. The == fires once, at the fifth in a row; four
                        // timeouts and then a success start again from zero.
                        if (!result.CompletedSuccessfully &&
                            (result.Exception is TimeoutException ||
                            result.Exception is IOException))
                        {
                            RemoveExpiredCommandHandlers();
                            consecutiveTimeouts++;
                            if (consecutiveTimeouts == JDIFFTimeoutCountForDisconnect)
                            {
                                DisconnectedForJDIFFTimeout?.Invoke(this, EventArgs.Empty);
                                // Disable cancels the captured token source, so the next 2 s wait
                                // throws and the loop ends.
                                Disable();
                                if (DataProvider != null)
                                {
                                    DataProvider.Disable();
                                    UnsubscribeDataProvider(DataProvider);
                                }
                            }
                        }
                        else
                        {
                            consecutiveTimeouts = 0;
                        }
                    }
                }
                else
                {
                    // While polling is off the loop still runs every 2 s but logs at most once per
                    // 10 s.
                    if (timer.ElapsedMilliseconds > 10000)
                    {
                        Logger.Debug("Correction source polling has been disabled");
                        timer.Restart();
                    }
                }
                try
                {
                    await Task.Delay(2000, cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    cancellationTokenSource.Cancel();
                    break;
                }
            }
        }

        public void TogglePointCaptureVisibility()
        {
            var handler = TogglePointCaptureVisibilityEvent;
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends JBAUD at the new rate, then disables this receiver and detaches the provider,
        /// blocks for 200 ms and raises BaudRateChanged with the rate's numeric value.
        /// </summary>
        public void UpdateBaudRate(BaudRate newRate)
        {
            SendCommand(HemisphereCommands.JBaud.AtRate(newRate), true);
            Disable();
            if (DataProvider != null)
            {
                UnsubscribeDataProvider(DataProvider);
            }
            Task.Delay(200).Wait();

            RaiseBaudRateChanged((int)newRate);
        }

        /// <summary>
        /// Only PORTB gets the baud rate configuration; PORTA and PORTU drop it, and any other Port
        /// value throws.
        /// </summary>
        public void UpdateConfigurations(Port portToUse)
        {
            switch (portToUse)
            {
                case Port.PORTA:
                    // Remove the baud rate configuration as it will cause other ports to become confused
                    EnsureBaudRateConfigurationRemoved();
                    break;
                case Port.PORTB:
                    if (!HasConfiguration(3))
                    {
                        this.Register(new BuadRateConfiguration());
                    }
                    break;
                case Port.PORTU:
                    // Remove the baud rate configuration as it will cause other ports to become confused
                    EnsureBaudRateConfigurationRemoved();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("portToUse", portToUse, null);
            }
        }

        /// <summary>
        /// A disabled provider also resets both binary detection flags, so the next detection
        /// starts again from plain NMEA sniffing.
        /// </summary>
        protected override void WhenDataProviderEnabledChanges(object sender, bool e)
        {
            base.WhenDataProviderEnabledChanges(sender, e);
            if (!e)
            {
                // If the active data provider gets disabled, always 
                // reset our attempt counter
                _possibleBinaryDataDetected = false;
                _binaryHandlerRegistered = false;
                _attempt = 0;
            }
        }
    }
}
