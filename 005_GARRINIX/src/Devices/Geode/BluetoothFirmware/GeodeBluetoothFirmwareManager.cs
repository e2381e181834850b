/*
 * Works out whether newer Bluetooth firmware can be installed on a Geode receiver, and installs
 * it. LoadAsync must run first, because CheckForUpdatesAsync calls methods on InstalledFirmware,
 * which LoadAsync sets. A check picks the highest-version embedded image that is compatible with
 * the installed firmware. While no image matches, it fills in more installed-firmware info and
 * tries again: first from the receiver, then from an external source, and then, if asked, over a
 * Bluetooth bridge. UpdateFirmwareAsync turns off correction-source polling while an installer
 * runs, and passes the installer's transfer events on with this manager as sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Geode.BluetoothFirmware.Installer;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    public class GeodeBluetoothFirmwareManager
    {
        private readonly IGeodeHardwareInfoRetriever _geodeInfoRetriever;

        private readonly ILogger _logger;

        private readonly HemisphereReceiver _receiver;

        public GeodeBluetoothFirmwareManager(HemisphereReceiver receiver, ILogger logger, IGeodeHardwareInfoRetriever geodeInfoRetriever)
        {
            _receiver = receiver;
            _logger = logger;
            _geodeInfoRetriever = geodeInfoRetriever;
        }

        /// <summary>
        /// Null until LoadAsync runs; while it is null, GetLatestCompatibleFirmware returns null.
        /// </summary>
        public IEnumerable<GeodeBluetoothFirmware> EmbeddedFirmware { get; private set; }

        public IInstalledFirmware InstalledFirmware { get; private set; }

        public GeodeBluetoothFirmware LatestFirmware { get; private set; }

        /// <summary>
        /// Each later way of filling in info runs only if every earlier try found no compatible
        /// image. The Bluetooth bridge step runs only when tryBluetoothBridge is true.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync(bool tryBluetoothBridge)
        {
            GeodeBluetoothFirmware latestFirmware = GetLatestCompatibleFirmware();
            if (latestFirmware == null)
            {
                // Load remaining data which is retrieved from the receiver
                await InstalledFirmware.PopulateInfoAsync();

                // Retry check with new info
                latestFirmware = GetLatestCompatibleFirmware();
            }

            if (latestFirmware == null)
            {
                // Load remaining data which is retrieved from an external source
                await InstalledFirmware.PopulateInfoViaExternalSourceAsync();

                // Retry check with new info
                latestFirmware = GetLatestCompatibleFirmware();
            }

            if (latestFirmware == null && tryBluetoothBridge)
            {
                // Load remaining data which is retrieved via Bluetooth Bridging
                await InstalledFirmware.PopulateInfoViaBluetoothBridgeAsync();

                // Retry check with new info
                latestFirmware = GetLatestCompatibleFirmware();
            }

            // This is set even when the image is not newer, so callers can read it after a false
            // result.
            LatestFirmware = latestFirmware;

            // Example: installed version 3, latest compatible 4 gives true; latest compatible 3
            // gives false, but LatestFirmware still holds that image.
            return LatestFirmware != null && InstalledFirmware.Version < LatestFirmware.Version;
        }

        /// <summary>
        /// Returns null when nothing is embedded or no image is compatible.
        /// </summary>
        private GeodeBluetoothFirmware GetLatestCompatibleFirmware()
        {
            if (EmbeddedFirmware == null)
            {
                return null;
            }

            IEnumerable<GeodeBluetoothFirmware> compatibleFirmware = EmbeddedFirmware.Where(firmware => firmware.IsCompatibleWith(InstalledFirmware));
            GeodeBluetoothFirmware result = null;
            foreach (GeodeBluetoothFirmware firmware in compatibleFirmware)
            {
                // The strict comparison keeps the first image found among images with equal
                // versions.
                if (result == null || (result.Version < firmware.Version))
                {
                    result = firmware;
                }
            }

            return result;
        }

        public async Task LoadAsync()
        {
            // Installed info is built before the embedded list is read; both are needed before a
            // check.
            InstalledFirmware = await InstalledFirmwareInfoFactory.CreateAsync(_receiver, _geodeInfoRetriever, _logger);
            EmbeddedFirmware = GeodeBluetoothFirmwareFileHelper.GetEmbeddedFirmware();
        }

        #region Event Forwarding

        public event EventHandler FirmwareTransferComplete;

        public event EventHandler<ProgressEventArgs> FirmwareTransferProgressChanged;

        public event EventHandler FirmwareTransferStarted;

        /// <summary>
        /// Polling and the event subscriptions are restored in finally, so they come back even when
        /// InstallAsync throws.
        /// </summary>
        public async Task UpdateFirmwareAsync(GeodeBluetoothFirmware firmware)
        {
            IFirmwareInstaller installer = FirmwareInstallerFactory.Create(_receiver, InstalledFirmware, firmware, _geodeInfoRetriever);
            // Read before the try so that finally can restore the caller's setting, not force it
            // back on.
            bool wasCorrectionLoopEnabled = _receiver.PollCorrectionSource;
            try
            {
                installer.FirmwareTransferStarted += OnInstallerFirmwareTransferStarted;
                installer.FirmwareTransferProgressChanged += OnInstallerFirmwareTransferProgressChanged;
                installer.FirmwareTransferComplete += OnInstallerFirmwareTransferComplete;
                // Polling is turned off only after the handlers are attached and just before the
                // transfer starts.
                _receiver.PollCorrectionSource = false;
                await installer.InstallAsync();
            }
            finally
            {
                installer.FirmwareTransferStarted -= OnInstallerFirmwareTransferStarted;
                installer.FirmwareTransferProgressChanged -= OnInstallerFirmwareTransferProgressChanged;
                installer.FirmwareTransferComplete -= OnInstallerFirmwareTransferComplete;
                _receiver.PollCorrectionSource = wasCorrectionLoopEnabled;
            }
        }

        /// <summary>
        /// Raises the event again with this manager as sender, so subscribers never see the
        /// short-lived installer.
        /// </summary>
        private void OnInstallerFirmwareTransferStarted(object sender, EventArgs e)
        {
            FirmwareTransferStarted?.Invoke(this, e);
        }

        private void OnInstallerFirmwareTransferProgressChanged(object sender, ProgressEventArgs e)
        {
            FirmwareTransferProgressChanged?.Invoke(this, e);
        }

        private void OnInstallerFirmwareTransferComplete(object sender, EventArgs e)
        {
            FirmwareTransferComplete?.Invoke(this, e);
        }

        #endregion
    }
}
