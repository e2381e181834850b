namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    using System;

    /// <summary>
    /// Occurs when the firmware's hardware doesn't match the receivers hardware.
    /// </summary>
    public class IncompatibleFirmwareException : Exception
    {
        /// <summary>
        /// Initializes a new instance of <see cref="IncompatibleFirmwareException"/>.
        /// </summary>
        public IncompatibleFirmwareException()
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="IncompatibleFirmwareException"/>.
        /// </summary>
        /// <param name="message"><see cref="string"/>.</param>
        public IncompatibleFirmwareException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="IncompatibleFirmwareException"/>.
        /// </summary>
        /// <param name="message"><see cref="string"/>.</param>
        /// <param name="innerException"><see cref="Exception"/>.</param>
        public IncompatibleFirmwareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
