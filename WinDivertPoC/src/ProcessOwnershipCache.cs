/*
 * Maps TCP four-tuples and UDP local endpoints to the process that owns them, and caches
 * identities per process keyed by PID and start time. A background collector reads the ownership
 * tables, builds a new Snapshot and publishes it with a volatile write, then waits up to 100 ms or
 * until RequestRefresh signals. Lookups read the current snapshot without locking, trust it only
 * for 500 ms, and ask for a refresh on a miss. For emulator-named processes, RequestInstance
 * queues an instance-id lookup; two worker tasks resolve it into the identity cache, and Latest
 * lays that cached data over snapshot results. Start must be called for any of this to run, and
 * Dispose stops the tasks and clears state once they finish.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace WinDivertPoC;

public sealed class ProcessOwnershipCache : IDisposable
{
    /// <summary>
    /// Snapshots and cached identities older than this are treated as stale by IsFresh and
    /// TryGetFreshIdentity.
    /// </summary>
    private const int SnapshotLifetimeMs = 500;
    /// <summary>
    /// Going past this count forces a prune on the next refresh, even inside the 30 s interval.
    /// </summary>
    private const int MaxIdentities = 8192;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// With a maximum count of 1, many RequestRefresh calls between collector waits merge into a
    /// single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(0, 1);
    /// <summary>
    /// RequestInstance writes with TryWrite, so when 256 items are queued the request is dropped
    /// instead of waiting, despite FullMode being Wait.
    /// </summary>
    private readonly Channel<ProcessIdentity> _instanceRequests =
        Channel.CreateBounded<ProcessIdentity>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });
    /// <summary>
    /// Holds the keys that are queued or being resolved, so each process is queued at most once at
    /// a time; the worker's finally or a failed write removes the key.
    /// </summary>
    private readonly ConcurrentDictionary<ProcessIdentityKey, byte> _pendingInstances = new();
    /// <summary>
    /// Keying by PID plus start time gives a reused PID a new entry instead of the previous
    /// process's data.
    /// </summary>
    private readonly ConcurrentDictionary<ProcessIdentityKey, CachedIdentity> _identities = new();
    private readonly Func<(IReadOnlyList<TcpOwnershipRow> Tcp, IReadOnlyList<UdpOwnershipRow> Udp)> _capture;
    private readonly Func<int, ProcessIdentity?> _readIdentity;
    private readonly Func<int, string> _readInstance;
    private readonly Func<long> _clock;
    private readonly Func<int> _readDnsClientPid;
    /// <summary>
    /// Replaced whole and never changed after publication; each reader takes one Volatile.Read, so
    /// every map it uses comes from the same capture.
    /// </summary>
    private Snapshot _snapshot = Snapshot.Empty;
    private Task[] _workers = Array.Empty<Task>();
    private int _dnsClientPid;
    /// <summary>
    /// Starts at 0, so the collector's first pass reads the DNS client PID.
    /// </summary>
    private long _dnsClientRefreshAt;
    private Task? _collector;
    private int _started;
    private int _disposed;
    private long _lastPrune;

    /// <summary>
    /// Reads 0 before the first read, when the reader returns 0, and after Dispose.
    /// </summary>
    public int DnsClientProcessId => Volatile.Read(ref _dnsClientPid);

    public ProcessOwnershipCache()
        : this(CaptureNative, NativeMethods.ReadProcessIdentity,
               NativeMethods.GetProcessInstanceId, () => Environment.TickCount64,
               NativeMethods.GetDnsClientProcessId)
    {
    }

    /// <summary>
    /// Every native call and the clock are passed in; without a DNS reader the DNS client PID stays
    /// 0.
    /// </summary>
    internal ProcessOwnershipCache(Func<(IReadOnlyList<TcpOwnershipRow>, IReadOnlyList<UdpOwnershipRow>)> capture,
                                   Func<int, ProcessIdentity?> readIdentity,
                                   Func<int, string> readInstance,
                                   Func<long> clock,
                                   Func<int>? readDnsClientPid = null)
    {
        _capture = capture;
        _readIdentity = readIdentity;
        _readInstance = readInstance;
        _clock = clock;
        _readDnsClientPid = readDnsClientPid ?? (() => 0);
    }

    private static (IReadOnlyList<TcpOwnershipRow>, IReadOnlyList<UdpOwnershipRow>) CaptureNative() =>
        (NativeMethods.ReadTcpOwnershipTable(), NativeMethods.ReadUdpOwnershipTable());

    /// <summary>
    /// Throws once disposed; after that only the first call gets past the exchange and starts two
    /// instance workers and one collector.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _workers = new[]
        {
            Task.Run(ResolveInstancesAsync),
            Task.Run(ResolveInstancesAsync)
        };
        _collector = Task.Run(CollectAsync);
    }

    public void RequestRefresh()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // A concurrent Dispose may already have disposed the semaphore, and a release while it is
        // already signalled throws SemaphoreFullException; both are ignored because one pending
        // signal is enough.
        try { _refresh.Release(); } catch (SemaphoreFullException) { } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Succeeds only when a fresh snapshot holds an unambiguous owner for the exact four-tuple;
    /// every miss also asks for a new capture.
    /// </summary>
    public bool TryGetTcpOwner(System.Net.IPAddress localAddress, ushort localPort,
                               System.Net.IPAddress remoteAddress, ushort remotePort,
                               out ProcessIdentity? identity)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        if (IsFresh(snapshot) &&
            snapshot.Tcp.TryGetValue(new TcpOwnershipKey(localAddress, localPort,
                                                         remoteAddress, remotePort), out var captured))
        {
            identity = Latest(captured);
            return true;
        }

        identity = null;
        RequestRefresh();
        return false;
    }

    public bool TryGetUdpOwner(System.Net.IPAddress localAddress, ushort localPort,
                               out ProcessIdentity? identity)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        var exact = new UdpOwnershipKey(localAddress, localPort);
        var wildcard = new UdpOwnershipKey(System.Net.IPAddress.Any, localPort);
        if (IsFresh(snapshot) &&
            !snapshot.AmbiguousUdp.Contains(exact) &&
            (snapshot.Udp.TryGetValue(exact, out var captured) ||
             (!snapshot.UdpPids.ContainsKey(exact) &&
              !snapshot.AmbiguousUdp.Contains(wildcard) &&
              snapshot.Udp.TryGetValue(wildcard, out captured))))
        {
            identity = Latest(captured);
            return true;
        }

        identity = null;
        RequestRefresh();
        return false;
    }

    /// <summary>
    /// Reads raw PIDs, so it succeeds even when the owner's identity could not be read; it falls
    /// back to the wildcard whenever the exact endpoint is absent.
    /// </summary>
    public bool TryGetUdpOwnerPid(System.Net.IPAddress localAddress, ushort localPort,
                                  out int pid)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        var exact = new UdpOwnershipKey(localAddress, localPort);
        var wildcard = new UdpOwnershipKey(System.Net.IPAddress.Any, localPort);
        if (IsFresh(snapshot) && !snapshot.AmbiguousUdp.Contains(exact) &&
            (snapshot.UdpPids.TryGetValue(exact, out pid) ||
             (!snapshot.AmbiguousUdp.Contains(wildcard) &&
              snapshot.UdpPids.TryGetValue(wildcard, out pid))))
            return true;
        pid = 0;
        RequestRefresh();
        return false;
    }

    /// <summary>
    /// Goes straight to the identity cache; it hits only if a capture has seen this PID and start
    /// time within the last 500 ms.
    /// </summary>
    public bool TryGetFreshIdentity(int pid, long startTimeUtcTicks,
                                    out ProcessIdentity? identity)
    {
        if (Volatile.Read(ref _disposed) == 0 &&
            _identities.TryGetValue(new ProcessIdentityKey(pid, startTimeUtcTicks), out var cached) &&
            _clock() - cached.UpdatedAt <= SnapshotLifetimeMs)
        {
            identity = Latest(cached.Value);
            return true;
        }

        identity = null;
        RequestRefresh();
        return false;
    }

    /// <summary>
    /// Queues a lookup only for emulator-named processes that are already cached and past their
    /// retry time. A new entry has InstanceRetryAt 0 and qualifies at once; after a non-blank
    /// result it is long.MaxValue and never qualifies again.
    /// </summary>
    public void RequestInstance(ProcessIdentity identity)
    {
        if (Volatile.Read(ref _disposed) != 0 ||
            !IsPotentialEmulator(identity.ProcessName))
            return;
        var key = new ProcessIdentityKey(identity.ProcessId, identity.StartTimeUtcTicks);
        if (!_identities.TryGetValue(key, out var cached) ||
            _clock() < cached.InstanceRetryAt)
            return;
        if (!_pendingInstances.TryAdd(key, 0))
            return;

        // TryWrite fails when the channel is full or completed; removing the pending mark lets a
        // later call try again.
        if (!_instanceRequests.Writer.TryWrite(identity))
            _pendingInstances.TryRemove(key, out _);
    }

    /// <summary>
    /// Case-insensitive substring match; a name that contains any of the fragments counts.
    /// </summary>
    public static bool IsPotentialEmulator(string processName) =>
        processName.Contains("LdBox", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("LdVBox", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("Ld9Box", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("dnplayer", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("Nemu", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("MuMu", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("Nox", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("VMM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sentinel test must come first, because now minus long.MinValue wraps to a negative
    /// number and would pass the 500 ms check.
    /// </summary>
    private bool IsFresh(Snapshot snapshot) =>
        snapshot.CapturedAt != long.MinValue &&
        _clock() - snapshot.CapturedAt <= SnapshotLifetimeMs;

    /// <summary>
    /// Swaps the snapshot's copy for the cached entry, which may hold a resolved instance id; if
    /// the entry was pruned, the captured copy is returned.
    /// </summary>
    private ProcessIdentity Latest(ProcessIdentity captured)
    {
        if (!_identities.TryGetValue(new ProcessIdentityKey(captured.ProcessId,
                                                            captured.StartTimeUtcTicks), out var cached))
            return captured;
        // Only a completed, blank result for an emulator whose retry time has arrived is reported
        // as incomplete. Example: a blank result at t=1000 sets the retry to 6000, so the value
        // stays complete at t=5999 and becomes incomplete at t=6000.
        if (!cached.Value.InstanceResolutionComplete ||
            !string.IsNullOrEmpty(cached.Value.InstanceId) ||
            !IsPotentialEmulator(cached.Value.ProcessName) ||
            _clock() < cached.InstanceRetryAt)
            return cached.Value;
        // An emulator whose instance lookup came back blank is due for a retry.
        return cached.Value with { InstanceResolutionComplete = false };
    }

    /// <summary>
    /// Each pass refreshes first and then waits, so the first snapshot is published as soon as
    /// Start runs.
    /// </summary>
    private async Task CollectAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The DNS client PID is re-read at most once every 5000 ms; a failed read keeps the
                // last one and does not hold up the snapshot.
                if (_clock() >= _dnsClientRefreshAt)
                {
                    // The bare catch keeps a failing reader from skipping the snapshot; the
                    // timestamp below is still advanced.
                    try { Volatile.Write(ref _dnsClientPid, _readDnsClientPid()); } catch { }
                    _dnsClientRefreshAt = _clock() + 5000;
                }
                RefreshSnapshot();
            }
            catch
            {
                // A failed capture publishes the empty snapshot, so lookups miss instead of using
                // data older than the failure.
                Volatile.Write(ref _snapshot, Snapshot.Empty);
            }

            try
            {
                // The timeout ends the wait without an exception and the loop continues;
                // cancellation from Dispose throws and ends the loop.
                await _refresh.WaitAsync(TimeSpan.FromMilliseconds(100), _stop.Token)
                              .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reads the identity of each distinct PID once, skipping PID 0 or below and identities without
    /// a start time, then builds the TCP and UDP maps from those identities.
    /// </summary>
    internal void RefreshSnapshot()
    {
        var (tcpRows, udpRows) = _capture();
        var now = _clock();
        var processes = new Dictionary<int, ProcessIdentity>();
        foreach (var pid in tcpRows.Select(r => r.ProcessId)
                                   .Concat(udpRows.Select(r => r.ProcessId))
                                   .Distinct())
        {
            if (pid <= 0) continue;
            var observed = _readIdentity(pid);
            if (observed is null || observed.StartTimeUtcTicks <= 0) continue;
            var key = new ProcessIdentityKey(pid, observed.StartTimeUtcTicks);
            // A new key starts with retry time 0; an existing key keeps its instance data and only
            // has UpdatedAt moved forward.
            var cached = _identities.AddOrUpdate(
                key,
                _ => new CachedIdentity(observed with
                {
                    // Non-emulator processes never need instance resolution,
                    // so they start out complete.
                    InstanceResolutionComplete = !IsPotentialEmulator(observed.ProcessName)
                }, now, 0),
                (_, previous) => previous with { UpdatedAt = now });
            processes[pid] = cached.Value;
        }

        var tcp = new Dictionary<TcpOwnershipKey, int>();
        var ambiguousTcp = new HashSet<TcpOwnershipKey>();
        foreach (var row in tcpRows)
        {
            var key = new TcpOwnershipKey(row.LocalAddress, row.LocalPort,
                                          row.RemoteAddress, row.RemotePort);
            // A repeat row with the same PID is harmless; a different PID marks the key ambiguous,
            // and the first PID stays in tcp only to be filtered out below.
            if (tcp.TryGetValue(key, out var existing) && existing != row.ProcessId)
                ambiguousTcp.Add(key);
            else
                tcp[key] = row.ProcessId;
        }
        var tcpIdentities = new Dictionary<TcpOwnershipKey, ProcessIdentity>();
        foreach (var entry in tcp)
            // A tuple reused by two live PIDs must fail open.
            if (!ambiguousTcp.Contains(entry.Key) &&
                processes.TryGetValue(entry.Value, out var owner))
                tcpIdentities[entry.Key] = owner;

        var udp = new Dictionary<UdpOwnershipKey, int>();
        var ambiguousUdp = new HashSet<UdpOwnershipKey>();
        foreach (var row in udpRows)
        {
            var key = new UdpOwnershipKey(row.LocalAddress, row.LocalPort);
            if (udp.TryGetValue(key, out var existing) && existing != row.ProcessId)
                ambiguousUdp.Add(key);
            else
                udp[key] = row.ProcessId;
        }
        // Removing ambiguous keys also keeps them out of UdpPids, while AmbiguousUdp is published
        // so that lookups refuse both the exact and the wildcard paths for them.
        foreach (var key in ambiguousUdp) udp.Remove(key);
        var udpIdentities = new Dictionary<UdpOwnershipKey, ProcessIdentity>();
        // Endpoints whose PID had no readable identity remain in udp, and so in UdpPids, but get
        // no entry here.
        foreach (var entry in udp)
            if (processes.TryGetValue(entry.Value, out var owner))
                udpIdentities[entry.Key] = owner;

        // Once disposed, no new snapshot is published.
        if (Volatile.Read(ref _disposed) != 0) return;
        Volatile.Write(ref _snapshot, new Snapshot(tcpIdentities, udpIdentities,
                                                   udp, ambiguousUdp, now));
        // Drops entries not seen in 30 s, and entries whose PID is missing from this capture or
        // now has another start time. So a process with no sockets in the current tables loses its
        // cached instance id at the next prune.
        if (now - _lastPrune >= 30000 || _identities.Count > MaxIdentities)
        {
            foreach (var entry in _identities)
                if (now - entry.Value.UpdatedAt > 30000 ||
                    !processes.TryGetValue(entry.Key.ProcessId, out var current) ||
                    current.StartTimeUtcTicks != entry.Key.StartTimeUtcTicks)
                    _identities.TryRemove(entry.Key, out _);
            _lastPrune = now;
        }
    }

    /// <summary>
    /// The start time is checked before and after the instance read, which may be slow, so a PID
    /// reused during the lookup is never written back.
    /// </summary>
    private async Task ResolveInstancesAsync()
    {
        try
        {
            await foreach (var identity in _instanceRequests.Reader.ReadAllAsync(_stop.Token)
                                                             .ConfigureAwait(false))
            {
                var key = new ProcessIdentityKey(identity.ProcessId,
                                                 identity.StartTimeUtcTicks);
                try
                {
                    if (_readIdentity(identity.ProcessId)?.StartTimeUtcTicks !=
                        identity.StartTimeUtcTicks)
                        continue;
                    var observed = _readInstance(identity.ProcessId);
                    if (_stop.IsCancellationRequested ||
                        _readIdentity(identity.ProcessId)?.StartTimeUtcTicks !=
                            identity.StartTimeUtcTicks)
                        continue;
                    // A blank result may be retried after five seconds.
                    while (_identities.TryGetValue(key, out var current))
                    {
                        // A compare-and-swap loop: TryUpdate fails if a refresh moved UpdatedAt in
                        // between, so the loop re-reads and retries, and it stops if the entry was
                        // pruned. A blank result can be retried 5000 ms later; any other result is
                        // final.
                        var updated = current with
                        {
                            Value = current.Value with
                            {
                                InstanceId = observed,
                                InstanceResolutionComplete = true
                            },
                            InstanceRetryAt = string.IsNullOrEmpty(observed)
                                ? _clock() + 5000
                                : long.MaxValue
                        };
                        if (_identities.TryUpdate(key, updated, current))
                            break;
                    }
                }
                catch
                {
                    // A failure for one process must not stop this worker.
                }
                finally
                {
                    // Runs on every path, including the continue skips and failures.
                    _pendingInstances.TryRemove(key, out _);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Only the first call acts. It signals stop, completes the channel and clears published state
    /// at once; clearing the caches and disposing the semaphore and token source wait until every
    /// task has finished, so no task touches them after disposal. If Start was never called, there
    /// are no tasks and the cleanup runs straight away.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _instanceRequests.Writer.TryComplete();
        Volatile.Write(ref _dnsClientPid, 0);
        Volatile.Write(ref _snapshot, Snapshot.Empty);
        _ = Task.WhenAll(_workers.Concat(_collector is null ? Array.Empty<Task>() : new[] { _collector }))
                .ContinueWith(_ =>
                {
                    _identities.Clear();
                    _pendingInstances.Clear();
                    _refresh.Dispose();
                    _stop.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                   TaskScheduler.Default);
    }

    /// <summary>
    /// UpdatedAt is the clock value of the last capture that saw this process; an InstanceRetryAt
    /// of 0 means eligible now and long.MaxValue means never again.
    /// </summary>
    private sealed record CachedIdentity(ProcessIdentity Value, long UpdatedAt, long InstanceRetryAt);
    private sealed record Snapshot(
        Dictionary<TcpOwnershipKey, ProcessIdentity> Tcp,
        Dictionary<UdpOwnershipKey, ProcessIdentity> Udp,
        Dictionary<UdpOwnershipKey, int> UdpPids,
        HashSet<UdpOwnershipKey> AmbiguousUdp,
        long CapturedAt)
    {
        /// <summary>
        /// CapturedAt of long.MinValue marks a snapshot that IsFresh never accepts.
        /// </summary>
        public static readonly Snapshot Empty = new(new(), new(), new(), new(), long.MinValue);
    }
}
