/*
 * Drives PacketInterceptor end to end through the WinDivert stub. The constructor publishes a
 * loopback UDP feeder port in the native environment. Start runs the interceptor on a background
 * thread and waits for the stub's first datagram to learn its address. Each test then pushes raw
 * IPv4 packets through Send or Exchange and inspects what comes back. A second class checks
 * ProcessOwnershipCache lookups against a clock the tests move by hand, so staleness and retry
 * windows are exercised without real waiting.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using WinDivertPoC;

namespace Backend.Tests;

/// <summary>PacketInterceptor over the WinDivert stand-in (stubs/WinDivert), fed by this test.</summary>
public sealed class InterceptorTests : IDisposable
{
    /// <summary>
    /// Magic is the source address the tests expect on redirected packets, and Local is handed to
    /// the interceptor as this host's address.
    /// </summary>
    private const string Local = "10.0.0.2", Magic = "198.19.0.1", Remote = "203.0.113.5", Resolver = "192.0.2.53";
    /// <summary>
    /// Port 0 picks a free loopback port. The stub learns it from the environment, sends its hello
    /// here, and every packet in either direction passes through this socket.
    /// </summary>
    private readonly UdpClient _feeder = new(new IPEndPoint(IPAddress.Loopback, 0));
    private IPEndPoint? _stub;
    private PacketInterceptor? _interceptor;
    private Thread? _thread;

    public InterceptorTests()
    {
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable does not change here.
        setenv("WINDIVERT_STUB_FEEDER_PORT", ((IPEndPoint)_feeder.Client.LocalEndPoint!).Port.ToString(), 1);
        // LocalPort 10088 is the port that redirected SYNs are expected to be rewritten toward in
        // the global-proxy test.
        TestConfig.Load("""{"ProxyHost":"127.0.0.1","ProxyPort":1080,"LocalPort":10088}""");
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Must run before Send or Exchange, because _stub is only set once the stub's hello arrives.
    /// It waits up to 10 seconds for that hello.
    /// </summary>
    private void Start(ProxyState state, RuleManager rules)
    {
        _interceptor = new PacketInterceptor(state, rules, IPAddress.Parse(Local), IPAddress.Loopback);
        // Exceptions from Start are swallowed so that a failing interceptor thread cannot take
        // down the test host. A failure then shows up as a missing reply or in the join check in
        // Dispose.
        _thread = new Thread(() => { try { _interceptor.Start(); } catch { } }) { IsBackground = true };
        _thread.Start();
        var hello = _feeder.ReceiveAsync();
        Assert.True(hello.Wait(10_000), "the stand-in never opened");
        _stub = hello.Result.RemoteEndPoint;
    }

    /// <summary>
    /// Every datagram to the stub carries one leading direction byte (1 for outbound, 0 for
    /// inbound), followed by the raw IPv4 packet.
    /// </summary>
    private async Task Send(byte[] packet, bool outbound = true) =>
        await _feeder.SendAsync(new byte[] { (byte)(outbound ? 1 : 0) }.Concat(packet).ToArray(), _stub!);

    /// <summary>
    /// Reads the stub's next datagram. Bit 0 of its first byte is the direction the packet was
    /// reinjected with, bit 1 is the impostor flag, and the remaining bytes are the packet. No
    /// reply within 5 seconds cancels the receive and fails the test.
    /// </summary>
    private async Task<(bool Outbound, bool Impostor, byte[] Packet)> Exchange(byte[] packet, bool outbound = true)
    {
        await Send(packet, outbound);
        using var cts = new CancellationTokenSource(5000);
        var reply = (await _feeder.ReceiveAsync(cts.Token)).Buffer;
        return ((reply[0] & 1) != 0, (reply[0] & 2) != 0, reply[1..]);
    }

    /// <summary>
    /// Offset 28 skips a 20-byte IPv4 header without options plus the 8-byte UDP header. Six more
    /// bytes reach the DNS ANCOUNT field.
    /// </summary>
    private static ushort DnsAnswerCount(byte[] packet) => BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(28 + 6));

    [Fact]
    public async Task Global_proxy_redirects_tcp_fakes_dns_and_drops_quic()
    {
        var state = new ProxyState { GlobalProxyEnabled = true };
        Start(state, new RuleManager());

        // A plain SYN comes back inbound, readdressed from Magic to Local:10088 with the client
        // port kept. The original destination is stored under that port, where the local listener
        // looks it up.
        var (outbound, _, syn) = await Exchange(Packets.Tcp(Local, 50000, Remote, 443));
        Assert.False(outbound);
        Assert.Equal((Magic, 50000, Local, 10088), (Packets.Src(syn), Packets.SrcPort(syn), Packets.Dst(syn), Packets.DstPort(syn)));
        Assert.True(Packets.ChecksumsVerify(syn));
        Assert.Equal(new IPEndPoint(IPAddress.Parse(Remote), 443), state.ConnectionMap[50000].Target);

        var (replyOut, _, reply) = await Exchange(Packets.Tcp(Local, 10088, Magic, 50000, 0x12));
        Assert.False(replyOut);
        Assert.Equal((Remote, 443, Local, 50000), (Packets.Src(reply), Packets.SrcPort(reply), Packets.Dst(reply), Packets.DstPort(reply)));
        Assert.True(Packets.ChecksumsVerify(reply));

        // In global mode an A query is answered by the interceptor with an impostor reply. The
        // reply comes back inbound from the resolver's address to the querying port, and its last
        // four bytes are the fake address for the name.
        var (dnsOut, impostor, dns) = await Exchange(Packets.Udp(Local, 5353, Resolver, 53, Packets.DnsQuery("www.example.test", 7)));
        Assert.False(dnsOut);
        Assert.True(impostor);
        Assert.Equal((Resolver, Local, 5353), (Packets.Src(dns), Packets.Dst(dns), Packets.DstPort(dns)));
        Assert.Equal(1, DnsAnswerCount(dns));
        Assert.Equal(state.GetFakeIp("www.example.test"), new IPAddress(dns.AsSpan(dns.Length - 4)).ToString());
        Assert.StartsWith("198.18.", state.GetFakeIp("www.example.test"));

        // UDP to 443 is dropped: the next packet back is the ICMP one sent after it, unchanged.
        var icmp = Packets.Ipv4(Local, Remote, 1, [8, 0, 0, 0]);
        // No reply is awaited here. If this datagram were forwarded, the next Exchange would
        // receive it instead of the ICMP echo request.
        await Send(Packets.Udp(Local, 5000, Remote, 443, [1, 2, 3]));
        var (icmpOut, _, echoed) = await Exchange(icmp);
        Assert.True(icmpOut);
        Assert.Equal(icmp, echoed);
    }

    [Fact]
    public async Task Per_process_rules_redirect_only_listed_owners()
    {
        // The rows give TCP port 50001 to pid 100, port 50002 to pid 200 and UDP port 5353 to pid
        // 100. Pid 100 is named game.exe, the instance lookup returns an empty string, and the
        // clock is the real tick count.
        var ownership = new ProcessOwnershipCache(
            () => ([new(IPAddress.Parse(Local), 50001, IPAddress.Parse(Remote), 443, 100),
                    new(IPAddress.Parse(Local), 50002, IPAddress.Parse(Remote), 443, 200)],
                   [new(IPAddress.Parse(Local), 5353, 100)]),
            pid => new ProcessIdentity(pid, 1000, pid == 100 ? "game.exe" : "other.exe"),
            _ => "", () => Environment.TickCount64);
        ownership.Start();
        var state = new ProxyState(ownership);
        // Only pid 100 gets a rule and global proxy stays off, so each flow's routing depends on
        // the owner found for its local port.
        state.PidRules[100] = new ProxyRule { Host = "127.0.0.1", Port = 1080 };
        Start(state, new RuleManager());

        var (_, _, redirected) = await Exchange(Packets.Tcp(Local, 50001, Remote, 443));
        Assert.Equal((Magic, 10088), (Packets.Src(redirected), Packets.DstPort(redirected)));

        // Pid 200 has no rule, so its SYN must be reinjected outbound byte for byte.
        var other = Packets.Tcp(Local, 50002, Remote, 443);
        var (outbound, _, untouched) = await Exchange(other);
        Assert.True(outbound);
        Assert.Equal(other, untouched);

        // Query type 28 is AAAA. From the ruled process it gets flags 0x8180 (a response with
        // recursion desired and available, no error) and zero answers, so the client receives no
        // IPv6 address.
        var (_, _, nodata) = await Exchange(Packets.Udp(Local, 5353, Resolver, 53, Packets.DnsQuery("www.example.test", 8, 28)));
        Assert.Equal(0, DnsAnswerCount(nodata));
        Assert.Equal(0x8180, BinaryPrimitives.ReadUInt16BigEndian(nodata.AsSpan(28 + 2)));
        ownership.Dispose();
    }

    public void Dispose()
    {
        // Stop ends Start (its blocked Recv fails once the handle is closed).
        _interceptor?.Stop();
        // A null thread means Start was never called, and that counts as stopped.
        Assert.True(_thread?.Join(5000) ?? true, "Start did not return after Stop");
        _feeder.Dispose();
    }
}

/// <summary>
/// Feeds ProcessOwnershipCache fixed socket rows and the clock in _now. Tests move _now with
/// Interlocked wherever the cache may read it from another thread.
/// </summary>
public class OwnershipTests
{
    private long _now = 1000;

    /// <summary>
    /// Pid 7 gets a process name unlike every other pid. The instance lookup returns an empty
    /// string unless a test passes its own.
    /// </summary>
    private ProcessOwnershipCache Cache(List<TcpOwnershipRow> tcp, List<UdpOwnershipRow> udp, Func<int, string>? instance = null) =>
        new(() => (tcp, udp), pid => new ProcessIdentity(pid, 500 + pid, pid == 7 ? "LdVBoxHeadless.exe" : $"p{pid}.exe"),
            instance ?? (_ => ""), () => Interlocked.Read(ref _now));

    [Fact]
    public void Owner_lookup_with_wildcard_fallback_ambiguity_and_staleness()
    {
        var local = IPAddress.Parse("10.0.0.2");
        // UDP port 6000 has only a wildcard row. Port 6001 has two exact rows for different pids
        // plus a wildcard row.
        var cache = Cache(
            [new(local, 4000, IPAddress.Parse("203.0.113.5"), 443, 11)],
            [new(IPAddress.Any, 6000, 12), new(local, 6001, 13), new(local, 6001, 14), new(IPAddress.Any, 6001, 15)]);
        cache.RefreshSnapshot();

        Assert.True(cache.TryGetTcpOwner(local, 4000, IPAddress.Parse("203.0.113.5"), 443, out var tcp));
        Assert.Equal("p11.exe", tcp!.ProcessName);
        // A miss on the exact address falls back to the IPAddress.Any row for the same port.
        Assert.True(cache.TryGetUdpOwner(local, 6000, out var wildcard));
        Assert.Equal(12, wildcard!.ProcessId);
        // Two exact owners make the lookup fail, and the wildcard row for 6001 is not used to
        // break the tie.
        Assert.False(cache.TryGetUdpOwner(local, 6001, out _));

        // Moving the clock 600 ms past the refresh, with no new RefreshSnapshot, makes even the
        // exact TCP row count as stale.
        _now += 600;
        Assert.False(cache.TryGetTcpOwner(local, 4000, IPAddress.Parse("203.0.113.5"), 443, out _));
    }

    [Fact]
    public async Task Emulator_instance_resolves_and_blank_result_retries_after_5s()
    {
        var local = IPAddress.Parse("10.0.0.2");
        // Only two answers are queued, first a blank one and then the instance id. A third lookup
        // would find the queue empty.
        var answers = new Queue<string>(["", "leidian1"]);
        using var cache = Cache([new(local, 4000, IPAddress.Parse("203.0.113.5"), 443, 7)], [], _ => answers.Dequeue());
        cache.Start();

        // Polls up to 200 times, 10 ms apart. Each round refreshes the snapshot and returns the
        // owner once its instance resolution is complete; otherwise it requests resolution again.
        async Task<ProcessIdentity> Resolve()
        {
            for (int i = 0; i < 200; i++)
            {
                cache.RefreshSnapshot();
                Assert.True(cache.TryGetTcpOwner(local, 4000, IPAddress.Parse("203.0.113.5"), 443, out var id));
                if (id!.InstanceResolutionComplete) return id;
                cache.RequestInstance(id);
                await Task.Delay(10);
            }
            throw new TimeoutException();
        }

        Assert.Equal("", (await Resolve()).InstanceId);
        // 4000 ms after the blank result is still inside the 5-second window, so the blank answer
        // is kept and the second answer stays queued.
        Interlocked.Add(ref _now, 4000);
        Assert.Equal("", (await Resolve()).InstanceId);
        // 5001 ms in total is past the window, so the next request consumes the second answer.
        Interlocked.Add(ref _now, 1001);
        Assert.Equal("leidian1", (await Resolve()).InstanceId);
    }

    [Fact]
    public async Task Snapshot_is_kept_when_the_dns_client_pid_read_fails()
    {
        var local = IPAddress.Parse("10.0.0.2");
        // The last delegate throws UnauthorizedAccessException on every call, yet the TCP row must
        // still become visible.
        using var cache = new ProcessOwnershipCache(() => ([new(local, 4000, IPAddress.Parse("203.0.113.5"), 443, 11)], []),
            pid => new ProcessIdentity(pid, 500, "p.exe"), _ => "", () => Interlocked.Read(ref _now),
            () => throw new UnauthorizedAccessException());
        cache.Start();
        bool Owned() => cache.TryGetTcpOwner(local, 4000, IPAddress.Parse("203.0.113.5"), 443, out _);
        // Nothing here calls RefreshSnapshot, so the row can only appear through work that Start
        // begins. It is polled for up to 5 seconds of real time, and _now never moves, so the
        // snapshot cannot go stale meanwhile.
        for (long deadline = Environment.TickCount64 + 5000; !Owned() && Environment.TickCount64 < deadline;)
            await Task.Delay(20);
        Assert.True(Owned());
    }
}
