/*
 * Pick-list parameter over RtkProtocol values that labels NTRIP with a fixed string and direct IP
 * with a resource string; SelectedRtkProtocol is null when nothing is selected.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
  public class RtkProtocolParameter : EnumPickListConfigurationParameter<RtkProtocol>
  {
    public RtkProtocolParameter(ReceiverConfiguration parent)
      : base(parent)
    {
    }

    public RtkProtocol? SelectedRtkProtocol => SelectedItem?.Item as RtkProtocol?;

    protected override string GetDisplayValue(RtkProtocol type)
    {
      switch (type)
      {
        case RtkProtocol.Ntrip:
          return "NTRIP";
        case RtkProtocol.DirectIp:
          return Resources.DirectIp;
      }

      return null;
    }
  }
}
