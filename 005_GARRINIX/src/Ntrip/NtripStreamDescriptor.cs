using System;
using System.Diagnostics;
using System.Globalization;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Object containing the all required information
    /// to build a stream source table for the NTRIP
    /// service.
    /// </summary>
    [DebuggerDisplay("{DebugDescription,nq}")]
    public class NtripStreamDescriptor
    {
        public string Authentication { get; set; }
        public string Bitrate { get; set; }
        public string Carrier { get; set; }
        public string CompressionAlgorithm { get; set; }
        public string Country { get; set; }
        public string Fee { get; set; }
        public string Format { get; set; }
        public string FormatDetails { get; set; }
        public string Generator { get; set; }
        public string Identifier { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Misc { get; set; }
        public string MountPoint { get; set; }
        public string NavSystem { get; set; }
        public string Network { get; set; }
        public bool NmeaRequired { get; set; }
        public string Solution { get; set; }

        #region Methods
#pragma warning disable 1591
        /// <summary>
        /// Parses an <see cref="NtripStreamDescriptor"/> from an NTRIP source table input line (not better described as the STR record).
        /// </summary>
        /// <param name="descriptor">The descriptor input line. Example: STR;268_RTCM300;268_RTCM300;RTCM 3.0;1002(1),1004(1),1005(10),1006(10),1008(10),1010(1),1012(1),1013(10),1019(1),1020(1);2;GPS+GLO;CSRS_PPP;USA;22.77;-122.53;1;0;NtripInfoCaster 1.9.0;none;N;N;9600</param>
        /// <returns>NtripStreamDescriptor.</returns>
        /// <exception cref="System.ArgumentException">Input string is not a valid NTRIP stream descriptor.</exception>
        public static NtripStreamDescriptor FromString(string descriptor)
        {
            // Parses an STR line by position; missing trailing fields become null, not errors.
            var parts = descriptor.Split(';');

            // Only the record type is checked, ignoring case, so any line starting with "STR;" is
            // accepted.
            if (parts[0].ToUpper() != "STR")
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.");

            try
            {
                var descriptorObj = new NtripStreamDescriptor
                {
                    MountPoint = TryGetPart(parts, 1),
                    Identifier = TryGetPart(parts, 2),
                    Format = TryGetPart(parts, 3),
                    FormatDetails = TryGetPart(parts, 4),
                    Carrier = TryGetPart(parts, 5),
                    NavSystem = TryGetPart(parts, 6),
                    Network = TryGetPart(parts, 7),
                    Country = TryGetPart(parts, 8),
                };
                int skipLatLon;

                //When part 9 is not parseable as a decimal we know it will not be the latitude
                //In rare cases there can be no latitude and longitude.
                skipLatLon = decimal.TryParse(TryGetPart(parts, 9), NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? 0 : 1;

                descriptorObj.Latitude = TryGetPart(parts, 9 + skipLatLon);
                descriptorObj.Longitude = TryGetPart(parts, 10 + skipLatLon);
                // A missing NMEA field counts as "0", meaning no GGA is required.
                descriptorObj.NmeaRequired = NtripUtil.GetNmeaRequiredFromString(TryGetPart(parts, 11 + skipLatLon) ?? "0");
                descriptorObj.Solution = TryGetPart(parts, 12 + skipLatLon);
                descriptorObj.Generator = TryGetPart(parts, 13 + skipLatLon);
                descriptorObj.CompressionAlgorithm = TryGetPart(parts, 14 + skipLatLon);
                descriptorObj.Authentication = TryGetPart(parts, 15 + skipLatLon);
                descriptorObj.Fee = TryGetPart(parts, 16 + skipLatLon);
                descriptorObj.Bitrate = TryGetPart(parts, 17 + skipLatLon);
                // Misc takes the rest of the line, semicolons inside it included.
                descriptorObj.Misc = parts.Length > (18 + skipLatLon) ? string.Join(";", parts, 18 + skipLatLon, parts.Length - 18 - skipLatLon) : null;

                return descriptorObj;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.", ex);
            }
        }

        private static string TryGetPart(string[] parts, int index)
        {
            if (index >= parts.Length)
                return null;
            return parts[index];
        }
#pragma warning restore 1591
        #endregion

        #region Debugging

        /// <summary>
        /// The N7 format has no effect because Latitude and Longitude are strings.
        /// </summary>
        private string DebugDescription => $"Mount point: {MountPoint} {Latitude:N7}, {Longitude:N7} NavSys:{NavSystem} Network:{Network} Format:{Format} Gen:{Generator}";

        #endregion
    }
}
