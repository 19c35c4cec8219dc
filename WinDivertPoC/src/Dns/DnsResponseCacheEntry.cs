/*
 * Caches one DNS answer for reuse by later queries with the same question. TryCreate accepts only
 * a well-formed, complete, non-truncated success response and records where each TTL sits. TryRead
 * then hands out copies with the caller's query ID and TTLs reduced by the whole seconds elapsed.
 * The entry lives for the smallest record TTL, capped at 60 seconds. IsShareableQuery decides
 * which queries may use the cache at all.
 */
using System.Buffers.Binary;

namespace WinDivertPoC.Dns;

internal sealed class DnsResponseCacheEntry {
    private readonly byte[] _response;
    private readonly TtlField[] _ttls;
    private readonly long _created;
    private readonly long _lifetimeMilliseconds;

    /// <summary>
    /// Keeps a private copy with the ID zeroed, because each reader patches in its own ID; lifetime
    /// arrives in seconds.
    /// </summary>
    private DnsResponseCacheEntry(byte[] response, TtlField[] ttls, long created, uint lifetime) {
        _response = response.ToArray();
        _response[0] = 0;
        _response[1] = 0;
        _ttls = ttls;
        _created = created;
        _lifetimeMilliseconds = lifetime * 1000L;
    }

    internal static bool TryCreate(byte[] query, byte[] response, long now, out DnsResponseCacheEntry? entry) {
        entry = null;
        // The 0xFA0F mask requires QR set, opcode zero, TC clear and RCODE zero. It also requires
        // exactly one question, at least one answer, and a question section byte-identical to the
        // query's.
        if (!DnsMessage.TryReadQuestion(query, out var question) ||
            response.Length < question.End ||
            response.Length > 8192 ||
            (Read16(response, 2) & 0xFA0F) != 0x8000 ||
            Read16(response, 4) != 1 ||
            Read16(response, 6) == 0 ||
            !response.AsSpan(12, question.End - 12).SequenceEqual(query.AsSpan(12, question.End - 12))) {
            return false;
        }

        // The answer, authority and additional counts are summed and capped at 256 records.
        var fields = Read16(response, 6) + Read16(response, 8) + Read16(response, 10);
        if (fields > 256) {
            return false;
        }
        var offset = question.End;
        uint lifetime = 60;
        List<TtlField> ttls = [];
        for (var count = 0; count < fields; count++) {
            if (!TrySkipName(response, ref offset) || offset + 10 > response.Length) {
                return false;
            }
            var type = Read16(response, offset);
            var ttl = BinaryPrimitives.ReadUInt32BigEndian(response.AsSpan(offset + 4));
            var length = Read16(response, offset + 8);
            // Type 41 is an OPT pseudo-record: its TTL carries extended RCODE in the top byte, so
            // that byte must be zero, and it is not aged. Every other record needs a nonzero TTL.
            if (type == 41) {
                if (ttl >> 24 != 0) {
                    return false;
                }
            } else {
                if (ttl == 0) {
                    return false;
                }
                lifetime = Math.Min(lifetime, ttl);
                ttls.Add(new TtlField(offset + 4, ttl));
            }
            offset += 10;
            if (length > response.Length - offset) {
                return false;
            }
            offset += length;
        }
        // Trailing bytes, or a response with only OPT records, are refused.
        if (offset != response.Length || ttls.Count == 0) {
            return false;
        }
        entry = new DnsResponseCacheEntry(response, ttls.ToArray(), now, lifetime);
        return true;
    }

    internal bool TryRead(byte[] query, long now, out byte[] response) {
        response = [];
        var age = Math.Max(0L, now - _created);
        if (age >= _lifetimeMilliseconds) {
            return false;
        }
        response = _response.ToArray();
        response[0] = query[0];
        response[1] = query[1];
        // No TTL can underflow: age < lifetime × 1000 makes remaining < lifetime ≤ every stored
        // TTL. Example: TTL 300, lifetime 60, age 59999 ms gives remaining 59 and writes 241.
        var remaining = (uint)(age / 1000L);
        foreach (var ttl in _ttls) {
            BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(ttl.Offset), ttl.Value - remaining);
        }
        return true;
    }

    /// <summary>
    /// Unlike TryRead, age is not clamped here, so a clock earlier than creation reads as not
    /// expired.
    /// </summary>
    internal bool IsExpired(long now) => now - _created >= _lifetimeMilliseconds;

    internal static bool IsShareableQuery(byte[] query) {
        if (query.Length > 4096 ||
            !DnsMessage.TryReadQuestion(query, out var question) ||
            Read16(query, 6) != 0 ||
            Read16(query, 8) != 0) {
            return false;
        }
        // Without additional records the question must end the message. Otherwise, exactly one
        // root-named OPT record is allowed: its 11 fixed bytes plus its RDLENGTH must end the
        // message.
        var additional = Read16(query, 10);
        if (additional == 0) {
            return question.End == query.Length;
        }
        var offset = question.End;
        return additional == 1 &&
               offset + 11 <= query.Length &&
               query[offset] == 0 &&
               Read16(query, offset + 1) == 41 &&
               offset + 11 + Read16(query, offset + 9) == query.Length;
    }

    /// <summary>
    /// Advances offset past one possibly compressed name. Labels counts each length byte plus its
    /// label bytes, bounding a name near 255 bytes. A compression pointer ends the name. It must
    /// point past the 12-byte header and strictly backward, which rules out pointer loops. A label
    /// length above 63 is rejected.
    /// </summary>
    private static bool TrySkipName(byte[] data, ref int offset) {
        var labels = 0;
        while (offset < data.Length && labels < 255) {
            var field = offset++;
            var kind = data[field];
            labels++;
            if (kind == 0) {
                return true;
            }
            if ((kind & 0xC0) == 0xC0) {
                if (offset >= data.Length) {
                    return false;
                }
                var target = ((kind & 0x3F) << 8) | data[offset++];
                return target >= 12 && target < field;
            }
            if (kind > 63 || kind > data.Length - offset) {
                return false;
            }
            offset += kind;
            labels += kind;
        }
        return false;
    }

    private static ushort Read16(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));

    private readonly record struct TtlField(int Offset, uint Value);
}
