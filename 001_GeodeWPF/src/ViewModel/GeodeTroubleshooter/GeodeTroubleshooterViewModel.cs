/*
 * Runs the troubleshooter screen. Three steps run in order, each off the UI thread, and each sets
 * its own status and description; the run stops at the first step that does not end in Success.
 * The connection step waits for a new COM port to appear while the user power-cycles the device,
 * detects the receiver on that port, and stores it in _receiver, which the firmware and
 * configuration steps then use. The firmware step can reinstall the newest embedded Bluetooth
 * firmware over YModem, and the configuration step can reconfigure Bluetooth using info retrieved
 * from the web. Flags set by those steps decide the closing success notice, and the receiver is
 * disabled when a run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Model;
using Geode.WPF.Properties;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Geode;
using GARRINIX.Devices.Geode.BluetoothFirmware;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

using Environment = System.Environment;

namespace Geode.WPF.ViewModel.GeodeTroubleshooter
{
    public class GeodeTroubleshooterViewModel : ScreenViewModel<GeodeTroubleshooterMessage>, ITitledScreenViewModel
    {
        /// <summary>
        /// The Windows setup class GUID for ports. The WMI query uses it so that only port devices
        /// are polled while waiting for the device's port.
        /// </summary>
        private const string ComPortClassGuid = "4d36e978-e325-11ce-bfc1-08002be10318";

        private readonly IDeviceManager _deviceManager;
        private readonly ILogger _logger;
        private readonly IGeodeHardwareInfoRetriever _geodeInfoRetriever;
        private readonly SerialPortProvider _serialPortProvider;

        /// <summary>
        /// Prevents overlapping runs. It is changed only through InProgress, so the command's
        /// CanExecute is re-evaluated on every change.
        /// </summary>
        private bool _inProgress;
        /// <summary>
        /// Created by the connection step and reused by the later steps. It stays null until a run
        /// reaches that step.
        /// </summary>
        private HemisphereReceiverSlim _receiver;
        /// <summary>
        /// Both flags are reset at the start of each run, set by steps that changed firmware or
        /// configuration, and read once all steps are done to build the final notice.
        /// </summary>
        private bool _postTroubleshootRebootNeeded;
        private bool _postTroubleshootRePairNeeded;

        public GeodeTroubleshooterViewModel(IDeviceManager deviceManager, ILogger logger, AppSettings appSettings)
        {
            _geodeInfoRetriever = new GeodeWebHardwareInfoRetriever(logger, appSettings);
            _deviceManager = deviceManager;
            _logger = logger;
            _serialPortProvider = new SerialPortProvider();
            // The command is disabled while a run is in progress; RunTroubleshooter also checks
            // the flag itself.
            RunTroubleshooterCommand = new RelayCommand(RunTroubleshooter, () => !_inProgress);
            
            var connectionTroubleshootingStep = new GeodeTroubleshooterStepViewModel("Connecting to Geode", ExecuteConnectToGeodeStep);
            var bluetoothFirmwareTroubleshootingStep = new GeodeTroubleshooterStepViewModel("Bluetooth® Firmware", ExecuteCheckBluetoothFirmwareStep);
            var bluetoothConfigTroubleshootingStep = new GeodeTroubleshooterStepViewModel("Bluetooth® Configuration", ExecuteCheckBluetoothConfigurationStep);

            // List order is execution order: the firmware and configuration steps rely on the
            // receiver that the connection step creates.
            Steps = new List<GeodeTroubleshooterStepViewModel>
            {
                connectionTroubleshootingStep,
                bluetoothFirmwareTroubleshootingStep,
                bluetoothConfigTroubleshootingStep
            };
        }

        public List<GeodeTroubleshooterStepViewModel> Steps { get; }
        public string Title => "Geode Troubleshooter";
        public RelayCommand RunTroubleshooterCommand { get; }

        private bool InProgress
        {
            get { return _inProgress; }
            set
            {
                _inProgress = value;
                // Raising CanExecuteChanged makes bound controls re-query the command, so they
                // become enabled or disabled as a run starts and ends.
                RunTroubleshooterCommand.RaiseCanExecuteChanged();
            }
        }

        public override void OnLoad(GeodeTroubleshooterMessage message)
        {
            // Disables the app's current receiver and its data provider when the screen is shown.
            // The null-conditional calls make a missing receiver or provider a no-op.
            _deviceManager.ReceiverHost.Current?.Disable();
            _deviceManager.ReceiverHost.Current?.DataProvider?.Disable();
        }

        private async void RunTroubleshooter()
        {
            // Returns at once if a run is already active, even when the command's CanExecute was
            // not consulted.
            if (InProgress)
            {
                return;
            }

            InProgress = true;
            GeodeTroubleshooterStepViewModel currentStep = null;
            try
            {
                // Every step is reset before any step runs, so results from a previous run don't
                // remain on steps the new run never reaches.
                foreach (var step in Steps)
                {
                    step.Status = GeodeTroubleshooterStepStatus.NotStarted;
                    step.Description = "Not started.";
                }

                _postTroubleshootRebootNeeded = false;
                _postTroubleshootRePairNeeded = false;
                
                foreach (var step in Steps)
                {
                    currentStep = step;
                    // Each step's work runs on a thread-pool thread, and the next step starts only
                    // after this one finishes.
                    await Task.Run(currentStep.PerformStepAsync);
                    // Any status other than Success, including a step still left InProgress, ends
                    // the run. So the later steps never run against a receiver that failed to
                    // connect.
                    if (currentStep.Status != GeodeTroubleshooterStepStatus.Success)
                    {
                        break;
                    }
                }

                if (_postTroubleshootRebootNeeded || _postTroubleshootRePairNeeded)
                {
                    // The notice appears only when every step succeeded. If a step set a flag and
                    // a later step then failed, no notice is shown.
                    if (Steps.All(step => step.Status == GeodeTroubleshooterStepStatus.Success))
                    {
                        var notificationBody = string.Empty;
                        if (_postTroubleshootRebootNeeded)
                        {
                            notificationBody += "Restart your Geode." + Environment.NewLine;
                        }
                        if (_postTroubleshootRePairNeeded)
                        {
                            notificationBody += "Pair all Bluetooth® devices connected to the Geode." + Environment.NewLine;
                        }
                        // Trim removes the trailing newline. With both flags set, the body is two
                        // lines with no newline after the second.
                        UserNotification.SendSuccess(notificationBody.Trim(), "Troubleshooting Complete");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to perform troubleshooter step: " + currentStep?.Title + ".", e);
                // currentStep is null only if the exception occurred before the first step began,
                // for example while the steps were being reset.
                if (currentStep != null)
                {
                    currentStep.Status = GeodeTroubleshooterStepStatus.Failure;
                    currentStep.Description = e.InnerException?.Message ?? e.Message;
                }
            }
            finally
            {
                InProgress = false;
                // Runs after every run, whether it succeeded or failed. InProgress is cleared
                // first, so the command is enabled again while disabling is still in progress.
                // TryDisableDevice catches its own exceptions.
                await Task.Run(TryDisableDevice);
            }
        }

        private void TryDisableDevice()
        {
            try
            {
                // _receiver is null if no run has reached the connection step yet.
                _receiver?.Disable();
                _receiver?.DataProvider?.Disable();
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to disable device", e);
            }
        }

        private async Task ExecuteConnectToGeodeStep(GeodeTroubleshooterStepViewModel step)
        {
            step.Status = GeodeTroubleshooterStepStatus.InProgress;
            step.Description = "Please power cycle the Geode.";
            // Waits with no timeout: the loop ends only when a new port appears, which the user's
            // power cycle should cause.
            var comPortCaption = await WaitForComPortAsync();
            // If the caption has no name in parentheses, the port name is an empty string.
            var comPortName = GetComPortFromCaption(comPortCaption);
            var port = _serialPortProvider.GetPort(false);
            port.PortName = comPortName;
            port.BaudRate = 115200;
            step.Description = $"Found port {comPortName}";
            _receiver = new HemisphereReceiverSlim(_logger);
            var dataProvider = new SerialPortGnssDataProvider(port, false);
            // Detection runs over the serial data provider. The receiver is kept even when
            // detection fails, so TryDisableDevice still disables it later.
            var result = _receiver.Detect(dataProvider);
            if (result == DetectionResult.Success)
            {
                step.Status = GeodeTroubleshooterStepStatus.Success;
                step.Description = $"Connected to the Geode on port {comPortName}.";
            }
            else
            {
                step.Status = GeodeTroubleshooterStepStatus.Failure;
                step.Description = $"Failed to connect to the Geode on port {comPortName}.";
            }
        }

        private async Task<string> WaitForComPortAsync()
        {
            string comPortCaption = null;
            // WMI query for all present devices in the ports setup class, polled every 100 ms.
            using var searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM WIN32_PnPEntity WHERE ClassGuid=\"{" + ComPortClassGuid + "}\"");
            List<string> captionList = null;
            var unitIsOn = false;

            while (!unitIsOn)
            {
                List<string> currentCaptionList;
                // Each poll's results are released before the next.
                using (var found = searcher.Get())
                    currentCaptionList = found.OfType<ManagementObject>()
                        .Select(obj => { using (obj) return obj.GetPropertyValue("Caption").ToString(); })
                        .ToList();

                // The first poll only records a baseline. A caption counts as new only if it was
                // absent from the previous poll, so ports already attached are ignored; e.g. a
                // baseline of {COM1} followed by {COM1, COM5} returns the COM5 caption.
                if (captionList != null)
                {
                    // If several ports appear in the same poll, the first one WMI returns is
                    // taken.
                    var newPortCaption = currentCaptionList.FirstOrDefault(item => !captionList.Contains(item));
                    if (newPortCaption != null)
                    {
                        unitIsOn = true;
                        comPortCaption = newPortCaption;
                    }
                }

                // The baseline moves to the latest poll each time. A port that disappears and
                // returns, as during a power cycle, is therefore found when it comes back.
                captionList = currentCaptionList;
                await Task.Delay(100);
            }

            return comPortCaption;
        }

        private string GetComPortFromCaption(string comPortCaption)
        {
            var caption = comPortCaption;
            // indexA is one past '(' and so is never negative. If ')' is missing, indexZ is -1 and
            // the empty string is returned. Example: "USB Serial Device (COM5)" has '(' at 18 and
            // ')' at 23, giving indexA 19, length 4 and the result "COM5".
            var indexA = caption.IndexOf('(') + 1;
            var indexZ = caption.IndexOf(')');
            if (indexA >= 0 && indexZ >= 0)
            {
                var length = indexZ - indexA;
                // A zero or negative length, as with "()" or a ')' before the '(', gives the empty
                // string.
                if (length > 0)
                {
                    return caption.Substring(indexA, length);
                }
            }
            return string.Empty;
        }

        private async Task ExecuteCheckBluetoothFirmwareStep(GeodeTroubleshooterStepViewModel step)
        {
            var command = HemisphereCommands.JtCommand;
            // GpsEngine is read below from this same command object after SendCommand has
            // completed.
            if (!_receiver.SendCommand(command, true).CompletedSuccessfully)
            {
                step.Status = GeodeTroubleshooterStepStatus.Failure;
                step.Description = "Unable to get receiver information. Reboot the Geode and run the troubleshooter again.";
                return;
            }

            // Only DF5r engines continue. Any other engine fails the step, which ends the run.
            if (command.GpsEngine != GpsEngine.DF5r)
            {
                step.Status = GeodeTroubleshooterStepStatus.Failure;
                step.Description = "Geode Troubleshooter is not supported on this device. Contact Northwind Instruments support for assistance.";
                return;
            }

            step.Status = GeodeTroubleshooterStepStatus.InProgress;
            step.Description = "Attempting to communicate with Bluetooth® firmware...";
            
            // If the Bluetooth module answers the build query, the firmware is treated as working
            // and nothing is installed.
            if (await TryCommunicateWithBluetoothModule())
            {
                step.Description = "Successfully communicated with the Bluetooth® firmware.";
                step.Status = GeodeTroubleshooterStepStatus.Success;
                return;
            }

            step.Description = "Cannot communicate with the Bluetooth® firmware. Checking if the Bluetooth® firmware is installed...";

            // The connected port from the Jshow reply is placed into the $JCONN command that
            // follows.
            var jshow = await GetConnectedPortAsync();

            _receiver.DataProvider.SendCommand($"$JCONN,A,{jshow}\r\n");
            // After $JCONN, sends "a" and waits up to one second for an "Enter:" prompt. This is
            // tried twice before the step fails.
            var checkConnected = await TryWaitForBluetoothResponse(
                _receiver.DataProvider,
                "a",
                TimeSpan.FromSeconds(1),
                "Enter:");

            if (!checkConnected)
            {
                checkConnected = await TryWaitForBluetoothResponse(
                    _receiver.DataProvider,
                    "a",
                    TimeSpan.FromSeconds(1),
                    "Enter:");
            }


            if (!checkConnected)
            {
                step.Description = "Failed to upgrade Bluetooth® firmware. Reboot the Geode and run the troubleshooter again." + Environment.NewLine + Environment.NewLine + "If you continue to see this error, perform a hard reset:" + Environment.NewLine + Environment.NewLine + "Turn on the Geode, and then hold the power button for 5 seconds until the green light flashes. Release the power button and wait for the Geode to power off, then run the troubleshooter again.";
                step.Status = GeodeTroubleshooterStepStatus.Failure;
                return;
            }

            // Sends "2" with the default timeout. An "Enter:" reply means the firmware must be
            // reinstalled; a timeout fails the step.
            var reinstallNeeded = await TryWaitForBluetoothResponse(
                _receiver.DataProvider,
                "2",
                expectedResponses: "Enter:");

            if (reinstallNeeded)
            {
                step.Description = "Bluetooth® firmware not installed. Reinstalling firmware..." + Environment.NewLine + "Do not turn off the Geode or disconnect it from the computer.";
                // Sends "1", then waits 500 ms before the YModem transfer begins.
                _receiver.DataProvider.SendCommand("1");
                await Task.Delay(500);

                try
                {
                    await TryUpdateFirmware(_receiver.DataProvider, step);

                    step.Description = "Successfully reinstalled Bluetooth® firmware.";
                    step.Status = GeodeTroubleshooterStepStatus.Success;
                    // Both flags feed the end-of-run notice, which appears only if the
                    // configuration step also succeeds.
                    _postTroubleshootRebootNeeded = true;
                    _postTroubleshootRePairNeeded = true;
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to upgrade firmware.", e);
                    step.Description = "An error occured while installing firmware. Reboot the Geode and run the troubleshooter again.";
                    step.Status = GeodeTroubleshooterStepStatus.Failure;
                }
            }
            else
            {
                step.Description = "Failed to upgrade Bluetooth® firmware. Reboot and run the troubleshooter again.";
                step.Status = GeodeTroubleshooterStepStatus.Failure;
            }
            return;
        }

        private Task<bool> TryCommunicateWithBluetoothModule()
        {
            var cmd = new BuildCommand();
            // SendCommand completes before this returns, so the task is already finished and the
            // calling thread is blocked meanwhile.
            return Task.FromResult(_receiver.SendCommand(cmd, true).CompletedSuccessfully);
        }

        private Task<Port> GetConnectedPortAsync()
        {
            var jshowCmd = HemisphereCommands.Jshow;
            _receiver.SendCommand(jshowCmd, true);
            // Like the check above, this runs synchronously and returns an already-completed task.
            return Task.FromResult(jshowCmd.ConnectedPort);
        }

        /// <summary>
        /// Turns a timeout into false. Any other exception from the send reaches the caller.
        /// </summary>
        private async Task<bool> TryWaitForBluetoothResponse(IGnssDataProvider dataProvider, string command = null, TimeSpan? timeoutOverride = default, params string[] expectedResponses)
        {
            try
            {
                await dataProvider.SendCommandToBluetoothModuleAsync(
                    _logger,
                    command,
                    timeoutOverride,
                    expectedResponses);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        private async Task TryUpdateFirmware(IGnssDataProvider dataProvider, GeodeTroubleshooterStepViewModel step)
        {
            var embeddedFirmwareList = GeodeBluetoothFirmwareFileHelper.GetEmbeddedFirmware();

            GeodeBluetoothFirmware firmwareToInstall = null;
            // Picks the highest version among the embedded firmware; with equal versions, the
            // first one found is kept because the comparison is strict. An empty list leaves null,
            // which throws below, and the caller reports that as an install error.
            foreach (var firmware in embeddedFirmwareList)
            {
                if (firmwareToInstall == null
                    || firmwareToInstall.Version < firmware.Version)
                {
                    firmwareToInstall = firmware;
                }
            }

            if (firmwareToInstall == null)
            {
                throw new Exception("Failed to get firmware");
            }

            var fileName = firmwareToInstall.GetFileName();
            _logger.Info($"Installing latest firmware {fileName}...");

            using (var ymodemClient = new YModemClient(dataProvider))
            {
                _logger.Info("Beginning firmware file transfer...");
                // Each progress update rewrites the step description, with the percentage rounded,
                // e.g. 42.6% shows as 43%.
                ymodemClient.ProgressUpdated += (sender, args) =>
                {
                    step.Description = $"Installing firmware... {args.ProgressPercent:0}%{Environment.NewLine}" +
                        $"Do not turn off the Geode or disconnect it from the computer.";
                };
                // The firmware stream is disposed whether the transfer completes or throws.
                using (var stream = firmwareToInstall.GetFirmwareContents())
                {
                    await ymodemClient.SendFile(stream, fileName);
                }

                _logger.Info("Completed firmware file transfer.");
            }

            // Fixed delays follow the transfer: 5 s, then $JCONN,X, then 500 ms. No reply is
            // checked.
            await Task.Delay(5000);
            dataProvider.SendCommand("$JCONN,X\r\n");
            await Task.Delay(500);
        }

        private async Task ExecuteCheckBluetoothConfigurationStep(GeodeTroubleshooterStepViewModel step)
        {
            step.Status = GeodeTroubleshooterStepStatus.InProgress;
            step.Description = "Checking Bluetooth® configuration...";

            // Builds firmware info from the connected receiver and the web info retriever. If
            // Bluetooth is already configured, the step succeeds without changing anything.
            var installedFirmware = await InstalledFirmwareInfoFactory.CreateAsync(_receiver, _geodeInfoRetriever, _logger);
            if (await installedFirmware.IsConfiguredAsync())
            {
                step.Description = "Bluetooth® is configured.";
                step.Status = GeodeTroubleshooterStepStatus.Success;
                return;
            }

            try
            {
                _logger.Info("Gathering info to reconfigure Bluetooth firmware...");
                step.Description = "Bluetooth® is not configured. Reconfiguring...";
                // Collects info until IsReadyToReconfigure reports true. The model and serial
                // numbers logged next come from that collection.
                await installedFirmware.PopulateInfoUntilAsync(() => Task.FromResult(installedFirmware.IsReadyToReconfigure()));
                _logger.Info($"Found model number {installedFirmware.ModelNumber} and serial number {installedFirmware.SerialNumber}.");
                _logger.Info("Reconfiguring Bluetooth firmware...");
                await installedFirmware.ReconfigureAsync();
                // Success is judged by checking again after reconfiguring. A device that is still
                // unconfigured falls through to the failure below.
                if (await installedFirmware.IsConfiguredAsync())
                {
                    _logger.Info("Completed Bluetooth firmware configuration.");
                    step.Description = "Completed Bluetooth® configuration.";
                    step.Status = GeodeTroubleshooterStepStatus.Success;
                    _postTroubleshootRebootNeeded = true;
                    return;
                }
            }
            catch (HttpRequestException e)
            {
                _logger.Warn("Failed to configure Bluetooth firmware", e);
                step.Status = GeodeTroubleshooterStepStatus.Failure;
                step.Description = "Please check your network connection and ensure Geode Connect is up to date.";
                return;
            }

            _logger.Info("Failed to configure Bluetooth firmware.");
            step.Description = "Failed to configure Bluetooth®.";
            step.Status = GeodeTroubleshooterStepStatus.Failure;
        }
    }
}
