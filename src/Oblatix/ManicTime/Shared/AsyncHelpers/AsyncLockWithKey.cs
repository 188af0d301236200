/*
 * Serializes async work per string key by giving each key its own one-slot semaphore, created on
 * first request and removed once no caller holds it or waits for it. A per-key user count, changed
 * only under a lock on the dictionary, counts waiters as well as the holder and decides when the
 * entry can go. The returned handle releases the key when disposed.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; a key's lock is dropped when its last holder releases it.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
        new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) =>
        await LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);

    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // The count rises before waiting, so a key with a waiter is never removed and
            // recreated with a second semaphore.
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        var entered = false;
        try
        {
            entered = await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (!entered)
            {
                throw new TimeoutException($"Lock '{key}' was not acquired in {timeout}.");
            }
            return new Releaser(() => Release(key, true));
        }
        finally
        {
            if (!entered)
            {
                // Reached on timeout or cancellation: the count taken above is given back without
                // releasing the semaphore, which was never entered.
                Release(key, false);
            }
        }
    }

    private void Release(string key, bool entered)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entered)
            {
                entry.Semaphore.Release();
            }
            if (entry.Users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        private Action? _release = release;

        /// <summary>
        /// Interlocked.Exchange makes the release run at most once, even if Dispose is called twice
        /// or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
