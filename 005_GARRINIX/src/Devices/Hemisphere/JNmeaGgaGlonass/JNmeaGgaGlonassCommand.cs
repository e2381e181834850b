namespace GARRINIX.Devices.Hemisphere.JNmeaGgaGlonass
{
    /// <summary>
    /// $JNMEA,GGAALLGNSS,YES|NO: whether GGA counts satellites of all constellations.
    /// </summary>
    public class JNmeaGgaGlonassCommand : HemisphereSetCommand
    {
        public JNmeaGgaGlonassCommand(bool enable)
            : base("JNMEA,GGAALLGNSS", "$JNMEA,GGAALLGNSS," + (enable ? "YES" : "NO") + "\r\n")
        {
        }
    }
}
