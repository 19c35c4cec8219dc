/*
 * Runs a staged SOCKS5 check of one proxy and collects latency, exit IP and, for the deep check,
 * UDP support into a ProxyDetectionResult. Connects and reads each get their own timeout. The step
 * variable tells the catch block which step to report as failed. Any exception ends the check with
 * Success false, except a failed UDP step, which only sets UdpSupported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MProcessClient.Models;

namespace MProcessClient.Services;

public class ProxyDetectionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Status stays at this default unless every required step passes.
    /// </summary>
    public string Status { get; set; } = "不可用";
    public long Latency { get; set; }
    public ProxyIpInfo? IpInfo { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stays null when the deep check did not run.
    /// </summary>
    public bool? UdpSupported { get; set; }
}

/// <summary>
/// Checks a SOCKS5 proxy step by step: 2 TCP connect, 3 greeting and authentication, 4 CONNECT
/// to the test host, 5 an HTTP request through the tunnel and the exit IP, and for the deep check
/// 6 UDP ASSOCIATE. onStep gets null while a step runs, then true or false.
/// </summary>
public class ProxyDetectionService
{
    /// <summary>
    /// Each connect and each individual read gets its own 8000 ms, so this is not a limit on the
    /// whole check.
    /// </summary>
    private const int StepTimeoutMs = 8000;
    private readonly IpCheckerService _ipChecker = new();

    public Task<ProxyDetectionResult> DetailedDetectAsync(ProxyConfig proxy, Action<int, string, bool?> onStep,
        string testHost, int testPort) => DetectAsync(proxy, onStep, testHost, testPort, deep: false);

    public Task<ProxyDetectionResult> DeepDetectAsync(ProxyConfig proxy, Action<int, string, bool?> onStep,
        string testHost, int testPort) => DetectAsync(proxy, onStep, testHost, testPort, deep: true);

    private async Task<ProxyDetectionResult> DetectAsync(ProxyConfig proxy, Action<int, string, bool?> onStep,
        string testHost, int testPort, bool deep)
    {
        var result = new ProxyDetectionResult();
        // Step numbering starts at 2 here, and the variable always holds the step running when an
        // exception leaves the try.
        int step = 2;
        try
        {
            onStep(2, $"连接 {proxy.ProxyHost}:{proxy.ProxyPort}...", null);
            var watch = Stopwatch.StartNew();
            using var client = await ConnectAsync(proxy);
            // Latency measures only the TCP connect to the proxy, not the handshake or the tunnel.
            result.Latency = watch.ElapsedMilliseconds;
            onStep(2, $"TCP 连接成功 ({result.Latency}ms)", true);

            step = 3;
            onStep(3, "SOCKS5 握手...", null);
            var stream = client.GetStream();
            await HandshakeAsync(stream, proxy);
            onStep(3, string.IsNullOrEmpty(proxy.ProxyUser) ? "握手成功（无需认证）" : "握手成功，认证通过", true);

            step = 4;
            onStep(4, $"CONNECT {testHost}:{testPort}...", null);
            var host = Encoding.ASCII.GetBytes(testHost);
            // The CONNECT request is version 5, command 1, a reserved 0, address type 3 for a
            // domain name, a length byte, the name, then the port high byte first. For
            // "example.com" (11 bytes) on port 443 that makes 18 bytes ending 0x01, 0xBB.
            var request = new byte[7 + host.Length];
            request[0] = 5; request[1] = 1; request[3] = 3; request[4] = (byte)host.Length;
            host.CopyTo(request, 5);
            request[^2] = (byte)(testPort >> 8); request[^1] = (byte)testPort;
            await ReplyAsync(stream, request, "CONNECT");
            onStep(4, $"已连接 {testHost}:{testPort}", true);

            step = 5;
            onStep(5, "通过隧道发送 HTTP 请求...", null);
            // Connection: close and HEAD keep the reply short. Only the status line is read.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HEAD / HTTP/1.1\r\nHost: {testHost}\r\nConnection: close\r\n\r\n"));
            var statusLine = await ReadLineAsync(stream);
            if (!statusLine.StartsWith("HTTP/", StringComparison.Ordinal))
                throw new IOException("隧道内 HTTP 响应无效");
            // The exit IP comes from a separate IpCheckerService call with the same proxy and
            // credentials, not through this tunnel.
            var ip = await _ipChecker.CheckIpResultAsync(proxy.ProxyHost, proxy.ProxyPort, proxy.ProxyUser, proxy.ProxyPass);
            if (ip.Success)
            {
                int paren = ip.DisplayText.IndexOf(" (", StringComparison.Ordinal);
                result.IpInfo = new ProxyIpInfo
                {
                    Ip = paren > 0 ? ip.DisplayText[..paren] : ip.DisplayText,
                    FormattedDisplay = ip.DisplayText
                };
            }
            // A failed IP lookup is reported but does not fail step 5.
            onStep(5, ip.Success ? $"{statusLine} · 出口 {ip.DisplayText}" : $"{statusLine} · 出口查询失败", true);

            if (deep)
            {
                step = 6;
                onStep(6, "UDP ASSOCIATE...", null);
                try
                {
                    // UDP ASSOCIATE uses a fresh connection because the first one now carries the
                    // HTTP tunnel.
                    using var udpClient = await ConnectAsync(proxy);
                    var udpStream = udpClient.GetStream();
                    await HandshakeAsync(udpStream, proxy);
                    await ReplyAsync(udpStream, new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, "UDP ASSOCIATE");
                    result.UdpSupported = true;
                    onStep(6, "支持 UDP 转发", true);
                }
                catch (Exception ex)
                {
                    result.UdpSupported = false;
                    onStep(6, "不支持 UDP: " + ex.Message, false);
                }
            }

            result.Success = true;
            result.Status = "可用";
        }
        catch (Exception ex)
        {
            // A timeout from the cancellation tokens surfaces as OperationCanceledException and is
            // reported as "超时" rather than its message.
            result.ErrorMessage = ex is OperationCanceledException ? "超时" : ex.Message;
            onStep(step, result.ErrorMessage, false);
        }
        return result;
    }

    private static async Task<TcpClient> ConnectAsync(ProxyConfig proxy)
    {
        var client = new TcpClient { NoDelay = true, ReceiveTimeout = StepTimeoutMs, SendTimeout = StepTimeoutMs };
        using var cts = new CancellationTokenSource(StepTimeoutMs);
        try
        {
            await client.ConnectAsync(proxy.ProxyHost, proxy.ProxyPort, cts.Token);
            return client;
        }
        catch
        {
            // On failure the half-made client is disposed here. On success the caller owns it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Greeting, then username/password authentication when the proxy asks for it.</summary>
    private static async Task HandshakeAsync(NetworkStream stream, ProxyConfig proxy)
    {
        // The greeting offers two methods: no authentication (0) and username/password (2).
        await stream.WriteAsync(new byte[] { 5, 2, 0, 2 });
        var method = await ReadExactAsync(stream, 2);
        if (method[1] == 0xFF) throw new IOException("代理不接受任何认证方式");
        // Any accepted method other than 2 is treated as needing no authentication.
        if (method[1] != 2) return;
        var user = Encoding.UTF8.GetBytes(proxy.ProxyUser ?? "");
        var pass = Encoding.UTF8.GetBytes(proxy.ProxyPass ?? "");
        var auth = new byte[3 + user.Length + pass.Length];
        // The authentication subnegotiation is version 1, with single-byte lengths before the user
        // and the password.
        auth[0] = 1; auth[1] = (byte)user.Length;
        user.CopyTo(auth, 2);
        auth[2 + user.Length] = (byte)pass.Length;
        pass.CopyTo(auth, 3 + user.Length);
        await stream.WriteAsync(auth);
        // A second reply byte of 0 means the credentials were accepted.
        if ((await ReadExactAsync(stream, 2))[1] != 0) throw new IOException("用户名或密码错误");
    }

    /// <summary>Sends a request and reads its reply, bound address included.</summary>
    private static async Task ReplyAsync(NetworkStream stream, byte[] request, string name)
    {
        await stream.WriteAsync(request);
        var head = await ReadExactAsync(stream, 4);
        if (head[1] != 0) throw new IOException($"{name} 被拒绝 (0x{head[1]:X2})");
        // This skips the bound address and port. IPv4 is 4+2 = 6 bytes and IPv6 is 16+2 = 18. For
        // a domain it reads the length byte first, so an 11-byte name skips 13.
        int skip = head[3] switch { 1 => 6, 4 => 18, _ => (await ReadExactAsync(stream, 1))[0] + 2 };
        await ReadExactAsync(stream, skip);
    }

    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        using var cts = new CancellationTokenSource(StepTimeoutMs);
        // ReadExactlyAsync throws if the peer closes the connection before count bytes arrive.
        await stream.ReadExactlyAsync(buffer, cts.Token);
        return buffer;
    }

    private static async Task<string> ReadLineAsync(NetworkStream stream)
    {
        var line = new StringBuilder();
        // The loop reads one byte at a time, so nothing after the line is consumed. It stops at
        // 512 characters even without a newline, and bytes map to chars one to one.
        while (line.Length < 512)
        {
            var b = (await ReadExactAsync(stream, 1))[0];
            if (b == '\n') break;
            if (b != '\r') line.Append((char)b);
        }
        return line.ToString();
    }
}
