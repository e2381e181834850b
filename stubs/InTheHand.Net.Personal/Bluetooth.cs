// Stand-in for 32feet.NET (InTheHand.Net.Personal), which no served registry has. There is no
// Bluetooth radio here: the stack is an in-memory list of remote devices (BluetoothStack.Add puts
// one in range), pairing and the serial-port service are recorded on them, and connecting fails
// as it does without a radio. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        public BluetoothAddress(ulong value)
        {
            _value = value & 0xFFFFFFFFFFFF;
        }

        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var hex = text.Replace(":", string.Empty).Replace("-", string.Empty).Trim();
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            address = new BluetoothAddress(value);
            return true;
        }

        public static BluetoothAddress Parse(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (!TryParse(text, out var address)) throw new FormatException("Invalid Bluetooth address '" + text + "'.");
            return address;
        }

        public override bool Equals(object obj) => obj is BluetoothAddress other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString("X12", CultureInfo.InvariantCulture);
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid(0x00001101, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
    }

    public enum DeviceClass
    {
        Miscellaneous = 0,
    }

    public class ClassOfDevice
    {
        public ClassOfDevice(DeviceClass device)
        {
            Device = device;
        }

        public DeviceClass Device { get; }
    }

    public enum BluetoothAuthenticationMethod
    {
        Legacy = 1,
        OutOfBand,
        NumericComparison,
        PasskeyNotification,
        Passkey,
    }

    public enum BluetoothAuthenticationRequirements
    {
        MITMProtectionNotRequired = 0,
    }

    /// <summary>
    /// The devices in range of the stand-in radio, by address.
    /// </summary>
    public static class BluetoothStack
    {
        internal static readonly Dictionary<BluetoothAddress, BluetoothDeviceInfo> Devices = new Dictionary<BluetoothAddress, BluetoothDeviceInfo>();

        public static void Add(BluetoothAddress address, string name, string pin)
        {
            lock (Devices) Devices[address] = new BluetoothDeviceInfo(address) { DeviceName = name, Pin = pin };
        }

        internal static BluetoothDeviceInfo Find(BluetoothAddress address)
        {
            lock (Devices) return address != null && Devices.TryGetValue(address, out var info) ? info : null;
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairs when the device is in range and the PIN is its own; a null PIN (secure simple
        /// pairing) pairs when the open authentication handler confirms.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            var info = BluetoothStack.Find(device);
            if (info == null) return false;
            bool accepted = pin != null
                ? pin == info.Pin
                : BluetoothWin32Authentication.Ask(info, BluetoothAuthenticationMethod.NumericComparison);
            if (accepted) info.Authenticated = true;
            return accepted;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            var info = BluetoothStack.Find(device);
            if (info == null || !info.Authenticated) return false;
            info.Authenticated = false;
            info.Services.Clear();
            return true;
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        internal BluetoothWin32AuthenticationEventArgs(BluetoothDeviceInfo device, BluetoothAuthenticationMethod method)
        {
            Device = device;
            AuthenticationMethod = method;
        }

        public BluetoothDeviceInfo Device { get; }

        public BluetoothAuthenticationMethod AuthenticationMethod { get; }

        public BluetoothAuthenticationRequirements IoCapability => BluetoothAuthenticationRequirements.MITMProtectionNotRequired;

        public string Pin { get; set; }

        public bool? Confirm { get; set; }

        public string NumberOrPasskeyAsString => null;
    }

    public sealed class BluetoothWin32Authentication : IDisposable
    {
        private static readonly List<EventHandler<BluetoothWin32AuthenticationEventArgs>> Handlers = new List<EventHandler<BluetoothWin32AuthenticationEventArgs>>();
        private readonly EventHandler<BluetoothWin32AuthenticationEventArgs> _handler;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            _handler = handler;
            lock (Handlers) Handlers.Add(handler);
        }

        internal static bool Ask(BluetoothDeviceInfo device, BluetoothAuthenticationMethod method)
        {
            EventHandler<BluetoothWin32AuthenticationEventArgs>[] handlers;
            lock (Handlers) handlers = Handlers.ToArray();
            foreach (var handler in handlers)
            {
                var args = new BluetoothWin32AuthenticationEventArgs(device, method);
                handler(null, args);
                if (args.Confirm == true) return true;
            }
            return false;
        }

        public void Dispose()
        {
            lock (Handlers) Handlers.Remove(_handler);
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal readonly List<Guid> Services = new List<Guid>();

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            DeviceName = address?.ToString();
            Refresh();
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; internal set; }

        internal string Pin { get; set; }

        public bool Authenticated { get; internal set; }

        public bool Connected => false;

        public DateTime LastSeen { get; private set; }

        public DateTime LastUsed { get; private set; }

        public ClassOfDevice ClassOfDevice => new ClassOfDevice(DeviceClass.Miscellaneous);

        public Guid[] InstalledServices
        {
            get { lock (Services) return Services.ToArray(); }
        }

        /// <summary>
        /// Reads the device's state again from the stack.
        /// </summary>
        public void Refresh()
        {
            var known = BluetoothStack.Find(DeviceAddress);
            if (known == null || known == this) return;
            DeviceName = known.DeviceName;
            Pin = known.Pin;
            Authenticated = known.Authenticated;
            LastSeen = DateTime.Now;
            lock (Services)
            {
                Services.Clear();
                Services.AddRange(known.InstalledServices);
            }
        }

        public void SetServiceState(Guid service, bool state, bool throwOnError)
        {
            var known = BluetoothStack.Find(DeviceAddress) ?? this;
            if (state && !known.Authenticated)
            {
                if (throwOnError) throw new System.ComponentModel.Win32Exception(1168, "The device is not paired.");
                return;
            }
            foreach (var info in new[] { known, this }.Distinct())
            {
                lock (info.Services)
                {
                    info.Services.Remove(service);
                    if (state) info.Services.Add(service);
                }
            }
            LastUsed = DateTime.Now;
        }
    }

    public class BluetoothClient : IDisposable
    {
        public bool Connected => false;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            lock (BluetoothStack.Devices) return BluetoothStack.Devices.Keys.Select(a => new BluetoothDeviceInfo(a)).ToArray();
        }

        /// <summary>
        /// There is no radio to open an RFCOMM channel on.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public NetworkStream GetStream()
        {
            throw new InvalidOperationException("The client is not connected.");
        }

        public void Dispose()
        {
        }
    }
}
