/*
 * Decides which proxy rule, if any, carries a process's DNS traffic, and which names are proxy
 * endpoints. Hosts are compared trimmed, without a trailing dot, and case-insensitively. Rules
 * come from the PID, instance-ID and process-name tables in ProxyState, plus the default proxy in
 * ProxyConfig.
 */
using System.Net;
using WinDivertPoC.Config;

namespace WinDivertPoC.Dns;

internal static class DnsRoutingPolicy {
    /// <summary>
    /// A usable rule needs a non-blank host and a port from 1 to 65535.
    /// </summary>
    internal static bool IsValid(ProxyRule? rule) =>
        rule is not null && !string.IsNullOrWhiteSpace(rule.Host) && rule.Port is > 0 and <= 65535;

    internal static bool IsProxyHost(ProxyState state, ProxyConfig config, string domain) {
        var query = domain.Trim().TrimEnd('.');
        static bool Same(string? host, string value) =>
            string.Equals(host?.Trim().TrimEnd('.'), value, StringComparison.OrdinalIgnoreCase);
        // The configured default host counts only when its port is in range. Table rules must pass
        // IsValid.
        return (config.ProxyPort is > 0 and <= 65535 && Same(config.ProxyHost, query)) ||
               state.PidRules.Values.Any(rule => IsValid(rule) && Same(rule.Host, query)) ||
               state.InstanceIdRules.Values.Any(rule => IsValid(rule) && Same(rule.Host, query)) ||
               state.ProcessNameProxy.Values.Any(rule => IsValid(rule) && Same(rule.Host, query));
    }

    /// <summary>
    /// Returns distinct lowercased hostnames. IP literals are dropped, since they need no
    /// resolution.
    /// </summary>
    internal static string[] GetProxyHosts(ProxyState state, ProxyConfig config) =>
        state.PidRules.Values.Concat(state.InstanceIdRules.Values).Concat(state.ProcessNameProxy.Values)
            .Where(IsValid)
            .Select(rule => rule.Host)
            .Concat(config.ProxyPort is > 0 and <= 65535 ? [config.ProxyHost] : [])
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host => host.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(host => !IPAddress.TryParse(host, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    internal static ProxyRule? SelectUpstream(
        ProxyState state,
        ProxyConfig config,
        int pid,
        string? processName,
        bool target,
        bool systemDns,
        bool hasProcessRules) {
        var defaultProxy = new ProxyRule {
            Host = config.ProxyHost,
            Port = config.ProxyPort,
            Username = config.ProxyUser,
            Password = config.ProxyPass
        };
        // Global mode overrides all rules and uses only the default proxy.
        if (state.GlobalProxyEnabled) {
            return IsValid(defaultProxy) ? defaultProxy : null;
        }
        if (!target && !systemDns) {
            return null;
        }
        // For targeted processes the precedence is instance-ID rule, then PID rule, then
        // process-name rule, then the default proxy.
        if (target) {
            if (state.PidInstanceIdCache.TryGetValue(pid, out var instanceId) && instanceId is not null &&
                state.InstanceIdRules.TryGetValue(instanceId, out var exactInstance) && IsValid(exactInstance)) {
                return exactInstance;
            }
            if (state.PidRules.TryGetValue(pid, out var exactPid) && IsValid(exactPid)) {
                return exactPid;
            }
            if (processName is not null && state.ProcessNameProxy.TryGetValue(processName, out var processRule) && IsValid(processRule)) {
                return processRule;
            }
            return IsValid(defaultProxy) ? defaultProxy : null;
        }
        // Untargeted system DNS is proxied only when some per-process rule exists. The
        // process-name table enters only through hasProcessRules.
        if (!hasProcessRules &&
            !state.PidRules.Values.Any(IsValid) &&
            !state.InstanceIdRules.Values.Any(IsValid)) {
            return null;
        }
        if (IsValid(defaultProxy)) {
            return defaultProxy;
        }
        // With no valid default, a fixed choice is made: the valid rule with the lowest PID, else
        // the ordinally smallest instance ID.
        return state.PidRules.OrderBy(pair => pair.Key).Select(pair => pair.Value).FirstOrDefault(IsValid) ??
               state.InstanceIdRules.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value).FirstOrDefault(IsValid);
    }
}
