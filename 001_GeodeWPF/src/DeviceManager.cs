/*
 * Discovers GNSS devices on Windows serial ports and over Bluetooth, pairs Bluetooth devices and
 * gives each one a virtual serial port, and points a virtual port driver's group at the connected
 * device's physical port. Serial port facts come from a WMI query (QuerySerialPortInfo) that feeds
 * a static, lock-guarded cache shared by every instance; TryFindExistingPortName,
 * IsBluetoothSerial, discovery and repair all read that cache and trigger a new query only when
 * the cache misses and throttle windows allow. Serial discovery refreshes the cache and then
 * probes each non-Bluetooth port in parallel under a cancellable token. Bluetooth configuration
 * pairs first, then reuses a cached port or enables the serial service and queries again. Opening
 * a connection to a Hemisphere receiver subscribes handlers and creates a firmware manager, and
 * both are torn down when the port closes.
 */
using Geode.WPF.Utilities;
using Geode.WPF.ViewModel.GeodeTroubleshooter;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using LorroMex;
using LorroMex.IO;
using LorroMex.IO.Ports;
using LorroMex.Logging;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Devices.Ublox;
using Microsoft.AppCenter.Analytics;
using Mvvm.Core.Notification;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CS0618 // Type or member is obsolete

namespace Geode.WPF
{
    using System.Runtime.InteropServices;
    using Core;
    using Core.Model;
    using Core.ViewModel;

    /// <summary>
    /// Adds logic for discovering devices, including configuring virtual com ports through the virtual port driver.
    /// </summary>
    public class DeviceManager : DeviceManagerBase
    {
        #region Data Structures and properties

        /// <summary>
        /// Guards _cachedSerialDevices. Because both are static, one lock covers the cache for
        /// every DeviceManager instance and for the static helpers.
        /// </summary>
        static readonly object CacheLock = new object();

        /// <summary>
        /// One cached port record built from a WMI result. It is a struct, so each dictionary entry
        /// holds its own copy, and changing a local after Add does not change an entry already
        /// stored.
        /// </summary>
        struct SerialPortData
        {
            /// <summary>
            /// Compared with the 5-minute freshness window in TryGetPortNameFromCache, and with the
            /// incoming record in UpdateSerialPortCache to decide whether an existing entry is
            /// replaced.
            /// </summary>
            public DateTime LastRefresh { get; set; }
            public string PortName { get; set; }
            public bool IsBluetoothSerial { get; set; }
            /// <summary>
            /// Set by GetAddress: the device's own address, 12 characters cut from a Bluetooth PNP
            /// ID, or the port name itself for non-Bluetooth ports. It can be null when a Bluetooth
            /// PNP ID is too short.
            /// </summary>
            public string Address { get; set; }
        }
        #endregion Data Structures and properties

        private readonly ILocations _locations;
        private readonly VirtualPortDriverConfigurator _driverConfigurator;
        private readonly LocationDriverConfigurator _locationDriverConfigurator;
        private readonly ILogger _logger;
        private readonly IApplication _application;
        /// <summary>
        /// Null until the first query or cache lookup creates it. Keys are PNP device IDs, stored
        /// bare only for entries matched to the queried device, and as "ID@port" for every port
        /// found.
        /// </summary>
        private static Dictionary<string, SerialPortData> _cachedSerialDevices;
        /// <summary>
        /// Stamped at the end of every query. TryFindExistingPortName will not query again within 2
        /// seconds of this time.
        /// </summary>
        private static DateTime _lastUpdate;
        /// <summary>
        /// Time at which TryFindExistingPortName last gave up polling the cache. Later callers keep
        /// polling until 150 ms after it.
        /// </summary>
        private static DateTime _lastStart;
        /// <summary>
        /// Source for the discovery currently running, so AbortPendingDiscoveries can cancel it. It
        /// is cleared only by CleanupCancellationToken.
        /// </summary>
        private CancellationTokenSource _discoveryCancellationTokenSource;

        public DeviceManager(ISmartSerialPortProvider serialPortProvider, IGnssReceiverHost receiverHost, ILocations locations, VirtualPortDriverConfigurator driverConfigurator, LocationDriverConfigurator locationDriverConfigurator, AppSettings settings, ILogger logger, IApplication application) : base(serialPortProvider, receiverHost, logger, settings)
        {
            _locations = locations;
            _driverConfigurator = driverConfigurator;
            _locationDriverConfigurator = locationDriverConfigurator;
            _logger = logger;
            this._application = application;
        }

        public override IList<string> GetSerialPortNames()
        {
            // Reads names straight from the OS, without the WMI cache or its skip list.
            return SerialPort.GetPortNames();
        }

        /// <inheritdoc />
        public override bool? IsBluetoothSerial(string portName)
        {
            // Returns null when the port is not in the cache, so callers must treat null as
            // unknown rather than as false.
            return IsBluetoothSerial(portName, out _);
        }

        /// <summary>
        /// Retargets the virtual port driver's connect group at the device's port index and baud
        /// rate. Errors are reported as a log entry plus a toast and are never rethrown.
        /// </summary>
        public override void SetupConnectedDevice(IConnectedDevice device)
        {
            try
            {
                if (device is ConnectedDeviceViewModel connectedDeviceViewModel)
                {
                    if (connectedDeviceViewModel.Device is SerialConnectedDevice serialConnect &&
                        serialConnect.Receiver is UbloxReceiver)
                    {
                        // u-blox receivers on a serial connection are left out of port
                        // virtualization entirely.
                        return;
                    }
                }

                // Assumes a three-character prefix followed by digits, so "COM12" gives 12. This
                // runs before the settings check, so a name with a non-numeric suffix reaches the
                // catch even when virtualization is off.
                var index = int.Parse(device.LastPortName.Substring(3));

                if (_settings.EnablePortVirtualization &&
                    _driverConfigurator.IsPresent() && device is ConnectedDeviceViewModel)
                {
                    // The group config is read, two fields are changed, and the whole config is
                    // written back at 112.
                    var connectedPortGroup = _driverConfigurator.GetGroupConfig(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid);
                    var ports = _driverConfigurator.GetAllPorts();

                    Logger.Info($"Updating virtual port driver to use \"{device.LastPortName}\" at {device.BaudRate} baud.");

                    connectedPortGroup.ComIndex = index;
                    connectedPortGroup.BaudRate = device.BaudRate;
                    _driverConfigurator.SetGroupConfig(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid, connectedPortGroup);
                }
            }
            catch (Exception e)
            {
                // A parse failure or a driver failure both end up here.
                Logger.Error("Error occurred virtualizing port for connected device.", e);
                ToastNotification.SendError("An error occurred during configuration of virtual ports for the new connected device.", "Configuration Error");
            }
        }

        /// <summary>
        /// Fills the cache once with a WMI query if it has never been created, then scans it by
        /// port name. The query runs outside the lock because UpdateSerialPortCache takes the lock
        /// itself. The device built from portName only decides which entries also receive a bare-ID
        /// key.
        /// </summary>
        private bool? IsBluetoothSerial(string portName, out SerialPortData data)
        {
            if(_cachedSerialDevices == null)
                QuerySerialPortInfo(new SerialConnectedDevice(portName, _logger), _driverConfigurator, _settings, _logger, out var timer);

            lock (CacheLock)
            {
                // Checked again under the lock, because the query above can return without having
                // created the cache.
                if(_cachedSerialDevices == null)
                {
                    data = default;
                    return default;
                }
                // A port can sit under both a bare-ID key and an "ID@port" key with different
                // Address values. Whichever entry the enumeration reaches first is returned.
                foreach (var kvp in _cachedSerialDevices)
                {
                    if (kvp.Value.PortName == portName)
                    {
                        data = kvp.Value;
                        return kvp.Value.IsBluetoothSerial;
                    }
                }
            }

            data = default;
            return default;
        }

        public override bool Unpair(IConnectedDevice device, bool removePort = false)
        {
#pragma warning disable 8625
            return Unpair(device, removePort, out _);

        }

        /// <summary>
        /// Unwraps view models, resolves a Bluetooth address, optionally removes the serial port
        /// service, and then asks the Bluetooth stack to forget the device. When no address can be
        /// resolved it returns false with address set to null and touches nothing.
        /// </summary>
        public bool Unpair(IConnectedDevice device, bool removePort, out BluetoothAddress address)
        {
            Analytics.TrackEvent("Unpair");
            // Sanity checks for casting to ConnectedDeviceViewModel.
            if (device is ConnectedDeviceViewModel connectedDeviceViewModel)
            {
                device = connectedDeviceViewModel.Device;
            }
            if (string.IsNullOrEmpty(device.Address))
            {
                address = null;
                return false;
            }

            // When device.Address holds a COM name, the address comes from the cache, which may
            // trigger a WMI query.
            address = GetBluetoothMacAddress(device);
            if (address == null)
                return false;

            if (removePort)
            {
                // RemovePort needs a BluetoothDevice. Any other device type is rebuilt from the
                // resolved address.
                BluetoothDevice btDevice = device as BluetoothDevice;
                if (btDevice == null)
                {
                    btDevice = new BluetoothDevice(new BluetoothDeviceInfo(address), _logger);
                }

                RemovePort(btDevice);
            }

            // The pairing removal result is the method's result. Port removal above does not
            // affect it.
            return BluetoothSecurity.RemoveDevice(address);
        }

        /// <summary>
        /// Unpairs with port removal, clears cached entries for the device, rebuilds it from its
        /// address, and configures a fresh Bluetooth serial port. It returns a serial-port device
        /// on success, or null when no address or port can be obtained.
        /// </summary>
        public override IDeviceInfo Repair(IConnectedDevice deviceInfo)
        {
            var result = Unpair(deviceInfo, true, out var address);
            // The fallback runs only when no address was resolved. A resolved address whose
            // removal failed still goes on to reconfiguration.
            if (address == null && !result)
            {
                _logger.InfoFormatted("Failed to find a bluetooth address after unpairing {0}:{1}", new object[] { deviceInfo.DeviceName, deviceInfo.Address });
                // DiscoverBluetoothDevices returns an already completed task, so .Result blocks
                // only for the inquiry itself. Matching is by name alone, and the first device
                // found with that name is used.
                var newDevicInfo = DiscoverBluetoothDevices().Result.FirstOrDefault(d => d.DeviceName == deviceInfo.DeviceName);
                if (newDevicInfo != null)
                {
                    _logger.Info("Found matching device with address " + newDevicInfo.Address + ".");
                    address = BluetoothAddress.Parse(newDevicInfo.Address);
                }
                else
                {
                    _logger.Error("Failed to find device address.");
                    return null;
                }
            }
            // Purged before reconfiguring so that the following TryFindExistingPortName cannot
            // return the old port from the cache.
            RemoveFromCache(deviceInfo, address != null ? address.ToString() : null);
            var info = new BluetoothDevice(new BluetoothDeviceInfo(address), _logger);
            info.Refresh();
            var portName = ConfigureBluetoothSerialPort(info);
            if (portName != null)
            {
                // Keeps a port name that Refresh may already have set. The configured name is used
                // only when none is present.
                if (info.LastPortName == null)
                {
                    info.LastPortName = portName;
                }
                return new SerialPortConnectedDevice(this, info, _logger);
            }

            return null;
        }

        /// <summary>
        /// Removes every entry whose key or Address matches the search string, whose key equals the
        /// device address, or whose port matches the search string or the device's last port. Keys
        /// are collected first because removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void RemoveFromCache(IConnectedDevice deviceInfo, string searchString)
        {
            // Turning null into empty stops a null search from matching entries whose Address is
            // null, which GetAddress can produce.
            if (searchString == null) searchString = string.Empty;
            lock (CacheLock)
            {
                var toRemove = new List<string>();
                foreach (var kvp in _cachedSerialDevices)
                {
                    if (kvp.Key == searchString ||
                        kvp.Key == deviceInfo.Address ||
                        kvp.Value.Address == searchString ||
                        kvp.Value.PortName == searchString ||
                        kvp.Value.PortName == deviceInfo.LastPortName)
                        toRemove.Add(kvp.Key);
                }

                foreach (var r in toRemove)
                {
                    if (_cachedSerialDevices.ContainsKey(r))
                        _cachedSerialDevices.Remove(r);
                }
            }
        }

        /// <inheritdoc />
        public override void AbortPendingDiscoveries()
        {
            // The field is copied first so that a concurrent CleanupCancellationToken nulling it
            // between the check and the call cannot cause a null dereference.
            var cancellationTokenSource = _discoveryCancellationTokenSource;
            cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// A device whose Address contains "COM" (in any case) is looked up through the cache to
        /// get the Bluetooth address behind that port. Any other Address is parsed directly. It
        /// returns null when the lookup misses or the text does not parse.
        /// </summary>
        private BluetoothAddress GetBluetoothMacAddress(IConnectedDevice device)
        {
            string bluetoothAddress = device.Address;
            if (device.Address.ToUpperInvariant().Contains("COM"))
            {
                IsBluetoothSerial(device.Address, out var data);
                // When the port is not cached, data is default and its Address is null, so the
                // warning below fires.
                bluetoothAddress = data.Address;
            }

            if (string.IsNullOrEmpty(bluetoothAddress))
            {
                _logger.WarnFormatted("Failed to find a bluetooth address for {0} with configuration {1}", new object[] { device.DeviceName, device.Address });
                return null;
            }
            if (BluetoothAddress.TryParse(bluetoothAddress, out var address))
            {
                return address;
            }

            return null;
        }

        public string GetBluetoothAddress(IConnectedDevice device)
        {
            var mac = GetBluetoothMacAddress(device);
            if (mac != null)
                return mac.ToString();
            return null;
        }

        /// <inheritdoc />
        protected IGnssDataProvider CreateDirectConnectionProvider(IConnectedDevice device)
        {
            BluetoothDevice bluetoothDevice = device as BluetoothDevice;
            if (bluetoothDevice == null)
            {
                if (device is ConnectedDeviceViewModel connectedDeviceViewModel)
                {
                    bluetoothDevice = connectedDeviceViewModel.Device as BluetoothDevice;
                }
                else if (device.LastPortName.ToUpperInvariant().Contains("COM"))
                {
                    // Called only for its effect of refreshing the cache; the returned port name
                    // is not used. Within the 2-second throttle it may leave the cache unchanged.
                    TryFindExistingPortName(device, _driverConfigurator, _settings, _logger);
                    // Under CacheLock, which every writer of the cache holds.
                    lock (CacheLock)
                    {
                        foreach (var kvp in _cachedSerialDevices)
                        {
                            if (kvp.Value.PortName == device.LastPortName)
                            {
                                // The first entry with the same port name wins. Parse throws when
                                // that entry's Address is not a Bluetooth address.
                                bluetoothDevice = new BluetoothDevice(new BluetoothDeviceInfo(BluetoothAddress.Parse(kvp.Value.Address)), _logger);
                                break;
                            }
                        }
                    }
                }
            }

            if (bluetoothDevice == null)
            {
                bluetoothDevice = new BluetoothDevice(new BluetoothDeviceInfo(BluetoothAddress.Parse(device.Address)), _logger);
            }

            return new DirectBluetoothConnectionProvider(bluetoothDevice);
        }

        /// <summary>
        /// Logs the driver's diagnostic information and then runs discovery in its parallel,
        /// event-raising mode.
        /// </summary>
        public override IList<IConnectedDevice> DiscoverSerialDevices()
        {
            _driverConfigurator.LogDiagnosticInfo();
            return InternalDiscoverSerialDevices(true);
        }
        /// <summary>
        /// Starts a new token source, replacing the field without cancelling an earlier one. It
        /// refreshes the cache with a full query, builds one device per non-Bluetooth port, probes
        /// them, and returns only those that connected. Every exit path after probing begins
        /// disposes the source.
        /// </summary>
        public IList<IConnectedDevice> InternalDiscoverSerialDevices(bool async)
        {
            this._logger.Info("Discovering serial devices");

            CancellationTokenSource cancellationToken = _discoveryCancellationTokenSource = new CancellationTokenSource();
            var discoveredSerialDevices = new List<SerialConnectedDevice>();


            Stopwatch dummyTimer;
            // Run to refresh the cache for every port; the device passed here only affects which
            // entries also get a bare-ID key.
            QuerySerialPortInfo(new SerialConnectedDevice("dummy", _logger), _driverConfigurator, _settings, _logger, out dummyTimer);

            // The query can take a long time, so a cancellation requested meanwhile is honoured
            // before any probing starts.
            if (cancellationToken.IsCancellationRequested)
            {
                CleanupCancellationToken(cancellationToken);
                return new List<IConnectedDevice>();
            }

            if (_cachedSerialDevices == null)
            {
                return new List<IConnectedDevice>();
            }

            lock (CacheLock)
            {
                // Only ports that are not Bluetooth are probed here. Bluetooth serial ports are
                // handled by the Bluetooth discovery path. A port cached under both its bare ID
                // and its "ID@port" key is probed once.
                discoveredSerialDevices.AddRange(_cachedSerialDevices.Where(item => !item.Value.IsBluetoothSerial)
                    .GroupBy(item => item.Value.PortName).Select(group => group.First())
                    .Select(item =>
                    {
                        // Logged once per port because the grouping above keeps one entry per port
                        // name.
                        _logger.DebugFormatted("Found serial port {0}", new object[] { item.Value.PortName });
                        return new SerialConnectedDevice(item.Value.PortName, SerialPortProvider,
                            ReceiverHost, _logger);
                    }));
                _logger.InfoFormatted("Found {0} serial devices", new object[] { discoveredSerialDevices.Count });
            }

            if (discoveredSerialDevices.Count == 0)
            {
                CleanupCancellationToken(cancellationToken);
                return new List<IConnectedDevice>();
            }



            try
            {
                // With async true, each port is probed on its own Task.Run and
                // SerialDeviceDetected is raised as soon as that port connects. The wait has no
                // timeout but can be cancelled. With async false, DetectAsync tasks are awaited
                // for up to 30*1000 = 30000 ms and no event is raised.
                if (async)
                {
                    var taskList = new List<Task>();
                    foreach (var device in discoveredSerialDevices)
                    {
                        Task task = Task.Run(() =>
                        {
                            device.Detect(cancellationToken.Token);
                            if (device.IsConnected)
                            {
                                RaiseSerialDeviceDetected(device);
                            }
                        }, cancellationToken.Token);
                        taskList.Add(task);
                    }
                    // Cancelling the token makes WaitAll throw OperationCanceledException, which
                    // the catch below turns into an empty result.
                    Task.WaitAll(taskList.ToArray(), cancellationToken.Token);
                }
                else
                {
                    // The timed overload returns false on timeout and that value is ignored. Ports
                    // still probing are then simply filtered out by IsConnected below.
                    Task.WaitAll(discoveredSerialDevices
                        .Select(device => device.DetectAsync(cancellationToken.Token))
                        .Cast<Task>().ToArray(), 30*1000, cancellationToken.Token);
                }
            }
            catch (OperationCanceledException exception)
            {
                _logger.Warn("Cancelled serial discovery", exception);
                CleanupCancellationToken(cancellationToken);
                return new List<IConnectedDevice>();
            }

            // Connection state after detection is the only selection rule. Ports that were found
            // but did not answer are dropped.
            var result = discoveredSerialDevices.Where(device => device.IsConnected).Cast<IConnectedDevice>().ToList();
            _logger.DebugFormatted("Found {0} connected serial devices out of {1} total serial devices", result.Count,
                discoveredSerialDevices.Count);
            CleanupCancellationToken(cancellationToken);
            _logger.Info("InternalDiscoverSerialDevices: " + string.Join(", ", discoveredSerialDevices.Select(d => d.LastPortName)));
            return result;
        }

        /// <summary>
        /// Always disposes the given source, but nulls the field only if it still refers to that
        /// source. This way a discovery finishing late cannot clear the source of a newer
        /// discovery.
        /// </summary>
        private void CleanupCancellationToken(CancellationTokenSource cancellationToken)
        {
            cancellationToken.Dispose();
            if (ReferenceEquals(_discoveryCancellationTokenSource, cancellationToken))
            {
                _discoveryCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// The inquiry runs synchronously on the calling thread, and the result is wrapped in a
        /// completed task, so awaiting it does not move the work off that thread.
        /// </summary>
        public override Task<IList<IConnectedDevice>> DiscoverBluetoothDevices()
        {
            _logger.Info("Discovering bluetooth devices");
            var result = new List<IConnectedDevice>();
            var timer = Stopwatch.StartNew();
            using (var client = new BluetoothClient())
            {
                BluetoothDeviceInfo[] arrayDevices = client.DiscoverDevices();
                for (int i = 0, iLen = arrayDevices.Length; i < iLen; i++)
                {
                    result.Add(new BluetoothDevice(arrayDevices[i], _logger));
                }
            }

            _logger.InfoFormatted("Found {0} bluetooth devices after {1} ms", new object[] { result.Count, timer.ElapsedMilliseconds });
            return Task.FromResult((IList<IConnectedDevice>)result);
        }

        /// <summary>
        /// Pairs the device if needed, then returns an existing port name if one is found.
        /// Otherwise it enables the Bluetooth serial port service and looks again. It throws
        /// UnauthorizedAccessException when pairing fails or admin rights are missing, and
        /// InvalidOperationException for an unparseable address or another service failure.
        /// </summary>
        public override string ConfigureBluetoothSerialPort(IConnectedDevice device)
        {
            if (!device.IsAuthenticated)
            {
                _logger.InfoFormatted("'{0}' was not paired previously.  Attempting pairing using default pairing codes", new object[] { device.DeviceName });
                BluetoothWin32Authentication authenticator = null;
                try
                {
                    try
                    {
                        // The handler answers only requests whose device address or name matches
                        // the target device. Requests from other devices are logged and left
                        // unanswered.
                        authenticator = new BluetoothWin32Authentication((sender, args) =>
                        {
                            _logger.InfoFormatted("Received an authentication request from {0} type: {1}", args.Device.DeviceName, args.AuthenticationMethod, args.IoCapability);


                            if (args.Device.DeviceAddress.ToString() == device.Address ||
                                args.Device.DeviceName == device.DeviceName)
                            {
                                switch (args.AuthenticationMethod)
                                {
                                    case BluetoothAuthenticationMethod.Legacy:
                                        // Legacy pairing requests are answered with the fixed PIN
                                        // "0000".
                                        args.Pin = "0000";
                                        break;
                                    case BluetoothAuthenticationMethod.OutOfBand:
                                        _logger.Warn("Unsupported OutOfBand authentication method");
                                        break;
                                    case BluetoothAuthenticationMethod.NumericComparison:
                                    case BluetoothAuthenticationMethod.PasskeyNotification:
                                    case BluetoothAuthenticationMethod.Passkey:
                                        // Secure Simple Pairing variants are confirmed
                                        // automatically. When a passkey is shown, it is also
                                        // displayed as a toast so the user can compare it with the
                                        // device.
                                        args.Confirm = true;
                                        if (args.NumberOrPasskeyAsString != null)
                                        {
                                            ToastNotification.SendNormal($"Numeric Pass Key for {args.Device.DeviceName}: {args.NumberOrPasskeyAsString}", Core.Properties.Resources.BluetoothAuthenticated);
                                        }

                                        break;
                                    default:
                                        // Any authentication method not listed above throws inside
                                        // the callback.
                                        throw new ArgumentOutOfRangeException();
                                }
                                // Set for every matched request, including OutOfBand, which only
                                // logs a warning above.
                                args.Confirm = true;
                            }
                            else
                            {
                                _logger.InfoFormatted("Received an authentication request from {0}:{1} that did not match address {2}",
                                    args.Device.DeviceName, args.Device.DeviceAddress, device.Address);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // If the authenticator cannot be created, pairing still goes ahead without
                        // a handler.
                        _logger.Warn(ex.Message, ex);
                    }

                    // Pair using the default pass code.
                    if (!PairDevice(device, "0000"))
                    {
                        if (device.DeviceName.ToUpperInvariant().Contains("GEODE"))
                        {
                            if (!PairDevice(device, null))
                            {
                                throw new UnauthorizedAccessException("Device was not paired");
                            }
                        }
                        else
                        {
                            if (!PairDevice(device, "1234"))
                            {
                                if (!PairDevice(device, "1111"))
                                {
                                    if (!PairDevice(device, null))
                                    {
                                        throw new UnauthorizedAccessException("Device was not paired");
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Dispose runs on a worker task while this thread polls every 10 ms for up to
                    // 15000 ms. A Dispose that hangs therefore delays the method by at most about
                    // 15 s, and the task is left running. The task stops the shared stopwatch to
                    // signal that it finished.
                    var timer = Stopwatch.StartNew();
                    var disposeTask = Task.Run(() =>
                    {
                        if(authenticator != null) authenticator.Dispose();
                        timer.Stop();
                    });
                    while (timer.IsRunning)
                    {
                        if (timer.ElapsedMilliseconds > 15000)
                        {
                            _logger.Error("Failed to dispose bluetooth authenticator. Timeout");
                            break;
                        }

                        Thread.Sleep(10);
                    }
                    _logger.DebugFormatted("Authentication handle closed after {0:N0} ms", new object[] { timer.ElapsedMilliseconds });
                }
            }
            else
            {
                _logger.InfoFormatted("'{0}' was authenticated previously.", new object[] { device.DeviceName });
            }

            // Checked even right after pairing, so a port that the OS or an earlier run already
            // created is reused rather than recreated.
            var portName = TryFindExistingPortName(device, _driverConfigurator, _settings, _logger);
            if (!string.IsNullOrEmpty(portName))
            {
                _logger.InfoFormatted("Port {0} for device {1}:{2} existed previously", new object[]
                    {portName, device.DeviceName, device.Address});

                return portName;
            }

            _logger.InfoFormatted("Configuring {0}:{1} for bluetooth virtual serial ports. Device Class: {2}",
                device.DeviceName, device.Address, device.DeviceClass);

            // Non-Bluetooth devices are rebuilt from their address text. A parse failure becomes a
            // user-facing InvalidOperationException.
            var bluetoothDevice = device as BluetoothDevice;
            if (bluetoothDevice == null)
            {
                try
                {
                    bluetoothDevice =
                        new BluetoothDevice(new BluetoothDeviceInfo(BluetoothAddress.Parse(device.Address)), _logger);
                }
                catch (FormatException exception)
                {
                    _logger.Error("Failed to parse Bluetooth address.", exception);
                    throw new InvalidOperationException("Failed to find Bluetooth Address for selected device. Ensure device is present and turned on.");
                }
            }

            try
            {
                // Any existing serial port service is removed before it is enabled again, so the
                // service is enabled freshly each time.
                RemovePort(bluetoothDevice);
                bluetoothDevice.DeviceInfo.SetServiceState(BluetoothService.SerialPort, true, true);
            }
            catch (Win32Exception exception)
            {
                _logger.Error(exception.Message, exception);
                var message = string.Format("Failed to configure bluetooth serial port on {0}.", device.DeviceName ?? device.Address);
                // Rights are checked only after a Win32 failure, to choose between a message
                // saying admin rights are needed and a general configuration failure.
                if (!HasAdminPrivledges)
                {
                    throw new UnauthorizedAccessException(message + " Admin privledges are likely requried.");
                }

                throw new InvalidOperationException(message, exception);
            }

            Stopwatch queryTimer;
            // This query stamps _lastUpdate, so if the next call misses the cache it returns null
            // instead of querying again within the 2-second window.
            QuerySerialPortInfo(device, _driverConfigurator, _settings, _logger, out queryTimer);
            return TryFindExistingPortName(device, _driverConfigurator, _settings, _logger);
        }

        /// <summary>
        /// Turns off the Bluetooth serial port service only when it is listed as installed, and
        /// otherwise only logs.
        /// </summary>
        private void RemovePort(BluetoothDevice bluetoothDevice)
        {
            if (bluetoothDevice.DeviceInfo.InstalledServices.Contains(BluetoothService.SerialPort))
            {
                _logger.WarnFormatted("Removing serial port service configured on {0}:{1} {2}", bluetoothDevice.DeviceName, bluetoothDevice.Address, bluetoothDevice.LastPortName);
                bluetoothDevice.DeviceInfo.SetServiceState(BluetoothService.SerialPort, false, false);
            }
            else
            {
                _logger.InfoFormatted("Bluetooth serial port service is not installed on {0}:{1} {2}", bluetoothDevice.DeviceName, bluetoothDevice.Address, bluetoothDevice.LastPortName);
            }
        }

        /// <summary>
        /// Polls the cache every 10 ms until 150 ms have passed since _lastStart, checking at least
        /// once because of the do-while. It then claims _lastStart and runs a full WMI query unless
        /// one finished under 2 seconds ago. For example, with _lastStart 40 ms ago a miss keeps
        /// polling for about 110 ms, while with _lastStart a second ago there is a single check.
        /// </summary>
        public static string TryFindExistingPortName(IConnectedDevice device, VirtualPortDriverConfigurator driverConfigurator, AppSettings settings, ILogger logger)
        {
            do
            {
                if (TryGetPortNameFromCache(device, logger, out var portName))
                {
                    return portName;
                }
                Thread.Sleep(10);
            } while (DateTime.Now - _lastStart < TimeSpan.FromMilliseconds(150));

            // Stamped before querying, so callers arriving within the next 150 ms poll the cache
            // this query will fill instead of starting their own.
            _lastStart = DateTime.Now;

            var timeSinceLastUpdate = DateTime.Now - _lastUpdate;
            // For example, a query that finished 1.2 s ago means a cache miss returns null here
            // rather than re-running WMI.
            if (timeSinceLastUpdate.TotalSeconds < 2)
            {
                logger.DebugFormatted("Failed to find existing port name for device {0} and last update was {1} s ago", new object[] { device.DeviceName, timeSinceLastUpdate.TotalSeconds });
                return null;
            }

            var portResult = QuerySerialPortInfo(device, driverConfigurator, settings, logger, out var timer);
            if (!string.IsNullOrEmpty(portResult))
            {
                return portResult;
            }

            logger.DebugFormatted("No existing serial port for device '{0}' after {1} ms", new object[] {
                device.DeviceName, timer.ElapsedMilliseconds });

            return null;
        }

        /// <summary>
        /// Lists the ports of the virtual driver's connect group as a skip list, enumerates
        /// serial-class PnP entities through WMI, and builds one record per COM port. Skipped ports
        /// are removed, _lastUpdate is stamped, and the rest are merged into the cache. It returns
        /// the port of the last entity that matched the device, or null if none matched.
        /// </summary>
        private static string QuerySerialPortInfo(IConnectedDevice device, VirtualPortDriverConfigurator driverConfigurator, AppSettings settings, ILogger logger, out Stopwatch timer)
        {
            timer = Stopwatch.StartNew();
            var cacheUpdate = new Dictionary<string, SerialPortData>();
            string portName = null;
            string foundPortName = null;

            List<string> skipPorts = new List<string>();
            try
            {
                if (driverConfigurator != null && driverConfigurator.IsPresent())
                {
                    VirtualPortDriverConfigurator.PortInfo[] serialGroup = driverConfigurator.GetPortsInGroup(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid);
                    // For example, a group port with ComIndex 5 adds "COM5" to the skip list.
                    skipPorts.AddRange(serialGroup.Select(p => $"COM{p.ComIndex}"));
                }
                else
                {
                    logger.Info("Skipping virtual port check as driver is not present.");
                }
            }
            catch (Exception exc)
            {
                // A driver error does not stop the query; the skip list just stays empty or
                // partial.
                logger.Error("Error occurred while checking virtual port driver configuration for device discovery.",
                    exc);
            }

            int i = 0;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                using (ManagementObjectCollection objects = searcher.Get())
                {
                    foreach (var obj in objects)
                    {
                        try
                        {

                            i++;
                            // After 100 ms the progress of every remaining item is logged, as item
                            // i of the total count.
                            if (timer.ElapsedMilliseconds > 100)
                            {
                                logger.DebugFormatted("Took {0} ms to get {1} result {3}/{1} on {2}. ",
                                    timer.ElapsedMilliseconds, objects.Count, device.DeviceName, i);
                            }

                            using (ManagementObject o = (ManagementObject)obj)
                            {
                                var isBluetoothSerialCached = false;
                                portName = o.GetPropertyValue("Caption").ToString();

                                // The name is the text between the first "(" and the first ")" of
                                // the caption, so a caption ending in "(COM3)" yields "COM3".
                                // Without a "(" the DeviceID is used instead.
                                var indexOfFirstCOM = portName.IndexOf('(') + 1;
                                if (indexOfFirstCOM > 0)
                                {
                                    var indexOfLastCOM = portName.IndexOf(')') - indexOfFirstCOM;
                                    portName = portName.Substring(indexOfFirstCOM, indexOfLastCOM);
                                }
                                else
                                {
                                    portName = o.GetPropertyValue("DeviceID").ToString();
                                }
                                // This check is case-sensitive; entities without "COM" are dropped
                                // before any record is built.
                                if (!portName.Contains("COM"))
                                {
                                    portName = null;
                                    continue;
                                }

                                var devId = o.GetPropertyValue("PNPDeviceID").ToString();


                                var isBluetoothSerial = false;
                                // A PNP ID containing BTHENUM marks the port as Bluetooth.
                                // Otherwise a Name, Description or Caption containing "bluetooth"
                                // in any case does.
                                if (devId.Contains("BTHENUM"))
                                {
                                    isBluetoothSerial = true;
                                }
                                else
                                foreach (var p in o.Properties)
                                {
                                    if (p.Name == "Name" || p.Name == "Description" || p.Name == "Caption")
                                    {
                                        if (o.GetPropertyValue(p.Name).ToString().ToLower().Contains("bluetooth"))
                                        {
                                            isBluetoothSerial = true;
                                        }
                                    }
                                }

                                if (string.IsNullOrEmpty(portName) || !portName.ToUpperInvariant().Contains("COM"))
                                {
                                    logger.WarnFormatted("Port '{0}' was not a valid name on device {1}",
                                        new object[] { portName, device.DeviceName });
                                    continue;
                                }

                                var cacheItem = new SerialPortData()
                                {
                                    LastRefresh = DateTime.Now,
                                    PortName = portName,
                                    IsBluetoothSerial = isBluetoothSerial,
                                };

                                // A match means the PNP ID contains the device's address or name,
                                // or the port equals the device's last port. A match is also
                                // stored under the bare PNP ID, with an address taken from the
                                // device when possible.
                                if (devId.Contains(device.Address) || devId.Contains(device.DeviceName) ||
                                    portName == device.LastPortName)
                                {
                                    logger.DebugFormatted("Found existing port {2} for '{0}' after {1} ms",
                                        new object[] { device.DeviceName, timer.ElapsedMilliseconds, portName });
                                    cacheItem.Address = GetAddress(device, devId, portName);
                                    // Dictionary.Add throws on a duplicate key. The per-object
                                    // catch then logs it and skips this entity's "@port" entry as
                                    // well.
                                    cacheUpdate.Add(devId, cacheItem);
                                    // Overwritten on each match, so when several entities match,
                                    // the last one enumerated is returned.
                                    foundPortName = portName;
                                }

                                // Because cacheItem is a struct, the entry added above keeps its
                                // own Address. This second copy is computed without the device, so
                                // it holds the parsed Bluetooth address or the port name.
                                cacheItem.Address = GetAddress(null, devId, portName);
                                cacheUpdate.Add(devId + "@" + portName, cacheItem);

                                portName = null;

                            }
                        }
                        catch (Exception exception)
                        {
                            // A failing entity is logged and skipped, and enumeration continues
                            // with the next one.
                            logger.Error("An error occurred while discovering serial devices.", exception);
                        }
                    }
                }
            }

            // ToArray takes a snapshot so that entries can be removed from the dictionary inside
            // the loop.
            foreach (var kvp in cacheUpdate.ToArray())
            {
                if (skipPorts.Contains(kvp.Value.PortName))
                {
                    logger.Debug("Skipping port \"" + kvp.Value.PortName + "\" because it was in the skip list.");
                    cacheUpdate.Remove(kvp.Key);
                }
            }

            // Stamped even when nothing matched, which starts the 2-second throttle in
            // TryFindExistingPortName.
            _lastUpdate = DateTime.Now;
            UpdateSerialPortCache(cacheUpdate);
            return foundPortName;
        }

        /// <summary>
        /// Returns "COM" plus the digits that immediately follow the first "COM" in the path. For
        /// example, "X\\COM12&amp;Y" gives "COM12", while "COMA" gives "COM". It throws
        /// ArgumentException when the path contains no "COM".
        /// </summary>
        private static string GetPortNameFromObjectPath(string path)
        {
            var comIndex = path.IndexOf("COM", StringComparison.InvariantCulture);
            if (comIndex == -1)
            {
                throw new ArgumentException("Argument does not contain COM port name.", nameof(path));
            }

            var lastIndex = comIndex + 3;
            while (lastIndex < path.Length)
            {
                if (!char.IsDigit(path[lastIndex]))
                    break;
                lastIndex++;
            }
            return path.Substring(comIndex, lastIndex - comIndex);
        }

        /// <summary>
        /// Parses the address value from the native PNP Device Id.
        /// </summary>
        private static string GetAddress(IConnectedDevice device, string pnpId, string port)
        {
            // A device whose address is not a COM name keeps its own address.
            if (device != null && !device.Address.Contains("COM"))
                return device.Address;

            if (!string.IsNullOrWhiteSpace(pnpId) && pnpId.Contains("BTHENUM"))
            {
                // The 12 characters just before the first "_C" are taken. For example, if "_C"
                // starts at index 40, the characters at 28 through 39 are returned. When "_C" is
                // absent, start is -1 and this branch is skipped.
                var start = pnpId.IndexOf("_C", StringComparison.Ordinal);
                if (start - 12 >= 0 && pnpId.Length > 12)
                {
                    return pnpId.Substring(start - 12, 12);
                }

                // The fallback takes the 12 characters after the last "&". With no "&" at all,
                // start is -1 and the first 12 characters are taken, provided the ID is at least
                // 12 long.
                start = pnpId.LastIndexOf('&');

                if (pnpId.Length >= start + 1 + 12)
                {
                    return pnpId.Substring(start + 1, 12);
                }

                return null;
            }

            // For non-Bluetooth ports the port name itself serves as the address.
            return port;
        }

        /// <summary>
        /// Creates an empty cache on first use, which always reports a miss. Otherwise it returns
        /// the first entry whose key contains the device address, or whose Address equals it,
        /// provided it was refreshed less than 5 minutes ago. For example, a matching entry
        /// refreshed 6 minutes ago is skipped and the scan continues.
        /// </summary>
        private static bool TryGetPortNameFromCache(IConnectedDevice device, ILogger logger, out string portName)
        {
            lock (CacheLock)
            {
                if (_cachedSerialDevices == null)
                {
                    _cachedSerialDevices = new Dictionary<string, SerialPortData>();
                }
                else
                {
                    foreach (var kvp in _cachedSerialDevices)
                    {
                        if (!kvp.Key.Contains(device.Address) && kvp.Value.Address != device.Address)
                            continue;

                        var data = kvp.Value;
                        if (DateTime.Now - data.LastRefresh < TimeSpan.FromMinutes(5))
                        {
                            portName = data.PortName;
                            logger.DebugFormatted("Found existing port {1} in cache for '{0}'", device.DeviceName,
                                portName);
                            return true;
                        }
                    }
                }
            }

            portName = null;
            return false;
        }

        /// <summary>
        /// Merges query results into the cache, replacing an existing key only when the incoming
        /// record is newer. Nothing is removed here, so ports that have disappeared stay cached
        /// until RemoveFromCache drops them.
        /// </summary>
        private static void UpdateSerialPortCache(Dictionary<string, SerialPortData> devicesToCache)
        {
            lock (CacheLock)
            {
                if (_cachedSerialDevices == null)
                {
                    _cachedSerialDevices = new Dictionary<string, SerialPortData>();
                }

                foreach (var kvp in devicesToCache)
                {
                    if (_cachedSerialDevices.ContainsKey(kvp.Key))
                    {
                        if (kvp.Value.LastRefresh > _cachedSerialDevices[kvp.Key].LastRefresh)
                        {
                            _cachedSerialDevices[kvp.Key] = kvp.Value;
                        }
                    }
                    else
                    {
                        _cachedSerialDevices.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Used only to choose the exception type when enabling the Bluetooth serial service fails.
        /// </summary>
        public bool HasAdminPrivledges
        {
            get
            {
                var wi = WindowsIdentity.GetCurrent();
                var wp = new WindowsPrincipal(wi);
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Returns true at once for an already authenticated device, before any analytics event or
        /// Bluetooth call. Otherwise it sends a pairing request with the given PIN and returns the
        /// stack's result. A null PIN is the last attempt used by ConfigureBluetoothSerialPort.
        /// </summary>
        public override bool PairDevice(IConnectedDevice device, string pin)
        {
            _logger.InfoFormatted("Trying to pair '{0}' with pin {1}", new object[] { device.DeviceName, pin });
            if (device.IsAuthenticated)
            {
                return true;
            }

            var eventName = "Pair";
            var param = new Dictionary<string, string>();
            param.Add("device", device.DeviceName);
            param.Add("address", device.Address);
            param.Add("port", device.LastPortName);
            Analytics.TrackEvent(eventName, param);

            BluetoothAddress bluetoothAddress;
            var bluetoothDevice = device as BluetoothDevice;
            if (bluetoothDevice != null)
            {
                // A BluetoothDevice supplies its address directly. Any other device must have
                // Bluetooth address text, or an InvalidOperationException ends the whole PIN
                // sequence in the caller.
                bluetoothAddress = bluetoothDevice.DeviceInfo.DeviceAddress;
            }
            else if (!BluetoothAddress.TryParse(device.Address, out bluetoothAddress))
            {
                throw new InvalidOperationException("Invalid Bluetooth Address '" + device.Address + "'.");
            }

            var result = BluetoothSecurity.PairRequest(bluetoothAddress, pin);
            if (!result)
            {
                _logger.WarnFormatted("Failed to pair '{0}' with pin {1}", new object[] { device.DeviceName, pin });
            }
            else
            {
                _logger.DebugFormatted("Successfully paired to '{0}'", new object[] { device.DeviceName });
            }

            return result;
        }

        /// <summary>
        /// After the base class opens the connection, a Hemisphere receiver is set to disconnect on
        /// JDIFF timeout, gets the disconnect handler, and receives a new firmware configuration
        /// manager. DataProviderPortChanged undoes the handler and the manager when the port
        /// closes.
        /// </summary>
        public override ISerialGnssDataProvider OpenConnection(IConnectedDevice device)
        {
            var result = base.OpenConnection(device);

            if (_currentReceiver is HemisphereReceiver hemisphereReceiver)
            {
                hemisphereReceiver.DisconnectOnJDIFFTimeout = true;
                hemisphereReceiver.DisconnectedForJDIFFTimeout += OnDisconnectForJDIFFTimeout;
                _firmwareConfigurationManager = new FirmwareConfigurationManager(hemisphereReceiver, _settings, _logger);
            }

            if (_settings.EnableLocationDriver)
            {
                // The location driver is configured only when the setting is on, and only if a
                // configurator was supplied.
                _locationDriverConfigurator?.ConfigureForCurrentDevice(true);
            }
            return result;
        }

        /// <inheritdoc />
        protected override async Task BeginCheckForGeodeUpgrades(HemisphereReceiver hemisphereReceiver, IConnectedDevice device)
        {
            await base.BeginCheckForGeodeUpgrades(hemisphereReceiver, device);
            CheckForValidBluetoothModuleConfiguration(hemisphereReceiver);
        }

        /// <summary>
        /// Applies only to DF5r engines. The build command and then the MODEL config command are
        /// each sent, with one retry using a new command object, and two failures of either prompt
        /// the troubleshooter. Any exception is logged as a warning and not rethrown.
        /// </summary>
        private void CheckForValidBluetoothModuleConfiguration(HemisphereReceiver hemisphereReceiver)
        {
            try
            {
                if (hemisphereReceiver.InfoCommand.GpsEngine != GpsEngine.DF5r)
                {
                    return;
                }
#pragma warning disable
                var buildCommand = new BuildCommand() { FailSilently = true };
                if (!hemisphereReceiver.SendCommand(buildCommand, true).CompletedSuccessfully)
                {
                    buildCommand = new BuildCommand() { FailSilently = true };
                    if (!hemisphereReceiver.SendCommand(buildCommand, true).CompletedSuccessfully)
                    {
                        Logger.Info("Failed to get Bluetooth firmware Version. Prompting to run troubleshooter.");
                        ShowTroubleshooterPrompt(hemisphereReceiver);
                        return;
                    }
                }

                var bluetoothModelCmd = new ConfigCommand("MODEL") { FailSilently = true };
                if (!hemisphereReceiver.SendCommand(bluetoothModelCmd, true).CompletedSuccessfully)
                {
                    bluetoothModelCmd = new ConfigCommand("MODEL") { FailSilently = true };
                    if (!hemisphereReceiver.SendCommand(bluetoothModelCmd, true).CompletedSuccessfully)
                    {
                        Logger.Info("Failed to get Bluetooth firmware Model. Prompting to run troubleshooter.");
                        ShowTroubleshooterPrompt(hemisphereReceiver);
                        return;
                    }
                }
#pragma warning restore
                // A command that ran for some time yet returned no version or model also prompts.
                // One with zero elapsed time does not.
                if ((buildCommand.Elapsed > TimeSpan.Zero && buildCommand.Version == null) ||
                    (bluetoothModelCmd.Elapsed > TimeSpan.Zero && string.IsNullOrEmpty(bluetoothModelCmd.Value)))
                {
                    Logger.Info("Failed to get Bluetooth firmware information. Prompting to run troubleshooter.");
                    ShowTroubleshooterPrompt(hemisphereReceiver);
                }

            }
            catch (Exception e)
            {
                Logger.Warn("Failed to check if Bluetooth configuration is valid", e);
            }
        }

        private void ShowTroubleshooterPrompt(HemisphereReceiver receiver)
        {
            // No prompt is shown while the receiver is disabled. The action opens the
            // troubleshooter window.
            if(!receiver.IsEnabled) return;
            UserNotification.SendWarning("Bluetooth module not configured. This usually occurs after a failed firmware upgrade. Would you like to open the Troubleshooter?", "Bluetooth module not configured",
                UserNotificationAction.ForAction(() => { new GeodeTroubleshooterMessage().Show(); }, "Open Troubleshooter"),
                UserNotificationAction.NoOp("Cancel"));
        }

        private void OnDisconnectForJDIFFTimeout(object sender, EventArgs e)
        {
            // Falls back to the "unknown" resource when no current receiver or name is available.
            var name = ReceiverHost.Current?.ReceiverName ?? Core.Properties.Resources.Unknown;
            UserNotification.SendError($"Lost connection to {name}.", "Connection Lost");
        }

        /// <inheritdoc />
        protected override void DataProviderPortChanged(SerialPortChangedEventArgs args)
        {
            base.DataProviderPortChanged(args);
            if (!args.Port.IsOpen && _currentReceiver is HemisphereReceiver hemisphereReceiver)
            {
                hemisphereReceiver.DisconnectedForJDIFFTimeout -= OnDisconnectForJDIFFTimeout;
                _firmwareConfigurationManager?.Dispose();
                _firmwareConfigurationManager = null;
            }
        }

        /// <summary>
        /// Devices are equal when their names match, their device classes match, and either their
        /// addresses match or one of them was configured by COM port. For example, "COM4" and a
        /// Bluetooth address with the same name and class count as equal.
        /// </summary>
        public override bool AreDevicesEqual(IConnectedDevice device1, IConnectedDevice device2)
        {
            var isConfigured = IsPreviouslyConfiguredDevice(device1) || IsPreviouslyConfiguredDevice(device2);
            if (device1.DeviceName == device2.DeviceName
                && (isConfigured ||
                    device1.Address == device2.Address))
            {
                return device1.DeviceClass == device2.DeviceClass;
            }

            return false;
        }

        private bool IsPreviouslyConfiguredDevice(IConnectedDevice device1)
        {
            return device1.Address != null && device1.Address.Contains("COM") &&
                   !device1.Address.Contains("@"); //indicates this device was formerly bluetooth.
        }
        /// <summary>
        /// Created in OpenConnection for Hemisphere receivers, and disposed and cleared in
        /// DataProviderPortChanged when the port closes.
        /// </summary>
        private FirmwareConfigurationManager _firmwareConfigurationManager;
    }
}
