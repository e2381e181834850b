using System;
using System.Threading;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// The pending or final outcome of one sent command. Only the first completion counts.
    /// </summary>
    public class DeviceCommandResult : IDisposable
    {
        private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);

        public DeviceCommandResult(string commandId)
        {
            CommandId = commandId;
        }

        public string CommandId { get; }

        public WaitHandle CommandWaitHandle => _waitHandle;

        public bool CompletedSuccessfully => IsComplete && Exception == null;

        public bool CompletedSynchronously { get; private set; }

        public bool Disposed { get; private set; }

        public Exception Exception { get; private set; }

        public bool IsComplete { get; private set; }

        public string Response { get; set; }

        public void Complete(bool completedSynchronously)
        {
            Complete(null, completedSynchronously);
        }

        public void Complete(Exception exception, bool completedSynchronously)
        {
            if (IsComplete)
            {
                return;
            }
            Exception = exception;
            CompletedSynchronously = completedSynchronously;
            IsComplete = true;
            if (!Disposed)
            {
                _waitHandle.Set();
            }
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}
