using System;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Pin changes. The values are Windows' EV_* communication event bits, so a driver's event
    /// mask casts straight to this type.
    /// </summary>
    [Flags]
    public enum SerialPinChange
    {
        CtsChanged = 0x8,
        DsrChanged = 0x10,
        CDChanged = 0x20,
        Break = 0x40,
        Ring = 0x100
    }
}
