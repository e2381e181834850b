using System;
using System.Collections.Generic;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// Reply data offered to the pending commands. A command that takes only part of it leaves
    /// the rest in <see cref="UnhandledData"/>.
    /// </summary>
    public class ReceiverReplyArgs : EventArgs
    {
        public ReceiverReplyArgs(byte[] data, TimeSpan elapsed, ILogger logger)
        {
            BinaryData = data ?? new byte[0];
            Elapsed = elapsed;
            Logger = logger;
        }

        public ReceiverReplyArgs(string data, TimeSpan elapsed, ILogger logger)
            : this(Encoding.ASCII.GetBytes(data ?? string.Empty), elapsed, logger)
        {
        }

        public byte[] BinaryData { get; private set; }

        public TimeSpan Elapsed { get; }

        public bool Handled { get; set; }

        public ILogger Logger { get; }

        public IList<byte> UnhandledData { get; } = new List<byte>();

        /// <summary>
        /// Makes the bytes no command took the data offered to the next handler.
        /// </summary>
        public void UpdateToUnhandledData()
        {
            BinaryData = new List<byte>(UnhandledData).ToArray();
            UnhandledData.Clear();
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(BinaryData).Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }

    public class ReceiverCommandFailedException : Exception
    {
        public ReceiverCommandFailedException(string message, ReceiverCommand command)
            : base(message)
        {
        }
    }
}
