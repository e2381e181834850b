/*
 * Wraps a TCP connection in TLS behind IStreamSocket, with blocking and asynchronous connect, send
 * and receive. A connect either creates a TcpClient or takes one that is already connected, such
 * as a proxy tunnel. It then builds an SslStream on that client and authenticates as a client
 * against the host name. On any failure both the stream and the client are closed and the
 * exception is rethrown. The SslStream field is the connection state: Connected, the timeout and
 * every I/O call check it, and Shutdown clears it, after which sends and receives return -1.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using LorroMex.Core.IO;
using LorroMex.Logging;

namespace GARRINIX.Ntrip
{
  public class SecureStreamSocket : IStreamSocket
  {
    private readonly ILogger _logger;
    private SslStream _sslStream;
    private TcpClient _tcpClient;

    public SecureStreamSocket(ILogger logger)
    {
      _logger = logger;
    }

    public bool Connected => _sslStream != null;

    public int ReceiveTimeout
    {
      // Reads 0 before a connect or after Shutdown, and a value set at those times is dropped, so
      // it must be set after connecting.
      get => _sslStream?.ReadTimeout ?? 0;
      set
      {
        if (_sslStream != null)
        {
          _sslStream.ReadTimeout = value;
          _sslStream.WriteTimeout = value;
        }
      }
    }

    public void Connect(string hostName, int port)
    {
      try
      {
        _tcpClient = new TcpClient();
        _tcpClient.Connect(hostName, port);

        _sslStream = CreateSslStream(_tcpClient.GetStream());

        // SslProtocols.None lets the operating system choose the protocol versions, and
        // certificate revocation is not checked.
        _sslStream.AuthenticateAsClient(
          hostName,
          clientCertificates: null,
          enabledSslProtocols: System.Security.Authentication.SslProtocols.None, // Use OS default supported. NO DEPRECATED OPTIONS EVER!
          checkCertificateRevocation: false);

        _logger.Debug($"Connected using: {_sslStream.SslProtocol}. " +
                         $"IsAuthenticated: {_sslStream.IsAuthenticated}. " +
                         $"IsEncrypted: {_sslStream.IsEncrypted}. " +
                         $"IsSigned: {_sslStream.IsSigned}.");
      }
      catch (System.Exception ex)
      {
        _logger.Error("SSL Authentication failed", ex);

        // Closing both releases the partly built connection before the exception reaches the
        // caller.
        _sslStream?.Close();
        _tcpClient?.Close();

        throw;
      }
    }

    public Task ConnectAsync(string hostName, int port)
    {
      return ConnectAsync(new TcpClient(), hostName, port);
    }

    /// <summary>
    /// Sets up TLS with hostName over the client, which is first connected to hostName and port
    /// unless it is connected already (a proxy tunnel).
    /// </summary>
    internal async Task ConnectAsync(TcpClient tcpClient, string hostName, int port)
    {
      try
      {
        _tcpClient = tcpClient;
        // A client handed over from a proxy tunnel is already connected to the proxy, so the
        // connect is skipped and TLS runs inside the tunnel.
        if (!_tcpClient.Connected)
          await _tcpClient.ConnectAsync(hostName, port);

        _sslStream = CreateSslStream(_tcpClient.GetStream());

        await _sslStream.AuthenticateAsClientAsync(
          hostName,
          clientCertificates: null,
          enabledSslProtocols: System.Security.Authentication.SslProtocols.None, // Use OS default supported. NO DEPRECATED OPTIONS EVER!
          checkCertificateRevocation: false);

        _logger.Debug($"Connected using: {_sslStream.SslProtocol}. " +
                         $"IsAuthenticated: {_sslStream.IsAuthenticated}. " +
                         $"IsEncrypted: {_sslStream.IsEncrypted}. " +
                         $"IsSigned: {_sslStream.IsSigned}.");
      }
      catch (System.Exception ex)
      {
        _logger.Error("SSL Authentication failed", ex);

        _sslStream?.Close();
        _tcpClient?.Close();

        throw;
      }
    }

    private SslStream CreateSslStream(Stream innerStream)
    {
      // With leaveInnerStreamOpen false, disposing the SslStream in Shutdown also closes the TCP
      // stream; RequireEncryption refuses sessions without encryption.
      return new SslStream(
        innerStream,
        leaveInnerStreamOpen: false,
        userCertificateValidationCallback: new RemoteCertificateValidationCallback(ValidateServerCertificate),
        userCertificateSelectionCallback: null,
        encryptionPolicy: EncryptionPolicy.RequireEncryption);
    }

    public int Receive(byte[] buffer)
    {
      if (_sslStream == null)
        return -1;
      return _sslStream.Read(buffer, 0, buffer.Length);
    }

    public Task<int> ReceiveAsync(byte[] buffer)
    {
      if (_sslStream == null)
        return Task.FromResult(-1);

      // ReceiveWithin applies ReceiveTimeout to the asynchronous read: if no data comes in time,
      // Shutdown runs and a TimeoutException is thrown.
      return SocketProvider.ReceiveWithin(_sslStream.ReadAsync(buffer, 0, buffer.Length), ReceiveTimeout, Shutdown);
    }

    public int Send(byte[] buffer)
    {
      if (_sslStream == null)
        return -1;

      _sslStream.Write(buffer);
      return buffer.Length;
    }

    public async Task<int> SendAsync(byte[] buffer)
    {
      if (_sslStream == null)
        return -1;

      await _sslStream.WriteAsync(buffer, 0, buffer.Length);
      return buffer.Length;
    }

    public void Shutdown()
    {
      // Clearing the field before disposing makes later calls find no stream and return -1, and a
      // second Shutdown does nothing.
      var sslStream = _sslStream;
      _sslStream = null;
      sslStream?.Dispose();
    }

    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      // Any policy error, such as a name mismatch or an untrusted chain, rejects the certificate
      // and makes authentication fail.
      if (sslPolicyErrors == SslPolicyErrors.None)
        return true;

      _logger.Warn($"Certificate error: {sslPolicyErrors}");

      // Do not allow this client to communicate with unauthenticated servers.
      return false;
    }
  }
}
