using System.Collections.Concurrent;

namespace WinDivertPoC.Decision;

/// <summary>
/// Per-source-port download byte counter. Used to decide whether a given
/// connection should be subjected to the L4 rate limit.
/// The actual threshold resolution lives inside the tracker so callers
/// don't need to import any policy type just for a number.
/// </summary>
public static class L4FlowTracker
{
    private static readonly ConcurrentDictionary<ushort, long> _downloadBytes = new();

    /// <summary>
    /// Active large-flow threshold in bytes (default 10 MiB).
    /// </summary>
    public static long LargeFlowThresholdBytes { get; set; } = 10_485_760L;

    public static void AddDownloadBytes(ushort srcPort, long bytes)
    {
        _downloadBytes.AddOrUpdate(srcPort, bytes, (_, old) => old + bytes);
    }

    public static long GetDownloadBytes(ushort srcPort)
    {
        return _downloadBytes.TryGetValue(srcPort, out var b) ? b : 0;
    }

    public static void Remove(ushort srcPort)
    {
        _downloadBytes.TryRemove(srcPort, out _);
    }

    /// <summary>
    /// Returns true when the source port has crossed
    /// <see cref="LargeFlowThresholdBytes"/> (0 = every flow counts).
    /// </summary>
    public static bool IsLargeFlow(ushort srcPort)
    {
        return GetDownloadBytes(srcPort) >= LargeFlowThresholdBytes;
    }
}
