/*
 * Exercises ProxyState and the helpers around it directly, without packet capture. Fake addresses
 * must map both ways, a session on a client port may be reused, refused or replaced, and cached
 * flow and port decisions must be dropped when the routing revision changes. Upstream choice
 * follows a fixed precedence, and config loading rewrites the file it reads. Real loopback streams
 * feed L2TrafficSniffer, and L4RateLimiter pacing is timed with a Stopwatch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WinDivertPoC;
using WinDivertPoC.Config;
using WinDivertPoC.Decision;
using WinDivertPoC.Dns;

namespace Backend.Tests;

public class StateTests
{
    [Fact]
    public void Fake_ips_are_stable_per_domain_and_map_back()
    {
        var state = new ProxyState();
        var ip = state.GetFakeIp("www.example.test");
        Assert.StartsWith("198.18.", ip);
        // Names match case-insensitively, so differently cased spellings share one fake address.
        Assert.Equal(ip, state.GetFakeIp("WWW.Example.TEST"));
        Assert.NotEqual(ip, state.GetFakeIp("other.example.test"));
        Assert.Equal("www.example.test", state.GetConnectHost(IPAddress.Parse(ip)));
        // An address that is not a fake one comes back as its own text.
        Assert.Equal("203.0.113.9", state.GetConnectHost(IPAddress.Parse("203.0.113.9")));
    }

    [Fact]
    public void TryRegisterSession_reuses_refuses_and_takes_over()
    {
        var state = new ProxyState();
        // Every session uses client port 50000 and differs only by target port.
        ConnectionSession Session(int targetPort) => new()
        {
            Source = new IPEndPoint(IPAddress.Parse("10.0.0.2"), 50000),
            Target = new IPEndPoint(IPAddress.Parse("203.0.113.5"), targetPort)
        };
        var first = Session(443);
        Assert.True(PacketInterceptor.TryRegisterSession(state, 50000, first));
        // Registering the same target again while the first is not active succeeds but keeps the
        // first object.
        Assert.True(PacketInterceptor.TryRegisterSession(state, 50000, Session(443)));
        Assert.Same(first, state.ConnectionMap[50000]);

        first.Lifecycle = ConnectionSession.LifecycleActive;
        // Once the first session is active, a different target on the same port is refused.
        Assert.False(PacketInterceptor.TryRegisterSession(state, 50000, Session(80)));

        // A finalized session may be replaced by a new one.
        first.Lifecycle = ConnectionSession.LifecycleFinalized;
        var next = Session(80);
        Assert.True(PacketInterceptor.TryRegisterSession(state, 50000, next));
        Assert.Same(next, state.ConnectionMap[50000]);
    }

    [Fact]
    public void PacketFlowCache_misses_on_expiry_revision_or_new_syn()
    {
        var cache = new PacketFlowCache();
        var key = new PacketFlowKey(IPAddress.Loopback, 1, IPAddress.Loopback, 2);
        cache.Set(key, new PacketFlowContext(null, null, true, 7, false, 99, Environment.TickCount64));
        // A lookup with the same arguments as the stored context (7, false, true, 99) hits.
        // Changing only the last one to 100 misses.
        Assert.True(cache.TryGet(key, 7, false, true, 99, out _));
        Assert.False(cache.TryGet(key, 7, false, true, 100, out _));

        // The context is stored again before each block so every check runs against a fresh entry.
        // Changing the first lookup argument to 8 misses, and so does a lookup whose last two
        // arguments are false and 0.
        cache.Set(key, new PacketFlowContext(null, null, true, 7, false, 99, Environment.TickCount64));
        Assert.False(cache.TryGet(key, 8, false, false, 0, out _));
        Assert.False(cache.TryGet(key, 7, false, false, 0, out _));

        // Backdating the stored time by 121 000 ms also gives a miss.
        cache.Set(key, new PacketFlowContext(null, null, true, 7, false, 99, Environment.TickCount64 - 121_000));
        Assert.False(cache.TryGet(key, 7, false, false, 0, out _));
    }

    [Fact]
    public void InvalidatePortCaches_bumps_revision_and_clears_port_caches()
    {
        var state = new ProxyState();
        state.PortProxyCache[1] = true;
        state.PortToUpstreamProxy[1] = null;
        long before = state.RoutingRevision;
        state.InvalidatePortCaches();
        // RoutingRevision goes up by exactly one per call, and both port-keyed caches end empty.
        Assert.Equal(before + 1, state.RoutingRevision);
        Assert.Empty(state.PortProxyCache);
        Assert.Empty(state.PortToUpstreamProxy);
    }

    [Fact]
    public void SelectUpstream_follows_precedence()
    {
        var state = new ProxyState();
        var config = new ProxyConfig { ProxyHost = "default.test", ProxyPort = 1080 };
        ProxyRule Rule(string host) => new() { Host = host, Port = 1080 };
        // Pid 10 has an instance rule through PidInstanceIdCache as well as its own pid rule. Pid
        // 11 has only a pid rule, game.exe has a name rule, and the config supplies the default.
        state.InstanceIdRules["leidian0"] = Rule("instance.test");
        state.PidInstanceIdCache[10] = "leidian0";
        state.PidRules[10] = Rule("pid.test");
        state.PidRules[11] = Rule("pid11.test");
        state.ProcessNameProxy["game.exe"] = Rule("name.test");

        // The instance rule beats the pid rule, which beats the process-name rule, which beats the
        // config default.
        Assert.Equal("instance.test", DnsRoutingPolicy.SelectUpstream(state, config, 10, "game.exe", true, false, true)!.Host);
        Assert.Equal("pid11.test", DnsRoutingPolicy.SelectUpstream(state, config, 11, "game.exe", true, false, true)!.Host);
        Assert.Equal("name.test", DnsRoutingPolicy.SelectUpstream(state, config, 12, "game.exe", true, false, true)!.Host);
        Assert.Equal("default.test", DnsRoutingPolicy.SelectUpstream(state, config, 12, "x.exe", true, false, true)!.Host);
        // With the first flag false, a process matching no rule gets no upstream at all.
        Assert.Null(DnsRoutingPolicy.SelectUpstream(state, config, 12, "x.exe", false, false, true));
        // Pid 4 named svchost.exe gets the default under the flag pattern false, true, false.
        Assert.Equal("default.test", DnsRoutingPolicy.SelectUpstream(state, config, 4, "svchost.exe", false, true, false)!.Host);

        state.GlobalProxyEnabled = true;
        // Global proxy makes the config default win over every rule, and an empty ProxyConfig then
        // gives null.
        Assert.Equal("default.test", DnsRoutingPolicy.SelectUpstream(state, config, 10, "game.exe", true, false, true)!.Host);
        Assert.Null(DnsRoutingPolicy.SelectUpstream(state, new ProxyConfig(), 10, "game.exe", true, false, true));
    }

    [Fact]
    public void Config_load_migrates_reserved_local_port_and_saves()
    {
        // The 10086 in the file is replaced by DefaultLocalPort in ProxyConfig.Current and in the
        // saved file, which is written with a space after each colon.
        var path = TestConfig.Load("""{"ProxyHost":"p.test","ProxyPort":1080,"LocalPort":10086}""");
        Assert.Equal(ProxyConfig.DefaultLocalPort, ProxyConfig.Current.LocalPort);
        Assert.Equal("p.test", ProxyConfig.Current.ProxyHost);
        Assert.Contains($"\"LocalPort\": {ProxyConfig.DefaultLocalPort}", File.ReadAllText(path));
    }

    private static async Task<L2ProbeResult> Probe(byte[] payload, int targetPort)
    {
        // A real loopback TCP pair gives ProbeAsync a NetworkStream. The listener is stopped after
        // its single accept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        await client.GetStream().WriteAsync(payload);
        // The short delay lets the written bytes arrive before probing starts.
        await Task.Delay(20);
        return await L2TrafficSniffer.ProbeAsync(server.GetStream(), targetPort, 4096, 500);
    }

    [Fact]
    public async Task L2_sniffer_reads_http_range_tls_sni_and_skips_other_ports()
    {
        var http = Encoding.ASCII.GetBytes("GET /file.bin HTTP/1.1\r\nHost: dl.example.test\r\nRange: bytes=0-99\r\n\r\n");
        var result = await Probe(http, 80);
        Assert.True(result.IsHttpRequest && result.IsHttpRangeRequest && result.IsLikelyDownloadRequest);
        Assert.Equal("dl.example.test", result.EffectiveHost);
        // BufferedBytes holds every byte read while probing, so the whole request is still
        // available to forward.
        Assert.Equal(http, result.BufferedBytes);

        var hello = ClientHello("secure.example.test");
        result = await Probe(hello, 443);
        Assert.True(result.IsTlsClientHello);
        Assert.Equal("secure.example.test", result.TlsSni);
        Assert.Equal(hello, result.BufferedBytes);

        // Port 8080 is not probed, so nothing is read or buffered.
        result = await Probe(http, 8080);
        Assert.False(result.IsHttpRequest);
        Assert.Empty(result.BufferedBytes);
    }

    /// <summary>
    /// Builds a minimal TLS ClientHello whose only extension is server_name. It uses record type
    /// 0x16 with version 3.1, handshake type 1 with a 24-bit length whose top byte is 0, legacy
    /// version 3.3, a zero random, an empty session id, one cipher suite 0x1301 and null
    /// compression.
    /// </summary>
    internal static byte[] ClientHello(string sni)
    {
        var name = Encoding.ASCII.GetBytes(sni);
        var ext = new List<byte> { 0, 0 };
        // Extension type 0 is server_name, holding one entry of name type 0 (host name). For the
        // 4-byte "a.bc", the extension length is 9 and the list length is 7.
        ext.AddRange(U16(name.Length + 5)); ext.AddRange(U16(name.Length + 3)); ext.Add(0); ext.AddRange(U16(name.Length)); ext.AddRange(name);
        var body = new List<byte> { 3, 3 };
        body.AddRange(new byte[32]); body.Add(0);
        body.AddRange(U16(2)); body.AddRange(new byte[] { 0x13, 0x01 });
        body.Add(1); body.Add(0);
        body.AddRange(U16(ext.Count)); body.AddRange(ext);
        var handshake = new List<byte> { 1, 0 };
        handshake.AddRange(U16(body.Count)); handshake.AddRange(body);
        var record = new List<byte> { 0x16, 3, 1 };
        record.AddRange(U16(handshake.Count)); record.AddRange(handshake);
        return record.ToArray();
    }

    /// <summary>
    /// Writes a big-endian 16-bit value; anything above 65535 loses its high bits.
    /// </summary>
    private static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];

    [Fact]
    public async Task L4RateLimiter_paces_to_its_rate()
    {
        var limiter = new L4RateLimiter(100_000, 1);
        var watch = Stopwatch.StartNew();
        for (int i = 0; i < 30; i++) await limiter.ConsumeAsync(10_000);
        // 300 KB at 100 KB/s with a 100 KB burst takes about 2 s.
        double ratio = watch.Elapsed.TotalSeconds / 2.0;
        // The accepted window is 1.6 to 3.2 seconds.
        Assert.InRange(ratio, 0.8, 1.6);
        // A rate of 0 applies no pacing, so even int.MaxValue bytes return at once.
        var open = new L4RateLimiter(0);
        watch.Restart();
        await open.ConsumeAsync(int.MaxValue);
        Assert.True(watch.ElapsedMilliseconds < 100);
        // A chunk larger than the burst passes on a full bucket.
        await new L4RateLimiter(1000, 1).ConsumeAsync(4096).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
    }
}
