using System;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;
using Encoding = System.Text.Encoding;

namespace GARRINIX.Ntrip
{
  public class ProxyAuthenticator
  {
    private const int ReceiveBufferSize = 4096;

    /// <summary>
    /// Opens an HTTP CONNECT tunnel through the proxy to hostName:port and returns it, with TLS set up
    /// inside it when useTlsSsl is set, only when the reply holds an HTTP status of 200. Failures are
    /// logged and return null instead of throwing.
    /// </summary>
    public static async Task<IStreamSocket> AuthenticateAsync(string hostName, int port, string proxyHostName, int proxyPort, ISocketProvider socketProvider, bool useTlsSsl, ILogger logger)
    {
      IStreamSocket socket = null;
      try
      {
        socket = socketProvider.CreateStream();
        await socket.ConnectAsync(proxyHostName, proxyPort);

        var request = $"CONNECT {hostName}:{port} HTTP/1.1\r\n" +
                      $"Host: {hostName}:{port}\r\n" +
                      "Connection: Keep-Alive\r\n\r\n";
        var requestBytes = Encoding.UTF8.GetBytes(request);

        await socket.SendAsync(requestBytes);

        var responseBuffer = new byte[ReceiveBufferSize];

        // Set after connecting so that a proxy that never answers fails within 10 seconds.
        socket.ReceiveTimeout = 10000;

        // A single read is taken; a status line split across reads will not match.
        var responseBufferLength = await socket.ReceiveAsync(responseBuffer);
        var response = Encoding.UTF8.GetString(responseBuffer, 0, responseBufferLength);

        if (!response.Contains("HTTP/") || !response.Contains(" 200 "))
        {
          socket.Shutdown();
          return null;
        }
        if (!useTlsSsl)
          return socket;

        var secureSocket = new SecureStreamSocket(logger);
        await secureSocket.ConnectAsync(((SocketProvider.StreamSocketWrapper)socket).Client, hostName, port);
        return secureSocket;
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to authenticate with proxy server", ex);

        socket?.Shutdown();
        return null;
      }
    }
  }
}
