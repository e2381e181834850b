/*
 * Acquires a SemaphoreSlim slot asynchronously and returns an IDisposable whose Dispose releases
 * it, so a using block pairs each acquire with one release.
 */
namespace System.Threading
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// 封装 <see cref="System.Threading.SemaphoreSlim"/> 实用扩展
    /// </summary>
    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// 阻止当前线程，直到其收到信号。
        /// </summary>
        /// <param name="semaphoreSlim">指定 <see cref="System.Threading.SemaphoreSlim"/> 实例。</param>
        /// <param name="cancellationToken">要观察的 <see cref="System.Threading.CancellationToken"/>。</param>
        /// <returns>一个struct包装的 <see cref="IDisposable"/> 同步器，用于请求释放操作。</returns>
        /// <exception cref="System.ObjectDisposedException">当前实例已被释放。</exception>
        /// <exception cref="System.OperationCanceledException">
        /// <paramref name="cancellationToken"/> 已行使。
        /// </exception>
        public static async ValueTask<IDisposable> WaitAsyncAsDisposable(this SemaphoreSlim semaphoreSlim, CancellationToken? cancellationToken = null)
        {
            // Wait(0) takes a free slot without blocking, so the uncontended case completes
            // synchronously with no await.
            if (semaphoreSlim.Wait(0))
            {
                return new SemaphoreSlimReleaseDisposable(semaphoreSlim);
            }

            // If the token is cancelled first, WaitAsync throws OperationCanceledException,
            // nothing is acquired and no disposable is returned, so there is nothing to release.
            if (cancellationToken != null)
            {
                await semaphoreSlim.WaitAsync(cancellationToken.Value).ConfigureAwait(false);
                return new SemaphoreSlimReleaseDisposable(semaphoreSlim);
            }

            await semaphoreSlim.WaitAsync().ConfigureAwait(false);

            return new SemaphoreSlimReleaseDisposable(semaphoreSlim);
        }

        private sealed class SemaphoreSlimReleaseDisposable : IDisposable
        {
            private int _disposed;
            private readonly SemaphoreSlim _semaphoreSlim;

            public SemaphoreSlimReleaseDisposable(SemaphoreSlim semaphoreSlim)
            {
                _semaphoreSlim = semaphoreSlim ?? throw new ArgumentNullException(nameof(semaphoreSlim));
            }

            public void Dispose()
            {
                // Interlocked.Exchange lets only the first Dispose call Release, even across
                // threads, and later calls return early, so disposing twice never frees an extra
                // slot.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                _semaphoreSlim.Release();
            }
        }
    }
}
