using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using WinDivertPoC.Config;
using WinDivertPoC.Utils;

namespace WinDivertPoC.Dns;

/// <summary>Follow every CNAME the resolver returns for a proxied host and prepare the complete
/// chain before its answer reaches the game.</summary>
internal sealed class ProxyDnsBootstrap : IAsyncDisposable
{
    // Discovered aliases keep routing to their root for a while past their TTL.
    private static readonly TimeSpan StaleRoutingLifetime = TimeSpan.FromMinutes(10);
    // Failed discovery is retried at a deliberately slow cadence.
    private static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(30);
    private const int MaxRoots = 4;
    private const int MaxOutstandingProbes = 4;
    private const int MaxResolverProbeTargets = 4;
    private const int MaxChainLinks = 8;
    private const uint OperationalLifetime = 60;
    private const uint MinimumAliasTtl = 5;
    private const uint MaximumAliasTtl = 300;
    private long _nextTransport;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task>> _inflight = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<ushort, IPAddress> _probePorts = new();
    private readonly Func<string, IPAddress, CancellationToken, Task<DnsCnameMessage.Alias[]>> _exchange;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<long, Task> _transports = new();
    private readonly ConcurrentDictionary<IPAddress, byte> _resolvers = new();
    private readonly SemaphoreSlim _rootSlots = new(MaxRoots);
    private readonly SemaphoreSlim _probeSlots = new(MaxOutstandingProbes);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lifecycle = new();
    private Task? _background, _stopping;
    private CancellationTokenRegistration _externalStop;
    private int _stopped;

    internal ProxyDnsBootstrap(
        Func<string, IPAddress, CancellationToken, Task<DnsCnameMessage.Alias[]>>? exchange = null,
        Func<DateTimeOffset>? clock = null)
    {
        _exchange = exchange ?? ExchangeAsync;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Example: " Example.COM. " becomes "example.com".
    /// </summary>
    private static string Normalize(string host) =>
        host.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Each resolver gets its own entry, because different resolvers may return different chains
    /// for one root.
    /// </summary>
    private static string Key(string root, IPAddress? resolver) =>
        Normalize(root) + "|" + resolver;

    internal void StartBackground(ProxyState state, Func<ProxyConfig> getConfig, CancellationToken stop)
    {
        lock (_lifecycle)
        {
            // Starts at most once, and never after StopAsync.
            if (_background != null || Volatile.Read(ref _stopped) != 0) return;
            // The caller's token cancels the internal source; the registration is disposed in
            // StopCoreAsync.
            _externalStop = stop.Register(_stop.Cancel);
            // Seed while DNS processing is holding back its first preparation. getaddrinfo may
            // legitimately wait for many seconds on a broken per-domain resolver, so never walk
            // resolvers synchronously; refresh asynchronously instead.
            foreach (var resolver in GetSystemResolvers()) ObserveResolver(resolver);
            _background = Task.Run(() => RefreshLoopAsync(state, getConfig, _stop.Token));
        }
    }

    internal void ObserveResolver(IPAddress resolver)
    {
        // Only IPv4 resolvers are probed. Once four are known, new ones are ignored until disposal
        // clears the set.
        if (Volatile.Read(ref _stopped) != 0 ||
            resolver.AddressFamily != AddressFamily.InterNetwork ||
            _resolvers.ContainsKey(resolver) || _resolvers.Count >= MaxResolverProbeTargets)
            return;
        if (_resolvers.TryAdd(resolver, 0)) NotifyConfigurationChanged();
    }

    internal void NotifyConfigurationChanged()
    {
        // Stopped disposes the semaphore even though callers may still be unwinding an old traffic
        // timer. Never turn that benign incompleteness into an unhandled Release exception.
        if (Volatile.Read(ref _stopped) != 0) return;
        // _wake has a maximum count of 1, so bursts of notifications collapse into a single wake.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    internal static IPAddress[] GetSystemResolvers()
    {
        try
        {
            var resolvers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().DnsAddresses)
                .Where(address =>
                    address.AddressFamily == AddressFamily.InterNetwork &&
                    !address.Equals(IPAddress.Any))
                .Distinct().Take(2).ToArray();
            if (resolvers.Length > 0) return resolvers;
        }
        catch (NetworkInformationException)
        {
            // Resolver discovery must never fail the proxy; a later poll/config change can retry.
        }
        return [];
    }

    private async Task RefreshLoopAsync(
        ProxyState state, Func<ProxyConfig> getConfig, CancellationToken stop)
    {
        // MinValue makes the first iteration rediscover system resolvers at once.
        DateTimeOffset nextSystemRefresh = DateTimeOffset.MinValue;
        try
        {
            while (true)
            {
                stop.ThrowIfCancellationRequested();
                var config = getConfig();
                var roots = DnsRoutingPolicy.GetProxyHosts(state, config).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // An entry whose root is no longer configured is dropped only after its RefreshAt
                // passes.
                foreach (var entry in _entries)
                    if (!roots.Contains(entry.Value.Root) && entry.Value.RefreshAt <= _clock())
                        _entries.TryRemove(entry.Key, out _);
                // A daemon/resolver change can replace resolvers after initial startup. Rediscover
                // the cheap OS-owned set at a bounded cadence without unscoped enumeration.
                if (_clock() >= nextSystemRefresh)
                {
                    foreach (var resolver in GetSystemResolvers()) ObserveResolver(resolver);
                    nextSystemRefresh = _clock().AddSeconds(30);
                }
                // Concurrent resolvers should add aliases to the same root, not multiply bootstrap
                // concurrency. Root slots, per-attempt timeout, and singleflight bound outage cost.
                await Task.WhenAll(_resolvers.Keys.Select(resolver =>
                    PrepareConfiguredAsync(state, config, resolver, stop))).ConfigureAwait(false);
                // Config callbacks provide direct change notification. The small periodic wake only
                // handles process churn, config clearing, and OS-ordered resolver discovery.
                await _wake.WaitAsync(TimeSpan.FromSeconds(1), stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// A port matches only while an exchange with that same resolver is waiting for its reply.
    /// </summary>
    internal bool IsProbe(ushort port, IPAddress resolver) =>
        _probePorts.TryGetValue(port, out var expected) && expected.Equals(resolver);

    internal bool TryGetRoot(ProxyState state, ProxyConfig config, string domain, out string root)
    {
        var query = Normalize(domain);
        root = query;
        // A configured proxy host is its own root.
        if (DnsRoutingPolicy.IsProxyHost(state, config, query)) return true;
        var now = _clock();
        foreach (var entry in _entries)
        {
            var value = entry.Value;
            // The first entry with an unexpired matching alias wins, and its root must still be a
            // proxy host under the current config.
            if (value.Aliases.Any(alias => alias.ValidUntil > now &&
                    string.Equals(alias.Name, query, StringComparison.OrdinalIgnoreCase)) &&
                DnsRoutingPolicy.IsProxyHost(state, config, value.Root))
            {
                root = value.Root;
                return true;
            }
        }
        // On a miss, root is empty rather than the query.
        root = string.Empty;
        return false;
    }

    internal bool IsReady(string root, IPAddress resolver) =>
        _entries.TryGetValue(Key(root, resolver), out var entry) &&
        entry.Complete && entry.RefreshAt > _clock();

    internal bool NeedsRefresh(ProxyState state, ProxyConfig config, IPAddress resolver) =>
        DnsRoutingPolicy.GetProxyHosts(state, config).Any(root => !IsReady(root, resolver));

    internal async Task PrepareConfiguredAsync(
        ProxyState state, ProxyConfig config, IPAddress resolver, CancellationToken stop)
    {
        stop.ThrowIfCancellationRequested();
        var roots = DnsRoutingPolicy.GetProxyHosts(state, config)
            .Where(root => !IsReady(root, resolver))
            .ToArray();
        if (roots.Length == 0) return;
        // Cover discovery, not just the final publication. Otherwise many roots or repeated probe
        // timeouts can hold the scope barrier for an adversarial multiple of the intended budget.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop, _stop.Token);
        // One two-second budget covers all roots for this resolver, linked to both the caller's
        // and the instance's stop.
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await Task.WhenAll(roots.Select(root => PrepareAsync(root, resolver, timeout.Token))).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested && !_stop.IsCancellationRequested)
        {
            // Partial discovery already published complete aliases. Return those segments now.
        }
        finally
        {
            // Roots still unready after the budget get the same 30 s backoff, so a slow resolver
            // is not re-probed on every one-second wake. This is skipped on shutdown.
            if (!stop.IsCancellationRequested && !_stop.IsCancellationRequested)
                foreach (var root in roots.Where(root => !IsReady(root, resolver)))
                {
                    var key = Key(root, resolver);
                    var aliases = _entries.TryGetValue(key, out var current)
                        ? current.Aliases : [];
                    _entries[key] = new Entry(root, aliases, _clock().Add(FailureBackoff), true);
                }
        }
    }

    internal Task PrepareAsync(string root, IPAddress resolver, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _stop.Token.ThrowIfCancellationRequested();
        root = Normalize(root);
        if (IsReady(root, resolver)) return Task.CompletedTask;
        // Socket wildcard/ephemeral and later NETDIRECT lookups can all ask; only one probe may
        // exist, and every caller shares its result and one in-flight exchange.
        var key = Key(root, resolver);
        // Lazy makes sure only one RefreshAsync starts per key even when GetOrAdd races. The token
        // of the caller whose Lazy wins drives the shared exchange; later callers' tokens only
        // bound their own wait.
        var work = _inflight.GetOrAdd(key, _ => new Lazy<Task>(() => RefreshAsync(key, root, resolver, token)));
        return AwaitWorkAsync(key, work, token);
    }

    private async Task AwaitWorkAsync(string key, Lazy<Task> work, CancellationToken token)
    {
        // WaitAsync lets one caller stop waiting without cancelling the shared work other callers
        // depend on.
        try { await work.Value.WaitAsync(token).ConfigureAwait(false); }
        finally
        {
            // Do not call Lazy.Task merely to inspect an unstarted operation; that would execute its
            // factory and start a probe. A running waiter removes the operation at completion.
            if (work.IsValueCreated && work.Value.IsCompleted)
                _inflight.TryRemove(new KeyValuePair<string, Lazy<Task>>(key, work));
            else if (work.IsValueCreated)
                _ = RemoveCompletedWorkAsync(key, work);
        }
    }

    private async Task RemoveCompletedWorkAsync(string key, Lazy<Task> work)
    {
        await ObserveAsync(work.Value).ConfigureAwait(false);
        // Preserve a replacement if a newer snapshot created the next generation already.
        _inflight.TryRemove(new KeyValuePair<string, Lazy<Task>>(key, work));
    }

    private async Task RefreshAsync(string key, string root, IPAddress resolver, CancellationToken stop)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop, _stop.Token);
        // This budget covers the wait for a root slot and every hop together, not each query
        // alone.
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        bool ownsRootSlot = false;
        var aliasesByName = new Dictionary<string, AliasLease>(StringComparer.OrdinalIgnoreCase);
        if (_entries.TryGetValue(key, out var existingEntry))
            foreach (var alias in existingEntry.Aliases.Where(alias => alias.ValidUntil > _clock()))
                aliasesByName[alias.Name] = alias;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var current = root;
        // Start from the five-minute ceiling; each CNAME hop can only lower the chain's TTL.
        uint minimumTtl = MaximumAliasTtl;
        int links = 0;
        try
        {
            await _rootSlots.WaitAsync(timeout.Token).ConfigureAwait(false);
            ownsRootSlot = true;
            // At most MaxChainLinks hops are followed, so a walk makes at most nine queries, the
            // last one being the one that finds no further CNAME.
            while (links <= MaxChainLinks)
            {
                var exchange = InvokeExchangeAsync(current, resolver, timeout.Token);
                DnsCnameMessage.Alias[] records;
                try
                {
                    records = await exchange.WaitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // The abandoned exchange may still fault later, so it is observed to keep that
                    // from surfacing as an unobserved task exception.
                    _ = ObserveAsync(exchange);
                    throw;
                }
                // Records owned by any other name are ignored, so only the hop for the current
                // name advances the chain.
                var alias = records.Where(record =>
                    string.Equals(Normalize(record.Owner), current, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (alias.Length == 0)
                {
                    // The direct root is only durably representative. Do not add its raw A/HTTPS TTL
                    // as a service-level authority; keep it alive only until a revalidation beats it.
                    var lifetime = (int)(links == 0 ? OperationalLifetime :
                        Math.Clamp(minimumTtl, MinimumAliasTtl, MaximumAliasTtl));
                    // The published lease set holds only the names found by this walk, minus the
                    // root, which policy already routes. Aliases kept from an earlier chain are
                    // dropped on success, but the failure path below keeps them.
                    var leases = names
                        .Where(name => !string.Equals(name, root, StringComparison.OrdinalIgnoreCase))
                        .Select(name => new AliasLease(name,
                            _clock().AddSeconds(lifetime).Add(StaleRoutingLifetime))).ToArray();
                    _entries[key] = new Entry(
                        root,
                        leases,
                        _clock().AddSeconds(lifetime), true);
                    return;
                }
                if (alias.Select(a => Normalize(a.Target))
                         .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                    // Only a single unambiguous chain can be published.
                    throw new InvalidDataException("Conflicting CNAME answers.");
                if (links == MaxChainLinks) throw new InvalidDataException("CNAME chain exceeds bootstrap limit.");
                current = Normalize(alias[0].Target);
                // The root is seeded into names, so a target that repeats any earlier name,
                // including the root, counts as a loop. An empty target after normalizing is
                // rejected too.
                if (current.Length == 0 || !names.Add(current)) throw new InvalidDataException("CNAME loop.");
                minimumTtl = Math.Min(minimumTtl, alias.Min(record => record.Ttl));
                links++;
                var clampedTtl = (int)Math.Clamp(minimumTtl, MinimumAliasTtl, MaximumAliasTtl);
                aliasesByName[current] = new AliasLease(current,
                    _clock().AddSeconds(clampedTtl).Add(StaleRoutingLifetime));
                // Each hop is published with Complete false. TryGetRoot can then route the aliases
                // found so far while IsReady still reports the root as unprepared.
                _entries[key] = new Entry(
                    root,
                    [.. aliasesByName.Values],
                    _clock().AddSeconds(clampedTtl), false);
            }
            throw new InvalidDataException("CNAME chain exceeds bootstrap limit.");
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested || _stop.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Failure marks the entry Complete with a 30 s RefreshAt. IsReady then holds off
            // rediscovery for the backoff, and unexpired aliases from before and during this walk
            // keep routing.
            _entries[key] = new Entry(
                root,
                [.. aliasesByName.Values],
                _clock().Add(FailureBackoff), true);
            Logger.Debug("[DNS] CNAME bootstrap discovery incomplete (" + ex.GetType().Name + ").");
        }
        finally { if (ownsRootSlot) _rootSlots.Release(); }
    }

    private async Task<DnsCnameMessage.Alias[]> InvokeExchangeAsync(
        string host, IPAddress resolver, CancellationToken token)
    {
        var id = Interlocked.Increment(ref _nextTransport);
        var task = _exchange(host, resolver, token);
        // A test or transport double may synchronously enter and exit while starting. The returned
        // task is the durable transport lifetime; do not let a synchronous finally race with this
        // map insertion and leave a completed task behind.
        _transports[id] = task;
        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            _transports.TryRemove(id, out _);
        }
    }

    private static async Task ObserveAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch { }
    }

    private async Task<DnsCnameMessage.Alias[]> ExchangeAsync(
        string host, IPAddress resolver, CancellationToken token)
    {
        // Sequential Wi-Fi scope rebuilds may abandon a timed-out bootstrap. Do not let detached
        // handlers stack many separate UDP sockets/ports; callers also retry after TTL/wake.
        await _probeSlots.WaitAsync(token).ConfigureAwait(false);
        try
        {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        udp.Connect(resolver, 53);
        var port = (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        // The port is registered after binding and before sending, so IsProbe recognises a reply
        // that arrives at once. It is removed when the exchange ends.
        _probePorts[port] = resolver;
        try
        {
            // A random 16-bit query id from 0 to 65535, checked against each reply.
            var id = (ushort)System.Security.Cryptography.RandomNumberGenerator.GetInt32(65536);
            await udp.SendAsync(DnsCnameMessage.CreateQuery(host, id), token).ConfigureAwait(false);
            DnsCnameMessage.Alias[] records;
            UdpReceiveResult reply;
            do
            {
                reply = await udp.ReceiveAsync(token).ConfigureAwait(false);
                // Hostile or duplicate datagrams on the same ephemeral source must not consume a
                // generation or starve the legitimate reply. Parse/correlate one complete message.
            } while (!DnsCnameMessage.TryReadAliases(reply.Buffer, id, host, out records));
            return records;
        }
        finally { _probePorts.TryRemove(port, out _); }
        }
        finally { _probeSlots.Release(); }
    }

    internal Task StopAsync()
    {
        lock (_lifecycle)
        {
            // Repeated stops and DisposeAsync all return the same task.
            if (_stopping != null) return _stopping;
            // _stopped is set before cancelling, so ObserveResolver and NotifyConfigurationChanged
            // stop touching _wake before it can be disposed.
            Interlocked.Exchange(ref _stopped, 1);
            _stop.Cancel();
            return _stopping = StopCoreAsync();
        }
    }

    private async Task StopCoreAsync()
    {
        // The loop is drained first, so no new preparations start while in-flight work is awaited.
        if (_background != null) await ObserveAsync(_background).ConfigureAwait(false);
        await Task.WhenAll(_inflight.Values
            .Where(work => work.IsValueCreated)
            .Select(work => ObserveAsync(work.Value))).ConfigureAwait(false);
        _externalStop.Dispose();
        var transports = Task.WhenAll(_transports.Values.Select(ObserveAsync));
        // Resources are disposed only after every transport finishes; after two seconds this moves
        // to a detached continuation.
        try { await transports.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // Leave the semaphores/task alive for any transport that ignores cancellation. Detach
            // its eventual Dispose/purge continuation rather than blocking process quiescence.
            _ = DisposeAfterTransportsAsync(transports);
            return;
        }
        DisposeResources();
    }

    private async Task DisposeAfterTransportsAsync(Task transports)
    {
        await transports.ConfigureAwait(false);
        DisposeResources();
    }

    private void DisposeResources()
    {
        _inflight.Clear();
        _entries.Clear();
        _probePorts.Clear();
        _resolvers.Clear();
        _transports.Clear();
        _rootSlots.Dispose();
        _probeSlots.Dispose();
        _wake.Dispose();
        _stop.Dispose();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private sealed record AliasLease(string Name, DateTimeOffset ValidUntil);

    private sealed record Entry(string Root, AliasLease[] Aliases, DateTimeOffset RefreshAt, bool Complete);
}
