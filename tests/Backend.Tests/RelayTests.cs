/*
 * Runs LocalProxyListener on a free loopback port against test SOCKS5 and echo servers. Captured
 * sessions are entered into ProxyState.ConnectionMap by hand, keyed by client port as the
 * interceptor does. The tests check relayed bytes, byte counters, session lifecycle, EOF
 * propagation and refused connections. Socks5Client is also tested directly for rejected
 * credentials and a refused CONNECT.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WinDivertPoC;

namespace Backend.Tests;

public class RelayTests
{
    /// <summary>A listener on a free port, with the magic IP pointed at 127.0.0.1 by a loaded config.</summary>
    private static (ProxyState, LocalProxyListener, int) StartListener()
    {
        int port = TestConfig.FreePort();
        TestConfig.Load($$"""{"MagicIp":"127.0.0.1","LocalPort":{{port}}}""");
        var state = new ProxyState();
        var listener = new LocalProxyListener(port, state);
        // The accept loop is left running, and each test calls Stop in its finally block.
        _ = listener.StartAsync();
        return (state, listener, port);
    }

    /// <summary>Enters the client's flow as captured, to 127.0.0.1:80 through the given upstream.</summary>
    private static IPEndPoint Capture(ProxyState state, TcpClient client, ProxyRule upstream)
    {
        // The client must already be bound (callers construct it with a local endpoint) so its
        // source port is known before it connects. That port is the key under which the session is
        // stored.
        var source = (IPEndPoint)client.Client.LocalEndPoint!;
        state.ConnectionMap[source.Port] = new ConnectionSession
        {
            Source = source,
            Target = new IPEndPoint(IPAddress.Loopback, 80),
            UpstreamProxy = upstream,
            HasCapturedContext = true
        };
        return source;
    }

    /// <summary>0 when the listener closes or resets the connection.</summary>
    private static async Task<int> ConnectAndRead(TcpClient client, int port)
    {
        // A failed connect, a reset or an orderly close all yield 0. A connection left open for 3
        // seconds instead ends the read with a cancellation, which is not caught and fails the
        // test.
        var buffer = new byte[64];
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            using var cts = new CancellationTokenSource(3000);
            return await client.GetStream().ReadAsync(buffer, cts.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException) { return 0; }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("alice")]
    public async Task Captured_session_round_trips_through_socks5_upstream(string? user)
    {
        // With a null user the upstream runs without credentials. With "alice", both the server
        // and the rule use the password "secret".
        using var echo = new EchoServer();
        using var socks = new Socks5TestServer { Target = echo.EndPoint, User = user, Pass = user == null ? null : "secret" };
        var (state, listener, port) = StartListener();
        try
        {
            using var client = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var source = Capture(state, client,
                new ProxyRule { Host = "127.0.0.1", Port = socks.Port, Username = user, Password = user == null ? null : "secret" });
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            var first = Encoding.ASCII.GetBytes("GET /index.html HTTP/1.1\r\nHost: example.test\r\n\r\n");
            await stream.WriteAsync(first);
            var echoed = await Socks5TestServer.Read(stream, first.Length);
            Assert.Equal(first, echoed);
            var more = Encoding.ASCII.GetBytes("second chunk");
            await stream.WriteAsync(more);
            Assert.Equal(more, await Socks5TestServer.Read(stream, more.Length));

            Assert.Equal("127.0.0.1:80", socks.LastRequest);
            long total = first.Length + more.Length;
            // Waits up to about 2 seconds for the download counter, since the client can receive
            // its echo before the listener has added those bytes.
            for (int i = 0; i < 100 && Interlocked.Read(ref state.TotalDownloadBytes) < total; i++) await Task.Delay(20);
            Assert.Equal(total, Interlocked.Read(ref state.TotalUploadBytes));
            Assert.Equal(total, Interlocked.Read(ref state.TotalDownloadBytes));
            // The session stays Active while the client connection is still open.
            Assert.Equal(ConnectionSession.LifecycleActive, state.ConnectionMap[source.Port].Lifecycle);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Upstream_close_after_its_response_reaches_the_browser_as_eof()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // The upstream writes its response and then disposes its socket, closing the connection.
        _ = Task.Run(async () =>
        {
            using var upstream = await server.AcceptTcpClientAsync();
            await upstream.GetStream().WriteAsync(Encoding.ASCII.GetBytes("response"));
        });
        using var socks = new Socks5TestServer { Target = (IPEndPoint)server.LocalEndpoint };
        var (state, listener, port) = StartListener();
        try
        {
            using var client = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Capture(state, client, new ProxyRule { Host = "127.0.0.1", Port = socks.Port });
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n"));
            Assert.Equal("response", Encoding.ASCII.GetString(await Socks5TestServer.Read(stream, 8)));
            using var cts = new CancellationTokenSource(5000);
            // After the response, the client side must see a zero-byte read (EOF) within 5 seconds
            // instead of a hanging read.
            Assert.Equal(0, await stream.ReadAsync(new byte[16], cts.Token));
        }
        finally { listener.Stop(); server.Stop(); }
    }

    [Fact]
    public async Task Listener_refuses_foreign_source_and_unknown_port()
    {
        var (state, listener, port) = StartListener();
        try
        {
            using var foreign = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            var foreignSource = (IPEndPoint)foreign.Client.LocalEndPoint!;
            state.ConnectionMap[foreignSource.Port] = new ConnectionSession
            { Source = foreignSource, Target = new IPEndPoint(IPAddress.Loopback, 9), HasCapturedContext = true };
            Assert.Equal(0, await ConnectAndRead(foreign, port));
            // The refused session's Lifecycle stays 0, so it was never marked active.
            Assert.Equal(0, state.ConnectionMap[foreignSource.Port].Lifecycle);

            // Loopback source, but no map entry exists for its port.
            using var unknown = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Assert.Equal(0, await ConnectAndRead(unknown, port));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Socks5Client_returns_null_on_refused_auth_or_connect()
    {
        using var echo = new EchoServer();
        using var socks = new Socks5TestServer { Target = echo.EndPoint, User = "alice", Pass = "secret" };
        // With a wrong password ConnectAsync gives null, and the server never sees a CONNECT
        // request.
        Assert.Null(await new Socks5Client("127.0.0.1", socks.Port, "alice", "wrong").ConnectAsync("example.test", 80));
        Assert.Equal(0, socks.Connects);

        using var ok = await new Socks5Client("127.0.0.1", socks.Port, "alice", "secret").ConnectAsync("example.test", 80);
        Assert.NotNull(ok);
        // The host reaches the proxy as the name given, not as a locally resolved address.
        Assert.Equal("example.test:80", socks.LastRequest);

        // With authentication passing, a refused CONNECT also yields null.
        socks.RefuseConnect = true;
        Assert.Null(await new Socks5Client("127.0.0.1", socks.Port, "alice", "secret").ConnectAsync("example.test", 80));
    }
}
