/*
 * Parses one NET record from an NTRIP source table, a semicolon-separated line whose first field
 * must be NET, in any letter case, into a descriptor.
 */
using GARRINIX.Properties;
using System;

namespace GARRINIX.Ntrip
{
    public class NtripNetworkDescriptor
    {
        public NTripAuthenticationType Authentication { get; set; }

        public bool Fee { get; set; }

        public string Identifier { get; set; }

        public string Misc { get; set; }

        public string Operator { get; set; }

        public string WebNet { get; set; }

        public string WebReg { get; set; }

        public string WebStr { get; set; }

        /// <summary>
        /// Fields 1 to 7 map by position, so a record with fewer than eight fields throws an
        /// IndexOutOfRangeException. Misc is set only when more than eight fields exist, and then
        /// holds only the last one. For example, "NET;ID;OP;B;N;a;b;c;x;y" gives Misc "y".
        /// </summary>
        public static NtripNetworkDescriptor FromString(string descriptor)
        {
            var parts = descriptor.Split(';');
            if (parts[0].ToUpper() != "NET")
            {
                throw new ArgumentException(Resources.NtripCasterInvalid);
            }

            var item = new NtripNetworkDescriptor
            {
                Identifier = parts[1],
                Operator = parts[2],
                Authentication = NtripUtil.GetAuthenticationTypeFromString(parts[3]),
                Fee = NtripUtil.GetFeeRequiredFromString(parts[4]),
                WebNet = parts[5],
                WebStr = parts[6],
                WebReg = parts[7],
                Misc = parts.Length > 8 ? parts[parts.Length - 1] : null
            };
            return item;
        }
    }
}
