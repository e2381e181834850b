/*
 * Holds identity fields read from a Geode and maps its part description to a short model code.
 */
using System;

namespace GARRINIX.Devices.Geode
{
    public class GeodeHardwareInfoModel
    {
        public string Esn { get; set; }
        public string PartDescription { get; set; }
        public string PartNumber { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Matching ignores case and needs GNS3 first; MULTI wins over SINGLE, which wins over HAS,
        /// so "GNS3 Multi Single" gives GNS3M, and anything else gives null.
        /// </summary>
        public string GetModel()
        {
            var upper = PartDescription.ToUpper();
            if (upper.Contains("GNS3"))
            {
                if (upper.Contains("MULTI"))
                {
                    return "GNS3M";
                }
                if (upper.Contains("SINGLE"))
                {
                    return "GNS3S";
                }
                if (upper.Contains("HAS"))
                {
                    return "GNS3H";
                }
            }

            return null;
        }

    }
}
