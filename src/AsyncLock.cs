using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A mutual-exclusion lock for async code: await LockAsync, then dispose the result to release.
/// It is not reentrant.
/// </summary>
internal sealed class AsyncLock : IDisposable
{
    private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

    public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(semaphore);
    }

    public void Dispose() => semaphore.Dispose();

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            this.semaphore = semaphore;
        }

        public void Dispose()
        {
            // A second Dispose does not release the lock again.
            Interlocked.Exchange(ref semaphore, null)?.Release();
        }
    }
}
