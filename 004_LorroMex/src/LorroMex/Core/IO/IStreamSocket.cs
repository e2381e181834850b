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

        void Connect(string hostName, int port);

        Task ConnectAsync(string hostName, int port);

        int Receive(byte[] buffer);

        Task<int> ReceiveAsync(byte[] buffer);

        int Send(byte[] buffer);

        Task<int> SendAsync(byte[] buffer);

        void Shutdown();
    }
}
