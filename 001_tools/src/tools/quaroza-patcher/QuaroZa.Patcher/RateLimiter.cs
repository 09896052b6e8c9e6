/*
 * Token-bucket throttle shared by all workers: each WaitAsync spends bytes and sleeps off any
 * deficit. Changing the rate empties the bucket.
 */
namespace QuaroZa.Patcher;

/// <summary>Conservative token bucket shared by the workers (zero or less = unlimited).</summary>
public sealed class RateLimiter
{
    private readonly object _lock = new();
    private double _tokens;
    private long _last = Environment.TickCount64, _rate;
    public long BytesPerSecond
    {
        get => Interlocked.Read(in _rate);
        set
        {
            Interlocked.Exchange(ref _rate, Math.Max(0, value));
            lock (_lock) _tokens = 0;
        }
    }

    public async ValueTask WaitAsync(int bytes, CancellationToken ct)
    {
        var rate = BytesPerSecond;
        if (rate <= 0) return;
        double waitMs;
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // The cap is a quarter second of rate, but at least 64 KiB. At 1,000,000 B/s, a full
            // bucket holds 250,000; spending 300,000 leaves −50,000, so the wait is 50 ms.
            var cap = Math.Max(65536, rate / 4.0);
            _tokens = Math.Min(cap, _tokens + (now - _last) * rate / 1000.0);
            _last = now;
            _tokens -= bytes;
            if (_tokens >= 0) return;
            waitMs = -_tokens * 1000.0 / rate;
        }
        // The sleep is capped at 2 s. A remaining deficit stays in _tokens, so later calls pay it
        // off.
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(waitMs, 2000)), ct).ConfigureAwait(false);
    }
}
