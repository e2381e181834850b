/*
 * Turns one semicolon-separated caster record from an NTRIP source table into a plain set of
 * properties. FromString reads the fields by position. HasStringContent decides whether each
 * trailing optional field is present.
 */
namespace GARRINIX.Ntrip
{
    using System;
    using System.Globalization;

    public class NtripCasterDescriptor
    {
        public string Country { get; set; }
        public string FallbackHost { get; set; }
        public int FallbackPort { get; set; }
        public string Host { get; set; }
        public string Identifier { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Misc { get; set; }
        public bool NmeaSupport { get; set; }
        public string Operator { get; set; }
        public int Port { get; set; }

        public static NtripCasterDescriptor FromString(string descriptor)
        {
            // The record needs at least nine fields. With fewer, the positional reads below throw
            // IndexOutOfRangeException, and non-numeric port or coordinate text throws
            // FormatException.
            string[] parts = descriptor.Split(new char[] { ';' });
            // The type tag is compared after ToUpper, so "cas" and "Cas" are accepted as well as
            // "CAS".
            if (parts[0].ToUpper() != "CAS")
            {
                throw new ArgumentException("Input string is not a valid NTRIP caster descriptor.");
            }
            NtripCasterDescriptor caster = new NtripCasterDescriptor();
            caster.Host = parts[1];
            caster.Port = int.Parse(parts[2]);
            caster.Identifier = parts[3];
            caster.Operator = parts[4];
            caster.NmeaSupport = NtripUtil.GetNmeaSupportFromString(parts[5]);
            caster.Country = parts[6];
            // Coordinates are parsed with the invariant culture, so a '.' decimal separator is
            // expected whatever the device locale.
            caster.Latitude = double.Parse(parts[7], CultureInfo.InvariantCulture);
            caster.Longitude = double.Parse(parts[8], CultureInfo.InvariantCulture);
            caster.FallbackHost = HasStringContent(parts, 9) ? parts[9] : null;
            caster.FallbackPort = HasStringContent(parts, 10) ? int.Parse(parts[10]) : 0;
            // Misc takes the last field, not index 11. For a 14-field record, Misc is parts[13]
            // and the fields between are ignored.
            caster.Misc = HasStringContent(parts, 11) ? parts[parts.Length - 1] : null;
            return caster;
        }

        /// <summary>
        /// Returns false both for a missing index and for blank text. An empty optional field then
        /// becomes null or 0 rather than an empty string.
        /// </summary>
        private static bool HasStringContent(string[] parts, int location) => 
            (parts.Length > location) && !string.IsNullOrWhiteSpace(parts[location]);
    }
}
