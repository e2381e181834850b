using System;
using System.Collections.Generic;
using System.Linq;

namespace Geode.Core.Model
{
    /// <summary>
    /// The program's own settings, kept in the storage manager and read back from it at start.
    /// </summary>
    public class AppSettings
    {
        private const string EnablePortVirtualizationKey = "enable_port_virtualization";
        private const string EnableLocationDriverKey = "enable_location_driver";
        private const string IsDeveloperModeKey = "developer_mode";
        private const string HardwareInfoServiceUrlKey = "hardware_info_service_url";
        private const string LocationItemOrderKey = "location_item_order";

        private bool _isDeveloperMode;

        public event EventHandler DeveloperModeChanged;

        public bool EnablePortVirtualization { get; set; }

        public bool EnableLocationDriver { get; set; } = true;

        public bool IsDeveloperMode
        {
            get => _isDeveloperMode;
            set
            {
                if (_isDeveloperMode == value) return;
                _isDeveloperMode = value;
                DeveloperModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The web service that tells a Geode's hardware from its serial number; by default the
        /// stand-in (stubs/HardwareInfoService) on this machine.
        /// </summary>
        public string HardwareInfoServiceUrl { get; set; } = "http://127.0.0.1:5080/hardware/";

        /// <summary>
        /// The ids of the location readout's lines, in the order the user put them.
        /// </summary>
        public IList<string> LocationItemOrder { get; set; } = new List<string>();

        public void Save(IStorageManager storageManager)
        {
            storageManager.Save(EnablePortVirtualizationKey, EnablePortVirtualization);
            storageManager.Save(EnableLocationDriverKey, EnableLocationDriver);
            storageManager.Save(IsDeveloperModeKey, IsDeveloperMode);
            storageManager.Save(HardwareInfoServiceUrlKey, HardwareInfoServiceUrl);
            storageManager.Save(LocationItemOrderKey, string.Join(",", LocationItemOrder));
        }

        /// <summary>
        /// Settings the storage does not hold keep their defaults.
        /// </summary>
        public static AppSettings Load(IStorageManager storageManager)
        {
            var settings = new AppSettings();
            if (storageManager.Get(EnablePortVirtualizationKey) != null)
                settings.EnablePortVirtualization = storageManager.Get<bool>(EnablePortVirtualizationKey);
            if (storageManager.Get(EnableLocationDriverKey) != null)
                settings.EnableLocationDriver = storageManager.Get<bool>(EnableLocationDriverKey);
            if (storageManager.Get(IsDeveloperModeKey) != null)
                settings._isDeveloperMode = storageManager.Get<bool>(IsDeveloperModeKey);
            settings.HardwareInfoServiceUrl = storageManager.Get(HardwareInfoServiceUrlKey) ?? settings.HardwareInfoServiceUrl;
            settings.LocationItemOrder = (storageManager.Get(LocationItemOrderKey) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return settings;
        }
    }
}
