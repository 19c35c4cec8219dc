/*
 * Reads one bounded chunk from a client stream bound for port 80 or 443 and classifies it, trying
 * an HTTP request line first and then a TLS ClientHello SNI. After a successful read, the consumed
 * bytes always come back in BufferedBytes, and the caller must forward them. A skipped port, a
 * timeout, an IO error or a zero-length read returns an empty result with nothing consumed.
 */
using System.Text;

namespace WinDivertPoC.Decision;

/// <summary>
/// Inspects the first bytes of an upstream TCP stream to classify it as
/// HTTP or TLS and — for HTTP — detect a Range header. Both probes are
/// read-only on the sniff, so the caller forwards <see cref="L2ProbeResult.BufferedBytes"/>
/// unchanged once classification is done.
/// </summary>
public static class L2TrafficSniffer
{
    /// <summary>
    /// Each prefix ends in a space and is matched case-sensitively, so "GET /" matches but "get /"
    /// or "GETX" does not.
    /// </summary>
    private static readonly string[] HttpMethods = ["GET ", "POST ", "HEAD ", "PUT ", "DELETE ", "OPTIONS ", "PATCH ", "CONNECT "];

    /// <summary>
    /// These are matched as substrings anywhere in the path, query included. Both "/v.mp4?x=1" and
    /// "/a.tsx" count because they contain ".mp4" and ".ts".
    /// </summary>
    private static readonly string[] DownloadExtensions =
    [
        ".apk", ".xapk", ".ipa", ".exe", ".msi", ".zip", ".7z", ".rar",
        ".iso", ".dmg", ".pkg", ".mp4", ".m3u8", ".ts", ".mkv", ".mov",
        ".flv", ".mp3", ".wav",
    ];

    /// <summary>
    /// Reads up to <paramref name="maxBytes"/> with a bounded wait of
    /// <paramref name="timeoutMs"/>. Non-80/443 ports are skipped and go
    /// through without a classification read.
    /// </summary>
    public static async Task<L2ProbeResult> ProbeAsync(
        System.Net.Sockets.NetworkStream stream,
        int targetPort,
        int maxBytes = 4096,
        int timeoutMs = 60)
    {
        // Returns before any read, so the stream is untouched and the caller has no buffered bytes
        // to replay.
        if (targetPort != 80 && targetPort != 443)
        {
            return new L2ProbeResult();
        }

        var buffer = new byte[maxBytes];
        int read;
        try
        {
            // Only a single read is made, within 60 ms by default. A client that sends nothing in
            // time goes unclassified, and a request split across packets is parsed only as far as
            // the first chunk reaches.
            using var cts = new CancellationTokenSource(timeoutMs);
            read = await stream.ReadAsync(buffer, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return new L2ProbeResult();
        }
        catch (Exception)
        {
            // IO errors during probe are non-fatal; forwarding will
            // surface the failure.
            return new L2ProbeResult();
        }

        if (read <= 0)
        {
            return new L2ProbeResult();
        }

        // Trims the buffer to the bytes actually read, so parsers and the forwarder never see
        // trailing zeros.
        var sniffed = new byte[read];
        Buffer.BlockCopy(buffer, 0, sniffed, 0, read);

        if (TryParseHttp(sniffed, out var httpInfo))
        {
            return new L2ProbeResult
            {
                BufferedBytes = sniffed,
                IsHttpRequest = true,
                IsHttpRangeRequest = httpInfo.HasRange,
                IsLikelyDownloadRequest = httpInfo.IsDownloadLikely,
                HttpHost = httpInfo.Host,
                HttpPath = httpInfo.Path,
                HttpMethod = httpInfo.Method,
            };
        }

        if (TryParseTlsClientHello(sniffed, out var sni))
        {
            return new L2ProbeResult
            {
                BufferedBytes = sniffed,
                IsTlsClientHello = true,
                TlsSni = sni,
            };
        }

        // Unrecognised data is still returned so the caller can forward it.
        return new L2ProbeResult { BufferedBytes = sniffed };
    }

    private static bool TryParseHttp(byte[] payload, out (string Method, string Host, string Path, bool HasRange, bool IsDownloadLikely) result)
    {
        result = default;

        string text;
        try
        {
            text = Encoding.ASCII.GetString(payload);
        }
        catch
        {
            return false;
        }

        if (!HttpMethods.Any(method => text.StartsWith(method, StringComparison.Ordinal)))
        {
            return false;
        }

        var lines = text.Split("\r\n");
        if (lines.Length == 0)
        {
            return false;
        }

        // "GET /f.apk HTTP/1.1" splits into method "GET" and path "/f.apk".
        var firstLineParts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (firstLineParts.Length < 2)
        {
            return false;
        }

        var method = firstLineParts[0];
        var path = firstLineParts[1];
        var host = string.Empty;
        var hasRange = false;

        // Scanning does not stop at the blank line after the headers, and a later Host line
        // overwrites an earlier one.
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the five-character "Host:" prefix and keeps any port, so "Host:
                // example.com:8080" gives "example.com:8080".
                host = line[5..].Trim();
            }
            else if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
            {
                hasRange = line.Contains("bytes=", StringComparison.OrdinalIgnoreCase);
            }
        }

        // A byte Range header alone marks a download. Without one, "/setup.exe" is flagged by its
        // extension and "/index.html" is not.
        var isDownloadLikely = hasRange
            || DownloadExtensions.Any(ext => path.Contains(ext, StringComparison.OrdinalIgnoreCase));

        result = (method, host, path, hasRange, isDownloadLikely);
        return true;
    }

    /// <summary>
    /// Best-effort manual parse of the TLS ClientHello. We intentionally
    /// avoid a full security framework dependency — we only need the SNI
    /// extension (type 0x0000).
    ///
    /// Any parse error returns false and the stream is forwarded unchanged.
    /// </summary>
    private static bool TryParseTlsClientHello(byte[] payload, out string sni)
    {
        sni = string.Empty;
        try
        {
            if (payload.Length < 5 || payload[0] != 0x16)
            {
                return false;
            }

            // Reads the big-endian record length from bytes 3–4. The whole record must already be
            // in the buffer, so a ClientHello longer than one read is rejected.
            var recordLength = (payload[3] << 8) | payload[4];
            if (payload.Length < 5 + recordLength || payload[5] != 0x01)
            {
                return false;
            }

            // Skips fixed-size fields to reach the variable-length session id.
            var offset = 9; // record header(5) + handshake type(1) + handshake_length(3)
            offset += 2;    // client_version
            offset += 32;   // random

            if (offset >= payload.Length)
            {
                return false;
            }

            // Each variable-length block is skipped by its prefix: one length byte for the session
            // id, two for cipher suites and one for compression methods.
            var sessionIdLength = payload[offset++];
            offset += sessionIdLength;

            var cipherSuitesLength = (payload[offset] << 8) | payload[offset + 1];
            offset += 2 + cipherSuitesLength;

            var compMethodLength = payload[offset++];
            offset += compMethodLength;

            var extLength = (payload[offset] << 8) | payload[offset + 1];
            offset += 2;

            var endExt = offset + extLength;
            while (offset + 4 <= endExt && offset + 4 <= payload.Length)
            {
                var extType = (payload[offset] << 8) | payload[offset + 1];
                var extDataLen = (payload[offset + 2] << 8) | payload[offset + 3];
                offset += 4;

                // Server name extension: a two-byte list length, then entries of one type byte, a
                // two-byte length and the name.
                if (extType == 0x0000)
                {
                    var listLen = (payload[offset] << 8) | payload[offset + 1];
                    var innerOffset = offset + 2;
                    var endList = innerOffset + listLen;

                    while (innerOffset + 3 <= endList && endList <= payload.Length)
                    {
                        var nameType = payload[innerOffset++];
                        var nameLen = (payload[innerOffset] << 8) | payload[innerOffset + 1];
                        innerOffset += 2;

                        if (nameType == 0x00 && innerOffset + nameLen <= payload.Length)
                        {
                            sni = Encoding.ASCII.GetString(payload, innerOffset, nameLen);
                            return !string.IsNullOrWhiteSpace(sni);
                        }

                        innerOffset += nameLen;
                    }
                }

                // Moves past the extension by its declared length whether or not it was the server
                // name.
                offset += extDataLen;
            }
        }
        catch
        {
            // Index errors from truncated or malformed fields end up here.
            return false;
        }

        return false;
    }
}
