/*
 * Answers raw DNS queries through a SOCKS5 upstream, sent to the resolver address given, by way of
 * one shared cache that is handed the upstream identity and the resolver. Forwarding first tries
 * length-framed DNS over TCP on port 53. If that throws while the token is still live, it retries
 * as DNS over HTTPS on port 443, and each attempt opens its own tunnel.
 */
using System.Net;
using System.Net.Http.Headers;

namespace WinDivertPoC.Dns;

/// <summary>
/// Answers a target's DNS query through its SOCKS5 upstream, to the resolver it asked: DNS over
/// TCP to port 53 first, then DNS over HTTPS to port 443.
/// </summary>
internal static class Socks5DnsForwarder
{
    private static readonly DnsQueryCache Cache = new();

    internal static Task<byte[]> ResolveAsync(byte[] query, ProxyRule upstream, IPAddress resolver, CancellationToken token) =>
        Cache.ResolveAsync(query, new DnsProxyIdentity(upstream), resolver,
            (request, cancel) => ForwardAsync(request, upstream, resolver, cancel), token);

    internal static void ClearCaches() => Cache.Clear();

    private static async Task<byte[]> ForwardAsync(byte[] query, ProxyRule upstream, IPAddress resolver, CancellationToken token)
    {
        try
        {
            return await OverTcpAsync(query, upstream, resolver, token).ConfigureAwait(false);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Any failure of the TCP path falls through here, not only a refused connection; a
            // cancelled token skips this fallback and the exception propagates.
            return await OverHttpsAsync(query, upstream, resolver, token).ConfigureAwait(false);
        }
    }

    private static async Task<Stream> TunnelAsync(ProxyRule upstream, IPAddress resolver, int port, CancellationToken token)
    {
        // A null host or null credentials are passed on as empty strings.
        var client = await new Socks5Client(upstream.Host ?? "", upstream.Port, upstream.Username ?? "",
            upstream.Password ?? "").ConnectAsync(resolver.ToString(), port, token).ConfigureAwait(false);
        return client?.GetStream() ?? throw new IOException("SOCKS5 tunnel to the resolver failed.");
    }

    private static async Task<byte[]> OverTcpAsync(byte[] query, ProxyRule upstream, IPAddress resolver, CancellationToken token)
    {
        await using var stream = await TunnelAsync(upstream, resolver, 53, token).ConfigureAwait(false);
        var framed = new byte[query.Length + 2];
        // The query gets a two-byte big-endian length prefix: a 300-byte query starts with 0x01
        // 0x2C.
        framed[0] = (byte)(query.Length >> 8);
        framed[1] = (byte)query.Length;
        query.CopyTo(framed, 2);
        await stream.WriteAsync(framed, token).ConfigureAwait(false);
        var length = new byte[2];
        await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
        // The reply is read to exactly its announced length, so a stream that closes early throws
        // instead of returning a short message.
        var response = new byte[(length[0] << 8) | length[1]];
        await stream.ReadExactlyAsync(response, token).ConfigureAwait(false);
        return response;
    }

    /// <summary>RFC 8484: POST application/dns-message to /dns-query, TLS inside the tunnel.</summary>
    private static async Task<byte[]> OverHttpsAsync(byte[] query, ProxyRule upstream, IPAddress resolver, CancellationToken token)
    {
        // ConnectCallback replaces the handler's own socket connect, so TLS and HTTP run inside
        // the SOCKS5 tunnel; UseProxy false keeps any system proxy out of the path.
        using var handler = new SocketsHttpHandler
        {
            ConnectCallback = (_, cancel) => new ValueTask<Stream>(TunnelAsync(upstream, resolver, 443, cancel)),
            UseProxy = false
        };
        using var http = new HttpClient(handler);
        using var content = new ByteArrayContent(query);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        using var response = await http.PostAsync($"https://{resolver}/dns-query", content, token).ConfigureAwait(false);
        // A non-success status throws out to ForwardAsync's caller.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
    }
}
