using System;

namespace LorroMex.IO.Ports
{
    public class SerialPortChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the port is kept: no handler reads the event type or the error flag.
        /// </summary>
        public SerialPortChangedEventArgs(ISerialPort port, SerialPortChangedEventType eventType, bool isError)
        {
            Port = port;
        }

        public ISerialPort Port { get; }
    }
}
