/*
 * JascCommand preset to the Gns NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GnsCommand : JascCommand
    {
        public GnsCommand()
            : base(HemisphereNmeaSentences.Gns)
        {
        }
    }
}
