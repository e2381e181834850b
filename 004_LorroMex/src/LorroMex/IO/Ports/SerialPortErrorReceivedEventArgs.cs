/*
 * Carries the SerialError flags of one error event raised by a serial port.
 */
using System;

namespace LorroMex.IO.Ports
{
    public class SerialPortErrorReceivedEventArgs : EventArgs
    {
        public SerialPortErrorReceivedEventArgs(SerialError eventType)
        {
            EventType = eventType;
        }

        public SerialError EventType { get; }
    }
}
