using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;

namespace GARRINIX.Ntrip
{
  /// <summary>
  /// Creates plain or TLS stream sockets; host resolution is left to subclasses.
  /// </summary>
  public abstract class SocketProvider : ISocketProvider
  {
    private readonly ILogger _logger;

    public abstract byte[] GetHostAddress(string casterAddress);

    public SocketProvider(ILogger logger)
    {
      _logger = logger;
    }

    public IStreamSocket CreateSecureStream()
    {
      return new SecureStreamSocket(_logger);
    }

    public IStreamSocket CreateStream()
    {
      return new StreamSocketWrapper();
    }

    /// <summary>
    /// Gives an asynchronous read the receive timeout that only blocking reads honour: when no data
    /// comes within timeout ms (0 or less: no limit) the socket is shut down, as a timed-out blocking
    /// read leaves it unusable, and a TimeoutException is thrown.
    /// </summary>
    internal static async Task<int> ReceiveWithin(Task<int> receive, int timeout, Action shutdown)
    {
      if (timeout > 0 && await Task.WhenAny(receive, Task.Delay(timeout)).ConfigureAwait(false) != receive)
      {
        shutdown();
        throw new TimeoutException($"No data received within {timeout} ms");
      }
      return await receive.ConfigureAwait(false);
    }

    /// <summary>
    /// Plain TCP socket; Client is null after Close, so I/O returns -1 rather than throwing.
    /// </summary>
    public class StreamSocketWrapper : IStreamSocket
    {
      private readonly TcpClient _internalSocket;

      public StreamSocketWrapper()
      {
        _internalSocket = new TcpClient();
      }

      public bool Connected => _internalSocket.Client?.Connected ?? false;

      /// <summary>
      /// The TCP client, for TLS to be set up inside a proxy tunnel.
      /// </summary>
      internal TcpClient Client => _internalSocket;

      public int ReceiveTimeout
      {
        get => _internalSocket.ReceiveTimeout;
        set => _internalSocket.ReceiveTimeout = value;
      }

      public void Connect(string hostName, int port)
      {
        _internalSocket.Connect(hostName, port);
      }

      public Task ConnectAsync(string hostName, int port)
      {
        return _internalSocket.ConnectAsync(hostName, port);
      }

      public int Receive(byte[] buffer)
      {
        return _internalSocket.Client?.Receive(buffer) ?? -1;
      }

      public async Task<int> ReceiveAsync(byte[] buffer)
      {
        if (_internalSocket.Client == null)
          return -1;
        return await ReceiveWithin(_internalSocket.Client.ReceiveAsync(new System.ArraySegment<byte>(buffer), SocketFlags.None),
          ReceiveTimeout, Shutdown);
      }

      public int Send(byte[] buffer)
      {
        return _internalSocket.Client?.Send(buffer) ?? -1;
      }

      public async Task<int> SendAsync(byte[] buffer)
      {
        if (_internalSocket.Client == null)
          return -1;

        return await _internalSocket.Client.SendAsync(new System.ArraySegment<byte>(buffer), SocketFlags.None);
      }

      public void Shutdown()
      {
        _internalSocket.Close();
      }
    }
  }
}
