/*
 * Builds raw IPv4 packets with TCP, UDP and DNS payloads for the interceptor tests, and reads
 * addresses, ports and checksums back out of the packets the interceptor returns. The builders
 * leave every checksum field zero; only ChecksumsVerify computes checksums. The readers locate the
 * transport header from the length stored in the first byte.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace Backend.Tests;

/// <summary>Raw IPv4/TCP/UDP/DNS bytes for the tests.</summary>
static class Packets
{
    public static byte[] Ipv4(string src, string dst, byte protocol, byte[] payload)
    {
        var p = new byte[20 + payload.Length];
        // 0x45 is version 4 with a five-word (20-byte) header. TTL is 64, and the identification,
        // fragment and checksum fields stay zero.
        p[0] = 0x45; p[8] = 64; p[9] = protocol;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
        IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12);
        IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16);
        payload.CopyTo(p, 20);
        return p;
    }

    /// <summary>
    /// A 20-byte TCP header with sequence number 0x1001, no acknowledgement, data offset 5 words,
    /// window 0xFFFF and a zero checksum. The default flag 0x02 is SYN.
    /// </summary>
    public static byte[] Tcp(string src, int srcPort, string dst, int dstPort, byte flags = 0x02) =>
        Ipv4(src, dst, 6, [(byte)(srcPort >> 8), (byte)srcPort, (byte)(dstPort >> 8), (byte)dstPort,
            0, 0, 0x10, 0x01, 0, 0, 0, 0, 0x50, flags, 0xFF, 0xFF, 0, 0, 0, 0]);

    public static byte[] Udp(string src, int srcPort, string dst, int dstPort, byte[] data)
    {
        var u = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16BigEndian(u, (ushort)srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(2), (ushort)dstPort);
        // The UDP length counts its own 8-byte header, so a 3-byte payload gives 11. The checksum
        // stays zero.
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(4), (ushort)u.Length);
        data.CopyTo(u, 8);
        return Ipv4(src, dst, 17, u);
    }

    public static byte[] DnsQuery(string name, ushort id, ushort type = 1)
    {
        // The header holds the id, flags 0x0100 (recursion desired), one question, and no answer,
        // authority or additional records. The question ends with the type (1 is A, 28 is AAAA)
        // and class 1 (IN).
        var q = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        q.AddRange(Name(name));
        q.AddRange(new byte[] { (byte)(type >> 8), (byte)type, 0, 1 });
        return q.ToArray();
    }

    public static byte[] Name(string name)
    {
        var bytes = new List<byte>();
        // Each label becomes a length byte followed by its ASCII bytes, and a zero byte ends the
        // name, so "a.bc" becomes 1 'a' 2 'b' 'c' 0. No compression pointers are used.
        foreach (var label in name.Split('.')) { bytes.Add((byte)label.Length); bytes.AddRange(Encoding.ASCII.GetBytes(label)); }
        bytes.Add(0);
        return bytes.ToArray();
    }

    /// <summary>The query turned into a reply with the given answer records (already encoded).</summary>
    public static byte[] DnsReply(byte[] query, params byte[][] answers)
    {
        // Takes the bare DNS message, not an IP packet: offsets 2 and 6 are the flags and ANCOUNT
        // fields of the DNS header.
        var r = query.Concat(answers.SelectMany(a => a)).ToArray();
        r[2] = 0x81; r[3] = 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), (ushort)answers.Length);
        return r;
    }

    public static byte[] Record(byte[] owner, ushort type, uint ttl, byte[] data)
    {
        // The fixed 10 bytes after the owner name are the type, the class (always 1), a 32-bit TTL
        // and the data length.
        var r = new byte[owner.Length + 10 + data.Length];
        owner.CopyTo(r, 0);
        int o = owner.Length;
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(o), type);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(o + 2), 1);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(o + 4), ttl);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(o + 8), (ushort)data.Length);
        data.CopyTo(r, o + 10);
        return r;
    }

    public static ushort Checksum(ReadOnlySpan<byte> data, uint sum = 0)
    {
        // Internet ones'-complement sum over big-endian 16-bit words, seeded with sum so a
        // pseudo-header total can be included. An odd last byte counts as the high byte of a final
        // word. For example, 00 01 F2 03 sums to 0xF204 and returns 0x0DFB.
        for (int i = 0; i + 1 < data.Length; i += 2) sum += (uint)(data[i] << 8 | data[i + 1]);
        if ((data.Length & 1) != 0) sum += (uint)data[^1] << 8;
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    /// <summary>True when the IPv4 header and TCP/UDP checksums verify.</summary>
    public static bool ChecksumsVerify(byte[] p)
    {
        // A block whose stored checksum is correct sums to 0xFFFF, so Checksum returns 0. The
        // pseudo-header adds source and destination as two words each, the protocol, and a
        // transport length taken as everything after the IP header.
        int header = (p[0] & 0xF) * 4;
        uint pseudo = (uint)(p[12] << 8 | p[13]) + (uint)(p[14] << 8 | p[15]) + (uint)(p[16] << 8 | p[17]) +
                      (uint)(p[18] << 8 | p[19]) + p[9] + (uint)(p.Length - header);
        return Checksum(p.AsSpan(0, header)) == 0 && Checksum(p.AsSpan(header), pseudo) == 0;
    }

    public static string Src(byte[] p) => new IPAddress(p.AsSpan(12, 4)).ToString();
    public static string Dst(byte[] p) => new IPAddress(p.AsSpan(16, 4)).ToString();
    /// <summary>
    /// Ports sit at the start of the TCP or UDP header, which begins at the IHL nibble times 4.
    /// </summary>
    public static int SrcPort(byte[] p) => BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan((p[0] & 0xF) * 4));
    public static int DstPort(byte[] p) => BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan((p[0] & 0xF) * 4 + 2));
}
