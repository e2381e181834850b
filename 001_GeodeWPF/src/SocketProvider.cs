/*
 * Resolves caster host names through DNS and keeps the first address of each name for the
 * provider's lifetime.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LorroMex.Core.IO;
using LorroMex.Logging;

namespace Geode.WPF
{
    /// <summary>
    /// The NTRIP socket provider, plain or TLS, with caster names resolved through DNS.
    /// </summary>
    public class SocketProvider : GARRINIX.Ntrip.SocketProvider
    {
        private readonly Dictionary<string, byte[]> _hostNameCache = new Dictionary<string, byte[]>();

        public SocketProvider(ILogger logger) : base(logger)
        {
        }

        #region ISocketProvider Members

        /// <summary>
        /// A cache hit returns the stored array itself. A name that resolves to no address is not
        /// cached, so DNS is asked again on each call. Resolver exceptions pass to the caller.
        /// </summary>
        public override byte[] GetHostAddress(string casterAddress)
        {
            if (_hostNameCache.ContainsKey(casterAddress))
                return _hostNameCache[casterAddress];

            var address = Dns.GetHostAddresses(casterAddress).FirstOrDefault();
            if (address == null)
                return null;

            var addressBytes = address.GetAddressBytes();
            if (!_hostNameCache.ContainsKey(casterAddress))
                _hostNameCache.Add(casterAddress, addressBytes);

            return addressBytes;
        }

        #endregion
    }
}
