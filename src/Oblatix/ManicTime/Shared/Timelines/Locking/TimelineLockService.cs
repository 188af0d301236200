/*
 * Hands out locks keyed by timeline key from one keyed async lock that the service holds for its
 * lifetime, passing on the caller's timeout and cancellation.
 */
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
