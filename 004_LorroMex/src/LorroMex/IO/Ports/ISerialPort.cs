using System;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// A serial port that pushes what it reads to a callback once enabled.
    /// </summary>
    public interface ISerialPort : IDisposable
    {
        event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

        event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

        event EventHandler<SerialPortChangedEventArgs> PortChanged;

        int BaudRate { get; set; }

        bool BreakState { get; }

        bool CDHolding { get; }

        bool IsOpen { get; }

        string PortName { get; set; }

        /// <summary>
        /// Opens the port; the callback receives each block of bytes read.
        /// </summary>
        void Enable(Action<byte[]> callback);

        /// <summary>
        /// Closes the port.
        /// </summary>
        void Disable();

        void Write(byte[] data);

        void Write(string text);

        void WriteLine(string data);
    }
}
