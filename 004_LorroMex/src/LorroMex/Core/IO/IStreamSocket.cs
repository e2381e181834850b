using System.Threading.Tasks;

namespace LorroMex.Core.IO
{
    /// <summary>
    /// A connected byte stream, plain or secure.
    /// </summary>
    public interface IStreamSocket
    {
        bool Connected { get; }

        int ReceiveTimeout { get; set; }

        Task ConnectAsync(string hostName, int port);

        Task<int> ReceiveAsync(byte[] buffer);

        Task<int> SendAsync(byte[] buffer);

        void Shutdown();
    }
}
