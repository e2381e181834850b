/*
 * Exposes the receiver's SBAS correction mode as one pick-list setting. Refresh selects the list
 * item matching the receiver's current mode, and Save writes the selected item back.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    internal class SbasConfiguration : ReceiverConfiguration
    {
        public SbasConfiguration()
            : base(8)
        {
            DisplayName = Resources.SBASSatelliteAckronym;
            Description = Resources.SBASDescription;

            Parameters.Add(new SbasParameter(this));
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            SBAS currentMode = hemisphereReceiver.SbasCorrectionMode;
            // Relies on the constructor having added the SbasParameter as the only parameter.
            var parameter = (SbasParameter)Parameters.First();

            foreach (PickListItem item in parameter.AvailableItems)
            {
                // If no item matches the current mode, the previous selection is left unchanged.
                if ((SBAS)item.Item == currentMode)
                {
                    parameter.SelectedItem = item;
                    return;
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            var parameter = (SbasParameter)Parameters.First();
            // Requires a selected item whose Item is an SBAS value, otherwise the cast throws.
            hemisphereReceiver.SbasCorrectionMode = (SBAS)parameter.SelectedItem.Item;
        }
    }
}
