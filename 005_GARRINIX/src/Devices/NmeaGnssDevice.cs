using LorroMex.Logging;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Properties;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Serial port object for devices conforming to the NMEA protocol
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the base class for serial GPS devices conforming to the NMEA protocol
    /// </para>
    /// </remarks>
    /// <seealso cref="INmeaGnssDevice" />
    public class NmeaGnssDevice : INmeaProcessor, INmeaGnssDevice
    {
        /// <summary>
        /// The maximum time count before a bad receive time should be returned.
        /// </summary>
        /// <remarks>
        /// This is used for some devices that may return no receive time, so that the
        /// receive time is always increasing, even if there is a great number of bad receive times.
        /// </remarks>
        public const int MaxBadReceiveTimeCount = 5;

        /// <summary>
        /// Maximum size of the dynamic NMEA Raw String buffer
        /// </summary>
        protected const int MaxBufferSize = 2048;

        /// <summary>
        /// Cap for the GSA, GSV and other-sentence lists of the current set.
        /// </summary>
        private const int MaxNmeaSentenceBufferSize = 64;

        /// <summary>
        /// The _lock for enabling/disabling the connection
        /// </summary>
        protected readonly object EnableLock = new object();
        /// <summary>
        /// Holds the sentence being assembled. Only the first _bufferIndex chars are valid.
        /// </summary>
        private readonly char[] _buffer = new char[MaxBufferSize];
        private readonly ILogger _logger;
        /// <summary>
        /// Each closed set is combined into this one before a position is built from it.
        /// </summary>
        private readonly NmeaStringSet _lastStringSet = new NmeaStringSet();
        private int _bufferIndex;
        private CancellationTokenSource _cancellationTokenSource;
        private IGnssDataProvider _dataProvider;
        private GnssDataReceivedEventArgs _lastReceivedData;
        /// <summary>
        /// Time of the last sentence that carried one. It is also given to sentences that carry
        /// none.
        /// </summary>
        private DateTime? _lastTimeStamp;
        private Task _parsingThread;
        private BlockingCollection<GnssDataReceivedEventArgs> _rawStrings;
        private GnssSatelliteInfo _satelliteInfo;

        /// <summary>
        /// Chunk that held the '$' of the sentence being assembled, or null once that is forgotten.
        /// </summary>
        private GnssDataReceivedEventArgs _startData;
        private GnssPositionStatus _status;

        /// <summary>
        /// Gets the current NMEA string set.
        /// </summary>
        /// <value>The current NMEA string set.</value>
        protected NmeaStringSet CurrentNmeaStringSet { get; } = new NmeaStringSet();
        private ManualResetEvent _pauseEvent;


        /// <summary>
        /// Initializes a new instance of the <see cref="NmeaGnssDevice" /> class.
        /// </summary>
        /// <param name="dataProvider">The data provider.</param>
        /// <exception cref="System.ArgumentNullException">dataProvider</exception>
        public NmeaGnssDevice(IGnssDataProvider dataProvider, ILogger logger) : this(logger)
        {
            // Checked after the chained constructor has already stored the logger.
            if (dataProvider == null)
            {
                throw new ArgumentNullException("dataProvider");
            }
            UpdateDataProvider(dataProvider);
            
        }

        /// <summary>
        /// Leaves the provider unset. One can be set later, or data can be passed in through
        /// ProcessRawNmeaData.
        /// </summary>
        public NmeaGnssDevice(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Occurs when Atlas diagnostic information is received.
        /// </summary>
        public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs> AtlasDiagnosticInfoReceived;
        public event EventHandler<BatteryInfoReceivedEventArgs> BatteryInfoReceived;

        /// <summary>
        /// Occurs when the data provider changes
        /// </summary>
        public event EventHandler<EventArgs> DataProviderChanged;

        /// <summary>
        /// Occurs when an error is received on the serial port.
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        /// <summary>
        /// Event is raised when the GGA GNSS data is received from the device's underlying data collector.
        /// </summary>
        public event EventHandler<NmeaGgaStringEventArgs> GgaReceived;

        /// <summary>
        /// Occurs when the position quality changes.
        /// </summary>
        public event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;

        /// <summary>
        /// Event is raised when a new GNSS position is received from the device's underlying data collector.
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

        /// <summary>
        /// Occurs when the status of the position becomes active or void.
        /// </summary>
        public event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;

        /// <summary>
        /// Event is raised when a new GNSS satellite is information is available from the device's underlying data collector.
        /// </summary>
        public event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;

        /// <summary>
        /// Event is raised when a NMEA string is received with a bad checksum from the device's
        /// underlying data collector.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaChecksumFailed;

        /// <summary>
        /// Occurs when a Nmea string is received that could not be parsed.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaParseFailed;

        /// <summary>
        /// Event is raised when a NMEA string is received from the device's underlying data
        /// collector has a value that is different from the currently known position.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaReceived;

        /// <summary>
        /// Event is raised when the <see cref="NmeaStringSet" /> object generates a property
        /// change event, indicating that a new position or set of positions has been received.
        /// </summary>
        [Obsolete]
        public event EventHandler<NmeaEventArgs> NmeaStringSetReceived;

        /// <summary>
        /// Gets the current data provider
        /// </summary>
        /// <value>The data provider.</value>
        /// <exception cref="System.ArgumentNullException">value</exception>
        protected internal IGnssDataProvider DataProvider
        {
            get => _dataProvider;
            set
            {
                // Reference comparison keeps a re-assigned provider from being subscribed twice.
                // The event fires only on a real change, including a change to null.
                if (!ReferenceEquals(_dataProvider, value))
                {
                    if (_dataProvider != null)
                    {
                        UnsubscribeDataProvider(_dataProvider);
                    }

                    _dataProvider = value;
                    if (value != null)
                    {
                        SubscribeDataProvider(value);
                    }
                    RaiseDataProviderChanged();
                }
            }
        }
        /// <summary>
        /// Forwards to the protected setter so that subscription handling applies on both routes.
        /// </summary>
        IGnssDataProvider INmeaProcessor.DataProvider { get => DataProvider; set => DataProvider = value; }

        /// <summary>
        /// Gets the estimated DGPS reference station ID.
        /// </summary>
        public int DiffRefStationId { get; protected set; }

        /// <summary>
        /// Gets the estimated update interval.
        /// </summary>
        /// <value>The estimated update rate.</value>
        public ReceiverUpdateRates EstimatedUpdateRate { get; protected set; }

        /// <summary>
        /// Gets the fix quality.
        /// </summary>
        /// <value>The fix quality.</value>
        public FixQuality FixQuality { get; protected set; }

        /// <summary>
        /// Returns the fix mode of the receiver
        /// </summary>
        /// <remarks>
        /// <para>
        /// NMEA 0138 defines three possible fix types:
        /// <list type="">
        /// <item>No fix</item>
        /// <item>2D fix (typically 3 satellites)</item>
        /// <item>3D fix (typically 4 or more satellites)</item>
        /// </list>
        /// </para>
        /// </remarks>
        /// <value>The fix type.</value>
        public FixType FixType { get; protected set; }

        /// <summary>
        /// Indicates if the device is enabled
        /// </summary>
        public bool IsEnabled => _parsingThread != null && ( DataProvider == null || DataProvider.IsEnabled);

        /// <summary>
        /// Gets a value indicating whether this <see cref="NmeaGnssDevice" /> is paused.
        /// </summary>
        /// <value><c>true</c> if paused; otherwise, <c>false</c>.</value>
        public bool IsPaused { get; private set;  }

        /// <summary>
        /// Returns the time it took for the data to get to the device
        /// </summary>
        public TimeSpan LastReceiveTime
        {
            get
            {
                // Read once into a local so that a concurrent update between the null check and
                // the use cannot change the result. Returns a zero span before any data has
                // arrived.
                GnssDataReceivedEventArgs args = _lastReceivedData;
                if (args != null)
                {
                    return args.ReceiveTimeElapsed;
                }
                
                return new TimeSpan();
                
            }
        }

        /// <summary>
        /// Gets the NMEA data precision.
        /// </summary>
        /// <value>The NMEA data precision.</value>
        public int? NmeaPrecision { get; private set; }

        /// <summary>
        /// Returns the last received position, if any
        /// </summary>
        public GnssPosition Position { get; protected set; }

        /// <summary>
        /// Get the last reported satellite info, if any
        /// </summary>
        public GnssSatelliteInfo SatelliteInfo
        {
            get => _satelliteInfo;

            protected set
            {
                // Raises its event on every assignment, even when the value is unchanged.
                _satelliteInfo = value;
                RaiseGnssSatelliteInfoReceived(new GnssSatelliteInfoReceivedEventArgs(value));
            }
        }

        /// <summary>
        /// Gets the status of the position.
        /// </summary>
        /// <value>The status of the position.</value>
        public GnssPositionStatus Status
        {
            get => _status;

            protected set
            {
                // Only a real change raises the status event.
                if (_status == value)
                {
                    return;
                }

                _status = value;
                RaiseGnssPositionStatusChanged(new GnssPositionStatusChangedEventArgs(value));
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disables the device
        /// </summary>
        public void Disable()
        {
            lock (EnableLock)
            {
                if (Status != GnssPositionStatus.Disabled)
                {
                    InternalDisable();
                }
            }
        }

        /// <summary>
        /// Disable the device
        /// </summary>
        public Task DisableAsync()
        {
            lock (EnableLock)
            {
                if (Status != GnssPositionStatus.Disabled)
                {
                    // The teardown runs later on a pool thread through Disable, which takes the
                    // lock and checks the status again, so two queued teardowns never overlap.
                    return Task.Factory.StartNew(Disable);
                }
            }

            return Task.Factory.StartNew(() => { });
        }

        /// <summary>
        /// Releases all resources used by this <see cref="NmeaGnssDevice" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unlike Disable, this tears down without the lock and without checking the
                // status.
                InternalDisable();
            }
        }

        #endregion

        /// <summary>
        /// Enables the current device
        /// </summary>
        /// <exception cref="InvalidOperationException">Failed to Enable NMEA device.</exception>
        public void Enable()
        {
            lock (EnableLock)
            {
                if (Status == GnssPositionStatus.Disabled)
                {
                    // Setting Initializing inside the lock makes a second caller see a status
                    // other than Disabled and skip enabling again.
                    Status = GnssPositionStatus.Initializing;
                    InternalEnable();
                }

                else if (_rawStrings == null || _parsingThread == null)
                {
                    // The status is not Disabled, yet no queue or parsing task exists. This is
                    // reported as a fatal error rather than thrown.
                    RaiseError(
                        new GnssDeviceErrorEventArgs(
                            new InvalidOperationException(
                                Resources.FailedToEnableNmea
                            ), true)
                    );
                }
                else if (IsEnabled) _logger.Debug("NMEA device already was enabled previously");

            }
        }

        /// <summary>
        /// Enables the current device
        /// </summary>
        public Task EnableAsync()
        {
            lock (EnableLock)
            {
                if (Status == GnssPositionStatus.Disabled)
                {
                    // The status changes under the lock before the work is queued, so concurrent
                    // callers return at once. InternalEnable itself runs outside the lock, and its
                    // exceptions surface through the returned task.
                    Status = GnssPositionStatus.Initializing;
                    return Task.Factory.StartNew(InternalEnable);
                }
            }

            // Returns an already completed task when the device is not in the Disabled state.
            return Task.Delay(0);
        }

        /// <summary>
        /// Returns a byte array containing the buffer of bytes being used to store the current
        /// string that is being parsed.
        /// </summary>
        /// <returns></returns>
        private byte[] GetRawDataFromBuffer()
        {
            var outputBuffer = new List<byte>();
            for (int i = 0; i < _bufferIndex; i++)
            {
                // The buffer holds only chars made from single bytes, so the cast back is
                // lossless.
                outputBuffer.Add((byte)_buffer[i]);
            }

            return outputBuffer.ToArray();
        }

        /// <summary>
        /// Creates a new <see cref="FixQuality" /> from a $GNS string GPS Mode value.
        /// </summary>
        /// <param name="gnsGpsMode">The value from the $GNS string</param>
        /// <returns>A new <see cref="FixQuality" /> value.</returns>
        /// <remarks>
        /// From the Novatel documentation:
        /// GPS Mode Indicator (A/D/N/P/R/F/E/M/S)
        /// A = Autonomous: RMS mode
        /// D = DGPS: OmniSTAR HP/XP/G2, CDGPS, or DGPS
        /// N = No Fix: No OmniSTAR HP/XP/G2, CDGPS, RTK, or DGPS solution available
        /// P = Precise: Single point, using PPP corrections
        /// R = Float RTK: OmniSTAR VBS
        /// F = Float RTK: OmniSTAR XP/G2, CDGPS
        /// H = Fixed RTK: NovAtel Terra Star, or SBAS
        /// E = Estimated (dead reckoning) mode
        /// M = Manual input mode
        /// S = Simulator mode
        /// </remarks>
        protected static FixQuality GnsModeToFix(char? gnsGpsMode)
        {
            if (gnsGpsMode.HasValue)
            {
                // Lowercase letters, any other character not listed, and a null mode all give
                // Invalid. B, C, N, O and Q fall through to it explicitly.
                switch (gnsGpsMode.Value)
                {
                    case 'B':
                    case 'C':
                    case 'N':
                    case 'O':
                    case 'Q':
                        break;
                    case 'A':
                        return FixQuality.GPS;
                    case 'D':
                        return FixQuality.DGPS;
                    case 'R':
                        return FixQuality.RTK;
                    case 'F':
                        return FixQuality.RTKFloat;
                    case 'E':
                        return FixQuality.DeadReckoning;
                    case 'M':
                        return FixQuality.Manual;
                    case 'S':
                        return FixQuality.Simulation;
                    case 'P':
                        return FixQuality.PPS;
                }
            }

            return FixQuality.Invalid;
        }

        /// <summary>
        /// Disable the device synchronously
        /// </summary>
        protected virtual void InternalDisable()
        {
            // Release a paused parsing task first. It blocks in WaitIfPaused on every byte, and
            // the Wait on it below would otherwise never return.
            UnPause();

            if (DataProvider != null)
            {
                // Unhook before disabling the provider so that no further chunks are queued while
                // the queue is shut down.
                UnsubscribeDataProvider(DataProvider);
                DataProvider.Disable();
            }
            
            // Completing the queue and then cancelling stops the consuming loop, and chunks still
            // queued at that point may be dropped instead of parsed. _rawStrings itself stays in
            // place, so later TryAdd calls throw and are caught in WhenDataIsReceived.
            _rawStrings?.CompleteAdding();

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }

            _parsingThread?.Wait();

            // The token source is disposed only after the parsing task has ended, because the
            // task's consuming enumeration holds its token.
            _cancellationTokenSource?.Dispose();

            _parsingThread = null;
            _cancellationTokenSource = null;
            Status = GnssPositionStatus.Disabled;
        }

        /// <summary>
        /// Enables the device synchronously
        /// </summary>
        protected virtual void InternalEnable()
        {
            _logger.Debug("Enabling NMEA processing");
            Status = GnssPositionStatus.NoData;

            // The queue and token source must exist before the task starts, because
            // ProcessRawStrings reads both fields as soon as it runs.
            _rawStrings = new BlockingCollection<GnssDataReceivedEventArgs>();
            _cancellationTokenSource = new CancellationTokenSource();
            _parsingThread = Task.Factory.StartNew(ProcessRawStrings, TaskCreationOptions.LongRunning);

            try
            {
                if (DataProvider == null)
                {
                    _logger.Info("DataProvider was not set when NMEA processing was enabled.");
                }
                else
                {
                    // A disable unhooked the provider; it is hooked again, and only once.
                    UnsubscribeDataProvider(DataProvider);
                    SubscribeDataProvider(DataProvider);
                }
                if ( DataProvider != null && !DataProvider.IsEnabled)
                {
                    DataProvider.Enable();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                // Tears down the parsing task just started before the exception goes to the
                // caller. This also sets the status back to Disabled.
                InternalDisable();
                throw;
            }
        }

        /// <summary>
        /// Pauses the NMEA processing
        /// </summary>
        protected void Pause()
        {
            // The event is created unsignalled, so WaitIfPaused blocks the parsing task at its
            // next byte. Before the first Pause the event is null and WaitIfPaused never blocks.
            IsPaused = true;
            if (_pauseEvent == null)
                _pauseEvent = new ManualResetEvent(false);
            else
                _pauseEvent.Reset();
        }

        /// <summary>
        /// Processes the GBS NMEA data.
        /// </summary>
        /// <param name="gbs">The GBS object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGbsData(NmeaStringGbs gbs, DateTime localReceiveTime)
        {
            // A newer UTC time than the current set closes the set and publishes it as one
            // position before this sentence starts the next set. While the set has no timestamp,
            // the lifted comparison with null is false, so the sentence joins the set without
            // stamping it. Equal or older times also just join.
            if (gbs.UtcTime != null && gbs.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gbs.UtcTime.Value;
            }

            CurrentNmeaStringSet.Add(gbs, localReceiveTime);
        }

        /// <summary>
        /// Processes the GGA NMEA data.
        /// </summary>
        /// <param name="gga">The GGA object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGgaData(NmeaStringGga gga, DateTime localReceiveTime)
        {
            // Precision is the number of digits after the latitude's decimal point, e.g.
            // "4807.038" gives 8 - (4 + 1) = 3. A latitude without a point, or one starting with
            // it, leaves the previous value in place.
            if (gga?.Latitude.IndexOf('.') > 0)
            {
                NmeaPrecision = gga.Latitude.Length - (gga.Latitude.IndexOf('.') + 1);
            }
            // The same time rule as in ProcessGbsData applies.
            if (gga.UtcTime != null && gga.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gga.UtcTime.Value;
            }

            // A second GGA without a newer time also closes the set, so each set holds at most one
            // GGA. The new set takes this GGA's time when it has one.
            if (CurrentNmeaStringSet.Gga != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();

                if (gga.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = gga.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }


            CurrentNmeaStringSet.Add(gga, localReceiveTime);

            // Raised after the sentence is added, so any set it closed has already been published.
            RaiseGgaReceived(gga, localReceiveTime);
        }

        /// <summary>
        /// Processes the GLL NMEA data.
        /// </summary>
        /// <param name="gll">The GLL object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGllData(NmeaStringGll gll, DateTime localReceiveTime)
        {
            // The same time rule as in ProcessGbsData applies.
            if (gll.UtcTime != null && gll.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gll.UtcTime.Value;
            }

            // As with GGA, a set holds at most one GLL.
            if (CurrentNmeaStringSet.Gll != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();

                if (gll.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = gll.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }


            CurrentNmeaStringSet.Add(gll, localReceiveTime);
        }

        /// <summary>
        /// Processes the GNS NMEA data.
        /// </summary>
        /// <param name="gns">The GNS object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGnsData(NmeaStringGns gns, DateTime localReceiveTime)
        {
            // The same time rule applies, but several GNS sentences with the same time stay in one
            // set.
            if (gns.UtcTime != null && gns.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gns.UtcTime.Value;
            }

            CurrentNmeaStringSet.Add(gns, localReceiveTime);
        }

        /// <summary>
        /// Processes the GSA NMEA data.
        /// </summary>
        /// <param name="gsa">The GSA object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGsaData(NmeaStringGsa gsa, DateTime localReceiveTime)
        {
            // Counts are taken before this sentence is added. Satellite info is published once
            // more than one GSA and more than one GSV are pending, and either the set has no GGA,
            // RMC or GNS or it already holds more than two GSA.
            if (CurrentNmeaStringSet.Gsa.Count > 1 && CurrentNmeaStringSet.Gsv.Count > 1)
            {
                if (CurrentNmeaStringSet.Gga == null && CurrentNmeaStringSet.Rmc == null && CurrentNmeaStringSet.Gns == null || CurrentNmeaStringSet.Gsa.Count > 2 )
                {
                    var gnssSatelliteInfo = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
                    SatelliteInfo = gnssSatelliteInfo;
                    // A set never stamped by a timed position sentence is closed here instead, so
                    // receivers sending only satellite sentences still produce groups.
                    if (CurrentNmeaStringSet.TimeStamp == null)
                    {
                        ProcessPosition(CurrentNmeaStringSet);
                        CurrentNmeaStringSet.Clear();
                    }
                }
            }

            // Once more than 64 are held, the whole set is discarded, pending position sentences
            // included, so at most 65 are ever kept.
            if (CurrentNmeaStringSet.Gsa.Count > MaxNmeaSentenceBufferSize)
            {
                CurrentNmeaStringSet.Clear();
            }

            CurrentNmeaStringSet.AddGsa(gsa, localReceiveTime);
        }

        /// <summary>
        /// Processes the GST NMEA data.
        /// </summary>
        /// <param name="gst">The GST object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGstData(NmeaStringGst gst, DateTime localReceiveTime)
        {
            if (gst.UtcTime != null && gst.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gst.UtcTime.Value;
            }

            CurrentNmeaStringSet.Add(gst, localReceiveTime);
        }

        /// <summary>
        /// Processes the GSV NMEA data.
        /// </summary>
        /// <param name="gsv">The GSV object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessGsvData(NmeaStringGsv gsv, DateTime localReceiveTime)
        {
            // The same cap as in ProcessGsaData applies.
            if (CurrentNmeaStringSet.Gsv.Count > MaxNmeaSentenceBufferSize)
            {
                CurrentNmeaStringSet.Clear();
            }

            // A GSV with a message number already held for the same talker starts a new cycle. The
            // previous cycle is then complete and is published before this sentence is added.
            if (CurrentNmeaStringSet.Gsv.Any(s => s.MessageNumber == gsv.MessageNumber && s.Talker == gsv.Talker))
            {
                var info = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
                SatelliteInfo = info;

                if (CurrentNmeaStringSet.TimeStamp == null)
                {
                    ProcessPosition(CurrentNmeaStringSet);
                    CurrentNmeaStringSet.Clear();
                }
            }

            CurrentNmeaStringSet.AddGsv(gsv, localReceiveTime);
        }

        /// <summary>
        /// Processes the JASC D1 NMEA data.
        /// </summary>
        /// <param name="jascD1">The JASC D1 object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessJascD1Data(NmeaStringJascD1 jascD1, DateTime localReceiveTime)
        {
            // Diagnostic data is reported at once, whenever the set is closed.
            CurrentNmeaStringSet.Add(jascD1, localReceiveTime);
            RaiseAtlasDiagnosticInfoReceived(new AtlasDiagnosticInfoRecievedEventArgs(jascD1));
        }

        /// <summary>
        /// Process an NMEA string
        /// </summary>
        /// <param name="message">The NMEA message type</param>
        /// <param name="rawString">The raw NMEA string</param>
        /// <param name="localReceiveTime">The time the data was received on the local host.</param>
        /// <param name="gpsTime">The GPS time from the satellites.</param>
        protected internal virtual void ProcessNmeaString(string message, string rawString, DateTime localReceiveTime,
            DateTime? gpsTime)
        {
            // only update receive time with the most earliest time
            if (CurrentNmeaStringSet.ReceiveTime == null || CurrentNmeaStringSet.ReceiveTime > localReceiveTime)
            {
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }


            // Each type is parsed by its own class. A failed parse raises NmeaParseFailed with
            // only the raw string and leaves the current set unchanged.
            switch (message)
            {
                case "GGA":

                    NmeaStringGga gga;
                    if (NmeaString.TryParseString(rawString, out gga))
                    {
                        ProcessGgaData(gga, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GSA":

                    NmeaStringGsa gsa;
                    if (NmeaString.TryParseString(rawString, out gsa))
                    {
                        ProcessGsaData(gsa, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GSV":

                    NmeaStringGsv gsv;
                    if (NmeaString.TryParseString(rawString, out gsv))
                    {
                        ProcessGsvData(gsv, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GLL":

                    NmeaStringGll gll;
                    if (NmeaString.TryParseString(rawString, out gll))
                    {
                        ProcessGllData(gll, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "RMC":

                    NmeaStringRmc rmc;
                    if (NmeaString.TryParseString(rawString, out rmc))
                    {
                        ProcessRmcData(rmc, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "VTG":

                    NmeaStringVtg vtg;
                    if (NmeaString.TryParseString(rawString, out vtg))
                    {
                        ProcessVtgData(vtg, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GBS":

                    NmeaStringGbs gbs;
                    if (NmeaString.TryParseString(rawString, out gbs))
                    {
                        ProcessGbsData(gbs, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GST":

                    NmeaStringGst gst;
                    if (NmeaString.TryParseString(rawString, out gst))
                    {
                        ProcessGstData(gst, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "RRE":

                    NmeaStringRre rre;
                    if (NmeaString.TryParseString(rawString, out rre))
                    {
                        ProcessRreData(rre, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "GNS":

                    NmeaStringGns gns;
                    if (NmeaString.TryParseString(rawString, out gns))
                    {
                        ProcessGnsData(gns, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "PJSI":

                    NmeaStringPjsi pjsi;
                    if (NmeaString.TryParseString(rawString, out pjsi))
                    {
                        ProcessPjsiData(pjsi, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;

                case "RD1":
                    NmeaStringJascD1 jascD1;
                    if (NmeaString.TryParseString(rawString, out jascD1, true))
                    {
                        ProcessJascD1Data(jascD1, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    }
                    break;
                // Any other message type that still parses as a generic sentence is kept in the
                // set's Other list.
                default:
                    NmeaString generic;
                    if (NmeaString.TryParseString(rawString, out generic))
                    {
                        ProcessUnknownNmeaData(generic, localReceiveTime);
                    }
                    else
                    {
                        RaiseNmeaParseFailed(new NmeaEventArgs(rawString));

                    }
                    break;
            }
        }

        /// <summary>
        /// Processes the PJSI NMEA data.
        /// </summary>
        /// <param name="pjsi">The PJSI object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessPjsiData(NmeaStringPjsi pjsi, DateTime localReceiveTime)
        {
            CurrentNmeaStringSet.Add(pjsi, localReceiveTime);
            // Battery data is reported at once, whenever the set is closed.
            RaiseBatteryInfoReceived(new BatteryInfoReceivedEventArgs(new BatteryInfo(pjsi.BatteryPercentage, pjsi.BatteryStatus, pjsi.BatteryId)));
        }

        /// <summary>
        /// Processes the position.
        /// </summary>
        /// <param name="stringSet">The string set.</param>
        /// <returns>GnssPosition.</returns>
        protected virtual GnssPosition ProcessPosition(NmeaStringSet stringSet)
        {
            // This obsolete event fires for every closed set, before a position is built and even
            // when none results.
            RaiseNmeaStringSetReceived(new NmeaEventArgs(stringSet.TimeStamp, stringSet.AllStrings, null, stringSet.ReceiveTime));

            GnssPosition pos = ProcessStringSet(stringSet);

            // Nothing is published while no position has ever been produced. After that, a set
            // that gives no position clears Position, and GnssPositionReceived is raised with a
            // null position.
            if (Position == null && pos == null)
            {
                return null;
            }

            Position = pos;

            // Subscriber exceptions here are logged and swallowed so they do not stop parsing of
            // the current chunk.
            try
            {
                RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(pos));
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }

            return pos;
        }

        /// <summary>
        /// Manually processes raw NMEA byte data.
        /// </summary>
        /// <param name="e">The <see cref="GnssDataReceivedEventArgs"/> instance containing the event data.</param>
        public void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
        {
            WhenDataIsReceived(this, e);
        }

        protected internal virtual void ProcessRawNmeaString(string nmeaString, DateTime? receiveTime = null)
        {
            // Sentences without a given receive time are stamped with the current UTC clock.
            DateTime rcvTime = receiveTime ?? DateTime.UtcNow;

            DateTime timeStamp;
            string messageType = NmeaString.GetMessage(nmeaString);

            DateTime? setTimeStamp;
            if (NmeaString.TryGetTimeStamp(messageType, nmeaString, out timeStamp))
            {
                if (_lastTimeStamp != null)
                {
                    var timeDiff = timeStamp - _lastTimeStamp.Value;
                    // Only positive gaps count. Sentences of the same epoch share a time and give
                    // 0, and a sentence with an earlier time than the last is ignored. For
                    // example, 12:00:00.0 followed by 12:00:00.2 gives a 200 ms gap.
                    if (timeDiff.TotalMilliseconds > 0)
                    {
                        EstimatedUpdateRate = timeDiff.TotalMilliseconds.FromMilliseconds();
                    }
                }

                _lastTimeStamp = timeStamp;
                setTimeStamp = timeStamp;
            }
            else
            {
                // Sentences that carry no time inherit the last time seen from any sentence.
                setTimeStamp = _lastTimeStamp;
            }

            // NmeaReceived is raised before parsing, so it also fires for sentences that then fail
            // to parse.
            RaiseNmeaReceived(new NmeaEventArgs(nmeaString, setTimeStamp, rcvTime));
            ProcessNmeaString(messageType, nmeaString, rcvTime, setTimeStamp);
        }

        /// <summary>
        /// Processes a chunk of byte data that might contain an NMEA string.
        /// </summary>
        /// <param name="e">The <see cref="GnssDataReceivedEventArgs"/> instance containing the event data.</param>
        private void ProcessRawString(GnssDataReceivedEventArgs e)
        {
            IEnumerable<byte> bytes;

            // Data takes precedence when both raw bytes and a decoded string are present.
            if (e.Data != null)
            {
                bytes = e.Data;
            }

            else if (e.DecodedString != null)
            {
                // Each char is narrowed to its low 8 bits, so characters above 255 do not survive
                // the conversion.
                bytes = new byte[e.DecodedString.Length];
                for (int i = 0; i < e.DecodedString.Length; i++)
                {
                    ((byte[])bytes)[i] = (byte)e.DecodedString[i];
                }
            }
            else
            {
                _logger.Debug("NO DATA found in GNSS data received args");
                return;
            }

            foreach (byte c in bytes)
            {
                // Pausing blocks here between single bytes, so a partly read sentence stays in
                // _buffer and continues when processing resumes.
                WaitIfPaused();
                if (c == '$')
                {
                    // Remember the chunk that carried the sentence start. A sentence split across
                    // chunks then gets that chunk's receive time, not the time of the chunk
                    // holding its end.
                    _startData = e;
                }

                // End of sentence character, parse it!
                if (c == '\n' || (c == '$' && _bufferIndex > 0))
                {
                    // A '$' with bytes already buffered ends the previous sentence even without a
                    // newline. _startData was just set to this chunk, so such a sentence is
                    // stamped with the receive time of the chunk that holds the next '$'. A '$' on
                    // an empty buffer goes to the else branch and becomes the first character.
                    int index = _bufferIndex;
                    bool newStringIndicator = c == '$';
                    // Trim removes the '\r' of a CRLF ending. Only '\n' terminates a sentence, so
                    // the '\r' is stored in the buffer.
                    string possibleString = new string(_buffer, 0, index).Trim();

                    bool isWhiteList;
                    if (NmeaString.IsNmeaString(possibleString, out isWhiteList))
                    {
                        // Whitelisted sentences are passed on without a checksum check.
                        if (!isWhiteList && !NmeaString.HasValidChecksum(possibleString))
                        {
                            _startData = null;

                            RaiseNmeaChecksumFailed(new NmeaEventArgs(possibleString));
                        }
                        else
                        {
                            // Falls back to this chunk's receive time when the start chunk was
                            // forgotten after a bad sentence or a non-ASCII byte.
                            ProcessRawNmeaString(possibleString, _startData?.ReceiveTime ?? e.ReceiveTime);
                        }
                    }
                    else
                    {
                        // Any terminated text that is not recognised as NMEA sets the status to no
                        // data.
                        Status = GnssPositionStatus.NoData;
                        _startData = null;

                        RaiseNmeaParseFailed(new NmeaEventArgs(possibleString, GetRawDataFromBuffer()));
                    }

                    _bufferIndex = 0;


                    // The '$' that ended the previous sentence is the first character of the next
                    // one, so it is put back into the emptied buffer.
                    if (newStringIndicator)
                    {
                        _buffer[_bufferIndex] = (char)c;
                        _bufferIndex++;
                    }
                }
                else
                {
                    _buffer[_bufferIndex] = (char)c;
                    _bufferIndex++;

                    // Bytes above 127 are outside ASCII and treated as corrupt. The buffer is kept
                    // while it holds 10 bytes or fewer, and is reported and dropped once it holds
                    // more. For example, a stray byte at position 5 is kept and later fails with
                    // its sentence, while one at position 11 discards all 11 bytes.
                    if (c > 127)
                    {
                        _startData = null;
                        if (_bufferIndex > 10)
                        {
                            RaiseNmeaParseFailed(new NmeaEventArgs(string.Empty, GetRawDataFromBuffer()));

                            _bufferIndex = 0;
                        }
                    }

                    // The write above always comes before this check, so resetting at
                    // MaxBufferSize keeps the next write inside the 2048-char array. A line with
                    // no terminator is reported in pieces of 2048 chars.
                    if (_bufferIndex == MaxBufferSize)
                    {
                        _logger.Debug("Resetting NMEA string buffer");
                        RaiseNmeaParseFailed(new NmeaEventArgs(DateTime.UtcNow, new List<string> { new string(_buffer, 0, _bufferIndex), Resources.NmeaParseFailMessage }, null, null));
                        _bufferIndex = 0;
                    }
                }
               
            }
        }


        /// <summary>
        /// Parses any strings that are in the RawStrings collection.
        /// </summary>
        protected void ProcessRawStrings()
        {
            try
            {
                _logger.Debug("Starting thread to process raw NMEA strings.");

                // Runs on the long-running task started in InternalEnable. CompleteAdding ends the
                // loop normally once the queue is drained, while cancelling the token ends it with
                // OperationCanceledException.
                foreach (GnssDataReceivedEventArgs data in _rawStrings.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    try
                    {
                        // An exception from one chunk is reported as non-fatal, and the loop moves
                        // to the next chunk; the rest of the failed chunk's bytes are not parsed.
                        // This includes exceptions thrown by event subscribers, except those of
                        // GnssPositionReceived.
                        ProcessRawString(data);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(new GnssDeviceErrorEventArgs(ex, false));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("NMEA string parsing cancelled.");
            }
            catch (ObjectDisposedException objE)
            {
                // Reaching this catch or the general one below ends parsing for good, so the error
                // is flagged as fatal.
                _logger.Debug("An error occurred while parsing NMEA strings.");
                _logger.Debug(objE);
                RaiseError(new GnssDeviceErrorEventArgs(objE, true));
            }
            catch (Exception ex)
            {
                _logger.Debug("An unknown occurred while parsing NMEA strings.");
                _logger.Debug(ex);
                RaiseError(new GnssDeviceErrorEventArgs(ex, true));
            }
            finally
            {
                _logger.Debug("Ending ProcessRawStrings method.");
            }
        }

        /// <summary>
        /// Processes the RMC NMEA data.
        /// </summary>
        /// <param name="rmc">The RMC object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessRmcData(NmeaStringRmc rmc, DateTime localReceiveTime)
        {
            // The same time rule as in ProcessGbsData applies.
            if (rmc.UtcTime != null && rmc.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = rmc.UtcTime.Value;
            }

            // As with GGA, a set holds at most one RMC.
            if (CurrentNmeaStringSet.Rmc != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();

                if (rmc.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = rmc.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }


            CurrentNmeaStringSet.Add(rmc, localReceiveTime);
        }

        /// <summary>
        /// Processes the RRE NMEA data.
        /// </summary>
        /// <param name="rre">The RRE object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessRreData(NmeaStringRre rre, DateTime localReceiveTime)
        {
            CurrentNmeaStringSet.Add(rre, localReceiveTime);
        }

        /// <summary>
        /// Processes the string set.
        /// </summary>
        /// <param name="stringSet">The string set.</param>
        /// <returns>GnssPosition.</returns>
        protected virtual GnssPosition ProcessStringSet(NmeaStringSet stringSet)
        {
            GnssPosition pos;
            DateTime? timeStamp;


            // The rate is estimated from the gap between receive times of consecutive sets. This
            // happens only while no sentence time has been seen or the rate is still unspecified.
            if (EstimatedUpdateRate == ReceiverUpdateRates.Unspecified || _lastTimeStamp == null)
            {
                if (_lastStringSet.ReceiveTime != stringSet.ReceiveTime && stringSet.ReceiveTime != null && _lastStringSet.ReceiveTime != null)
                {
                    var timeDiff = stringSet.ReceiveTime.Value - _lastStringSet.ReceiveTime.Value;
                    var detected = timeDiff.TotalMilliseconds.FromMilliseconds();
                    if (detected != EstimatedUpdateRate)
                    {
                        _logger.DebugFormatted("Estimated update rate changed from {0} to {1}", EstimatedUpdateRate, detected);
                        EstimatedUpdateRate = detected;
                    }
                }
            }

            // From here on, stringSet refers to _lastStringSet after Combine, not the caller's
            // set. The TimeStamp assignment further down is written to _lastStringSet.
            lock (_lastStringSet)
            {
                _lastStringSet.Combine(stringSet);
                stringSet = _lastStringSet;
            }

            // Sources are tried in the order GGA, RMC, GLL, GNS. Only GGA and GNS can give an
            // altitude; the others use NaN.
            if (stringSet.Gga?.UtcTime != null)
            {
                pos = new GnssPosition(stringSet.Gga.UtcTime.Value, stringSet.Gga.Latitude, stringSet.Gga.Longitude,
                    stringSet.Gga.NorthSouthIndicator, stringSet.Gga.EastWestIndicator, stringSet.Gga.MslAltitude)
                {
                    GeoidalAltitude = stringSet.Gga.GeoidSeparation,
                    FixQuality = stringSet.Gga.FixQuality,
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                if (stringSet.Gga.SatelitesUsed.HasValue)
                {
                    pos.SatellitesInFix = stringSet.Gga.SatelitesUsed.Value;
                }

                pos.AgeOfDifferentialCorrection = stringSet.Gga.AgeOfDiffCorr;
                pos.DifferentialReferenceStationId = stringSet.Gga.DiffRefStationId;

                timeStamp = stringSet.Gga.UtcTime;
            }
            else if (stringSet.Rmc?.UtcTime != null)
            {
                pos = new GnssPosition(stringSet.Rmc.UtcTime.Value, stringSet.Rmc.Latitude, stringSet.Rmc.Longitude,
                    stringSet.Rmc.NorthSouthIndicator, stringSet.Rmc.EastWestIndicator, Double.NaN)
                {
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                timeStamp = stringSet.Rmc.UtcTime;
            }
            else if (stringSet.Gll?.UtcTime != null)
            {
                pos = new GnssPosition(stringSet.Gll.UtcTime.Value, stringSet.Gll.Latitude, stringSet.Gll.Longitude,
                    stringSet.Gll.NorthSouthIndicator, stringSet.Gll.EastWestIndicator, Double.NaN)
                {
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                timeStamp = stringSet.Gll.UtcTime;
            }
            else if (stringSet.Gns.Count > 0)
            {
                // Only GNS sentences from the "GN" talker with a latitude are used. One with no
                // time is stamped with the current UTC clock.
                if (stringSet.Gns.Count(s=> !string.IsNullOrEmpty(s.Latitude) && s.Talker == "GN") > 0)
                {
                    var gns = stringSet.Gns.First(s => !string.IsNullOrEmpty(s.Latitude) && s.Talker == "GN");
                    pos = new GnssPosition(gns.UtcTime ?? DateTime.UtcNow, gns.Latitude,
                        gns.Longitude, gns.NorthSouthIndicator, gns.EastWestIndicator,
                        gns.AntennaAltitude ?? double.NaN)
                    {
                        FixQuality = GnsModeToFix(gns.GpsMode),
                        Accuracy = new GnssPositionAccuracy(),
                        ReceiveTime = stringSet.ReceiveTime
                    };

                    if (gns.SatsInPosition.HasValue)
                    {
                        pos.SatellitesInFix = gns.SatsInPosition.Value;
                    }

                    timeStamp = gns.UtcTime;
                }
                else
                {
                    timeStamp = default(DateTime?);
                    pos = null;
                }
            }
            else
            {
                timeStamp = default(DateTime?);
                pos = null;
            }

            if (timeStamp != null)
            {
                stringSet.TimeStamp = timeStamp;
            }

            // Seeds _lastTimeStamp only when no sentence time was read yet. The value assigned may
            // still be null.
            if (_lastTimeStamp == null)
            {
                _lastTimeStamp = timeStamp;
            }

            bool posQualityChanged = false;

            if (pos != null)
            {
                FixType fixType = FixType;

                if (stringSet.Rmc != null)
                {
                    // A missing speed is stored as 0, not left unknown.
                    pos.Speed = new Units.Speed { Knots = stringSet.Rmc.SpeedOverGround ?? 0 };
                    pos.TrueHeading = stringSet.Rmc.CourseOverGround;
                }

                // VTG is applied after RMC, so its speed and headings win when both are present.
                if (stringSet.Vtg != null)
                {
                    pos.Speed = new Units.Speed() { KilometersPerHour = stringSet.Vtg.MetricSpeed ?? 0 };
                    pos.TrueHeading = stringSet.Vtg.TrueCourse;
                    pos.MagneticHeading = stringSet.Vtg.MagneticCourse;
                }

                FixQuality? fixQuality = null;

                // Fix type comes from the first GSA only. Without a GSA, the previous FixType is
                // carried over.
                if (stringSet.Gsa.Count > 0)
                {
                    NmeaStringGsa gsa = stringSet.Gsa[0];

                    pos.Accuracy.UpdateFromGsa(gsa);
                    pos.FixType = stringSet.Gsa[0].FixType;
                    fixType = pos.FixType;
                }

                // Accuracy sources apply in the order GSA, GST, GBS, RRE. Where they set the same
                // fields, the later one wins.
                if (stringSet.Gst != null)
                {
                    pos.Accuracy.UpdateFromGst(stringSet.Gst);
                }

                if (stringSet.Gbs != null)
                {
                    pos.Accuracy.UpdateFromGbs(stringSet.Gbs);
                }

                if (stringSet.Rre != null)
                {
                    pos.Accuracy.UpdateFromRre(stringSet.Rre);
                }

                if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
                {
                    var info = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);

                    // Raises the satellites-in-fix count to the number listed by the satellite
                    // info, but never lowers it.
                    if (pos.SatellitesInFix < info.SatellitesInFix.Count)
                    {
                        pos.SatellitesInFix = info.SatellitesInFix.Count;
                    }

                    SatelliteInfo = info;
                }

                // The device FixQuality is updated only from GGA. The quality a GNS position
                // carries is not copied to it.
                if (stringSet.Gga != null)
                {
                    fixQuality = stringSet.Gga.FixQuality;
                }

                // && binds tighter than ||. A change is either a new fix type or a GGA quality
                // that differs from the current one.
                if (fixType != FixType || fixQuality != FixQuality && fixQuality != null)
                {
                    posQualityChanged = true;
                }

                FixType = fixType;

                if (fixQuality != null)
                {
                    FixQuality = fixQuality.Value;
                }

            }
            else if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
            {
                var info = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
                SatelliteInfo = info;
            }

            if (posQualityChanged)
            {
                // Raised after FixType and FixQuality have been updated.
                RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, FixType));
            }

            return pos;
        }

        /// <summary>
        /// Processes the unknown NMEA data.
        /// </summary>
        /// <param name="generic">The generic object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessUnknownNmeaData(NmeaString generic, DateTime localReceiveTime)
        {
            // The same cap applies to unrecognised sentences.
            if (CurrentNmeaStringSet.Other.Count > MaxNmeaSentenceBufferSize)
            {
                CurrentNmeaStringSet.Clear();
            }

            CurrentNmeaStringSet.AddOther(generic, localReceiveTime);
        }

        /// <summary>
        /// Processes the VTG NMEA data.
        /// </summary>
        /// <param name="vtg">The VTG object.</param>
        /// <param name="localReceiveTime"></param>
        protected virtual void ProcessVtgData(NmeaStringVtg vtg, DateTime localReceiveTime)
        {
            CurrentNmeaStringSet.Add(vtg, localReceiveTime);
        }
        
        protected virtual void RaiseAtlasDiagnosticInfoReceived(AtlasDiagnosticInfoRecievedEventArgs args)
        {
            AtlasDiagnosticInfoReceived?.Invoke(this, args);
        }

        protected virtual void RaiseBatteryInfoReceived(BatteryInfoReceivedEventArgs args)
        {
            BatteryInfoReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the <see cref="DataProviderChanged" /> event.
        /// </summary>
        private void RaiseDataProviderChanged()
        {
            DataProviderChanged?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Notify client or log error
        /// </summary>
        /// <param name="args"></param>
        /// <returns>true if the error handler handled the event</returns>
        public virtual bool RaiseError(GnssDeviceErrorEventArgs args)
        {
            // Without an Error subscriber, the error is only logged at debug level and false is
            // returned.
            if (Error != null)
            {
                Error(this, args);
                return true;
            }

            if (args.Exception != null)
            {
                _logger.Debug(args.Exception.Message, args.Exception);
            }

            return false;
        }

        /// <summary>
        /// Raise the GGA Received event
        /// </summary>
        /// <param name="gga">The GGA object.</param>
        /// <param name="localReceiveTime">The time the data was received on the local host.</param>
        protected void RaiseGgaReceived(NmeaStringGga gga, DateTime localReceiveTime)
        {
            GgaReceived?.Invoke(this, new NmeaGgaStringEventArgs(gga, localReceiveTime));
        }

        protected virtual void RaiseGnssFixQualityChanged(GnssFixQualityChangedEventArgs args)
        {
            GnssFixQualityChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raiss the <see cref="GnssPositionReceived" /> event.
        /// </summary>
        /// <param name="args">The <see cref="GnssPositionReceivedEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs args)
        {
            GnssPositionReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the <see cref="GnssPositionStatusChanged" /> event.
        /// </summary>
        /// <param name="args">The <see cref="GnssPositionStatusChangedEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseGnssPositionStatusChanged(GnssPositionStatusChangedEventArgs args)
        {
            EventHandler<GnssPositionStatusChangedEventArgs> handler = GnssPositionStatusChanged;
            handler?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the <see cref="GnssSatelliteInfoReceived" /> event.
        /// </summary>
        /// <param name="args">The <see cref="GnssSatelliteInfoReceivedEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseGnssSatelliteInfoReceived(GnssSatelliteInfoReceivedEventArgs args)
        {
            if (GnssSatelliteInfoReceived != null)
            {
                GnssSatelliteInfoReceived(this, args);
            }
            else
            {
                // Logged on every satellite update while nothing is subscribed.
                _logger.Warn($"GNSS satellite info received, but no handlers are registered: {args.GnssSatelliteInfo}");
            }
        }

        /// <summary>
        /// Raises the <see cref="NmeaChecksumFailed" /> event.
        /// </summary>
        /// <param name="args">The <see cref="NmeaEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseNmeaChecksumFailed(NmeaEventArgs args)
        {
            NmeaChecksumFailed?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the <see cref="NmeaParseFailed" /> event.
        /// </summary>
        /// <param name="args">The <see cref="NmeaEventArgs" /> instance containing the event data.</param>
        protected virtual bool RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            EventHandler<NmeaEventArgs> handler = NmeaParseFailed;
            if (handler != null)
            {
                handler(this, args);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raises the <see cref="NmeaReceived" /> event.
        /// </summary>
        /// <param name="args">The <see cref="NmeaEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseNmeaReceived(NmeaEventArgs args)
        {
            NmeaReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the <see cref="NmeaStringSetReceived" /> event.
        /// </summary>
        /// <param name="e">The <see cref="NmeaEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseNmeaStringSetReceived(NmeaEventArgs e)
        {
            NmeaStringSetReceived?.Invoke(this, e);
        }

        protected void UnPause()
        {
            // Leaves the event signalled, so waits pass until the next Pause resets it.
            _pauseEvent?.Set();
            IsPaused = false;
        }

        private void SubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            dataProvider.DataReceived += WhenDataIsReceived;
            dataProvider.Error += WhenErrorIsReceived;
            dataProvider.PulseReceived += WhenPulseReceieved;
        }

        private void UnsubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            if (dataProvider != null)
            {
                dataProvider.DataReceived -= WhenDataIsReceived;
                dataProvider.Error -= WhenErrorIsReceived;
                dataProvider.PulseReceived -= WhenPulseReceieved;
            }
        }

        protected internal void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            DataProvider = dataProvider;
        }

        protected void WaitIfPaused()
        {
            _pauseEvent?.WaitOne();
        }

        /// <summary>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void WhenDataIsReceived(object sender, GnssDataReceivedEventArgs e)
        {
            // Runs on the provider's thread and only queues the chunk; parsing happens on the
            // parsing task. The last chunk is remembered even if queuing fails.
            _lastReceivedData = e;

            try
            {
                // TryAdd throws InvalidOperationException once a disable has completed the queue.
                // The queue is also null until the first enable. Both cases are reported as
                // non-fatal errors.
                _rawStrings.TryAdd(e);
            }
            catch (InvalidOperationException invalidE)
            {
                _logger.Debug("Failed to add received gps data to the raw strings collection.");
                _logger.Debug(invalidE);
                RaiseError(new GnssDeviceErrorEventArgs(invalidE, false));
            }
            catch (NullReferenceException nullE)
            {
                _logger.Debug("Failed to add received gps data to the raw strings collection.");
                _logger.Debug(nullE);
                RaiseError(new GnssDeviceErrorEventArgs(nullE, false));
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WhenErrorIsReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseError(e);
        }

        /// <summary>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void WhenPulseReceieved(object sender, EventArgs e)
        {
        }
    }
}
