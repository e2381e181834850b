using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Geode.Core.Model;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using LorroMex.IO.Ports;
using LorroMex.Logging;

namespace Geode.Core
{
    public interface ISmartSerialPortProvider
    {
        /// <summary>
        /// A port by name; allowVirtualization false keeps the virtual port driver out of it.
        /// </summary>
        ISerialPort GetPort(string portName, bool allowVirtualization = true);
    }

    public interface IUBloxSerialPortProvider : ISerialPortProvider
    {
    }

    /// <summary>
    /// Connects a device: its port from the smart provider, the receiver detected on it by the
    /// receiver host; a platform adds discovery and pairing.
    /// </summary>
    public abstract class DeviceManagerBase : IDeviceManager
    {
        protected readonly AppSettings _settings;
        protected IGnssReceiver _currentReceiver;

        protected DeviceManagerBase(ISmartSerialPortProvider serialPortProvider, IGnssReceiverHost receiverHost, ILogger logger, AppSettings settings)
        {
            SerialPortProvider = serialPortProvider;
            ReceiverHost = receiverHost;
            Logger = logger;
            _settings = settings;
        }

        public event EventHandler<IConnectedDevice> SerialDeviceDetected;

        public IGnssReceiverHost ReceiverHost { get; }

        protected ISmartSerialPortProvider SerialPortProvider { get; }

        protected ILogger Logger { get; }

        public abstract IList<string> GetSerialPortNames();

        public abstract bool? IsBluetoothSerial(string portName);

        public abstract void SetupConnectedDevice(IConnectedDevice device);

        public abstract bool Unpair(IConnectedDevice device, bool removePort = false);

        public abstract IDeviceInfo Repair(IConnectedDevice device);

        public abstract void AbortPendingDiscoveries();

        public abstract IList<IConnectedDevice> DiscoverSerialDevices();

        public abstract Task<IList<IConnectedDevice>> DiscoverBluetoothDevices();

        public abstract string ConfigureBluetoothSerialPort(IConnectedDevice device);

        public abstract bool PairDevice(IConnectedDevice device, string pin);

        public abstract bool AreDevicesEqual(IConnectedDevice device1, IConnectedDevice device2);

        /// <summary>
        /// Sets the device up, opens its port at its baud rate and detects the receiver, which
        /// becomes the host's current one. Null when no receiver answers; the port is closed again.
        /// </summary>
        public virtual ISerialGnssDataProvider OpenConnection(IConnectedDevice device)
        {
            var portName = device.LastPortName ?? device.FindPortName();
            Logger.InfoFormatted("Opening connection to {0} on {1}", device.DeviceName, portName);
            SetupConnectedDevice(device);

            var port = SerialPortProvider.GetPort(portName);
            if (device.BaudRate > 0)
                port.BaudRate = device.BaudRate;
            port.PortChanged += OnPortChanged;
            var provider = new SerialPortGnssDataProvider(port, device.DeviceClass != DeviceClass.Serial);

            _currentReceiver = ReceiverHost.DetectReceiverType(provider, true, device.DeviceName);
            if (_currentReceiver == null)
            {
                Logger.WarnFormatted("No receiver detected on {0}", portName);
                port.PortChanged -= OnPortChanged;
                provider.Disable();
                provider.Dispose();
                return null;
            }

            if (_currentReceiver is GnssReceiver receiver)
                receiver.BaudRateChanged += (_, rate) => Reopen(receiver, port, provider, rate);

            if (_currentReceiver is HemisphereReceiver hemisphereReceiver)
                Task.Run(() => BeginCheckForGeodeUpgrades(hemisphereReceiver, device));

            return provider;
        }

        /// <summary>
        /// The receiver left its port for a new baud rate: the port is opened again at that rate,
        /// and the receiver detected on it. The watch on the port pauses meanwhile, so the
        /// connection is not taken for lost.
        /// </summary>
        private void Reopen(GnssReceiver receiver, ISerialPort port, SerialPortGnssDataProvider provider, int rate)
        {
            Logger.InfoFormatted("Reopening {0} at {1} baud", port.PortName, rate);
            port.PortChanged -= OnPortChanged;
            provider.Disable();
            port.BaudRate = rate;
            port.PortChanged += OnPortChanged;
            if (receiver.Detect(provider) != DetectionResult.Success)
                Logger.WarnFormatted("No receiver detected on {0} at {1} baud", port.PortName, rate);
        }

        protected void RaiseSerialDeviceDetected(IConnectedDevice device)
        {
            SerialDeviceDetected?.Invoke(this, device);
        }

        /// <summary>
        /// Runs off the connecting thread once a Hemisphere receiver is connected.
        /// </summary>
        protected virtual Task BeginCheckForGeodeUpgrades(HemisphereReceiver hemisphereReceiver, IConnectedDevice device)
        {
            Logger.InfoFormatted("Connected to {0} on {1}", hemisphereReceiver.ReceiverName, device.LastPortName);
            return Task.CompletedTask;
        }

        protected virtual void DataProviderPortChanged(SerialPortChangedEventArgs args)
        {
            Logger.InfoFormatted("Port {0} is {1}", args.Port.PortName, args.Port.IsOpen ? "open" : "closed");
            if (!args.Port.IsOpen)
                args.Port.PortChanged -= OnPortChanged;
        }

        private void OnPortChanged(object sender, SerialPortChangedEventArgs args)
        {
            DataProviderPortChanged(args);
        }
    }

    /// <summary>
    /// A device set up again by the device manager, reached through its serial port.
    /// </summary>
    public class SerialPortConnectedDevice : IDeviceInfo
    {
        private readonly IDeviceManager _deviceManager;
        private readonly ILogger _logger;

        public SerialPortConnectedDevice(IDeviceManager deviceManager, IConnectedDevice device, ILogger logger)
        {
            _deviceManager = deviceManager;
            Device = device;
            _logger = logger;
        }

        public IConnectedDevice Device { get; }

        public string DeviceName => Device.DeviceName;

        public DateTime LastUsed => Device.LastUsed;

        public string LastPortName
        {
            get => Device.LastPortName;
            set => Device.LastPortName = value;
        }

        public bool IsAuthenticated => Device.IsAuthenticated;

        public bool IsConnected => Device.IsConnected;

        public DeviceClass DeviceClass => Device.DeviceClass;

        public string Address => Device.Address;

        public int BaudRate => Device.BaudRate;

        public DateTime LastSeen => Device.LastSeen;

        /// <summary>
        /// A device whose port is gone gets one configured again.
        /// </summary>
        public string FindPortName()
        {
            var portName = Device.FindPortName();
            if (!string.IsNullOrEmpty(portName)) return portName;
            _logger.InfoFormatted("No port found for {0}; configuring one", DeviceName);
            return LastPortName = _deviceManager.ConfigureBluetoothSerialPort(Device);
        }

        public void Refresh()
        {
            Device.Refresh();
        }
    }
}
