/*
 * Configures and watches a GNSS location driver through device I/O control requests. When the
 * receiver host reports a new current device, the port and baud rate of that device's serial data
 * provider are written to the driver. The port is written either as the direct device path of the
 * port or as the instance path of a virtual port host, depending on settings and on whether that
 * host is present. The first successful configuration starts a background thread that polls the
 * driver's status every five seconds and raises ErrorOccurred when a new error appears. Managed
 * configuration values are converted to and from sequential structs that are marshaled to the
 * driver.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Geode.Core.Model;
using LorroMex.Logging;
using GARRINIX.Devices;

namespace Geode.WPF
{
    [System.ComponentModel.LocalizableAttribute(false)]
    public class LocationDriverConfigurator : DriverConfigurator
    {
        /// <summary>
        /// Interface identifier handed to the base constructor for locating the driver.
        /// </summary>
        private static readonly Guid GeodeGnssDeviceInterface = new Guid(0xE9D83404, 0x6367, 0x4F24, 0x93, 0x9C, 0x34, 0xA5, 0xBC, 0x79, 0x17, 0xE2);

        private readonly IGnssReceiverHost _receiverHost;
        private readonly VirtualPortDriverConfigurator _portConfigurator;
        private readonly AppSettings _settings;

        /// <summary>
        /// Created in the constructor but started only by the first successful configuration; a
        /// Thread object cannot be restarted after it ends.
        /// </summary>
        private Thread MonitorThread;
        /// <summary>
        /// Signalled by StopMonitoring; the monitor loop tests it once per five-second cycle.
        /// </summary>
        private ManualResetEvent MonitorThreadKillEvent;

        private const Int32 GeodeGnssDeviceType = 0x00008001;
        /// <summary>
        /// The four request codes share device type 0x8001 and differ by function number 0x801 to
        /// 0x804; only the set request asks for write access.
        /// </summary>
        private readonly uint IOCTL_GEODEGNSS_GETCONFIG = DriverConfigurator.MakeControlCode(GeodeGnssDeviceType, 0x801, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private readonly uint IOCTL_GEODEGNSS_GETSTATUS = DriverConfigurator.MakeControlCode(GeodeGnssDeviceType, 0x802, ControlCodeMethod.Buffered, ControlCodeAccess.Read);
        private readonly uint IOCTL_GEODEGNSS_SETCONFIG = DriverConfigurator.MakeControlCode(GeodeGnssDeviceType, 0x803, ControlCodeMethod.Buffered, ControlCodeAccess.Write);
        private readonly uint IOCTL_GEODEGNSS_WAIT_STATUS_CHANGE = DriverConfigurator.MakeControlCode(GeodeGnssDeviceType, 0x804, ControlCodeMethod.Buffered, ControlCodeAccess.Read);

        public LocationDriverConfigurator(
            IGnssReceiverHost receiverHost,
            VirtualPortDriverConfigurator portConfigurator,
            AppSettings settings,
            ILogger logger)
            : base(GeodeGnssDeviceInterface, logger)
        {
            _receiverHost = receiverHost;
            _portConfigurator = portConfigurator;
            _settings = settings;

            // Background, so a running monitor does not keep the process alive at exit.
            MonitorThread = new Thread(MonitorThreadProc);
            MonitorThread.IsBackground = true;
            MonitorThread.Name = "Location Driver Monitor";
            MonitorThreadKillEvent = new ManualResetEvent(false);

            // From here on, each device change triggers reconfiguration, even before the monitor
            // exists.
            receiverHost.CurrentGnssDeviceChanged += OnGnssDeviceChanged;
        }

        private void OnGnssDeviceChanged(object sender, EventArgs e)
        {
            // Runs on the thread pool so the event raiser is not blocked by driver I/O; force is
            // false, so a driver whose port name was cleared stays disabled.
            Task.Run(() =>
            {
                ConfigureForCurrentDevice(false);
            });
        }

        /// <summary>
        /// Reads the driver's current configuration and rewrites the port and line settings for the
        /// host's current device. Unless force is true, a driver with an empty port name is left
        /// untouched, which is how a DisableLocation call persists across device changes. All
        /// exceptions, including one from GetConfig's stop-bit conversion, are logged and
        /// swallowed, so callers get no failure signal.
        /// </summary>
        public void ConfigureForCurrentDevice(bool force = false)
        {
            Logger.Debug($"Updating location driver configuration...");

            try
            {
                if (IsPresent())
                {
                    var config = GetConfig();

                    if (!string.IsNullOrEmpty(config.PortName) || force)
                    {
                        var serialProvider = _receiverHost?.Current?.DataProvider as ISerialGnssDataProvider;

                        if (serialProvider != null)
                        {
                            // Virtualization needs both the virtual port driver to be present and
                            // the setting to be on; otherwise the driver opens the physical port
                            // directly.
                            if (_portConfigurator.IsPresent() && _settings.EnablePortVirtualization)
                            {
                                Logger.Info($@"New GNSS device is using virtualized port. Configuring location driver to use port host.");

                                config.PortName = _portConfigurator.GetInstancePathByInterface();
                                config.UseVirtualPort = true;

                                config.VirtualPortGuid = VirtualPortDriverConfigurator.LocationDriverPortGuid;
                            }
                            else
                            {
                                // Prefixes the Win32 device namespace, so a provider port COM3
                                // becomes \\.\COM3.
                                config.PortName = @"\\.\" + serialProvider.PortName;
                            }

                            // Only the baud rate comes from the provider; framing is fixed at 8
                            // data bits, no parity and one stop bit.
                            config.BaudRate = serialProvider.BaudRate;
                            config.DataBits = 8;
                            config.Parity = Parity.None;
                            config.StopBits = StopBits.One;

                            Logger.Info($"Configuring location driver for port \"{config.PortName}\" at {config.BaudRate} baud.");

                            SetConfig(config);

                            // The monitor reports the driver's errors from here on; it is started
                            // with the first configuration.
                            if ((MonitorThread.ThreadState & ThreadState.Unstarted) != 0)
                            {
                                // The thread state is checked because Start on an already started
                                // thread throws; later reconfigurations leave the running monitor
                                // alone.
                                BeginMonitoring();
                            }
                        }
                        else
                        {
                            Logger.Info($"Skipping location driver configuration as new data source is null or not an ISerialGnssDataProvider.");
                        }
                    }
                }
                else
                {
                    Logger.Info($@"Location driver not present.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($@"Error occurred while updating location driver configuration: {e.GetType().Name}", e);
            }
        }

        /// <summary>
        /// Clears only the port name and keeps the baud rate and framing in the driver;
        /// ConfigureForCurrentDevice then skips automatic updates until it is called with force set
        /// to true.
        /// </summary>
        public void DisableLocation()
        {
            Logger.Debug($"Disabling location driver configuration...");

            try
            {
                if (IsPresent())
                {
                    var config = GetConfig();

                    config.PortName = string.Empty;

                    SetConfig(config);
                }
                else
                {
                    Logger.Info($@"Location driver not present.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($@"Error occurred while disabling location driver: {e.GetType().Name}", e);
            }
        }

        public LocationDriverConfiguration GetConfig()
        {
            // Reads the native struct and converts it; a stop-bit code outside 0 to 2 makes the
            // conversion throw.
            var config = PerformDeviceIo(h => SendOutputIoctl<DriverConfig>(h, IOCTL_GEODEGNSS_GETCONFIG));
            return GetConfigFromNative(config);
        }

        public DriverStatus GetStatus()
        {
            // Also caches the reading in Status, which the monitor thread compares against the
            // next reading.
            Status = PerformDeviceIo<DriverStatus>(h => SendOutputIoctl<DriverStatus>(h, IOCTL_GEODEGNSS_GETSTATUS));
            return Status;
        }

        public void SetConfig(LocationDriverConfiguration config)
        {
            var nativeConfig = GetNativeConfig(config);

            // Conversion happens before the I/O, so StopBits.None fails with ArgumentException and
            // the driver is never called.
            PerformDeviceIo(h => SendInputIoctl(h, IOCTL_GEODEGNSS_SETCONFIG, nativeConfig));
        }

        private DriverStatus WaitForStatusChange()
        {
            // Sends the wait-status-change request and returns the status the driver writes back.
            return PerformDeviceIo(h => SendOutputIoctl<DriverStatus>(h, IOCTL_GEODEGNSS_WAIT_STATUS_CHANGE));
        }

        public void BeginMonitoring()
        {
            Logger.Info("Starting monitoring thread for GNSS driver.");

            // Reset clears any signal left by an earlier StopMonitoring before the loop starts.
            MonitorThreadKillEvent.Reset();
            MonitorThread.Start();
        }

        public void StopMonitoring()
        {
            MonitorThreadKillEvent.Set();

            // The loop checks the kill event only between five-second sleeps, so the 50 ms join
            // usually times out and Abort ends the thread.
            if (!MonitorThread.Join(50))
            {
                MonitorThread.Abort();
            }
        }

        private void MonitorThreadProc()
        {
            try
            {
                // The first reading is reported if it already carries an error, because the loop
                // only reports changes.
                Status = GetStatus();

                if (Status.Error != LocationDriverError.None)
                {
                    ErrorOccurred?.Invoke(this, new LocationDriverErrorEventArgs(Status.Error, Status.InnerError));
                }

                // WaitOne(0) polls the event without blocking; the pause between reads comes from
                // the Sleep below.
                while (!MonitorThreadKillEvent.WaitOne(0))
                {
                    var oldStatus = Status;
                    Status = GetStatus();

                    if (Status != oldStatus)
                    {
                        Logger.Info($@"GNSS driver reported status change. Active: {Status.Active}. Error: {Status.Error}. InnerError: {Status.InnerError}.");

                        if (Status.Error != LocationDriverError.None)
                        {
                            // Changes to Active or ReaderState alone are logged but not raised.
                            // For example, if Error and InnerError keep their values while Active
                            // flips, the change produces a log line and no event. A status whose
                            // Error returns to None is not raised either.
                            if (Status.Error != oldStatus.Error || Status.InnerError != oldStatus.InnerError)
                            {
                                // Handlers run on this background thread, not on the UI thread.
                                ErrorOccurred?.Invoke(this, new LocationDriverErrorEventArgs(Status.Error, Status.InnerError));
                            }
                        }
                    }

                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the monitor for good, because the thread cannot be started
                // again.
                Logger.Error("Error occurred in GNSS monitoring thread.", e);
            }
        }

        public DriverStatus Status { get; private set; }

        #region Marshaling Helpers

        /// <summary>
        /// Field order and types must match the driver's status struct, because the buffer is
        /// marshaled sequentially.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DriverStatus
        {
            public bool Active;
            public LocationDriverError Error;
            public UInt32 InnerError;
            private LocationDriverReaderState ReaderState;

            /// <summary>
            /// Compares all four fields, including the private reader state, so the monitor's !=
            /// detects any difference.
            /// </summary>
            public bool Equals(DriverStatus other)
            {
                return Active == other.Active && Error == other.Error && InnerError == other.InnerError && ReaderState == other.ReaderState;
            }

            public override bool Equals(object obj)
            {
                if (obj is DriverStatus)
                {
                    var status = (DriverStatus)obj;
                    return Equals(status);
                }

                return false;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the fields by multiplying by 397 and XOR-ing, with overflow
                    // wrapping inside unchecked.
                    int hashCode = Active.GetHashCode();
                    hashCode = (hashCode * 397) ^ (int)Error;
                    hashCode = (hashCode * 397) ^ (int)InnerError;
                    hashCode = (hashCode * 397) ^ (int)ReaderState;
                    return hashCode;
                }
            }

            public static bool operator ==(DriverStatus left, DriverStatus right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(DriverStatus left, DriverStatus right)
            {
                return !left.Equals(right);
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DriverConfig
        {
            /// <summary>
            /// Marshaled as an inline buffer of 260 UTF-16 characters; the marshaler truncates
            /// longer names.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string PortName;
            public int BaudRate;
            public byte Parity;
            public byte DataBits;
            public byte StopBits;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which affects the offset of
            /// the GUID after it.
            /// </summary>
            public bool UseVirtualPort;
            public Guid VirtualPortGuid;
        }

        private enum GlsInputType
        {
            Com
        };

        public enum ReaderState : uint
        {
            OpenPort,
            Active,
            Failed
        }

        #endregion

        public event EventHandler<LocationDriverErrorEventArgs> ErrorOccurred;

        #region Native Conversion Helpers

        private static DriverConfig GetNativeConfig(LocationDriverConfiguration config)
        {
            // Parity is cast straight to a byte, so the enum's numeric values are what the driver
            // receives; stop bits need the mapping below.
            return new DriverConfig()
            {
                PortName = config.PortName,
                BaudRate = config.BaudRate,
                Parity = (byte)config.Parity,
                DataBits = (byte)config.DataBits,
                StopBits = GetNativeStopBits(config.StopBits),

                UseVirtualPort = config.UseVirtualPort,
                VirtualPortGuid = config.VirtualPortGuid,
            };
        }

        private static LocationDriverConfiguration GetConfigFromNative(DriverConfig nativeConfig)
        {

            // DataBits widens from byte to int, and the port name is whatever string the marshaler
            // read from the fixed buffer.
            return new LocationDriverConfiguration()
            {
                PortName = nativeConfig.PortName,
                BaudRate = nativeConfig.BaudRate,
                Parity = (Parity)nativeConfig.Parity,
                DataBits = nativeConfig.DataBits,
                StopBits = GetStopBitsFromNative(nativeConfig.StopBits),

                UseVirtualPort = nativeConfig.UseVirtualPort,
                VirtualPortGuid = nativeConfig.VirtualPortGuid,
            };
        }

        /// <summary>
        /// Maps to native codes 0 for one, 1 for one and a half and 2 for two, so the enum cannot
        /// simply be cast. StopBits.One has enum value 1 but is sent as 0, while
        /// StopBits.OnePointFive, value 3, is sent as 1.
        /// </summary>
        private static byte GetNativeStopBits(StopBits stopBits)
        {
            switch (stopBits)
            {
                case StopBits.None:
                    throw new ArgumentException("Stop Bits value must not be none.");
                case StopBits.One:
                    return 0;
                case StopBits.Two:
                    return 2;
                case StopBits.OnePointFive:
                    return 1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stopBits), stopBits, null);
            }
        }

        /// <summary>
        /// Inverse of GetNativeStopBits: native 1 reads back as StopBits.OnePointFive, and any
        /// value above 2 throws.
        /// </summary>
        private static StopBits GetStopBitsFromNative(byte nativeStopBits)
        {
            switch (nativeStopBits)
            {
                case 0:
                    return StopBits.One;
                case 1:
                    return StopBits.OnePointFive;
                case 2:
                    return StopBits.Two;
                default:
                    throw new ArgumentException("Invalid native stop bits value.");
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries the driver error and its numeric inner error from the monitor thread to
    /// ErrorOccurred handlers.
    /// </summary>
    public class LocationDriverErrorEventArgs : EventArgs
    {
        public LocationDriverErrorEventArgs(LocationDriverError error, UInt32 innerError)
        {
            Error = error;
            InnerError = innerError;
        }

        public LocationDriverError Error { get; set; }

        public UInt32 InnerError { get; set; }
    }
}
