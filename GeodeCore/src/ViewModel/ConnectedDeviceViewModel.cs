/*
 * Presents a connected device to bindings, reading every value through from the wrapped device
 * rather than copying it. Bindings only learn of a change when one is raised here: setting
 * LastPortName raises its own change, and Refresh re-reads the device before announcing that all
 * properties changed.
 */
using System;
using GalaSoft.MvvmLight;
using Geode.Core.Model;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// A device as lists show it; everything is read from the device it wraps.
    /// </summary>
    public class ConnectedDeviceViewModel : ObservableObject, IConnectedDevice
    {
        public ConnectedDeviceViewModel(IConnectedDevice device)
        {
            Device = device;
        }

        public IConnectedDevice Device { get; }

        public string DeviceName => Device.DeviceName;

        public DateTime LastUsed => Device.LastUsed;

        public string LastPortName
        {
            get => Device.LastPortName;
            set
            {
                Device.LastPortName = value;
                // Raised after the device is written, so a binding that reads back gets the new
                // port name.
                RaisePropertyChanged();
            }
        }

        public bool IsAuthenticated => Device.IsAuthenticated;

        public bool IsConnected => Device.IsConnected;

        public DeviceClass DeviceClass => Device.DeviceClass;

        public string Address => Device.Address;

        public int BaudRate => Device.BaudRate;

        public DateTime LastSeen => Device.LastSeen;

        public string FindPortName()
        {
            return Device.FindPortName();
        }

        /// <summary>
        /// Reads the device again and tells the bindings.
        /// </summary>
        public void Refresh()
        {
            Device.Refresh();
            // An empty property name tells bindings that every property may have changed, and it
            // follows Device.Refresh so they read the refreshed values.
            RaisePropertyChanged(string.Empty);
        }
    }
}
