using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using WinDivertPoC;
using WinDivertPoC.Config;
using WinDivertPoC.Dns;

namespace Backend.Tests;

public class DnsTests
{
    private static byte[] AnswerA(byte[] query, uint ttl = 300) =>
        Packets.DnsReply(query, Packets.Record([0xC0, 0x0C], 1, ttl, [192, 0, 2, 1]));

    /// <summary>DNS over TCP on loopback: 2-byte length framing, answers every query with an A record.</summary>
    private sealed class TcpDnsServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Requests;
        public IPEndPoint EndPoint => (IPEndPoint)_listener.LocalEndpoint;

        public TcpDnsServer()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    using (c)
                    {
                        var s = c.GetStream();
                        var len = await Socks5TestServer.Read(s, 2);
                        var query = await Socks5TestServer.Read(s, len[0] << 8 | len[1]);
                        Interlocked.Increment(ref Requests);
                        var reply = AnswerA(query);
                        await s.WriteAsync(new byte[] { (byte)(reply.Length >> 8), (byte)reply.Length });
                        await s.WriteAsync(reply);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task Forwarder_resolves_through_socks5_with_shared_cache()
    {
        using var dns = new TcpDnsServer();
        using var socks = new Socks5TestServer { Target = dns.EndPoint };
        var upstream = new ProxyRule { Host = "127.0.0.1", Port = socks.Port };
        var resolver = IPAddress.Parse("192.0.2.53");
        Socks5DnsForwarder.ClearCaches();

        var answer = await Socks5DnsForwarder.ResolveAsync(Packets.DnsQuery("www.example.test", 0x1234), upstream, resolver, default);
        Assert.Equal(0x1234, BinaryPrimitives.ReadUInt16BigEndian(answer));
        Assert.Equal(new byte[] { 192, 0, 2, 1 }, answer[^4..]);
        Assert.Equal("192.0.2.53:53", socks.LastRequest);

        var cached = await Socks5DnsForwarder.ResolveAsync(Packets.DnsQuery("www.example.test", 0x5678), upstream, resolver, default);
        Assert.Equal(0x5678, BinaryPrimitives.ReadUInt16BigEndian(cached));
        Assert.Equal(1, dns.Requests);

        Socks5DnsForwarder.ClearCaches();
        await Socks5DnsForwarder.ResolveAsync(Packets.DnsQuery("www.example.test", 0x1111), upstream, resolver, default);
        Assert.Equal(2, dns.Requests);

        socks.RefuseConnect = true;
        Socks5DnsForwarder.ClearCaches();
        await Assert.ThrowsAnyAsync<Exception>(() =>
            Socks5DnsForwarder.ResolveAsync(Packets.DnsQuery("www.example.test", 0x2222), upstream, resolver, default));
        Assert.Equal("192.0.2.53:443", socks.LastRequest);
    }

    private static byte[] CnameChainReply(ushort id)
    {
        var query = Packets.DnsQuery("www.example.test", id);
        // "cdn" + pointer to "example.test" (offset 16); then "edge.net" owned by that name (offset 46).
        var first = Packets.Record([0xC0, 0x0C], 5, 120, [3, (byte)'c', (byte)'d', (byte)'n', 0xC0, 0x10]);
        var second = Packets.Record([0xC0, 46], 5, 60, Packets.Name("edge.net"));
        var a = Packets.Record(Packets.Name("edge.net"), 1, 30, [192, 0, 2, 7]);
        return Packets.DnsReply(query, first, second, a);
    }

    [Fact]
    public void CnameMessage_reads_chain_and_ignores_other_replies()
    {
        var reply = CnameChainReply(0x4242);
        Assert.True(DnsCnameMessage.TryReadAliases(reply, 0x4242, "www.example.test", out var aliases));
        Assert.Equal(
            [new("www.example.test", "cdn.example.test", 120), new("cdn.example.test", "edge.net", 60)],
            aliases);

        Assert.False(DnsCnameMessage.TryReadAliases(reply, 0x4243, "www.example.test", out _));
        Assert.False(DnsCnameMessage.TryReadAliases(reply, 0x4242, "other.example.test", out _));
        Assert.False(DnsCnameMessage.TryReadAliases(DnsCnameMessage.CreateQuery("www.example.test", 0x4242), 0x4242, "www.example.test", out _));
        Assert.False(DnsCnameMessage.TryReadAliases(reply[..^8], 0x4242, "www.example.test", out _));

        Assert.True(DnsCnameMessage.TryReadAliases(AnswerA(Packets.DnsQuery("www.example.test", 9)), 9, "www.example.test", out aliases));
        Assert.Empty(aliases);
    }

    private static (ProxyState, ProxyConfig) ProxyHostConfig() =>
        (new ProxyState(), new ProxyConfig { ProxyHost = "proxy.test", ProxyPort = 1080 });

    [Fact]
    public async Task Bootstrap_publishes_chain_but_not_loops_or_conflicts()
    {
        var chains = new Dictionary<string, DnsCnameMessage.Alias[]>
        {
            ["proxy.test"] = [new("proxy.test", "a.cdn.test", 60)],
            ["a.cdn.test"] = [new("a.cdn.test", "b.edge.test", 30)],
            ["b.edge.test"] = [],
        };
        var resolver = IPAddress.Parse("192.0.2.53");
        var (state, config) = ProxyHostConfig();
        await using var bootstrap = new ProxyDnsBootstrap((host, _, _) => Task.FromResult(chains[host]));
        await bootstrap.PrepareAsync("proxy.test", resolver, default);
        Assert.True(bootstrap.TryGetRoot(state, config, "B.edge.test.", out var root));
        Assert.Equal("proxy.test", root);
        Assert.True(bootstrap.IsReady("proxy.test", resolver));
        Assert.False(bootstrap.TryGetRoot(state, config, "unrelated.test", out _));

        // A loop ends the walk; names found before it keep routing for the failure backoff.
        chains["a.cdn.test"] = [new("a.cdn.test", "proxy.test", 30)];
        await using var looping = new ProxyDnsBootstrap((host, _, _) => Task.FromResult(chains[host]));
        await looping.PrepareAsync("proxy.test", resolver, default);
        Assert.True(looping.TryGetRoot(state, config, "a.cdn.test", out _));
        Assert.False(looping.TryGetRoot(state, config, "b.edge.test", out _));

        chains["proxy.test"] = [new("proxy.test", "a.cdn.test", 60), new("proxy.test", "c.cdn.test", 60)];
        await using var conflicting = new ProxyDnsBootstrap((host, _, _) => Task.FromResult(chains[host]));
        await conflicting.PrepareAsync("proxy.test", resolver, default);
        Assert.False(conflicting.TryGetRoot(state, config, "a.cdn.test", out _));
    }

    [Fact]
    public async Task Bootstrap_probes_a_real_resolver_over_udp()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult request;
                try { request = await server.ReceiveAsync(); } catch { return; }
                var query = request.Buffer;
                bool root = DnsMessage.TryReadQuestion(query, out var question) && question.Domain == "proxy.test";
                var reply = root
                    ? Packets.DnsReply(query, Packets.Record([0xC0, 0x0C], 5, 60, Packets.Name("alias.cdn.test")))
                    : AnswerA(query);
                await server.SendAsync(reply, request.RemoteEndPoint);
            }
        });
        var (state, config) = ProxyHostConfig();
        await using var bootstrap = new ProxyDnsBootstrap();
        await bootstrap.PrepareAsync("proxy.test", IPAddress.Loopback, default);
        Assert.True(bootstrap.TryGetRoot(state, config, "alias.cdn.test", out var root));
        Assert.Equal("proxy.test", root);
    }

    [Fact]
    public void DnsMessage_reads_udp_query_answers_fake_a_and_swaps_endpoints()
    {
        var query = Packets.DnsQuery("www.example.test", 0x0102);
        var packet = Packets.Udp("10.0.0.2", 5353, "192.0.2.53", 53, query);
        Assert.True(DnsMessage.TryGetQuery(packet, out var read, out var resolver));
        Assert.Equal(query, read);
        Assert.Equal("192.0.2.53", resolver.ToString());
        Assert.False(DnsMessage.TryGetQuery(Packets.Udp("10.0.0.2", 5353, "192.0.2.53", 54, query), out _, out _));

        var response = DnsMessage.CreateResponse(read, _ => "198.18.0.9", DnsMessage.ResponseCode.NoError);
        Assert.Equal(0x8180, BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6)));
        Assert.Equal(new byte[] { 198, 18, 0, 9 }, response[^4..]);
        var failure = DnsMessage.CreateResponse(read, _ => "198.18.0.9", DnsMessage.ResponseCode.ServerFailure);
        Assert.Equal(query.Length, failure.Length);
        Assert.Equal(2, failure[3] & 0x0F);

        var reply = DnsMessage.CreateUdpReply(packet, response);
        Assert.Equal(("192.0.2.53", 53, "10.0.0.2", 5353), (Packets.Src(reply), Packets.SrcPort(reply), Packets.Dst(reply), Packets.DstPort(reply)));
        Assert.Equal(response, reply[28..]);
    }

    [Fact]
    public void Cache_entry_ages_ttls_and_expires()
    {
        var query = Packets.DnsQuery("www.example.test", 1);
        Assert.True(DnsResponseCacheEntry.TryCreate(query, AnswerA(query, 30), 1000, out var entry));
        Assert.True(entry!.TryRead(Packets.DnsQuery("www.example.test", 7), 3500, out var aged));
        Assert.Equal(7, BinaryPrimitives.ReadUInt16BigEndian(aged));
        Assert.Equal(28u, BinaryPrimitives.ReadUInt32BigEndian(aged.AsSpan(aged.Length - 10)));
        Assert.False(entry.TryRead(query, 31_000, out _));
        Assert.True(entry.IsExpired(31_000));
        var servfail = AnswerA(query);
        servfail[3] |= 2;
        Assert.False(DnsResponseCacheEntry.TryCreate(query, servfail, 0, out _));
    }

    [Fact]
    public async Task Query_cache_coalesces_identical_concurrent_queries()
    {
        using var cache = new DnsQueryCache();
        var pending = new TaskCompletionSource<byte[]>();
        int calls = 0;
        Task<byte[]> Resolve(byte[] q, CancellationToken t) { Interlocked.Increment(ref calls); return pending.Task; }
        var identity = new DnsProxyIdentity(new ProxyRule { Host = "p.test", Port = 1080 });
        var a = cache.ResolveAsync(Packets.DnsQuery("www.example.test", 1), identity, IPAddress.Loopback, Resolve, default);
        var b = cache.ResolveAsync(Packets.DnsQuery("www.example.test", 2), identity, IPAddress.Loopback, Resolve, default);
        pending.SetResult(AnswerA(Packets.DnsQuery("www.example.test", 1)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(await a));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(await b));
        Assert.Equal(1, calls);
    }
}
