namespace WinDivertPoC.Decision;

/// <summary>
/// What L2TrafficSniffer learned from the first bytes of a stream, and the bytes it read.
/// </summary>
public sealed class L2ProbeResult
{
    public byte[] BufferedBytes { get; init; } = [];
    public bool IsHttpRequest { get; init; }
    public bool IsHttpRangeRequest { get; init; }
    public bool IsLikelyDownloadRequest { get; init; }
    public bool IsTlsClientHello { get; init; }
    public string HttpHost { get; init; } = "";
    public string HttpPath { get; init; } = "";
    public string HttpMethod { get; init; } = "";
    public string TlsSni { get; init; } = "";
    public string EffectiveHost => !string.IsNullOrEmpty(TlsSni) ? TlsSni : HttpHost;
}
