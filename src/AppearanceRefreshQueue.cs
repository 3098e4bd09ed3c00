/*
 * Debounces refresh requests: TryTake succeeds after 0.12 quiet seconds or 0.25 seconds since the
 * first pending request, then clears the pending flag.
 */
namespace DynamicStorageMaterials;

internal sealed class AppearanceRefreshQueue
{
    private const float QuietSeconds = 0.12f;
    private const float MaximumWaitSeconds = 0.25f;

    private float firstRequest;
    private float lastRequest;

    internal bool Pending { get; private set; }

    internal void Request(float now)
    {
        // Only the first request of a burst starts the maximum-wait clock.
        if (!this.Pending)
        {
            this.firstRequest = now;
        }

        this.lastRequest = now;
        this.Pending = true;
    }

    internal bool TryTake(float now)
    {
        // Requests at 0.00 and 0.20 set a quiet deadline of 0.32, but the cap ends waiting at
        // 0.25.
        if (!this.Pending || now < this.lastRequest + QuietSeconds &&
            now < this.firstRequest + MaximumWaitSeconds)
        {
            return false;
        }

        this.Pending = false;
        return true;
    }
}
