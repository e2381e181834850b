/*
 * Holds what is known about the firmware on a receiver's Bluetooth module (GPS engine, hardware,
 * model number, serial number, version) and gives the shared ways to fill it in. Model and serial
 * count as known only when they are non-empty and differ from the default values below. Each
 * populate method fetches only what is still unknown, so the methods can run one after another
 * without overwriting good values. Subclasses supply the version-specific steps: checking
 * configuration, reconfiguring, entering the bootloader and reading over the Bluetooth bridge.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;
using System;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    public abstract class InstalledFirmwareBase : IInstalledFirmware
    {
        /// <summary>
        /// Values that the validity checks here and in subclasses treat as "not set";
        /// DefaultDeviceName and DefaultSerialNumber hold the same text.
        /// </summary>
        public const string DefaultDeviceName = "Amp'ed Up!";
        public const string DefaultModelNumber = "Demo";
        public const string DefaultSerialNumber = "Amp'ed Up!";
        /// <summary>
        /// Used only by PopulateInfoViaExternalSourceAsync, to look up hardware info by the
        /// receiver's serial number.
        /// </summary>
        private readonly IGeodeHardwareInfoRetriever _externalInfoRetriever;

        protected InstalledFirmwareBase(GnssReceiver receiver, IGeodeHardwareInfoRetriever externalInfoRetriever, ILogger logger)
        {
            _externalInfoRetriever = externalInfoRetriever;
            Receiver = receiver;
            Logger = logger;
        }

        public GpsEngine GpsEngine { get; protected set; }
        public BluetoothHardwareVersion Hardware { get; protected set; }
        protected ILogger Logger { get; }
        public string ModelNumber { get; set; }
        protected GnssReceiver Receiver { get; }
        public string SerialNumber { get; set; }
        public Version Version { get; protected set; }

        public abstract Task EnterBootloaderAsync();

        protected bool IsModelNumberValid()
        {
            return !string.IsNullOrEmpty(ModelNumber) && ModelNumber != DefaultModelNumber;
        }

        public virtual bool IsReadyToReconfigure()
        {
            return IsModelNumberValid() && IsSerialNumberValid();
        }

        public abstract Task<bool> IsConfiguredAsync();

        protected bool IsSerialNumberValid()
        {
            return !string.IsNullOrEmpty(SerialNumber) && SerialNumber != DefaultSerialNumber;
        }

        /// <summary>
        /// Asks the receiver directly: the GPS engine only while it is still None, and the model
        /// number only while it is invalid. Both commands are sent synchronously and a failed
        /// command leaves the property unchanged, so the returned task is already complete. Serial
        /// number and hardware are not set here.
        /// </summary>
        public virtual Task PopulateInfoAsync()
        {
            if (GpsEngine == GpsEngine.None)
            {
                var gpsEngineCommand = HemisphereCommands.JtCommand;
                var result = Receiver.SendCommand(gpsEngineCommand, true);
                if (result.CompletedSuccessfully)
                {
                    GpsEngine = gpsEngineCommand.GpsEngine;
                }
            }

            if (!IsModelNumberValid())
            {
                var modelNumberCommand = new ConfigCommand("MODEL", null) { FailSilently = true };
                var result = Receiver.SendCommand(modelNumberCommand, true);
                if (result.CompletedSuccessfully)
                {
                    ModelNumber = modelNumberCommand.Value;
                }
            }

            return Task.CompletedTask;
        }

        public virtual Task PopulateInfoViaBluetoothBridgeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validity is captured on entry, and only the fields that were invalid then get
        /// overwritten. The receiver info command supplies the serial used for the lookup; a failed
        /// command or a null lookup result leaves everything as it was.
        /// </summary>
        public virtual async Task PopulateInfoViaExternalSourceAsync()
        {
            var usingSerialNumberIsValid = IsSerialNumberValid();
            var usingModelNumberIsValid = IsModelNumberValid();
            if (usingModelNumberIsValid && usingSerialNumberIsValid)
            {
                return;
            }

            var command = HemisphereCommands.ReceiverInfo;
            var result = Receiver.SendCommand(command, true);
            if (!result.CompletedSuccessfully)
            {
                return;
            }

            var serial = command.SerialNumber;

            var info = await _externalInfoRetriever.GetGeodeHardwareInfo(serial);
            if (info == null)
            {
                return;
            }

            if (!usingModelNumberIsValid)
            {
                ModelNumber = info.GetModel();
            }

            if (!usingSerialNumberIsValid)
            {
                SerialNumber = info.SerialNumber;
            }
        }

        public abstract Task<bool> ReconfigureAsync();
    }
}
