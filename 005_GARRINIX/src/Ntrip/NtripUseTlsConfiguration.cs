/*
 * Holds the NTRIP TLS on/off checkbox as a receiver configuration. It saves the checkbox state
 * under one setting key and reads it back on refresh, where a missing setting reads as off.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
  public class NtripUseTlsConfiguration : ReceiverConfiguration, IPersistableConfiguration
  {
    private const bool DefaultUseTlsSslValue = false;
    public const string UseTlsSslSetting = "ntrip_usetlsssl";

    public NtripUseTlsConfiguration()
      : base(int.MinValue + 3)
    {
      DisplayName = Resources.Configuration_NtripTlsCategoryName;

      UseTlsSslParameter = new CheckboxConfigurationParameter(this, Resources.Configuration_NtripTlsEnabledParameterName, defaultChecked: DefaultUseTlsSslValue, checkedText: "ON", uncheckedText: "OFF")
                           {
                             IsChecked = false,
                           };

      Parameters.Add(UseTlsSslParameter);
    }

    public CheckboxConfigurationParameter UseTlsSslParameter { get; }

    public void OnPersistData(ISettingStore settingStorage)
    {
      settingStorage.Save(UseTlsSslSetting, UseTlsSslParameter.IsChecked);
    }

    public void OnRefresh(ISettingStore settingStore)
    {
      var useTlsSettingValue = settingStore.Get(UseTlsSslSetting);
      // Only a stored value that equals the string "true" checks the box; a null value (never
      // saved) leaves it unchecked.
      UseTlsSslParameter.IsChecked = useTlsSettingValue?.Equals("true") ?? false;
    }

    /// <summary>
    /// Nothing is read from the receiver; the checkbox state comes only from the setting store
    /// through OnRefresh.
    /// </summary>
    public override void Refresh(IGnssReceiver receiver)
    {
    }
  }
}
