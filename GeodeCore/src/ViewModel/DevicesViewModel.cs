using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Model;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Navigation message for the devices screen.
    /// </summary>
    public class DevicesMessage : ScreenChangeMessage<DevicesViewModel>
    {
        public DevicesMessage() : base(ViewContext.CleanOnMain)
        {
        }
    }

    /// <summary>
    /// Finds receivers on the serial ports and over Bluetooth, connects the one chosen, and unpairs
    /// or repairs Bluetooth devices. The device manager's calls block, so they run off the UI
    /// thread; what fails is told to the user.
    /// </summary>
    public class DevicesViewModel : ScreenViewModel<DevicesMessage>, ITitledScreenViewModel
    {
        private readonly IDeviceManager _deviceManager;
        private readonly IApplication _application;
        private readonly ILogger _logger;
        private bool _isSearching;

        public DevicesViewModel(IDeviceManager deviceManager, IApplication application, ILogger logger)
        {
            _deviceManager = deviceManager;
            _application = application;
            _logger = logger;
            SearchCommand = new RelayCommand(() => Search(), () => !IsSearching);
            StopCommand = new RelayCommand(deviceManager.AbortPendingDiscoveries, () => IsSearching);
            ConnectCommand = new RelayCommand<ConnectedDeviceViewModel>(device => Connect(device), device => device != null);
            UnpairCommand = new RelayCommand<ConnectedDeviceViewModel>(device => Unpair(device), IsBluetooth);
            RepairCommand = new RelayCommand<ConnectedDeviceViewModel>(device => Repair(device), IsBluetooth);
            deviceManager.SerialDeviceDetected += OnSerialDeviceDetected;
        }

        public string Title => "Devices";

        public ObservableCollection<ConnectedDeviceViewModel> Devices { get; } = new ObservableCollection<ConnectedDeviceViewModel>();

        public bool IsSearching
        {
            get => _isSearching;
            private set
            {
                Set(ref _isSearching, value);
                SearchCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand SearchCommand { get; }

        public RelayCommand StopCommand { get; }

        public RelayCommand<ConnectedDeviceViewModel> ConnectCommand { get; }

        public RelayCommand<ConnectedDeviceViewModel> UnpairCommand { get; }

        public RelayCommand<ConnectedDeviceViewModel> RepairCommand { get; }

        /// <summary>
        /// Runs the serial and the Bluetooth discovery side by side; serial devices are listed as
        /// their receivers are detected, the rest when each discovery ends.
        /// </summary>
        public async Task Search()
        {
            IsSearching = true;
            Devices.Clear();
            var serial = Task.Run(() => _deviceManager.DiscoverSerialDevices());
            var bluetooth = Task.Run(() => _deviceManager.DiscoverBluetoothDevices());
            await List(serial, "serial");
            await List(bluetooth, "Bluetooth");
            IsSearching = false;
        }

        /// <summary>
        /// A Bluetooth device is paired and given its port first; the receiver detected on the port
        /// becomes the current one.
        /// </summary>
        public Task Connect(ConnectedDeviceViewModel device)
        {
            return Run(() =>
            {
                if (IsBluetooth(device))
                    device.LastPortName = _deviceManager.ConfigureBluetoothSerialPort(device);
                if (_deviceManager.OpenConnection(device) == null)
                    UserNotification.SendError($"No receiver answered on {device.LastPortName}.", "Connection Failed");
            }, "Connection Failed");
        }

        /// <summary>
        /// Removes the device's serial port, then its pairing.
        /// </summary>
        public Task Unpair(ConnectedDeviceViewModel device)
        {
            return Run(() =>
            {
                if (!_deviceManager.Unpair(device, true))
                    UserNotification.SendError($"{device.DeviceName} could not be unpaired.", "Unpair Failed");
                _application.BeginInvokeOnUI(device.Refresh);
            }, "Unpair Failed");
        }

        /// <summary>
        /// Unpairs the device, pairs it again and gives it a new port; the repaired device takes
        /// its place in the list.
        /// </summary>
        public Task Repair(ConnectedDeviceViewModel device)
        {
            return Run(() =>
            {
                var repaired = _deviceManager.Repair(device);
                if (repaired == null)
                    UserNotification.SendError($"{device.DeviceName} could not be repaired.", "Repair Failed");
                else
                    _application.BeginInvokeOnUI(() => Devices[Devices.IndexOf(device)] = new ConnectedDeviceViewModel(repaired));
            }, "Repair Failed");
        }

        public override void Cleanup()
        {
            _deviceManager.SerialDeviceDetected -= OnSerialDeviceDetected;
            base.Cleanup();
        }

        private static bool IsBluetooth(ConnectedDeviceViewModel device)
        {
            return device != null && device.DeviceClass != DeviceClass.Serial;
        }

        private async Task List(Task<IList<IConnectedDevice>> discovery, string kind)
        {
            try
            {
                foreach (var device in await discovery)
                    Add(device);
            }
            catch (Exception e)
            {
                _logger.Error($"The {kind} discovery failed.", e);
                ToastNotification.SendError($"The {kind} search failed: {e.Message}", "Search Failed");
            }
        }

        private void OnSerialDeviceDetected(object sender, IConnectedDevice device)
        {
            Add(device);
        }

        /// <summary>
        /// A device found by both the detection event and the discovery's result is listed once.
        /// </summary>
        private void Add(IConnectedDevice device)
        {
            _application.BeginInvokeOnUI(() =>
            {
                if (!Devices.Any(listed => _deviceManager.AreDevicesEqual(listed, device)))
                    Devices.Add(new ConnectedDeviceViewModel(device));
            });
        }

        private Task Run(Action action, string failureTitle)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    _logger.Error(failureTitle, e);
                    UserNotification.SendError(e.Message, failureTitle);
                }
            });
        }
    }
}
