/*
 * JascCommand preset to the Gll NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GllCommand : JascCommand
    {
        public GllCommand()
            : base(HemisphereNmeaSentences.Gll)
        {
        }
    }
}
