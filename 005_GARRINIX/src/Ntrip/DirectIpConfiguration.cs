/*
 * Holds the host and port of a direct IP correction source as two editable string parameters, and
 * saves them to or loads them from a setting store under two fixed keys. An empty value passes
 * each parameter's validator, so either field may be left blank while editing. IsValid is the
 * stricter check: it needs both values non-empty and both validators passing. Refresh from a
 * receiver does nothing, so the values come only from the setting store.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Host and port of a "Direct IP" correction source: a TCP stream of RTCM with no NTRIP request.
    /// </summary>
    public class DirectIpConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        public const string HostNameSetting = "ntrip_directip_host";
        public const string PortSetting = "ntrip_directip_port";

        public DirectIpConfiguration()
            : base(int.MinValue + 2)
        {
            DisplayName = Resources.DirectIp;
            HostNameParameter = new StringConfigurationParameter(this, Resources.CasterAddress,
                arg => string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateCasterAddress(arg), true) { InputScope = InputScope.Url };
            PortParameter = new StringConfigurationParameter(this, Resources.Port,
                arg => string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateIntValue(arg), false) { InputScope = InputScope.NumberPad };
            Parameters.Add(HostNameParameter);
            Parameters.Add(PortParameter);
        }

        public StringConfigurationParameter HostNameParameter { get; }

        public StringConfigurationParameter PortParameter { get; }

        /// <summary>
        /// Example: host filled in and port empty gives false, even though both validators accept
        /// an empty value.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(HostNameParameter.Value) && !string.IsNullOrEmpty(PortParameter.Value)
                               && HostNameParameter.Validate() && PortParameter.Validate();

        /// <summary>
        /// Values are saved as they are, empty ones included.
        /// </summary>
        public void OnPersistData(ISettingStore settingStore)
        {
            settingStore.Save(HostNameSetting, HostNameParameter.Value);
            settingStore.Save(PortSetting, PortParameter.Value);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            // The stored values are assigned without validation; IsValid is what checks them.
            HostNameParameter.Value = settingStore.Get(HostNameSetting);
            PortParameter.Value = settingStore.Get(PortSetting);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
        }
    }
}
