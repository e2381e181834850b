namespace LorroMex.Core.IO
{
    /// <summary>
    /// Creates the stream sockets network clients connect with, and resolves host names.
    /// </summary>
    public interface ISocketProvider
    {
        IStreamSocket CreateStream();

        IStreamSocket CreateSecureStream();

        /// <summary>
        /// The address bytes of the host, or null when the name does not resolve.
        /// </summary>
        byte[] GetHostAddress(string casterAddress);
    }
}
