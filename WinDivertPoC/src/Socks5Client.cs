/*
 * Opens a TCP connection to an upstream SOCKS5 proxy and performs the client side of the handshake
 * to tunnel to one target host and port. ConnectAsync offers no-auth and username/password, runs
 * the username/password exchange only if the proxy picks it, and sends a CONNECT request. It then
 * consumes the full reply, including the bound address, so the returned TcpClient's stream carries
 * only tunnelled data. Every failure or cancellation closes the socket, is logged and returns null
 * instead of throwing. ReadExact turns the stream's partial reads into fixed-length reads.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinDivertPoC.Utils;

namespace WinDivertPoC
{
    /// <summary>
    /// SOCKS5 客户端实现
    /// </summary>
    public class Socks5Client
    {
        private string _proxyHost;
        private int _proxyPort;
        /// <summary>
        /// The credentials are encoded only when the proxy selects username/password, so they may
        /// be null for a proxy that accepts no authentication.
        /// </summary>
        private string _user;
        private string _pass;

        public Socks5Client(string host, int port, string user, string pass)
        {
            _proxyHost = host;
            _proxyPort = port;
            _user = user;
            _pass = pass;
        }

        /// <summary>
        /// The token covers the TCP connect and every read and write. Cancelling it at any stage
        /// lands in the OperationCanceledException branch and yields null.
        /// </summary>
        public async Task<TcpClient?> ConnectAsync(string targetHost, int targetPort, CancellationToken cancellationToken = default)
        {
            TcpClient client = new TcpClient();
            try
            {
                // Disables Nagle batching so each small handshake message goes out at once.
                client.NoDelay = true;
                Logger.Debug($"[SOCKS5] 连接上游代理 {_proxyHost}:{_proxyPort}...");
                await client.ConnectAsync(_proxyHost, _proxyPort, cancellationToken);
                Logger.Debug($"[SOCKS5] ✓ TCP 连接已建立");
                
                var stream = client.GetStream();

                // 1. Auth Method Negotiation
                byte[] hello = { 0x05, 0x02, 0x00, 0x02 };
                // Greeting: version 5, two methods offered, 0x00 for no authentication and 0x02
                // for username/password. The two-byte reply holds the version and the chosen
                // method.
                await stream.WriteAsync(hello, 0, hello.Length, cancellationToken);

                byte[] methodRes = new byte[2];
                await ReadExact(stream, methodRes, 2, cancellationToken);

                // 0xFF means the proxy accepted neither offered method.
                if (methodRes[1] == 0xFF)
                {
                    Logger.Error("[SOCKS5] 代理不支持任何已知认证方法");
                    throw new Exception("Proxy does not support any supported auth method.");
                }

                Logger.Debug($"[SOCKS5] 握手响应: 方法={methodRes[1]}");

                // 2. Username/Password Auth (if requested)
                if (methodRes[1] == 0x02) 
                {
                    // Layout: version 0x01, username length, username, password length, password;
                    // each length is a single byte. Example: user "ab" and pass "xyz" give 3 + 2 +
                    // 3 = 8 bytes: 01 02 'a' 'b' 03 'x' 'y' 'z'.
                    byte[] userBytes = Encoding.UTF8.GetBytes(_user);
                    byte[] passBytes = Encoding.UTF8.GetBytes(_pass);

                    byte[] authReq = new byte[3 + userBytes.Length + passBytes.Length];
                    authReq[0] = 0x01;
                    authReq[1] = (byte)userBytes.Length;
                    Buffer.BlockCopy(userBytes, 0, authReq, 2, userBytes.Length);
                    authReq[2 + userBytes.Length] = (byte)passBytes.Length;
                    Buffer.BlockCopy(passBytes, 0, authReq, 3 + userBytes.Length, passBytes.Length);

                    await stream.WriteAsync(authReq, 0, authReq.Length, cancellationToken);

                    byte[] authRes = new byte[2];
                    await ReadExact(stream, authRes, 2, cancellationToken);

                    // Any non-zero status byte means the credentials were rejected.
                    if (authRes[1] != 0x00)
                    {
                        Logger.Error($"[SOCKS5] 认证失败: 用户名或密码错误 (Code: {authRes[1]})");
                        throw new Exception("Socks5 Authentication Failed.");
                    }
                    Logger.Debug($"[SOCKS5] ✓ 认证成功");
                }

                // 3. Connect Request
                byte[] connectReq;
                // IPv4 literals are sent as address type 0x01 with four raw bytes. Everything
                // else, both domain names and IPv6 literals, is sent as type 0x03 with a length
                // byte and the UTF-8 text. The port always comes last in network byte order.
                if (System.Net.IPAddress.TryParse(targetHost, out var ip))
                {
                    // IPv4 or IPv6 literal
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        connectReq = new byte[10];
                        connectReq[0] = 0x05;
                        connectReq[1] = 0x01;
                        connectReq[2] = 0x00;
                        connectReq[3] = 0x01; // IPv4
                        Buffer.BlockCopy(ip.GetAddressBytes(), 0, connectReq, 4, 4);
                        // Big-endian port: e.g. 443 (0x01BB) gives 0x01 then 0xBB.
                        connectReq[8] = (byte)(targetPort >> 8);
                        connectReq[9] = (byte)(targetPort & 0xFF);
                    }
                    else
                    {
                        // IPv6: 以域名形式发送
                        byte[] targetBytes = Encoding.UTF8.GetBytes(targetHost);
                        connectReq = new byte[5 + targetBytes.Length + 2];
                        connectReq[0] = 0x05;
                        connectReq[1] = 0x01;
                        connectReq[2] = 0x00;
                        connectReq[3] = 0x03; // Domain
                        connectReq[4] = (byte)targetBytes.Length;
                        Buffer.BlockCopy(targetBytes, 0, connectReq, 5, targetBytes.Length);
                        connectReq[5 + targetBytes.Length] = (byte)(targetPort >> 8);
                        connectReq[6 + targetBytes.Length] = (byte)(targetPort & 0xFF);
                    }
                }
                else
                {
                    // Domain name
                    byte[] targetBytes = Encoding.UTF8.GetBytes(targetHost);
                    // The 7 fixed bytes are version, command, reserved, address type, length byte
                    // and two port bytes; e.g. an 11-byte name gives an 18-byte request.
                    connectReq = new byte[7 + targetBytes.Length];
                    connectReq[0] = 0x05;
                    connectReq[1] = 0x01;
                    connectReq[2] = 0x00;
                    connectReq[3] = 0x03; // Domain
                    connectReq[4] = (byte)targetBytes.Length;
                    Buffer.BlockCopy(targetBytes, 0, connectReq, 5, targetBytes.Length);
                    connectReq[5 + targetBytes.Length] = (byte)(targetPort >> 8);
                    connectReq[6 + targetBytes.Length] = (byte)(targetPort & 0xFF);
                }

                await stream.WriteAsync(connectReq, 0, connectReq.Length, cancellationToken);

                // 4. Check Response
                byte[] connectRes = new byte[4];
                // Only version, status, reserved and the bound-address type are read here; the
                // bound address and port still follow and are drained below.
                await ReadExact(stream, connectRes, 4, cancellationToken);

                if (connectRes[1] != 0x00)
                {
                    string errorMsg = connectRes[1] switch
                    {
                        0x01 => "一般 SOCKS 服务器故障",
                        0x02 => "规则集不允许连接",
                        0x03 => "网络不可达",
                        0x04 => "主机不可达",
                        0x05 => "连接被拒绝",
                        0x06 => "TTL 过期",
                        0x07 => "不支持的命令",
                        0x08 => "不支持的地址类型",
                        _ => $"未知错误 ({connectRes[1]:X})"
                    };
                    Logger.Error($"[SOCKS5] 连接目标失败: {errorMsg}");
                    throw new Exception($"Socks5 Connect Failed. Error: {connectRes[1]:X}");
                }

                Logger.Debug($"[SOCKS5] ✓ 请求连接 {targetHost}:{targetPort}");

                // Skip Bind Address
                byte atyp = connectRes[3];
                // The remaining reply length depends on the address type: 4 + 2 for IPv4, a length
                // byte then that many bytes + 2 for a domain (length 9 gives 11), and 16 + 2 for
                // IPv6. Leaving these bytes unread would hand them to the caller as tunnel data.
                // An unrecognised type skips nothing.
                int skipLen = 0;
                if (atyp == 0x01) skipLen = 4 + 2;
                else if (atyp == 0x03)
                {
                    byte[] len = new byte[1];
                    await ReadExact(stream, len, 1, cancellationToken);
                    skipLen = len[0] + 2;
                }
                else if (atyp == 0x04) skipLen = 16 + 2;

                if (skipLen > 0)
                {
                    byte[] skip = new byte[skipLen];
                    await ReadExact(stream, skip, skipLen, cancellationToken);
                }

                Logger.Debug($"[SOCKS5] ✓ 隧道建立成功 -> {targetHost}:{targetPort}");
                return client; 
            }
            catch (OperationCanceledException)
            {
                Logger.Warn($"[SOCKS5] 连接超时/取消: {_proxyHost}:{_proxyPort} -> {targetHost}:{targetPort}");
                // Both failure branches close the socket before returning null, so the caller only
                // has to check for null.
                client.Close();
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error($"[SOCKS5] 连接失败: {ex.Message}");
                Logger.Error($"[SOCKS5] 目标: {targetHost}:{targetPort}");
                Logger.Error($"[SOCKS5] 代理: {_proxyHost}:{_proxyPort}");
                client.Close();
                return null;
            }
        }

        /// <summary>
        /// NetworkStream.ReadAsync may return fewer bytes than requested, so this loops until
        /// exactly len bytes are in buf. A zero-byte read means the peer closed; it becomes an
        /// exception that ConnectAsync logs and maps to null.
        /// </summary>
        private async Task ReadExact(NetworkStream s, byte[] buf, int len, CancellationToken cancellationToken)
        {
            int offset = 0;
            while (offset < len)
            {
                int r = await s.ReadAsync(buf, offset, len - offset, cancellationToken);
                if (r == 0) throw new Exception("Connection closed unexpectedly.");
                offset += r;
            }
        }
    }
}
