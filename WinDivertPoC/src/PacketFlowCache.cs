using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;

namespace WinDivertPoC;

internal sealed class PacketFlowCache
{
    private const int Capacity = 8192;
    private readonly ConcurrentDictionary<PacketFlowKey, PacketFlowContext> _entries = new();

    internal bool TryGet(PacketFlowKey key, long revision, bool global, bool initialSyn, uint sequence, out PacketFlowContext context)
    {
        // Sequence matters only for an initial SYN; entries expire 120 seconds after CreatedAt.
        if (_entries.TryGetValue(key, out context) && context.Revision == revision && context.Global == global &&
            (!initialSyn || context.SynSequence == sequence) && Environment.TickCount64 - context.CreatedAt < 120_000L)
            return true;
        // Any miss or mismatch evicts the entry.
        _entries.TryRemove(key, out _);
        context = null;
        return false;
    }

    internal void Set(PacketFlowKey key, PacketFlowContext context)
    {
        // When full, drops 128 keys (8192 / 64) in enumeration order, not by age.
        if (_entries.Count >= Capacity)
        {
            foreach (var staleKey in _entries.Keys.Take(Capacity / 64))
                _entries.TryRemove(staleKey, out _);
        }
        _entries[key] = context;
    }

    internal void Clear() => _entries.Clear();
}
