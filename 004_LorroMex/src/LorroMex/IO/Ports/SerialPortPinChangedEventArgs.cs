using System;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Tells that a pin changed; no handler reads which one or the pin states, so they are not kept.
    /// </summary>
    public class SerialPortPinChangedEventArgs : EventArgs
    {
        public SerialPortPinChangedEventArgs(SerialPinChange eventType, bool cdHolding, bool ctsHolding, bool dsrHolding)
        {
        }
    }
}
