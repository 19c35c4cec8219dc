using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace WinDivertPoC.Dns;

/// <summary>
/// Reads and writes the small part of the DNS wire format needed to answer
/// intercepted queries. Question labels must be printable ASCII without dots,
/// and a query must carry exactly one question.
/// </summary>
internal static class DnsMessage
{
    internal const ushort ClassInternet = 1;
    internal const ushort TypeAAAA = 28;

    internal static class ResponseCode
    {
        internal const ushort NoError = 0;
        internal const ushort ServerFailure = 2;
    }

    internal readonly record struct Question(string Domain, ushort Type, ushort Class, int End);

    internal static bool TryReadQuestion(ReadOnlySpan<byte> query, out Question question)
    {
        // The flag mask 0xf800 covers QR and the four opcode bits, so only standard queries pass,
        // never responses.
        question = default;
        // DNS query/response header: 12 bytes. QDCOUNT lives at offset 4.
        if (query.Length < 12 || (Read16(query, 2) & 0xf800) != 0 || Read16(query, 4) != 1)
        {
            return false;
        }

        var offset = 12;
        // Starts at 1 for the terminating zero byte and adds each length byte plus its label. For
        // example, "ab.c" encodes as 1+2+1+1+1 = 6, and the total must stay within 255.
        var encodedLength = 1;
        var labels = new List<string>();
        while (offset < query.Length)
        {
            var length = query[offset++];
            if (length == 0)
            {
                // A root-only name is rejected, and QTYPE plus QCLASS need four more bytes.
                if (labels.Count == 0 || offset + 4 > query.Length)
                {
                    return false;
                }

                // End points just past QCLASS, so anything after the question, such as additional
                // records, is left out of replies built from it.
                question = new Question(string.Join('.', labels), Read16(query, offset),
                    Read16(query, offset + 2), offset + 4);
                return true;
            }

            // Lengths above 63 include compression pointers (0xc0 and up), so compressed question
            // names are rejected.
            if (length > 63 || offset + length > query.Length || (encodedLength += length + 1) > 255)
            {
                return false;
            }

            var label = query.Slice(offset, length);
            foreach (var c in label)
            {
                // Only printable ASCII other than '.' is allowed, so joining with '.' gives one
                // unambiguous name per label list.
                if (c is < 33 or > 126 or (byte)'.')
                {
                    return false;
                }
            }

            labels.Add(Encoding.ASCII.GetString(query.Slice(offset, length)));
            offset += length;
        }

        // Running out of bytes before the zero terminator is malformed.
        return false;
    }

    internal static byte[] CreateResponse(ReadOnlySpan<byte> query,
        Func<string, string>? getFakeIp = null, ushort responseCode = ResponseCode.NoError)
    {
        if (!TryReadQuestion(query, out var asked))
        {
            // Returns null for an unreadable query, so callers must check for it.
            return null!;
        }

        // Only NOERROR queries of type A and class IN get a fake answer.
        var add = responseCode == ResponseCode.NoError && asked is { Type: 1, Class: ClassInternet } && getFakeIp is not null;
        // The answer is 16 bytes: name pointer 2, type 2, class 2, TTL 4, RDLENGTH 2 and address
        // 4.
        var response = new byte[asked.End + (add ? 16 : 0)];
        query[..asked.End].CopyTo(response);
        // QR and RA set; RD and CD are kept from the query.
        Write16(response, 2, (ushort)(0x8080 | (Read16(query, 2) & 0x0110) | responseCode));
        Write16(response, 6, (ushort)(add ? 1 : 0));
        Write16(response, 8, 0);
        // ARCOUNT is zeroed because the response ends at the question.
        Write16(response, 10, 0);

        if (add)
        {
            var offset = asked.End;
            // 0xc00c is a compression pointer to offset 12, the question name.
            Write16(response, offset, 0xc00c);
            Write16(response, offset + 2, 1);
            Write16(response, offset + 4, ClassInternet);
            BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(offset + 6), 60);
            Write16(response, offset + 10, 4);
            // IPAddress.Parse throws on text that is not an address. An IPv6 result throws below.
            var address = IPAddress.Parse(getFakeIp!(asked.Domain)).GetAddressBytes();
            if (address.Length != 4)
            {
                throw new InvalidOperationException("Fake DNS requires IPv4.");
            }

            address.CopyTo(response, offset + 12);
        }

        return response;
    }

    internal static bool TryGetQuery(byte[] packet, out byte[] query, out IPAddress resolver)
    {
        query = [];
        resolver = IPAddress.None;
        // 40 = 20 (minimum IPv4 header) + 8 (UDP header) + 12 (DNS header). Protocol 17 is UDP.
        if (packet.Length < 40 || (packet[0] >> 4) != 4 || packet[9] != 17)
        {
            return false;
        }

        // IHL counts 32-bit words, so 5 gives 20 bytes.
        var ipHeaderLength = (packet[0] & 0x0f) * 4;
        var totalLength = Read16(packet, 2);
        // The mask 0x3fff covers MF and the fragment offset, so fragments are rejected but DF is
        // allowed.
        if (ipHeaderLength < 20 || totalLength > packet.Length || totalLength < ipHeaderLength + 20 ||
            (Read16(packet, 6) & 0x3fff) != 0)
        {
            return false;
        }

        var udpLength = Read16(packet, ipHeaderLength + 4);
        // Destination port must be 53. A UDP length of at least 20 leaves room for the 12-byte DNS
        // header after the 8-byte UDP header.
        if (Read16(packet, ipHeaderLength + 2) != 53 ||
            udpLength < 20 || ipHeaderLength + udpLength > totalLength)
        {
            return false;
        }

        // The DNS payload is bounded by the UDP length, so any trailing bytes in the packet are
        // ignored.
        var dnsBytes = packet.AsSpan(ipHeaderLength + 8, udpLength - 8);
        query = dnsBytes.ToArray();
        // The resolver is the destination address the query was sent to.
        resolver = new IPAddress(packet.AsSpan(16, 4));
        return TryReadQuestion(query, out _);
    }

    internal static byte[] CreateUdpReply(byte[] request, byte[] response)
    {
        // Expects a request already accepted by TryGetQuery.
        var ipHeaderLength = (request[0] & 0x0f) * 4;
        var replyLength = ipHeaderLength + 8 + response.Length;
        // IPv4 total length is a 16-bit field.
        if (replyLength > 65535)
        {
            throw new InvalidOperationException("DNS UDP response too large.");
        }

        var reply = new byte[replyLength];
        // Copies the IP header with its options plus the UDP header, then patches them.
        request.AsSpan(0, ipHeaderLength + 8).CopyTo(reply);
        // Swap the source and destination addresses and ports.
        request.AsSpan(16, 4).CopyTo(reply.AsSpan(12));
        request.AsSpan(12, 4).CopyTo(reply.AsSpan(16));
        request.AsSpan(ipHeaderLength + 2, 2).CopyTo(reply.AsSpan(ipHeaderLength));
        request.AsSpan(ipHeaderLength, 2).CopyTo(reply.AsSpan(ipHeaderLength + 2));
        Write16(reply, 2, (ushort)replyLength);
        Write16(reply, ipHeaderLength + 4, (ushort)(8 + response.Length));
        // The old IPv4 header checksum is stale after the edits. A zero UDP checksum means "none"
        // over IPv4.
        Write16(reply, 10, 0);
        Write16(reply, ipHeaderLength + 6, 0);
        response.CopyTo(reply, ipHeaderLength + 8);
        return reply;
    }

    private static ushort Read16(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);

    private static void Write16(Span<byte> data, int offset, ushort value) =>
        BinaryPrimitives.WriteUInt16BigEndian(data[offset..], value);
}
