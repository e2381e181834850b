using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// A checkbox turning one NMEA sentence on or off.
    /// </summary>
    public class HemisphereNmeaSentenceParameter : CheckboxConfigurationParameter
    {
        public HemisphereNmeaSentenceParameter(ReceiverConfiguration parent, HemisphereNmeaSentences message)
            : base(parent, message.ToString().ToUpperInvariant())
        {
            Message = message;
        }

        public HemisphereNmeaSentences Message { get; }
    }

    /// <summary>
    /// A checkbox turning one JMODE flag on or off.
    /// </summary>
    public class JModeParameter : CheckboxConfigurationParameter
    {
        public JModeParameter(ReceiverConfiguration parent, JMode value)
            : base(parent, value.ToString())
        {
            Value = value;
        }

        public JMode Value { get; }
    }
}
