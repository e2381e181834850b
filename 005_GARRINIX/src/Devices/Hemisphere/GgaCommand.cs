/*
 * JascCommand preset to the Gga NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GgaCommand : JascCommand
    {
        public GgaCommand()
            : base(HemisphereNmeaSentences.Gga)
        {
        }
    }
}
