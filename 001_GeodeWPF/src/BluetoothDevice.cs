/*
 * Wraps a BluetoothDeviceInfo as an IConnectedDevice and reads its name, address, state and class
 * straight from the wrapped object. The serial port name is not read from the device. FindPortName
 * asks DeviceManager for it, using services resolved from App.Ioc on each call. It caches the
 * answer in LastPortName and logs whether the name was found for the first time, changed or stayed
 * the same.
 */
using System;
using System.Diagnostics;
using Geode.Core.Model;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using LorroMex.Logging;

namespace Geode.WPF
{
    public class BluetoothDevice : IConnectedDevice
    {
        private readonly BluetoothDeviceInfo _bluetoothDeviceInfo;
        private readonly ILogger _logger;

        public BluetoothDevice(BluetoothDeviceInfo bluetoothDeviceInfo, ILogger logger)
        {
            _bluetoothDeviceInfo = bluetoothDeviceInfo;
            _logger = logger;
            // Default serial speed; callers may overwrite it through the setter.
            BaudRate = 115200;
        }

        public void UpdateLastPortName()
        {
            var timer = Stopwatch.StartNew();
            var portName = DeviceManager.TryFindExistingPortName(this,
                App.Ioc.Get<VirtualPortDriverConfigurator>(), App.Ioc.Get<AppSettings>(), _logger);
            // There are three cases: no cached name yet, a different name found, or the same name.
            // An empty lookup result while a name is cached counts as a change and replaces the
            // cached name.
            if (string.IsNullOrWhiteSpace(LastPortName))
            {
                _logger.DebugFormatted("Found existing port {0} for device {1} after {2} ms", portName, 
                    DeviceName, timer.ElapsedMilliseconds);
                LastPortName = portName;
            }
            else if (portName != LastPortName)
            {
                _logger.WarnFormatted("Port name appears to have changed from {0} to {1} on device {2}"
                    , LastPortName, portName, DeviceName);
                LastPortName = portName;
            }
            else
            {
                _logger.DebugFormatted("Port name {0} still exists on {1}", LastPortName, DeviceName);
            }
        }

        internal BluetoothDeviceInfo DeviceInfo => _bluetoothDeviceInfo;
        public string DeviceName => _bluetoothDeviceInfo.DeviceName;
        public bool IsAuthenticated => _bluetoothDeviceInfo.Authenticated;
        public bool IsConnected => _bluetoothDeviceInfo.Connected;

        public DateTime LastUsed => _bluetoothDeviceInfo.LastUsed;
        public string Address => _bluetoothDeviceInfo.DeviceAddress?.ToString();

        /// <summary>
        /// The device's class code is cast directly to DeviceClass; a missing ClassOfDevice reports
        /// Miscellaneous.
        /// </summary>
        public DeviceClass DeviceClass => _bluetoothDeviceInfo.ClassOfDevice != null
            ? (DeviceClass)_bluetoothDeviceInfo.ClassOfDevice.Device
            : DeviceClass.Miscellaneous;

        public int BaudRate { get; set; }
        public DateTime LastSeen => _bluetoothDeviceInfo.LastSeen;
        public string FindPortName()
        {
            UpdateLastPortName();
            return LastPortName;
        }

        public string LastPortName { get; set; }

        public void Refresh()
        {
            _bluetoothDeviceInfo.Refresh();
        }
    }
}
