using System.Collections.Concurrent;
using System.Net;

namespace WinDivertPoC;

/// <summary>
/// One SOCKS5 upstream. Callers compare rules field by field.
/// </summary>
public class ProxyRule
{
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// A flow captured by PacketInterceptor and handed to LocalProxyListener through ConnectionMap.
/// </summary>
public class ConnectionSession
{
    public const int LifecycleActive = 1;
    public const int LifecycleFinalized = 2;

    public IPEndPoint Source { get; init; } = new(IPAddress.Any, 0);
    public IPEndPoint Target { get; init; } = new(IPAddress.Any, 0);
    public ProcessIdentity? Identity { get; init; }
    public ProxyRule? UpstreamProxy { get; init; }
    public bool HasCapturedContext { get; init; }
    public long CapturedAt { get; } = Environment.TickCount64;
    /// <summary>0 = captured, 1 = the listener took it, 2 = the listener is done with it.</summary>
    public int Lifecycle;
}

internal readonly record struct PacketFlowKey(IPAddress Source, ushort SourcePort, IPAddress Target, ushort TargetPort);

internal sealed record PacketFlowContext(
    ProcessIdentity? Identity, ProxyRule? Upstream, bool IsTarget, long Revision, bool Global,
    uint SynSequence, long CreatedAt);

/// <summary>
/// State shared by the capture thread, the local listener, the IPC server and the DNS bootstrap.
/// </summary>
public class ProxyState
{
    public ConcurrentDictionary<int, ProxyRule> PidRules { get; } = new();
    public ConcurrentDictionary<string, ProxyRule> InstanceIdRules { get; } = new();
    public ConcurrentDictionary<string, ProxyRule> ProcessNameProxy { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<int, string> PidInstanceIdCache { get; } = new();
    public ConcurrentDictionary<int, ConnectionSession> ConnectionMap { get; } = new();
    public ConcurrentDictionary<ushort, bool> PortProxyCache { get; } = new();
    public ConcurrentDictionary<int, ProxyRule?> PortToUpstreamProxy { get; } = new();
    /// <summary>Fake IP text -> the domain it was handed out for.</summary>
    public ConcurrentDictionary<string, string> IpToDomain { get; } = new();

    public ProcessOwnershipCache ProcessOwnership { get; }
    public LocalProxyListener? Listener { get; set; }

    private volatile bool _globalProxyEnabled;
    private volatile bool _blockDirectConnect;
    public bool GlobalProxyEnabled { get => _globalProxyEnabled; set => _globalProxyEnabled = value; }
    public bool BlockDirectConnect { get => _blockDirectConnect; set => _blockDirectConnect = value; }

    private long _routingRevision;
    public long RoutingRevision => Interlocked.Read(ref _routingRevision);

    public long TotalUploadBytes;
    public long TotalDownloadBytes;
    public Func<string, CancellationToken, Task>? PrepareProxyHostAsync;

    // Fake IPs: 198.18.0.1 .. 198.18.255.254, handed out in order and reused from the oldest.
    private readonly ConcurrentDictionary<string, string> _domainToFakeIp = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _fakeIpLock = new();
    private int _nextFakeIp;

    public ProxyState() : this(new ProcessOwnershipCache()) { }

    internal ProxyState(ProcessOwnershipCache ownership) => ProcessOwnership = ownership;

    /// <summary>
    /// Rules changed: flow-cache entries and in-flight evaluations of the old revision are void.
    /// </summary>
    public void InvalidatePortCaches()
    {
        Interlocked.Increment(ref _routingRevision);
        PortProxyCache.Clear();
        PortToUpstreamProxy.Clear();
    }

    public string GetFakeIp(string domain)
    {
        var key = domain.Trim().TrimEnd('.').ToLowerInvariant();
        if (_domainToFakeIp.TryGetValue(key, out var known)) return known;
        lock (_fakeIpLock)
        {
            if (_domainToFakeIp.TryGetValue(key, out known)) return known;
            int index = _nextFakeIp % 65534 + 1;
            _nextFakeIp++;
            var ip = $"198.18.{index >> 8}.{index & 0xFF}";
            if (IpToDomain.TryRemove(ip, out var previous)) _domainToFakeIp.TryRemove(previous, out _);
            IpToDomain[ip] = key;
            _domainToFakeIp[key] = ip;
            return ip;
        }
    }

    public string GetConnectHost(IPAddress address)
    {
        var text = address.ToString();
        return IpToDomain.TryGetValue(text, out var domain) ? domain : text;
    }
}

/// <summary>
/// The target process names ("x.exe"), ignoring case.
/// </summary>
public class RuleManager
{
    private readonly ConcurrentDictionary<string, byte> _names = new(StringComparer.OrdinalIgnoreCase);

    public bool IsTargetProcess(string? processName) =>
        !string.IsNullOrEmpty(processName) && _names.ContainsKey(processName);

    public IEnumerable<string> GetRules() => _names.Keys;

    public void AddRule(string processName) => _names.TryAdd(processName.Trim(), 0);

    public void RemoveRule(string processName) => _names.TryRemove(processName.Trim(), out _);
}
