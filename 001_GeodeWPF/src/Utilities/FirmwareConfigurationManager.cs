/*
 * Hooks app behaviour into the receiver's firmware update configuration, which is looked up at a
 * fixed configuration index. The constructor sets three things on it once: a web-based hardware
 * info retriever, a troubleshoot action that opens the troubleshooter screen, and a firmware file
 * picker that is set only in developer mode. After that, the class listens for developer mode
 * changes and re-applies only the picker delegate. Dispose removes that subscription, so the
 * settings object stops calling into this instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Geode.Core.Model;
using Geode.Core.ViewModel;
using Geode.WPF.ViewModel.GeodeTroubleshooter;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Geode;
using GARRINIX.Devices.Geode.BluetoothFirmware;
using GARRINIX.Devices.Hemisphere;
using Mvvm.Core.Notification;

namespace Geode.WPF.Utilities
{
    public class FirmwareConfigurationManager : IDisposable
    {
        /// <summary>
        /// Index of the firmware update entry in the receiver's configuration list. Each lookup
        /// uses an "as" cast, so a missing entry or an entry of another type gives null.
        /// </summary>
        private const int FirmwareUpdateConfigIndex = 11;

        private readonly GnssReceiver _receiver;
        private readonly AppSettings _settings;
        private readonly GeodeWebHardwareInfoRetriever _infoRetriever;

        public FirmwareConfigurationManager(GnssReceiver receiver, AppSettings settings, ILogger logger)
        {
            _receiver = receiver;
            _settings = settings;
            _infoRetriever = new GeodeWebHardwareInfoRetriever(logger, _settings);

            // The subscription is made even when the configuration lookup below fails. The handler
            // repeats the lookup on every change, but it only ever sets the picker delegate.
            _settings.DeveloperModeChanged += OnDeveloperModeChanged;

            var firmwareUpdateConfig = _receiver.GetConfiguration(FirmwareUpdateConfigIndex) as IFirmwareUpdateConfiguration;
            if (firmwareUpdateConfig != null)
            {
                UpdatePickFirmwareButton(firmwareUpdateConfig);
                SetGeodeInfoRetriever(firmwareUpdateConfig);
                SetTroubleshootDelegate(firmwareUpdateConfig);
            }
            else
            {
                // Without the configuration, none of the three delegates are set.
                _receiver.Logger.Warn("Failed to find FirmwareUpdate configuration");
            }
        }

        private void UpdatePickFirmwareButton(IFirmwareUpdateConfiguration firmwareUpdateConfig)
        {
            // Outside developer mode, null is passed, so a picker left over from an earlier
            // developer-mode state is cleared.
            if (_settings.IsDeveloperMode)
            {
                firmwareUpdateConfig.SetPickFirmwareDelegate(PickFirmwareAsync);
            }
            else
            {
                firmwareUpdateConfig.SetPickFirmwareDelegate(null);
            }
        }

        private void SetGeodeInfoRetriever(IFirmwareUpdateConfiguration firmwareUpdateConfig)
        {
            firmwareUpdateConfig.SetGeodeInfoRetriever(_infoRetriever);
        }

        private void SetTroubleshootDelegate(IFirmwareUpdateConfiguration firmwareUpdateConfig)
        {
            // The screen is shown and an already-completed task is returned, so callers don't wait
            // for the troubleshooter to finish.
            firmwareUpdateConfig.SetTroubleshootDelegate(
                () =>
                {
                    new GeodeTroubleshooterMessage().Show();
                    return Task.CompletedTask;
                });
        }

        private void OnDeveloperModeChanged(object sender, EventArgs e)
        {
            // The configuration is fetched again on each change rather than cached.
            var firmwareUpdateConfig = _receiver.GetConfiguration(FirmwareUpdateConfigIndex) as IFirmwareUpdateConfiguration;
            if (firmwareUpdateConfig != null)
            {
                UpdatePickFirmwareButton(firmwareUpdateConfig);
            }
        }

        /// <summary>
        /// Marks the hard-coded warning strings below as not for translation.
        /// </summary>
        [Localizable(false)]
        private static Task<GeodeBluetoothFirmware> PickFirmwareAsync()
        {
            // Turns the callback-based file picker into a task. The task completes with parsed
            // firmware, or with null when the picker is cancelled, the path is empty, or the file
            // name can't be parsed.
            var completion = new TaskCompletionSource<GeodeBluetoothFirmware>();
            FilePickerMessage.Show(
                   filePath =>
                   {
                       if (!string.IsNullOrEmpty(filePath))
                       {
                           // Firmware details are parsed from the path. On failure, the warning
                           // below shows the expected name format, e.g. a single hardware name or
                           // several joined by '+'.
                           if (GeodeBluetoothFirmwareFileHelper.TryParseFirmwareInfoFromFilePath(filePath, out var firmware))
                           {
                               completion.TrySetResult(firmware);
                               // Returning skips the fall-through that would complete the task
                               // with null.
                               return;
                           }

                           UserNotification.SendWarning(
                               $"Could not determine firmware information from the file name '{Path.GetFileName(filePath)}'." +
                               $"{Environment.NewLine}" +
                               $"{Environment.NewLine}" +
                               "File name format: Geode-BluetoothHardware-Version.bin" +
                               $"{Environment.NewLine}" +
                               $"{Environment.NewLine}" +
                               "If the firmware supports more than one Bluetooth hardware, separate them with '+'." +
                               $"{Environment.NewLine}" +
                               $"{Environment.NewLine}" +
                               "Example file names:" +
                               $"{Environment.NewLine}" +
                               $"Geode-BT53H-1.1.8.bin{Environment.NewLine}" +
                               "Geode-BT53H+BT53I-2.1.2.bin",
                               "Invalid firmware file");
                       }

                       // Reached for empty paths and for names that don't parse. The caller
                       // receives null, meaning no firmware was chosen.
                       completion.TrySetResult(null);
                   },
                   "Bin Files|*.bin|All Files|*.*")
               .Cancelled += (sender, e) => completion.TrySetResult(null);
            // TrySetResult is used everywhere, so a later Cancelled event or a second callback
            // after the task has completed does not throw.
            return completion.Task;
        }

        public void Dispose()
        {
            // After disposal, developer mode changes no longer touch the receiver's configuration.
            _settings.DeveloperModeChanged -= OnDeveloperModeChanged;
        }
    }
}
