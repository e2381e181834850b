/*
 * Handles version-2 Bluetooth firmware on a receiver: checking and writing the model and serial
 * number, filling in missing serial and hardware details, and sending the boot command. Values are
 * set and read through ConfigCommand with the names MODEL and SERIAL. A write counts as successful
 * only when a later read returns the same text. Despite the Task return types, the configure and
 * check steps send commands synchronously and wrap the result in a completed task.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Properties;
using Newtonsoft.Json;
using System;
using System.IO.Pipelines;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    public class InstalledFirmwareV2 : InstalledFirmwareBase
    {
        public InstalledFirmwareV2(GnssReceiver receiver, Version installedVersion, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
            : base(receiver, geodeInfoRetriever, logger)
        {
            this.Version = installedVersion;
        }

		/// <summary>
		/// Both writes run even when the model write fails; the result is true only if both values
		/// read back correctly.
		/// </summary>
		public static async Task<bool> ConfigureAsync(IGnssReceiver receiver, string modelNumber, string serialNumber)
		{
			bool configuredModelNumber = await ConfigureModelNumber(receiver, modelNumber);
			var configuredSerialNumber = await ConfigureSerialNumber(receiver, serialNumber);

			return configuredModelNumber && configuredSerialNumber;
		}

		static Task<bool> ConfigureModelNumber(IGnssReceiver receiver, string modelNumber, int maxAttemptCount = 2)
		{
			bool result = false;
			int attemptCount = 1;
			
			// Each attempt writes the value and then reads it back; the write's own outcome is
			// ignored. With the default of 2, a value that still reads back differently after the
			// second read gives false.
			while (!result && attemptCount <= maxAttemptCount)
			{
				receiver.SendCommand(new ConfigCommand("MODEL", modelNumber), true);

				var configCommand = new ConfigCommand("MODEL", null);
				receiver.SendCommand(configCommand, true);
				result = configCommand.Value == modelNumber;
				attemptCount++;
			}

			return Task.FromResult(result);
		}

		static Task<bool> ConfigureSerialNumber(IGnssReceiver receiver, string serialNumber, int maxAttemptCount = 2)
		{
			bool result = false;
			int attemptCount = 1;
			while (!result && attemptCount <= maxAttemptCount)
			{
				receiver.SendCommand(new ConfigCommand("SERIAL", serialNumber), true);

				var configCommand = new ConfigCommand("SERIAL", null);
				receiver.SendCommand(configCommand, true);
				result = configCommand.Value == serialNumber;
				attemptCount++;
			}

			return Task.FromResult(result);
		}

        /// <summary>
        /// Sends the boot command to the Bluetooth module with a six-second timeout; the two
        /// remaining strings are passed through to SendCommandToBluetoothModuleAsync.
        /// </summary>
        public override async Task EnterBootloaderAsync()
        {
            await Receiver.SendCommandToBluetoothModuleAsync("$PJSI,BOOT\r\n", TimeSpan.FromSeconds(6),
                "Download Application Image", "Enter:");
        }

        public override Task<bool> IsConfiguredAsync()
        {
			var configCommand = new ConfigCommand("SERIAL", null)
			{
				FailSilently = true
			};

			// If either query fails to complete, the result is false. Both returned values must
			// also be non-empty for a true result.
			if(!Receiver.SendCommand(configCommand, true).CompletedSuccessfully)
			{
				return Task.FromResult(false);
			}

			var modelCommand = new ConfigCommand("MODEL", null)
			{
				FailSilently = true
			};

			if (!Receiver.SendCommand(modelCommand, true).CompletedSuccessfully)
			{
				return Task.FromResult(false);
			}

			return Task.FromResult(!String.IsNullOrEmpty(configCommand.Value)
								   && !String.IsNullOrEmpty(modelCommand.Value));
        }

        public override async Task PopulateInfoAsync()
        {
            await base.PopulateInfoAsync();

            // Queries the receiver only for details the base step left missing; a failed query
            // leaves the current value unchanged.
            if (!IsSerialNumberValid())
            {
                var serialCommand = new ConfigCommand("SERIAL", null)
                {
                    FailSilently = true
                };

                var deviceResult = Receiver.SendCommand(serialCommand, true);
                if (deviceResult.CompletedSuccessfully)
                {
                    this.SerialNumber = serialCommand.Value;
                }
            }

            if (this.Hardware == BluetoothHardwareVersion.Unknown)
            {
                var hardwareCommand = new BluetoothHardwareCommand()
                {
                    FailSilently = true
                };

                var deviceResult = Receiver.SendCommand(hardwareCommand, true);
                if (deviceResult.CompletedSuccessfully)
                {
                    this.Hardware = hardwareCommand.Value;
                }
            }
		}

		public override Task<bool> ReconfigureAsync()
		{
			// Rewrites the model and serial number this instance already holds, with the same
			// retry and read-back check.
			return ConfigureAsync(Receiver, ModelNumber, SerialNumber);
		}
	}
}
