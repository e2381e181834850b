using System;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Serial errors. The values are Windows' CE_* communication error bits, so a driver's error
    /// mask casts straight to this type.
    /// </summary>
    [Flags]
    public enum SerialError
    {
        RXOver = 0x1,
        Overrun = 0x2,
        RXParity = 0x4,
        Frame = 0x8,
        TXFull = 0x100,
        /// <summary>
        /// A read from the port failed.
        /// </summary>
        ReadFail = 0x10000
    }
}
