/*
 * Holds a read-only text value for a receiver configuration page; setting DisplayText raises
 * nothing, so listeners hear of a change only when TriggerDisplayTextUpdated is called.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    public class DisplayTextConfigurationParameter : ConfigurationParameter
    {
        public DisplayTextConfigurationParameter(ReceiverConfiguration parent, string displayName)
            : base(parent, ConfigurationParameterType.DisplayText)
        {
            DisplayName = displayName;
        }

        public string DisplayText { get; set; }

        public event EventHandler DisplayTextUpdated;

        public void TriggerDisplayTextUpdated()
        {
            DisplayTextUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
