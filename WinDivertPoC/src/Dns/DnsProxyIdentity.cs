namespace WinDivertPoC.Dns;

/// <summary>
/// Identifies a proxy by connection material only.
/// </summary>
internal sealed class DnsProxyIdentity : IEquatable<DnsProxyIdentity>
{
    internal DnsProxyIdentity(ProxyRule proxy)
    {
        Host = proxy.Host;
        Port = proxy.Port;
        // Null and empty credentials produce equal identities.
        Username = proxy.Username ?? "";
        Password = proxy.Password ?? "";
    }

    internal string Host { get; }
    internal int Port { get; }
    internal string Username { get; }
    internal string Password { get; }

    /// <summary>
    /// Credentials come back as empty strings, never null.
    /// </summary>
    internal ProxyRule CreateRule() => new()
    {
        Host = Host,
        Port = Port,
        Username = Username,
        Password = Password
    };

    /// <summary>
    /// All fields compare ordinally, so hosts differing only in case are different identities.
    /// </summary>
    public bool Equals(DnsProxyIdentity? other) =>
        other is not null && string.Equals(Host, other.Host, StringComparison.Ordinal) &&
        Port == other.Port && string.Equals(Username, other.Username, StringComparison.Ordinal) &&
        string.Equals(Password, other.Password, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is DnsProxyIdentity other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Host, Port, Username, Password);
    /// <summary>
    /// Keeps host and credentials out of logs and debugger output.
    /// </summary>
    public override string ToString() => "[DNS proxy identity]";
}
