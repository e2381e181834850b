/*
 * Drives a Bluetooth module firmware update over the receiver's USB connection. InstallAsync first
 * makes sure the installed firmware info is sufficient and the new image is compatible. It then
 * puts the module into its bootloader through the bridge, sends the image over YModem and raises
 * the transfer events. Finally it reads the new version and has the matching installed-firmware
 * class reconfigure the module with the model and serial saved from before the update. Subclasses
 * decide, through IsReadyForInstall, what info counts as enough.
 */
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    public abstract class FirmwareInstallerBase : IFirmwareInstaller
    {
        /// <summary>
        /// Kept only to build the post-update firmware object in InstallAsync.
        /// </summary>
        private readonly IGeodeHardwareInfoRetriever _geodeInfoRetriever;
        private Port? _connectedPort;

        protected FirmwareInstallerBase(GnssReceiver receiver, IInstalledFirmware installedFirmware, GeodeBluetoothFirmware newFirmware, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
        {
            _geodeInfoRetriever = geodeInfoRetriever;
            Receiver = receiver;
            InstalledFirmware = installedFirmware;
            NewFirmware = newFirmware;
            Logger = logger;
        }

        public event EventHandler FirmwareTransferComplete;
        public event EventHandler<ProgressEventArgs> FirmwareTransferProgressChanged;
        public event EventHandler FirmwareTransferStarted;

        protected IInstalledFirmware InstalledFirmware { get; }
        protected ILogger Logger { get; }
        public GeodeBluetoothFirmware NewFirmware { get; }
        protected GnssReceiver Receiver { get; }

        protected abstract bool IsReadyForInstall();

        /// <summary>
        /// Rejects any port other than PORTU before doing anything else, then runs the populate
        /// attempts until IsReadyForInstall is true. If it never becomes true, the exception from
        /// PopulateInfoUntilAsync propagates.
        /// </summary>
        protected async Task GatherInfoForInstall()
        {
            var connectedPort = await GetConnectedPortAsync();
            if (connectedPort != Port.PORTU)
            {
                throw new Exception("Firmware update can only be performed via USB.");
            }

            await InstalledFirmware.PopulateInfoUntilAsync(() => Task.FromResult(IsReadyForInstall()));
        }

        /// <summary>
        /// The port is queried once and then cached; a failed query is not remembered, so each
        /// later call retries it.
        /// </summary>
        protected Task<Port> GetConnectedPortAsync()
        {
            if (!_connectedPort.HasValue)
            {
                var command = HemisphereCommands.Jshow;
                var result = Receiver.SendCommand(command, true);
                if (result.CompletedSuccessfully)
                {
                    _connectedPort = command.ConnectedPort;
                }
            }

            if (!_connectedPort.HasValue)
            {
                throw new Exception("Failed to get connected port");
            }

            return Task.FromResult(_connectedPort.Value);
        }

        public async Task InstallAsync()
        {
            await GatherInfoForInstall();

            if (!NewFirmware.IsCompatibleWith(InstalledFirmware))
            {
                throw new IncompatibleFirmwareException($"{NewFirmware.GetFileName()} is incompatible with currently installed firmware: " +
                    $"{InstalledFirmware.Version.ToString(3)} {InstalledFirmware.Hardware} {InstalledFirmware.ModelNumber}");
            }

            // After a 50 ms pause the JOff command must succeed; if it fails, this throws before
            // the bridge is set up, so there is nothing to clean up.
            await Task.Delay(50);
            SendCommandAndEnsureSuccess(new JOffCommand());

            await Receiver.SetupBluetoothModuleBridgeAsync(await GetConnectedPortAsync());
            try
            {
                await InstalledFirmware.EnterBootloaderAsync();

                Receiver.DisableSendCommand = true;
                // Normal command sending is now disabled. "1" is sent, with up to ten seconds to
                // wait for a reply matching "C" before the file transfer begins.
                await Receiver.SendCommandToBluetoothModuleAsync("1", timeout: TimeSpan.FromSeconds(10), stopOnFirstMatch: "C");

                RaiseFirmwareTransferStarted();
                await SendFirmwareFile();
                RaiseFirmwareTransferComplete();

                // A three-second pause follows the transfer. The finally block then re-enables
                // sending and removes the bridge whether or not the transfer succeeded.
                await Task.Delay(3000);
            }
            finally
            {
                Receiver.DisableSendCommand = false;
                await Receiver.RemoveBluetoothModuleBridgeAsync();
            }

            Logger.Info("Preparing to configure new firmware...");

            // The build command is tried twice. A first failure is swallowed and the command is
            // re-created and resent; a second failure throws out of InstallAsync.
            BuildCommand command;
            try
            {
                command = new BuildCommand { FailSilently = true };
                SendCommandAndEnsureSuccess(command);
            }
            catch
            {
                command = new BuildCommand { FailSilently = true };
                SendCommandAndEnsureSuccess(command);
            }

            // The new firmware object is chosen from the freshly reported major version, so an
            // update from 1 to 2 reconfigures with the version 2 class. Model and serial are
            // copied from the info gathered before the update, because the new object starts
            // without them.
            var updatedFirmware = InstalledFirmwareInfoFactory.Create(command.Version, Receiver, _geodeInfoRetriever, Logger);
            updatedFirmware.ModelNumber = InstalledFirmware.ModelNumber;
            updatedFirmware.SerialNumber = InstalledFirmware.SerialNumber;

            Logger.Info("Configuring new firmware...");
            if (!updatedFirmware.IsReadyToReconfigure())
            {
                throw new Exception("Not enough info to configure new firmware.");
            }

            if (!await updatedFirmware.ReconfigureAsync())
            {
                throw new Exception("Failed to configure new firmware.");
            }

            Logger.Info("Firmware update completed.");
        }

        private void OnProgressUpdated(object sender, ProgressEventArgs e)
        {
            RaiseFirmwareTransferProgressChanged(e);
        }

        protected void RaiseFirmwareTransferComplete()
        {
            FirmwareTransferComplete?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseFirmwareTransferProgressChanged(ProgressEventArgs args)
        {
            FirmwareTransferProgressChanged?.Invoke(this, args);
        }

        protected void RaiseFirmwareTransferStarted()
        {
            FirmwareTransferStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends synchronously and turns a failed result into an exception whose message includes
        /// the command and the result's exception.
        /// </summary>
        private void SendCommandAndEnsureSuccess(ReceiverCommand command)
        {
            var result = Receiver.SendCommand(command, true);
            if (!result.CompletedSuccessfully)
            {
                throw new Exception($"Command '{command}' failed: {result.Exception}");
            }
        }

        /// <summary>
        /// The progress handler is detached in the finally block, so the client stops forwarding
        /// progress once the transfer ends or fails. The client and the firmware stream are both
        /// disposed by their using blocks.
        /// </summary>
        protected async Task SendFirmwareFile()
        {
            using (var ymodem = new YModemClient(Receiver.DataProvider))
            {
                Logger.Info("Beginning firmware file transfer...");
                ymodem.ProgressUpdated += OnProgressUpdated;
                try
                {
                    using (var stream = NewFirmware.GetFirmwareContents())
                    {
                        await ymodem.SendFile(stream, NewFirmware.GetFileName());
                    }
                }
                finally
                {
                    ymodem.ProgressUpdated -= OnProgressUpdated;
                }

                Logger.Info("Completed firmware file transfer.");
            }
        }
    }
}
