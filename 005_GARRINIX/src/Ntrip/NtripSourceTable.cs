/*
 * Downloads an NTRIP caster's source table over a plain, TLS or proxy-tunnelled socket, parses its
 * STR, CAS and NET records into descriptor arrays, and caches the result per host and port. Fetch
 * sends a version 2 request and reads the first reply chunk. While the reply carries "200 OK" it
 * keeps reading until the end marker or an empty read, then hands the joined text to FromString.
 * The static cache is shared by all callers and is filled after each completed fetch, so a later
 * Fetch for the same key returns the same object without network traffic unless skipCache is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;

namespace GARRINIX.Ntrip
{
    public class NtripSourceTable
    {
        /// <summary>
        /// Concurrent, as fetches can run at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, NtripSourceTable> SourceTableCache =
            new ConcurrentDictionary<string, NtripSourceTable>();

        private const int RecieveBufferSize = 16384;
        private const string SourceTableReplyHeader = "200 OK";

        #region Properties

        public NtripCasterDescriptor[] Casters { get; set; }
        public NtripNetworkDescriptor[] Networks { get; set; }
        public NtripStreamDescriptor[] Streams { get; set; }

        #endregion

        public static async Task<NtripSourceTable> Fetch(string hostName, int port, ISocketProvider socketProvider,
            ILogger logger, bool useTlsSsl, ProxyCredentials proxyCredentials, bool skipCache = false)
        {
            // The key, e.g. "host:2101" for host "host" and port 2101, both indexes the cache and
            // becomes the request's HostAddressAndPort below.
            var key = GetKey(hostName, port);

            logger.InfoFormatted("Fetching source table from {0}", key);

            // With skipCache set, the cached entry is ignored but still replaced once the new
            // fetch completes.
            if (!skipCache && SourceTableCache.ContainsKey(key))
                return SourceTableCache[key];

            IStreamSocket socket = null;
            if (proxyCredentials != null)
            {
                // The table is fetched through the proxy's tunnel, and a failed handshake aborts the
                // fetch with an exception.
                socket = await ProxyAuthenticator.AuthenticateAsync(hostName, port, proxyCredentials.HostName,
                    proxyCredentials.Port, socketProvider, useTlsSsl, logger);
                if (socket == null)
                    throw new InvalidOperationException("Failed to authenticate with proxy server");
            }

            var ntripRequestFactory = new NtripRequestFactory(logger)
            {
                HostAddressAndPort = key,
                NtripVersion = NtripVersion.Version2
            };

            var requestData = ntripRequestFactory.CreateNtripRequest();

            int bytesrec;
            string responseStr;
            byte[] responseBuffer;
            try
            {
                // Without a proxy the socket is opened here, inside the try, so a failed connect
                // also reaches the shutdown-and-rethrow handler.
                if (socket == null)
                {
                    socket = useTlsSsl ? socketProvider.CreateSecureStream() : socketProvider.CreateStream();
                    await socket.ConnectAsync(hostName, port);
                }
                await socket.SendAsync(requestData);
                // we need to parse the response to determine if the source table is present: "200 OK"

                responseBuffer = new byte[RecieveBufferSize];
                // The first read is given a longer timeout than the follow-up reads in the loop
                // below.
                socket.ReceiveTimeout = 10000;
                bytesrec = await socket.ReceiveAsync(responseBuffer);
                responseStr = Encoding.UTF8.GetString(responseBuffer, 0, bytesrec);
            }
            catch (Exception)
            {
                // A failure in connecting, sending or the first read shuts an open socket down and
                // passes the exception on unchanged, and nothing is cached.
                if (socket != null && socket.Connected)
                    socket.Shutdown();
                throw;
            }

            var builder = new StringBuilder();
            builder.Append(responseStr);

            // A reply without "200 OK" is not read further: only its first chunk goes to
            // FromString, which yields whatever records it contains, possibly none.
            if (responseStr.Contains(SourceTableReplyHeader))
            {
                // Receive any redmaining data until the end of the source table
                while (!responseStr.Contains("ENDSOURCETABLE"))
                {
                    if (responseBuffer == null)
                        break;

                    logger.Debug($"Still awaiting the end of the source table. Current received: {builder.Length}");
                    socket.ReceiveTimeout = 1000;
                    bytesrec = await socket.ReceiveAsync(responseBuffer);
                    // An empty read ends the loop with what has arrived so far, which is still
                    // parsed and cached.
                    if (bytesrec == 0)
                    {
                        logger.WarnFormatted("Failed to find end source table in response {0}", responseStr);
                        break;
                    }
                    responseStr = Encoding.UTF8.GetString(responseBuffer, 0, bytesrec);
                    builder.Append(responseStr);
                }
            }

            var output = FromString(builder.ToString(), logger);

            SourceTableCache[key] = output;

            socket.Shutdown();
            return output;
        }

        /// <summary>
        /// Parses source table text without any network access, so it also works on text obtained
        /// elsewhere. Lines are split on CR and LF with empty lines dropped, the header line is
        /// skipped, and each later line is dispatched by its first three characters.
        /// </summary>
        public static NtripSourceTable FromString(string data, ILogger logger)
        {
            logger.InfoFormatted("Received NTRIP source table:\n{0}", data);
            var streams = new List<NtripStreamDescriptor>();
            var casters = new List<NtripCasterDescriptor>();
            var networks = new List<NtripNetworkDescriptor>();

            // Starts past the first line, on the assumption that it is the "... 200 OK" status
            // line.
            var i = 1;

            var parts = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Empty or line-break-only input has no header and gives an empty table.
            if (parts.Length == 0 || !parts[0].EndsWith(SourceTableReplyHeader))
            {
                logger.Info("The Source Table was missing the header");
                i = 0; // set i to 0, so our body processing starts at the first line
            }

            //Some NTRIP servers output the required reply of "200 OK" with no new line after. Find the 
            // beginning of our table if it starts with something weird like "200 OKSTR".
            while (i < parts.Length && !parts[i].StartsWith("STR") && !parts[i].StartsWith("CAS") && !parts[i].StartsWith("NET"))
            {
                // Lines before the first record, such as HTTP header lines, are passed over here.
                i++;
            }

            while (i < parts.Length)
            {
                try
                {
                    // A line shorter than three characters makes Substring throw
                    // ArgumentOutOfRangeException, an ArgumentException, so it is logged and
                    // skipped. Lines with other prefixes, such as ENDSOURCETABLE, match no case
                    // and are ignored.
                    switch (parts[i].Substring(0, 3))
                    {
                        case "STR":
                            streams.Add(NtripStreamDescriptor.FromString(parts[i]));
                            break;
                        case "CAS":
                            casters.Add(NtripCasterDescriptor.FromString(parts[i]));
                            break;
                        case "NET":
                            networks.Add(NtripNetworkDescriptor.FromString(parts[i]));
                            break;
                    }
                }
                catch (Exception exception) when (exception is IndexOutOfRangeException ||
                                                  exception is ArgumentException)
                {
                    // A malformed record is logged with its index in parts and skipped, so one bad
                    // line does not lose the rest of the table.
                    logger.WarnFormatted("Failed to parse line {0} with data {1}\n{2}", i, parts[i], exception);
                }

                i++;
            }

            return new NtripSourceTable
            {
                Casters = casters.ToArray(),
                Networks = networks.ToArray(),
                Streams = streams.ToArray()
            };
        }

        /// <summary>
        /// Joins host and port with a colon, e.g. "host" and 2101 give "host:2101"; NtripStream
        /// builds its request host value through this same method.
        /// </summary>
        public static string GetKey(string hostName, int port)
        {
            return $"{hostName}:{port}";
        }
    }
}
