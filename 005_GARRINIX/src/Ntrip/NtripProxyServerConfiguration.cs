/*
 * Settings for an optional NTRIP proxy, made of an enable checkbox and host and port text
 * parameters. They are saved to and loaded from a setting store under three keys, and turned into
 * ProxyCredentials when the proxy is enabled with a numeric port.
 */
using System;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    public class NtripProxyServerConfiguration : ReceiverConfiguration,
        IPersistableConfiguration
    {
        public const string ProxyEnabledSetting = "ntrip_proxyenabled";
        public const string ProxyHostNameSetting = "ntrip_proxyhostname";
        public const string ProxyPortSetting = "ntrip_proxyport";

        public NtripProxyServerConfiguration() : base(int.MinValue + 4)
        {
            DisplayName = Resources.Configuration_NtripProxyServerCategoryName;

            ProxyEnabledParameter =
                new CheckboxConfigurationParameter(this,
                    Resources.Configuration_NtripProxyServerEnabledParameterName, false)
                {
                    IsChecked = false
                };

            // An empty host passes validation; anything else must pass
            // NtripConfiguration.ValidateCasterAddress.
            ProxyHostNameParameter =
                new StringConfigurationParameter(this,
                    Resources.Configuration_NtripProxyServerHostParameterName,
                    arg =>
                    {
                        return string.IsNullOrEmpty(arg) ||
                               NtripConfiguration.ValidateCasterAddress(arg);
                    }, true)
                {
                    InputScope = InputScope.Url
                };

            // An empty port passes validation; anything else must pass
            // NtripConfiguration.ValidateIntValue.
            ProxyPortParameter =
                new StringConfigurationParameter(this,
                    Resources.Configuration_NtripProxyServerPortParameterName,
                    arg =>
                    {
                        return string.IsNullOrEmpty(arg) ||
                               NtripConfiguration.ValidateIntValue(arg);
                    }, false)
                {
                    InputScope = InputScope.NumberPad
                };

            Parameters.Add(ProxyEnabledParameter);
            Parameters.Add(ProxyHostNameParameter);
            Parameters.Add(ProxyPortParameter);
        }
        public CheckboxConfigurationParameter ProxyEnabledParameter { get; }
        public StringConfigurationParameter ProxyHostNameParameter { get; }
        public StringConfigurationParameter ProxyPortParameter { get; }

        /// <summary>
        /// Returns null, meaning no proxy, when the checkbox is off or the port does not parse as
        /// an int. The host is not checked here, so an enabled proxy with a port and an empty host
        /// still yields credentials.
        /// </summary>
        public ProxyCredentials GetProxyCredentials()
        {
            if (ProxyEnabledParameter.IsChecked && int.TryParse(ProxyPortParameter.Value, out var port))
            {
                return new ProxyCredentials
                {
                    HostName = ProxyHostNameParameter.Value,
                    Port = port
                };
            }

            return null;
        }

        /// <summary>
        /// The checkbox is saved as a bool, while host and port are saved as their raw strings.
        /// </summary>
        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(ProxyEnabledSetting, ProxyEnabledParameter.IsChecked);
            settingStorage.Save(ProxyHostNameSetting, ProxyHostNameParameter.Value);
            settingStorage.Save(ProxyPortSetting, ProxyPortParameter.Value);
        }
        /// <summary>
        /// The checkbox becomes checked only when the stored value equals the string "true", and a
        /// missing key leaves it unchecked. Host and port are assigned straight from the store,
        /// even when missing.
        /// </summary>
        public void OnRefresh(ISettingStore settingStore)
        {
            var proxyEnabled = settingStore.Get(ProxyEnabledSetting);
            ProxyEnabledParameter.IsChecked = proxyEnabled?.Equals("true") ?? false;

            ProxyHostNameParameter.Value = settingStore.Get(ProxyHostNameSetting);
            ProxyPortParameter.Value = settingStore.Get(ProxyPortSetting);
        }

        /// <summary>
        /// Nothing on this page depends on the receiver, so there is nothing to refresh.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
        }
    }
}
