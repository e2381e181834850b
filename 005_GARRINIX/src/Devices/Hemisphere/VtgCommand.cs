/*
 * JascCommand preset to the Vtg NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class VtgCommand : JascCommand
    {
        public VtgCommand()
            : base(HemisphereNmeaSentences.Vtg)
        {
        }
    }
}
