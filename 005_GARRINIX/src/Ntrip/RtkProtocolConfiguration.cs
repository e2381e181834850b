/*
 * Lets the user pick the RTK correction protocol, then shows the NTRIP or the direct IP
 * configuration to match and hides the other. The choice is saved under one setting key and read
 * back on refresh, with NTRIP as the default. Visibility is applied again on construction, before
 * each selection commit and on receiver refresh.
 */
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
  public class RtkProtocolConfiguration : ReceiverConfiguration, IPersistableConfiguration
  {
    public const string RtkProtocolSetting = "ntrip_rtkprotocol";
    private readonly ReceiverConfiguration _directIpConfiguration;
    private readonly ReceiverConfiguration _ntripConfiguration;

    public RtkProtocolConfiguration(ReceiverConfiguration ntripConfiguration, ReceiverConfiguration directIpConfiguration)
      : base(int.MinValue)
    {
      _ntripConfiguration = ntripConfiguration;
      _directIpConfiguration = directIpConfiguration;
      DisplayName = Resources.Configuration_NtripRtkProtocolCategoryName;

      Parameter = new RtkProtocolParameter(this);
      // The selection is cast with as, so anything that is not an RtkProtocol becomes null, which
      // shows the NTRIP configuration.
      Parameter.PreCommitSelectionChanged += (_, args) => UpdateNtripAndDirectIpVisibility(args.Selection as RtkProtocol?);

      Parameters.Add(Parameter);

      UpdateNtripAndDirectIpVisibility(Parameter.SelectedRtkProtocol);
    }

    public RtkProtocolParameter Parameter { get; }

    public void OnPersistData(ISettingStore settingStorage)
    {
      // With nothing selected, GetValueOrDefault saves the enum's zero value.
      settingStorage.Save(RtkProtocolSetting, Parameter.SelectedRtkProtocol.GetValueOrDefault());
    }

    public void OnRefresh(ISettingStore settingStore)
    {
      var value = RtkProtocol.Ntrip;

      if (settingStore.Get(RtkProtocolSetting) != null)
        value = settingStore.Get<RtkProtocol>(RtkProtocolSetting);

      // First throws if no available item matches the stored value.
      Parameter.SelectedItem = Parameter.AvailableItems.First(item => (RtkProtocol)item.Item == value);
    }

    public override void Refresh(IGnssReceiver receiver)
    {
      UpdateNtripAndDirectIpVisibility(Parameter.SelectedRtkProtocol);
    }

    private void UpdateNtripAndDirectIpVisibility(RtkProtocol? protocol)
    {
      if (protocol.HasValue && protocol == RtkProtocol.DirectIp)
      {
        _ntripConfiguration.IsVisible = false;
        _directIpConfiguration.IsVisible = true;
      }
      else
      {
        _ntripConfiguration.IsVisible = true;
        _directIpConfiguration.IsVisible = false;
      }
    }
  }
}
