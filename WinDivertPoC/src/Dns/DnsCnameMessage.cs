using System.Buffers.Binary;
using System.Text;

namespace WinDivertPoC.Dns;

/// <summary>
/// The A/IN probes of the CNAME bootstrap and the CNAME records of their replies.
/// </summary>
internal static class DnsCnameMessage
{
    internal readonly record struct Alias(string Owner, string Target, uint Ttl);

    /// <summary>One recursive A/IN question for host.</summary>
    internal static byte[] CreateQuery(string host, ushort id)
    {
        var message = new List<byte>(32) { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in host.Trim().TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }
        message.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return message.ToArray();
    }

    /// <summary>
    /// False for anything but the reply to the query (id, QR, question); else every CNAME of
    /// the answer section, empty when the chain ends.
    /// </summary>
    internal static bool TryReadAliases(byte[] message, ushort id, string host, out Alias[] aliases)
    {
        aliases = [];
        try
        {
            if (message.Length < 12 || Read16(message, 0) != id || (message[2] & 0x80) == 0 ||
                Read16(message, 4) != 1)
                return false;
            int offset = 12;
            var question = ReadName(message, ref offset);
            if (!string.Equals(question, host.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ||
                Read16(message, offset) != 1 || Read16(message, offset + 2) != DnsMessage.ClassInternet)
                return false;
            offset += 4;
            var found = new List<Alias>();
            for (int i = Read16(message, 6); i > 0; i--)
            {
                var owner = ReadName(message, ref offset);
                ushort type = Read16(message, offset), cls = Read16(message, offset + 2);
                uint ttl = BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(offset + 4));
                int length = Read16(message, offset + 8);
                offset += 10;
                if (offset + length > message.Length) return false;
                if (type == 5 && cls == DnsMessage.ClassInternet)
                {
                    int target = offset;
                    found.Add(new Alias(owner, ReadName(message, ref target), ttl));
                }
                offset += length;
            }
            aliases = found.ToArray();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Reads a name at offset, following compression pointers; offset ends after it.</summary>
    private static string ReadName(byte[] message, ref int offset)
    {
        var labels = new List<string>();
        int position = offset, jumps = 0;
        bool jumped = false;
        while (true)
        {
            byte length = message[position];
            if (length == 0)
            {
                if (!jumped) offset = position + 1;
                return string.Join('.', labels);
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (++jumps > 16) throw new InvalidDataException("DNS name pointer loop.");
                if (!jumped) offset = position + 2;
                jumped = true;
                position = ((length & 0x3F) << 8) | message[position + 1];
                continue;
            }
            if (length > 63 || position + 1 + length > message.Length) throw new InvalidDataException("Bad DNS label.");
            labels.Add(Encoding.ASCII.GetString(message, position + 1, length));
            position += 1 + length;
        }
    }

    private static ushort Read16(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
}
