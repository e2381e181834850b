/*
 * Three receiver configuration entries for a Hemisphere device. Each builds its parameters in the
 * constructor; Refresh reads the receiver's current state into them and Save sends the selection
 * back. The baud rate comes from a cached JSHOW reply and the battery report period from a
 * ConfigCommand query. The feature upgrade entry only offers two buttons that hand off to the
 * receiver.
 */
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// The baud rate of the connected port, read from JSHOW and set with JBAUD.
    /// </summary>
    internal class BuadRateConfiguration : ReceiverConfiguration
    {
        public BuadRateConfiguration()
            : base(3)
        {
            DisplayName = Resources.BaudRate;
            Description = Resources.BaudRateDescription;
            Parameters.Add(new BaudRateParameter(this));
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            // If no JSHOW reply is available, the null-conditional chain yields no line, and the
            // selection stays unchanged.
            var jshow = ((HemisphereReceiver)receiver).GetValidActiveConfiguration(true);
            // A BAUD line with one field applies to any port. A line whose last field is a port
            // name counts only if it names the connected port, so "BAUD,19200,PORTB" is skipped
            // when THISPORT is PORTA. GetOrAdd stores an empty BAUD list in the reply when none
            // exists.
            var baud = jshow?.Response?.GetOrAdd(JshowCommand.JshowType.Baud, t => new System.Collections.Generic.List<JshowResponse>()).FirstOrDefault(b => b.Data.Count < 2 || b.Data.Last() == jshow.GetThisPortName());
            int rate;
            // A non-numeric rate leaves the selection unchanged; a number not in BaudRate still
            // casts to an unnamed value.
            if (baud != null && int.TryParse(baud.Data[0], out rate))
            {
                ((BaudRateParameter)Parameters.First()).Select((BaudRate)rate);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var selected = ((BaudRateParameter)Parameters.First()).SelectedItem;
            // With nothing selected, nothing is sent.
            if (selected != null)
            {
                ((HemisphereReceiver)receiver).UpdateBaudRate((BaudRate)selected.Item);
            }
        }
    }

    /// <summary>
    /// How often the Bluetooth module reports its battery ($PJSI,CFG,BAT).
    /// </summary>
    internal class BatteryReportConfiguration : ReceiverConfiguration
    {
        private readonly BatteryReportRateParameter _parameter;

        public BatteryReportConfiguration()
            : base(112)
        {
            DisplayName = Resources.BatteryReport;
            Description = Resources.BatteryReportDescription;
            _parameter = new BatteryReportRateParameter(this);
            Parameters.Add(_parameter);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var query = new ConfigCommand("BAT");
            // Only a successful query updates the selection.
            if (receiver.SendCommand(query, true).CompletedSuccessfully)
            {
                // The reply value is compared with each rate's text ("0", "1", "10", "60"). An
                // unmatched value falls back to the enum default, Off.
                var rate = System.Enum.GetValues(typeof(BatteryReportRate)).Cast<BatteryReportRate>().FirstOrDefault(r => r.AsHzString() == query.Value);
                _parameter.Select(rate);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            if (_parameter.SelectedItem != null)
            {
                // Sends the period in seconds, for example "60" for Minute.
                receiver.SendCommand(new ConfigCommand("BAT", ((BatteryReportRate)_parameter.SelectedItem.Item).AsHzString()), true);
            }
        }

        private class BatteryReportRateParameter : EnumPickListConfigurationParameter<BatteryReportRate>
        {
            public BatteryReportRateParameter(ReceiverConfiguration parent)
                : base(parent)
            {
            }

            protected override string GetDisplayValue(BatteryReportRate type)
            {
                // For example, TenSecond shows as "10 s".
                return type == BatteryReportRate.Off ? Resources.Off : type.AsHzString() + " s";
            }
        }
    }

    /// <summary>
    /// Buttons to request an activation code or to open the feature store.
    /// </summary>
    internal class HemisphereFeatureUpgradeConfiguration : ReceiverConfiguration
    {
        public HemisphereFeatureUpgradeConfiguration(HemisphereReceiver receiver)
            : base(113)
        {
            DisplayName = Resources.FeatureUpgrade;
            Description = Resources.FeatureUpgradeDescription;
            Parameters.Add(new ButtonConfigurationParameter(this, Resources.FeatureUpgrade,
                ButtonConfigurationParameter.New(receiver.OnOpenWebViewMessage, Resources.FeatureUpgrade),
                ButtonConfigurationParameter.New(r =>
                {
                    // This button only raises the receiver's event, and the completed task makes
                    // the handler finish at once.
                    receiver.RaiseGenerateActivationRequestClicked(new GenerateActivationRequestArgs());
                    return Task.CompletedTask;
                }, "Activation Request")));
        }

        /// <summary>
        /// Both buttons act immediately, so there is no state to read back.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
        }
    }
}
