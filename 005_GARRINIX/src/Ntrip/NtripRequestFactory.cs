/*
 * Builds the request bytes sent to an NTRIP caster from its settable properties. NtripVersion
 * chooses HTTP/1.0 or 1.1 and whether GGA goes in a header or after the headers. Basic
 * authentication adds an Authorization header, and the debug log masks the token.
 */
using System;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Ntrip
{
    public class NtripRequestFactory
    {
        private readonly ILogger _logger;

        public NtripRequestFactory(ILogger logger)
        {
            _logger = logger;
        }

        public string GgaSentence { get; set; } = string.Empty;

        public string HostAddressAndPort { get; set; } = string.Empty;

        public NTripAuthenticationType AuthenticationType { get; set; }

        public string MountPoint { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public NtripVersion NtripVersion { get; set; }

        /// <summary>
        /// Joins the username and password with a colon, takes the ISO-8859-1 bytes and
        /// Base64-encodes them, as the HTTP Basic scheme expects.
        /// </summary>
        private static string CreateBasicAuthToken(string username, string password)
        {
            string authInfo = username + ":" + password;
            byte[] authInfoBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(authInfo);
            return Convert.ToBase64String(authInfoBytes);
        }
        public byte[] CreateNtripRequest()
        {
            var builder = new StringBuilder();

            //HTTP requests require item line followed by header lines
            builder.Append("GET /" + MountPoint + " HTTP/" + GetHttpVersion() + "\r\n");

            // Only version 2 sends Host, Ntrip-Version and the Ntrip-GGA header; an empty GGA
            // sentence is left out.
            if (NtripVersion == NtripVersion.Version2)
            {
                builder.Append("Host: " + HostAddressAndPort + "\r\n");
                builder.Append("Ntrip-Version: Ntrip/2.0\r\n");
                if (!string.IsNullOrEmpty(GgaSentence))
                {
                    builder.Append("Ntrip-GGA: " + GgaSentence + "\r\n");
                }
            }

            builder.Append("User-Agent: NTRIP FieldRover\r\n");
            builder.Append("Accept: */*\r\n");
            builder.Append("Connection: close\r\n");

            string authToken = null;
            if (AuthenticationType == NTripAuthenticationType.Basic)
            {
                authToken = CreateBasicAuthToken(Username, Password);
                builder.Append("Authorization: Basic " + authToken + "\r\n");
            }

            builder.Append("\r\n"); //empty line for HTTP request finished

            //For NTRIP 1.0 we need to send GGA over the connection
            if (NtripVersion == NtripVersion.Version1 && !string.IsNullOrEmpty(GgaSentence))
            {
                // Written after the blank line that ends the headers, so the caster reads it as
                // data following the request.
                builder.Append(GgaSentence + "\r\n");
            }

            var str = builder.ToString();
            // Hides the token in the logged copy only; the bytes returned still contain it.
            var logStr = string.IsNullOrEmpty(authToken) ? str : str.Replace(authToken, "***");
            _logger.Debug("Created NTRIP request string:\r\n" + logStr);

            // The Base64 token is plain ASCII, so UTF-8 encoding of the whole request leaves it
            // unchanged.
            return Encoding.UTF8.GetBytes(str);
        }
        /// <summary>
        /// Any version other than Version1 uses HTTP/1.1.
        /// </summary>
        private string GetHttpVersion()
        {
            return NtripVersion == NtripVersion.Version1 ? "1.0" : "1.1";
        }
    }
}
