/*
 * Tracks one command's outcome for a waiting thread. Complete records success or an exception and
 * signals CommandWaitHandle, so a caller blocked on the handle can then read
 * CompletedSuccessfully, Exception and Response.
 */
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

        private readonly string _commandId;

        public DeviceCommandResult(string commandId)
        {
            _commandId = commandId;
        }

        public WaitHandle CommandWaitHandle => _waitHandle;

        public bool CompletedSuccessfully => IsComplete && Exception == null;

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
            // A second Complete, even one carrying an exception, leaves the first outcome and the
            // signalled handle as they are.
            if (IsComplete)
            {
                return;
            }
            Exception = exception;
            IsComplete = true;
            // After Dispose the outcome is still recorded, but the handle stays unsignalled.
            if (!Disposed)
            {
                _waitHandle.Set();
            }
        }

        public void Dispose()
        {
            Disposed = true;
        }

        public override string ToString()
        {
            // Gives "id: pending", "id: completed" or "id: " followed by the exception message.
            return $"{_commandId}: {(IsComplete ? Exception?.Message ?? "completed" : "pending")}";
        }
    }
}
