/*
 * Polls a condition asynchronously until it holds or a timeout elapses. Both public overloads
 * truncate the timeout to whole milliseconds and round the period up, then call one private loop;
 * a synchronous condition is wrapped in a completed task. InfiniteTimeSpan truncates to -1, which
 * the loop treats as Timeout.Infinite.
 */
namespace System.Threading
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    public static class AsyncSpinWait
    {
        private static readonly TimeSpan _defaultSpinPeriod = TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// 以固定间隔轮询等待条件条件。如果条件满足时返回 true，否则在等待超时后返回 false。
        /// </summary>
        /// <param name="condition">要检查的条件。</param>
        /// <param name="timeout">超时值。</param>
        /// <param name="spinPeriod">轮询的间隔值。</param>
        /// <returns>一个包含 <see cref="AsyncSpinWait"/> 操作结果的任务。 如果在指定时间内条件满足，则结果为 true，如果在等待超时后条件仍不满足，则为 false。</returns>
        public static Task<bool> SpinUntil(Func<bool> condition, TimeSpan timeout, TimeSpan? spinPeriod = null)
        {
            return SpinUntil(
                () => Task.FromResult(condition()),
                (int) timeout.TotalMilliseconds,
                GetSpinPeriod(spinPeriod)
            );
        }

        /// <summary>
        /// 以固定间隔轮询等待条件条件。如果条件满足时返回 true，否则在等待超时后返回 false。
        /// </summary>
        /// <param name="condition">要检查的条件。</param>
        /// <param name="timeout">超时值。</param>
        /// <param name="spinPeriod">轮询的间隔值。</param>
        /// <returns>一个包含 <see cref="AsyncSpinWait"/> 操作结果的任务。 如果在指定时间内条件满足，则结果为 true，如果在等待超时后条件仍不满足，则为 false。</returns>
        public static Task<bool> SpinUntil(Func<Task<bool>> condition, TimeSpan timeout, TimeSpan? spinPeriod = null)
        {
            return SpinUntil(condition, (int) timeout.TotalMilliseconds, GetSpinPeriod(spinPeriod));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetSpinPeriod(TimeSpan? spinPeriod)
        {
            // Ceiling keeps a fractional period from becoming zero: 0.5 ms becomes 1 ms, and a
            // null period uses the 20 ms default.
            return (int) Math.Ceiling((spinPeriod ?? _defaultSpinPeriod).TotalMilliseconds);
        }

        /// <summary>
        /// 以固定间隔轮询等待条件条件。如果条件满足时返回 true，否则在等待超时后返回 false。
        /// </summary>
        /// <param name="condition">要检查的条件。</param>
        /// <param name="millisecondsTimeout">超时值，以ms为单位。</param>
        /// <param name="spinPeriod">轮询的间隔值，以ms为单位。</param>
        /// <returns>一个包含 <see cref="AsyncSpinWait"/> 操作结果的任务。 如果在指定时间内条件满足，则结果为 true，如果在等待超时后条件仍不满足，则为 false。</returns>
        private static async Task<bool> SpinUntil(Func<Task<bool>> condition, int millisecondsTimeout, int spinPeriod)
        {
            // The condition is tested once before any delay, so a condition that already holds
            // returns true at once, even with a zero timeout.
            if (await condition().ConfigureAwait(false))
            {
                return true;
            }

            try
            {
                // With -1 there is no timer, so only a true condition or an exception from it ends
                // the loop.
                if (millisecondsTimeout == Timeout.Infinite)
                {
                    // 一直等待
                    while (true)
                    {
                        await Task.Delay(spinPeriod).ConfigureAwait(false);
                        if (await condition().ConfigureAwait(false))
                        {
                            return true;
                        }
                    }
                }

#pragma warning disable CA2000 // 丢失范围之前丢弃对象
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                using (cancellationTokenSource)
#pragma warning restore CA2000 // 丢失范围之前丢弃对象
                {
                    // A one-shot timer cancels the token after millisecondsTimeout; a timeout
                    // below -1 makes the Timer constructor throw ArgumentOutOfRangeException,
                    // which is not caught here.
                    using (new Timer(
                        target =>
                        {
                            try
                            {
                                // The catch absorbs ObjectDisposedException if the callback runs
                                // after the source has been disposed on return.
                                cancellationTokenSource?.Cancel();
                            }
                            catch
                            {
                                // ignored
                            }
                        },
                        null,
                        millisecondsTimeout,
                        Timeout.Infinite
                    ))
                    {
                        // A cancel during a delay makes Task.Delay throw an
                        // OperationCanceledException, which jumps to the catch below; with timeout
                        // 100 and period 20, the condition is checked roughly every 20 ms until
                        // then.
                        do
                        {
                            // 直到 cancellationTokenSource 被取消
                            await Task.Delay(spinPeriod, cancellationTokenSource.Token).ConfigureAwait(false);
                            if (await condition().ConfigureAwait(false))
                            {
                                return true;
                            }
                        } while (!cancellationTokenSource.Token.IsCancellationRequested);

                        // Reached when the cancel lands between a delay and the loop check, after
                        // a condition test that failed.
                        return false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // After a cancelled delay the condition gets one last test, so a condition that
                // became true at the deadline still yields true.
                return await condition().ConfigureAwait(false);
            }
        }
    }
}
