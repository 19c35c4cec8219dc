namespace WinDivertPoC.Decision;

/// <summary>
/// Token-bucket limiter. Tokens refill at <c>rateBytesPerSec</c> up to a
/// burst of <c>rateBytesPerSec * burstMultiplier</c>. A chunk larger than the
/// burst waits for a full bucket and leaves it in debt. A non-positive rate
/// disables throttling.
/// </summary>
public sealed class L4RateLimiter
{
    private readonly long _rateBytesPerSec;
    private readonly long _burst;
    private long _tokens;
    private long _lastRefillTick;

    public L4RateLimiter(long rateBytesPerSec, int burstMultiplier = 2)
    {
        _rateBytesPerSec = rateBytesPerSec;
        _burst = rateBytesPerSec * burstMultiplier;
        _tokens = _burst;
        _lastRefillTick = Environment.TickCount64;
    }

    public async ValueTask ConsumeAsync(int bytes)
    {
        if (_rateBytesPerSec <= 0)
        {
            return;
        }

        while (true)
        {
            Refill();
            if (_tokens >= Math.Min(bytes, _burst))
            {
                _tokens -= bytes;
                return;
            }

            var waitMs = (int)Math.Ceiling((bytes - _tokens) * 1000d / _rateBytesPerSec);
            await Task.Delay(Math.Clamp(waitMs, 1, 2000));
        }
    }

    private void Refill()
    {
        var now = Environment.TickCount64;
        var elapsedMs = now - _lastRefillTick;
        if (elapsedMs <= 0)
        {
            return;
        }

        var added = elapsedMs * _rateBytesPerSec / 1000;
        if (added <= 0)
        {
            return;
        }

        _tokens = Math.Min(_burst, _tokens + added);
        _lastRefillTick = now;
    }
}
