using System.Net;

namespace WinDivertPoC.Decision;

public enum DecisionAction { Passthrough, TunnelThroughProxy, Proxy, Direct, Throttle, Block }

/// <summary>
/// What the packet layer and the local listener know about one connection.
/// </summary>
public sealed class ConnectionContext
{
    public ushort SourcePort { get; init; }
    public ushort DestinationPort { get; init; }
    public IPAddress SourceIp { get; init; } = IPAddress.Any;
    public IPAddress DestinationIp { get; init; } = IPAddress.Any;
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public bool IsTargetProcess { get; init; }
    public bool IsFakeDnsRequest { get; init; }
    public bool BlockDirectConnect { get; init; }
    public bool GlobalProxyEnabled { get; init; }
    public bool HasAnyUpstreamProxy { get; init; }
    public bool IsOwnUpstream { get; init; }
    public bool IsTlsClientHello { get; init; }
    public bool IsHttpRequest { get; init; }
    public bool IsHttpRangeRequest { get; init; }
    public bool IsLikelyDownloadRequest { get; init; }
    public string TlsSni { get; init; } = "";
    public string HttpHost { get; init; } = "";
    public string HttpPath { get; init; } = "";
    public string HttpMethod { get; init; } = "";
    public DecisionAction InitialAction { get; init; }
    public ushort TrackPort { get; init; }
}

public sealed record DecisionResult(DecisionAction Action, string ReasonCode, long ThrottleRateBytesPerSec = 0);

/// <summary>
/// L2/L3/L4 rules over the cached cloud policy; the first rule that matches wins.
/// </summary>
public sealed class DecisionEngine
{
    public DecisionResult Evaluate(ConnectionContext context)
    {
        if (context.GlobalProxyEnabled && !context.HasAnyUpstreamProxy)
            return new(DecisionAction.Block, "GLOBAL_PROXY_NO_UPSTREAM");

        var policy = L3RuleStore.Current;
        var host = HostOf(context);
        if (context.IsOwnUpstream && Matches(host, L3RuleStore.GetActiveBlacklistDomains()))
            return new(DecisionAction.Block, "L3_BLACKLIST");

        if (!context.BlockDirectConnect)
        {
            if (policy != null && Matches(host, policy.LocalForwarding))
                return new(DecisionAction.Direct, "L3_LOCAL_FORWARDING");
            if (context.IsHttpRangeRequest)
                return new(DecisionAction.Direct, "L2_HTTP_RANGE");
        }

        if (context.IsOwnUpstream && policy is { L4ThrottleEnabled: true, L4ThrottleRateBytesPerSec: > 0 })
        {
            if (policy.L4LargeFlowThresholdBytes > 0)
                L4FlowTracker.LargeFlowThresholdBytes = policy.L4LargeFlowThresholdBytes;
            if (context.IsLikelyDownloadRequest || L4FlowTracker.IsLargeFlow(context.TrackPort))
                return new(DecisionAction.Throttle, "L4_THROTTLE", policy.L4ThrottleRateBytesPerSec);
        }

        return new(context.InitialAction, "INITIAL_ACTION");
    }

    private static string HostOf(ConnectionContext context)
    {
        var host = !string.IsNullOrEmpty(context.TlsSni) ? context.TlsSni : context.HttpHost;
        // An HTTP Host header may carry a port ("example.com:8080").
        int colon = host.LastIndexOf(':');
        if (colon > 0 && host.IndexOf(':') == colon) host = host[..colon];
        return host.Trim().TrimEnd('.');
    }

    /// <summary>A domain matches itself and its subdomains, ignoring case.</summary>
    private static bool Matches(string host, string[]? domains)
    {
        if (host.Length == 0 || domains == null) return false;
        foreach (var entry in domains)
        {
            var domain = entry.Trim().TrimEnd('.');
            if (domain.Length == 0) continue;
            if (host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
