/*
 * Adapts an ISerialPort to the data provider interface. Enable hooks the port's error and pin
 * events, opens the port with OnData as the read callback and reports the new state; Disable
 * unhooks the same events and closes the port. Each chunk is forwarded with the time since the
 * previous chunk, measured by a stopwatch that restarts on Enable and on every chunk. ToString
 * gives "port@baud".
 */
using System;
using System.Diagnostics;
using LorroMex.IO.Ports;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Delivers the bytes read from a serial port as <see cref="DataReceived"/> events and writes
    /// commands to it.
    /// </summary>
    public class SerialPortGnssDataProvider : ISerialGnssDataProvider, IDisposable
    {
        /// <summary>
        /// Read and then restarted in OnData, so the first chunk's gap counts from Enable.
        /// </summary>
        private readonly Stopwatch _sinceLastData = new Stopwatch();

        public SerialPortGnssDataProvider(ISerialPort serialPort, bool isBlueTooth)
        {
            SerialPort = serialPort;
            IsBlueTooth = isBlueTooth;
        }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;
        public event EventHandler<GnssDeviceErrorEventArgs> Error;
        public event EventHandler<bool> IsEnabledChanged;
        public event EventHandler PulseReceived;

        public int BaudRate => SerialPort.BaudRate;

        public bool IsBlueTooth { get; }

        public bool IsEnabled => SerialPort.IsOpen;

        public string PortName => SerialPort.PortName;

        public ISerialPort SerialPort { get; }

        public void Enable()
        {
            SerialPort.ErrorReceived += OnErrorReceived;
            SerialPort.PinChanged += OnPinChanged;
            _sinceLastData.Restart();
            SerialPort.Enable(OnData);
            // IsEnabled reads SerialPort.IsOpen, so the event carries the port's actual state
            // after Enable, not an assumed true.
            IsEnabledChanged?.Invoke(this, IsEnabled);
        }

        public void Disable()
        {
            SerialPort.ErrorReceived -= OnErrorReceived;
            SerialPort.PinChanged -= OnPinChanged;
            SerialPort.Disable();
            IsEnabledChanged?.Invoke(this, IsEnabled);
        }

        public void Dispose()
        {
            // Disables only an open port, so disposing a closed provider does nothing.
            if (IsEnabled)
            {
                Disable();
            }
        }

        public void SendCommand(byte[] data)
        {
            SerialPort.Write(data);
        }

        public void SendCommand(string text)
        {
            SerialPort.Write(text);
        }

        public override string ToString()
        {
            return SerialPort.PortName + "@" + SerialPort.BaudRate;
        }

        private void OnData(byte[] data)
        {
            var elapsed = _sinceLastData.Elapsed;
            _sinceLastData.Restart();
            DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(data, elapsed));
        }

        private void OnErrorReceived(object sender, SerialPortErrorReceivedEventArgs e)
        {
            // The port's error type becomes the IOException message.
            Error?.Invoke(this, new GnssDeviceErrorEventArgs(new System.IO.IOException(e.EventType.ToString()), false));
        }

        private void OnPinChanged(object sender, SerialPortPinChangedEventArgs e)
        {
            // Any pin change raises PulseReceived with no pin details.
            PulseReceived?.Invoke(this, EventArgs.Empty);
        }
    }
}
