using System.Buffers.Binary;

namespace WinDivertPoC.Dns;

/// <summary>
/// Caches validated responses by proxy, original resolver and query, without the
/// transaction ID. Identical concurrent misses share one upstream request; the
/// number of shared requests is bounded.
/// </summary>
internal sealed class DnsQueryCache : IDisposable
{
    /// <summary>
    /// Caps the pending table. Misses beyond it resolve on their own without coalescing.
    /// </summary>
    private const int MaximumSharedQueries = 128;

    private readonly object _gate = new();
    private readonly Dictionary<QueryKey, Cached> _cached = [];
    private readonly Dictionary<QueryKey, SharedQuery> _pending = [];
    private readonly int _capacity;
    private readonly Func<long> _clock;
    private readonly Timer _cleanup;
    private bool _disposed;
    /// <summary>
    /// Bumped by Clear, so responses from requests started earlier are not cached.
    /// </summary>
    private int _generation;

    internal DnsQueryCache(int capacity = 256, Func<long>? clock = null)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _capacity = capacity;
        // TickCount64 is monotonic milliseconds.
        _clock = clock ?? (() => Environment.TickCount64);
        // Drops expired entries every 30 seconds even without traffic.
        _cleanup = new Timer(_ => Trim(), null, TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30));
    }

    internal async Task<byte[]> ResolveAsync(byte[] query, DnsProxyIdentity proxy,
        System.Net.IPAddress original,
        Func<byte[], CancellationToken, Task<byte[]>> resolve, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!DnsResponseCacheEntry.IsShareableQuery(query))
        {
            // Queries that cannot be shared are resolved directly.
            return await resolve(query.ToArray(), token);
        }

        // The key skips the 2-byte transaction ID, so queries that differ only in ID share one
        // entry.
        var key = new QueryKey(proxy, original.ToString(), Convert.ToHexString(query.AsSpan(2)));
        SharedQuery? shared;
        var owner = false;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var now = _clock();
            if (_cached.TryGetValue(key, out var cached))
            {
                if (cached.Response.TryRead(query, now, out var reply))
                {
                    cached.LastUsed = now;
                    return reply;
                }

                // An entry that can no longer serve this query is dropped and resolved again.
                _cached.Remove(key);
            }

            // A key that is already pending is still joined when the table is full.
            if (!_pending.TryGetValue(key, out shared) && _pending.Count < MaximumSharedQueries)
            {
                shared = new SharedQuery(_generation);
                _pending.Add(key, shared);
                owner = true;
            }

            if (shared is not null)
            {
                // Waiters is counted under the lock, so the last caller to leave can safely cancel
                // the shared request.
                shared.Waiters++;
            }
        }

        if (shared is null)
        {
            // Extreme load still gets its DNS answer, but without an unbounded
            // coalescing table or cancellation list.
            return await resolve(query.ToArray(), token);
        }

        if (owner)
        {
            // Observed before CompleteAsync starts, so a fault is never left unobserved.
            _ = ObserveAsync(shared.Completion.Task);
            // Runs under the shared token, with a 10-second limit, not under any caller's token.
            // The query is copied so later changes to the caller's array do not reach it.
            _ = CompleteAsync(key, shared, query.ToArray(), resolve);
        }

        try
        {
            // The token cancels only this caller's wait.
            var response = await shared.Completion.Task.WaitAsync(token);
            // Fewer than 12 bytes would make the ID patch below write outside the header.
            if (response.Length < 12)
            {
                throw new IOException("Invalid shared DNS response.");
            }

            // The response array is shared by all waiters, so each one gets its own copy with its
            // own transaction ID.
            var copy = response.ToArray();
            copy[0] = query[0];
            copy[1] = query[1];
            return copy;
        }
        finally
        {
            var cancel = false;
            lock (_gate)
            {
                shared.Waiters--;
                // The last waiter leaving before completion cancels the upstream request.
                // ReferenceEquals keeps it from removing a newer entry added under the same key
                // after Clear.
                if (shared.Waiters == 0 && !shared.Completion.Task.IsCompleted)
                {
                    if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, shared))
                    {
                        _pending.Remove(key);
                    }

                    cancel = true;
                }
            }

            if (cancel)
            {
                shared.Cancel();
            }
        }
    }

    private async Task CompleteAsync(QueryKey key, SharedQuery shared, byte[] query,
        Func<byte[], CancellationToken, Task<byte[]>> resolve)
    {
        try
        {
            var response = await resolve(query, shared.Token);
            lock (_gate)
            {
                // Nothing is stored after Dispose, after a Clear since this request started, or
                // when every waiter has left.
                if (!_disposed && shared.Generation == _generation && shared.Waiters > 0)
                {
                    if (!shared.Token.IsCancellationRequested &&
                        DnsResponseCacheEntry.TryCreate(query, response, _clock(), out var entry))
                    {
                        // Expired entries are trimmed first, so a live entry is evicted only when
                        // still at capacity.
                        TrimLocked(_clock());
                        if (_cached.Count >= _capacity)
                        {
                            _cached.Remove(_cached.OrderBy(item => item.Value.LastUsed).First().Key);
                        }

                        _cached[key] = new Cached { Response = entry, LastUsed = _clock() };
                    }
                }
            }

            // Waiters get the response even when it was not cached.
            shared.Completion.TrySetResult(response);
        }
        catch (OperationCanceledException)
        {
            shared.Completion.TrySetCanceled();
        }
        catch (Exception exception)
        {
            shared.Completion.TrySetException(exception);
        }
        finally
        {
            lock (_gate)
            {
                if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, shared))
                {
                    _pending.Remove(key);
                }
            }

            // Safe against a later Cancel, which checks _disposed under the same lock.
            shared.Dispose();
        }
    }

    // Observes the shared task so that its faults never go unobserved.
    private static async Task ObserveAsync(Task<byte[]> task)
    {
        try
        {
            await task;
        }
        catch
        {
        }
    }

    private void Trim()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                TrimLocked(_clock());
            }
        }
    }

    private void TrimLocked(long now)
    {
        foreach (var item in _cached.Where(item => item.Value.Response.IsExpired(now)).ToArray())
        {
            _cached.Remove(item.Key);
        }
    }

    internal void Clear()
    {
        SharedQuery[] pending;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Keep responses of requests started before the clear from being stored.
            _generation++;
            _cached.Clear();
            pending = _pending.Values.ToArray();
            _pending.Clear();
        }

        foreach (var shared in pending)
        {
            shared.Cancel();
        }
    }

    public void Dispose()
    {
        SharedQuery[] pending;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _cleanup.Dispose();
            _cached.Clear();
            pending = _pending.Values.ToArray();
            _pending.Clear();
        }

        foreach (var shared in pending)
        {
            shared.Cancel();
        }
    }

    private readonly record struct QueryKey(DnsProxyIdentity Proxy, string Resolver, string WireQuery);

    private sealed class Cached
    {
        internal required DnsResponseCacheEntry Response;
        // Use a monotonic timestamp; wall-clock adjustment must not underflow LRU comparison.
        internal long LastUsed;
    }

    private sealed class SharedQuery : IDisposable
    {
        private readonly object _stopGate = new();
        /// <summary>
        /// Bounds every upstream request to 10 seconds regardless of waiters.
        /// </summary>
        private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(10));
        private bool _disposed;

        internal SharedQuery(int generation) => Generation = generation;

        internal CancellationToken Token => _stop.Token;
        internal readonly TaskCompletionSource<byte[]> Completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        internal int Waiters;
        internal readonly int Generation;

        // Cancel and Dispose may race; the lock keeps Cancel off a disposed source.
        internal void Cancel()
        {
            lock (_stopGate)
            {
                if (!_disposed)
                {
                    _stop.Cancel();
                }
            }
        }

        public void Dispose()
        {
            lock (_stopGate)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _stop.Dispose();
                }
            }
        }
    }
}
