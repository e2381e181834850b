using System;

namespace LorroMex.IO.Ports
{
    public class SerialPortChangedEventArgs : EventArgs
    {
        public SerialPortChangedEventArgs(ISerialPort port, SerialPortChangedEventType eventType, bool isError)
        {
            Port = port;
            EventType = eventType;
            IsError = isError;
        }

        public ISerialPort Port { get; }

        public SerialPortChangedEventType EventType { get; }

        /// <summary>
        /// Whether the change was caused by an error on the port.
        /// </summary>
        public bool IsError { get; }
    }
}
