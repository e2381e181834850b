namespace System.Diagnostics
{
    using System.Threading;
    using System.Threading.Tasks;
    using static System.Threading.Timeout;

    public static class ProcessExtensions
    {
        /// <summary>
        /// Waits asynchronously until process has exited.
        /// </summary>
        /// <param name="process">The process to wait to exit.</param>
        /// <param name="timeout">Timeout to wait for the exit of process, use null for InfiniteTimeSpan.</param>
        /// <returns>Waiting for process exit task.</returns>
        public static async Task AwaitExit(this Process process, TimeSpan? timeout = null)
        {
            // Completes with a result on Exited. The timeout registration cancels it instead, so
            // the await below throws TaskCanceledException on timeout. A null timeout means
            // infinite, and the registration never fires.
            var waitingCompletionSource = new TaskCompletionSource<bool>();

            // Setup a cancellation that sets the waitingCompletionSource as Cancelled
            // in the case that the timeout was triggered and the process is still running
            var cancellationSource = new CancellationTokenSource(timeout ?? InfiniteTimeSpan);

            CancellationTokenRegistration waitingCompletionCancellationTokenRegistration = cancellationSource.Token.Register(
                () => waitingCompletionSource.TrySetCanceled()
            );

            using (cancellationSource)
            using (waitingCompletionCancellationTokenRegistration)
            {
                // Setup a task for polling
                var pollTask = Task.CompletedTask;

                try
                {
                    // Exited is raised only while this is true. If setting it or subscribing
                    // throws, the catch below falls back to polling.
                    if (!process.EnableRaisingEvents)
                    {
                        process.EnableRaisingEvents = true;
                    }

                    // Assigned to null first so the lambda can refer to itself when unsubscribing.
                    EventHandler exitedHandler = null;
                    exitedHandler = (sender, eventArgs) =>
                    {
                        if (!(sender is Process exitedProcess))
                        {
                            return;
                        }

                        // Remove event subscription from the process
                        exitedProcess.Exited -= exitedHandler;

                        // Mark task as completed first, since cancelling runs the timeout
                        // registration at once and it would mark the task cancelled
                        waitingCompletionSource.TrySetResult(true);

                        try
                        {
                            // Cancel the timeout
                            cancellationSource.Cancel();
                        }
                        catch {}
                    };

                    // Subscribe to the Exited event
                    process.Exited += exitedHandler;
                }
                catch
                {
                    // Polling if enable raising events is false or event subscribe fail; an
                    // exit it sees marks the task as completed
                    pollTask = AsyncSpinWait.SpinUntil(
                        () =>
                        {
                            // polling when the cancellation is not requested and process has not exited
                            // REMARKS: Exceptions thrown during polling will be ignored
                            try
                            {
                                if (cancellationSource.Token.IsCancellationRequested)
                                {
                                    return false;
                                }

                                return process.HasExited;
                            }
                            catch
                            {
                                // A HasExited that throws counts as exited, so polling stops
                                // instead of running to the timeout.
                                return true;
                            }
                        },
                        timeout ?? InfiniteTimeSpan
                    ).ContinueWith(polled => polled.Result && waitingCompletionSource.TrySetResult(true));
                }

                // The finally awaits pollTask even when the wait throws, so the method never
                // returns while polling is still running.
                try
                {
                    // Wait process to exited or cancellation
                    await waitingCompletionSource.Task.ConfigureAwait(false);
                }
                finally
                {
                    // Wait polling task if available
                    await pollTask.ConfigureAwait(false);
                }
            }
        }
    }
}
