/*
 * Carries which pins changed in one event, as SerialPinChange flags. Alongside them are the
 * carrier-detect, clear-to-send and data-set-ready states passed to the constructor.
 */
using System;

namespace LorroMex.IO.Ports
{
    public class SerialPortPinChangedEventArgs : EventArgs
    {
        public SerialPortPinChangedEventArgs(SerialPinChange eventType, bool cdHolding, bool ctsHolding, bool dsrHolding)
        {
            EventType = eventType;
            CDHolding = cdHolding;
            CtsHolding = ctsHolding;
            DsrHolding = dsrHolding;
        }

        public SerialPinChange EventType { get; }

        public bool CDHolding { get; }

        public bool CtsHolding { get; }

        public bool DsrHolding { get; }
    }
}
