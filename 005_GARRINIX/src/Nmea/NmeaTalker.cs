namespace GARRINIX.Nmea
{
    /// <summary>
    /// NMEA talker ids of position sentences; Gp and Gn come first.
    /// </summary>
    public enum NmeaTalker
    {
        Gp,
        Gn
    }

    public static class NmeaTalkerExtensions
    {
        public static string ToFullTalkerName(this NmeaTalker talker)
        {
            return talker == NmeaTalker.Gp ? "GP (GPS)" : "GN (GNSS)";
        }
    }
}
