/*
 * Accepts TCP connections that reach a local port after packet redirection and relays each one to
 * its real destination, either directly or through a SOCKS5 upstream. HandleConnection first
 * checks that the peer is the configured magic IP. It then uses the peer's source port to find the
 * session recorded in ProxyState, probes the first client bytes, picks an upstream rule and asks
 * the decision engine to block, throttle, go direct or proxy. After connecting, it replays the
 * probed bytes upstream, runs two CopyStream loops in opposite directions and lets a watchdog
 * close idle pairs. Open sockets sit in two dictionaries keyed by connection id, so Stop can close
 * them and each handler removes its own entries when it ends.
 */
using System.Net;
using System.Net.Sockets;
using WinDivertPoC.Config;
using WinDivertPoC.Utils;
using WinDivertPoC.Decision;

namespace WinDivertPoC;

/// <summary>
/// Local listener.
/// For each browser connection: look up connection map to get target + SOCKS5 upstream,
/// then relay bytes bidirectionally through SOCKS5.
/// </summary>
public class LocalProxyListener
{
    /// <summary>
    /// Connect deadline for a direct TCP connect; the SOCKS5 path gets the longer 7000 ms budget,
    /// which covers the whole Socks5Client.ConnectAsync call.
    /// </summary>
    private const int DirectConnectTimeoutMs = 2000;
    private const int Socks5ConnectTimeoutMs = 7000;

    private readonly int _port;
    private readonly ProxyState _state;
    private readonly DecisionEngine _decisionEngine;
    private TcpListener? _listener;
    /// <summary>
    /// Volatile because Stop writes it while the accept loop and every connection handler read it
    /// on other threads.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Incremented with Interlocked so concurrent handlers each get a distinct id, used as the key
    /// in both socket dictionaries.
    /// </summary>
    private int _connectionIdCounter;
    /// <summary>
    /// Browser-side sockets by connection id; a handler registers its socket before doing any
    /// checks, so Stop can close it even during setup.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TcpClient> _activeClients = new();
    /// <summary>
    /// Upstream sockets under the same connection id, added only after a connect succeeds.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TcpClient> _activeUpstreams = new();

    public LocalProxyListener(int port, ProxyState state)
    {
        _port = port;
        _state = state;
        // One engine instance is shared by every connection this listener handles.
        _decisionEngine = new DecisionEngine();
    }

    /// <summary>
    /// Closes every tracked browser and upstream socket, then clears both maps; the returned count
    /// only includes browser sockets whose Close did not throw. Closing the sockets ends the relay
    /// loops of running handlers, and their finally blocks later find nothing left to remove.
    /// </summary>
    public int KillAllConnections()
    {
        int count = 0;
        foreach (var kv in _activeClients)
        {
            try 
            { 
                kv.Value.Close(); 
                count++; 
            } 
            catch { }
        }
        _activeClients.Clear();

        foreach (var upstream in _activeUpstreams.Values)
        {
            try
            {
                upstream.Close();
            }
            catch { }
        }
        _activeUpstreams.Clear();

        return count;
    }

    /// <summary>
    /// Binds on all interfaces and sets ExclusiveAddressUse before Start, so no other socket can
    /// share the port. The returned task is the accept loop, which finishes when the listener stops
    /// or fails.
    /// </summary>
    public Task StartAsync()
    {
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.ExclusiveAddressUse = true;
        _listener.Start();
        _isRunning = true;
        Logger.Debug($"[Loc] Listener started on 0.0.0.0:{_port}");
        return AcceptConnectionsAsync();
    }

    /// <summary>
    /// Hands each client to HandleConnection without awaiting, so a slow setup never holds up the
    /// next accept. When Stop stops the listener, the pending accept throws; the error is logged
    /// only if _isRunning is still true, which separates a real failure from a requested shutdown.
    /// </summary>
    private async Task AcceptConnectionsAsync()
    {
        try
        {
            while (_isRunning)
            {
                var client = await _listener!.AcceptTcpClientAsync();
                // A client accepted after Stop cleared the flag is closed at once instead of being
                // handled.
                if (!_isRunning) { client.Close(); break; }
                _ = HandleConnection(client); // fire and forget
            }
        }
        catch (Exception ex)
        {
            if (_isRunning)
                Logger.Error($"[Loc] Listener failed: {ex.Message}");
        }
        finally
        {
            _isRunning = false;
            _listener!.Stop();
        }
    }

    /// <summary>
    /// The flag is cleared first so the accept loop and late handlers see the shutdown, then the
    /// listener stops to end the pending accept, then the tracked sockets are closed.
    /// </summary>
    public void Stop()
    {
        _isRunning = false;
        _listener?.Stop();
        KillAllConnections();
    }

    // ── Per-connection handler ────────────────────────────────────

    private async Task HandleConnection(TcpClient browserClient)
    {
        int connId = Interlocked.Increment(ref _connectionIdCounter);
        _activeClients[connId] = browserClient;
        
        // Set only after the map lookup succeeds, so the finally block finalizes the Lifecycle of
        // a session only when this handler actually took it.
        ConnectionSession? ownedSession = null;
        try
        {
            browserClient.NoDelay = true;
            // The peer's source port is the key into ConnectionMap and into PortToUpstreamProxy.
            var remoteEp = (IPEndPoint)browserClient.Client.RemoteEndPoint!;
            int srcPort = remoteEp.Port;

            // Security: only accept connections from our WinDivert rewrite (magic IP)
            if (!remoteEp.Address.Equals(IPAddress.Parse(ProxyConfig.Current.MagicIp)))
            {
                Logger.Warn($"[Loc] Reject non-WinDivert client: {remoteEp.Address}:{srcPort}");
                // RST (LingerState 0) to prevent TIME_WAIT accumulation / port exhaustion
                try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                browserClient.Close();
                return;
            }

            // 查表得到原始真实目标和匹配规则
            if (!_state.ConnectionMap.TryGetValue(srcPort, out var session) || session is null)
            {
                Logger.Warn($"[Loc] ConnMap MISS SrcPort={srcPort}，当前Map条目数={_state.ConnectionMap.Count}");
                // RST to avoid TIME_WAIT storms on ephemeral ports
                try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                browserClient.Close();
                return;
            }
            ownedSession = session;
            // Volatile.Write makes the Active state visible to other threads that read Lifecycle.
            Volatile.Write(ref session.Lifecycle, ConnectionSession.LifecycleActive);

            string targetHost = session.Target.Address.ToString();
            int targetPort = session.Target.Port;

            if (_state.IpToDomain.TryGetValue(targetHost, out var domain))  // 如果已经知道这个IP是用来做fakedns的
            {
                Logger.Debug($"[Loc] FakeDNS解析: {targetHost} -> {domain} (Port={targetPort})");
                targetHost = domain;
            }
            else
            {
                Logger.Debug($"[Loc] 直接IP: {targetHost}:{targetPort} SrcPort={srcPort}");
            }

            // ── L2: 应用层特征识别 (Application-Layer Feature Detection) ──────
            // 使用 4096 字节探测窗口 + 60ms 截止期，快速识别流量特征后立即放行。
            // 自动区分 HTTPS(TLS ClientHello) 和 HTTP GET/POST 请求，为 L3 规则提供更精确的特征依据。
            var browserStream = browserClient.GetStream();
            // The probe reads up to 4096 bytes or waits up to 60 ms; whatever it consumed is held
            // in BufferedBytes and must be sent upstream before the relay starts.
            var l2Probe = await L2TrafficSniffer.ProbeAsync(browserStream, targetPort, 4096, 60);
            if (l2Probe.IsHttpRequest || l2Probe.IsTlsClientHello)
            {
                Logger.Debug($"[L2] SrcPort={srcPort} HTTP={l2Probe.IsHttpRequest} TLS={l2Probe.IsTlsClientHello} Host={l2Probe.EffectiveHost} Path={l2Probe.HttpPath}");
            }

            // The host used for logging and for the direct or SOCKS5 connect comes from
            // GetConnectHost on the original target address, and this replaces any value chosen
            // above.
            targetHost = _state.GetConnectHost(session.Target.Address);

            // 规则匹配引擎已经在会话创建时执行并存储于 session 中

            // ── L3: 代理解析 ───────────────────────────────────────
            var cfg       = ProxyConfig.Current;
            // Read once so the rule choice, the upstream check and the decision all use the same
            // snapshot of the global flag.
            bool globalProxyEnabled = _state.GlobalProxyEnabled;

            var identity   = session.Identity;
            // With captured context, the session's UpstreamProxy is used as it is, even when null,
            // and the fallback block below is skipped. A null rule leaves upHost empty, so any
            // non-direct decision is then rejected further down.
            ProxyRule? matchedRule = session.HasCapturedContext ? session.UpstreamProxy : null;

            if (!session.HasCapturedContext)
            {
                // 缺少用户态 WinDivert 抓到的连接上下文时，不允许回退到旧的 netstat/wmic 查询，
                // 否则高并发下会出现 SrcPort 间歇性命中、间歇性错配的问题。
                if (identity == null)
                {
                    // Used only when the session has no identity; the owner found for the
                    // four-tuple goes into identity.
                    _state.ProcessOwnership.TryGetTcpOwner(
                        session.Source.Address,
                        (ushort)session.Source.Port,
                        session.Target.Address,
                        (ushort)session.Target.Port,
                        out identity);
                }

                // Without global proxy the precedence is: source-port rule, then instance id, then
                // process id, then process name. With no port rule and no identity, the connection
                // is reset. With global proxy on, all these maps are skipped and the default rule
                // below applies.
                if (!globalProxyEnabled && _state.PortToUpstreamProxy.TryGetValue(srcPort, out var portRule))
                {
                    matchedRule = portRule;
                }
                else if (!globalProxyEnabled && identity != null)
                {
                    if (!string.IsNullOrEmpty(identity.InstanceId) && _state.InstanceIdRules.TryGetValue(identity.InstanceId, out var instanceRule))
                        matchedRule = instanceRule;
                    else if (_state.PidRules.TryGetValue(identity.ProcessId, out var pidRule))
                        matchedRule = pidRule;
                    else if (_state.ProcessNameProxy.TryGetValue(identity.ProcessName, out var nameRule))
                        matchedRule = nameRule;
                }
                else if (!globalProxyEnabled)
                {
                    try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                    browserClient.Close();
                    Logger.Warn($"[Loc] Missing captured process context SrcPort={srcPort}; connection rejected.");
                    return;
                }

                if (matchedRule == null)
                {
                    // Fallback rule from the current config; its host may be empty, and the
                    // upstream check further down rejects that case.
                    matchedRule = new ProxyRule
                    {
                        Host = cfg.ProxyHost,
                        Port = cfg.ProxyPort,
                        Username = cfg.ProxyUser,
                        Password = cfg.ProxyPass
                    };
                }
            }

            // Empty and zero defaults stand for "no upstream" in the checks below and in the
            // SOCKS5 client.
            string upHost = matchedRule?.Host ?? string.Empty;
            int    upPort = matchedRule?.Port ?? 0;
            string upUser = matchedRule?.Username ?? string.Empty;
            string upPass = matchedRule?.Password ?? string.Empty;
            
            int pid = identity?.ProcessId ?? 0;
            string pName = identity?.ProcessName ?? string.Empty;
            string instId = identity?.InstanceId ?? string.Empty;


            // ── L2/L3/L4 unified engine ──────────────────────────────
            // Verify the user plane is alive. If global proxy has no valid
            // upstream, Decision Engine must fail closed instead of blindly
            // direct-connecting. global_proxy_enabled is the authoritative
            // local "valid upstream configured" flag; process/per-browser maps
            // are runtime state and must not block global direct routing.
            bool hasAnyUpstreamProxy = globalProxyEnabled
                ? (!string.IsNullOrEmpty(cfg.ProxyHost) && cfg.ProxyPort > 0)
                : ((!string.IsNullOrEmpty(cfg.ProxyHost) && cfg.ProxyPort > 0) ||
                   !_state.PidRules.IsEmpty ||
                   !_state.InstanceIdRules.IsEmpty);
            // hasAnyUpstreamProxy above is true in global mode only when the config has a host and
            // a positive port. Otherwise non-empty PidRules or InstanceIdRules also count;
            // PortToUpstreamProxy and ProcessNameProxy are not counted.
            bool isOwnUpstream = L3RuleStore.IsOwnVerifiedProxy(upHost, upPort, upUser);

            // Every connection reaching this point is marked IsTargetProcess and starts from the
            // Proxy action; the engine's Action then chooses between reset, throttled proxy,
            // direct connect and proxy.
            var decision = _decisionEngine.Evaluate(new ConnectionContext
            {
                SourcePort = (ushort)srcPort,
                DestinationPort = (ushort)targetPort,
                SourceIp = session.Source.Address,
                DestinationIp = session.Target.Address,
                ProcessId = pid,
                ProcessName = pName,
                InstanceId = instId,
                IsTargetProcess = true,
                IsFakeDnsRequest = _state.IpToDomain.ContainsKey(session.Target.Address.ToString()),
                BlockDirectConnect = _state.BlockDirectConnect,
                GlobalProxyEnabled = globalProxyEnabled,
                HasAnyUpstreamProxy = hasAnyUpstreamProxy,
                IsOwnUpstream = isOwnUpstream,
                IsTlsClientHello = l2Probe.IsTlsClientHello,
                IsHttpRequest = l2Probe.IsHttpRequest,
                IsHttpRangeRequest = l2Probe.IsHttpRangeRequest,
                IsLikelyDownloadRequest = l2Probe.IsLikelyDownloadRequest,
                TlsSni = l2Probe.TlsSni,
                HttpHost = l2Probe.HttpHost,
                HttpPath = l2Probe.HttpPath,
                HttpMethod = l2Probe.HttpMethod,
                InitialAction = DecisionAction.Proxy,
                TrackPort = (ushort)srcPort
            });

            // A blocked connection is reset with linger 0, so the client sees an RST rather than a
            // normal close.
            if (decision.Action == DecisionAction.Block)
            {
                try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                browserClient.Close();
                Logger.Warn($"[Loc] L2/L3/L4 决策阻断: {targetHost}:{targetPort} SrcPort={srcPort} Reason={decision.ReasonCode}");
                return;
            }

            // L4 token bucket for large downloads; HTTP Range still remains direct by policy.
            L4RateLimiter? rateLimiter = decision.Action == DecisionAction.Throttle
                ? new L4RateLimiter(decision.ThrottleRateBytesPerSec, 2)
                : null;

            // Only Direct skips SOCKS5; Throttle still goes through the upstream but gets a rate
            // limiter built from the decision's rate, and that limiter paces only the download
            // direction.
            bool useDirect = decision.Action == DecisionAction.Direct;

            // SOCKS5 parameters are only needed for the proxy path. In global-proxy
            // local TLS termination the captured upstream may be empty; direct path uses destination directly.
            if (!useDirect && (string.IsNullOrEmpty(upHost) || upPort <= 0))
            {
                try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                browserClient.Close();
                string rejectReason = globalProxyEnabled
                    ? $"[Loc] reason=GLOBAL_PROXY_NO_UPSTREAM SrcPort={srcPort} Target={targetHost}:{targetPort}"
                    : $"[Loc] SrcPort={srcPort} 无可用代理，连接已拒绝。";
                Logger.Warn(rejectReason);
                return;
            }

            // ── SOCKS5 隧道建立（带超时保护），直连走系统协议栈 ─────────
            TcpClient? proxyClient = null;
            // The token source cancels itself after the chosen deadline, so a hung connect or
            // handshake gives up, e.g. after 2000 ms for direct or 7000 ms for SOCKS5.
            int connectTimeoutMs = useDirect ? DirectConnectTimeoutMs : Socks5ConnectTimeoutMs;
            using (var connectCts = new CancellationTokenSource(connectTimeoutMs))
            {
                if (useDirect)
                {
                    try
                    {
                        // ConnectDirectAsync already returns null on failure or timeout; this
                        // catch just keeps the null-handling path below as the single failure
                        // exit.
                        proxyClient = await ConnectDirectAsync(targetHost, targetPort, connectCts.Token);
                    }
                    catch { }
                }
                else
                {
                    // A new SOCKS5 client is created for each connection with the matched rule's
                    // host, port and credentials.
                    var client = new Socks5Client(upHost, upPort, upUser, upPass);
                    Logger.Debug($"[Loc] 开始SOCKS5连接: {targetHost}:{targetPort} via {upHost}:{upPort} SrcPort={srcPort}");
                    try
                    {
                        proxyClient = await client.ConnectAsync(targetHost, targetPort, connectCts.Token);
                    }
                    catch { } // catch OperationCanceledException and socket errors
                }
                
                // A null result means the connect failed or timed out; the browser side gets an
                // RST and the log names the path that failed.
                if (proxyClient == null)
                {
                    try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { }
                    browserClient.Close();
                    if (useDirect)
                    {
                        Logger.Error($"[Loc] ❌ 直连失败/超时({connectTimeoutMs}ms): {targetHost}:{targetPort} SrcPort={srcPort}");
                    }
                    else
                    {
                        if (globalProxyEnabled)
                        {
                            Logger.Error($"[Loc] reason=GLOBAL_PROXY_PROXY_FAILED Upstream={upHost}:{upPort} Target={targetHost}:{targetPort} SrcPort={srcPort}");
                        }
                        Logger.Error($"[Loc] ❌ SOCKS5连接失败/超时({connectTimeoutMs}ms): {upHost}:{upPort} -> {targetHost}:{targetPort} SrcPort={srcPort}");
                    }
                    return;
                }
                
                // Track the upstream proxy so we can close it on shutdown
                _activeUpstreams[connId] = proxyClient;

                // Double check stopping state immediately after Socks5 connected 
                // in case Close happened during the pending connection
                if (!_isRunning)
                {
                    // If Stop cleared its maps before this socket was registered, this close is
                    // what releases it; the finally block still closes the browser socket.
                    proxyClient.Close();
                    return;
                }
                
                Logger.Debug($"[Loc] ✓ {(useDirect ? "直连" : "SOCKS5")}隧道建立: {targetHost}:{targetPort} SrcPort={srcPort} Reason={decision.ReasonCode}");
            } // end using var connectCts


            // ── L2 probe write-back before the normal relay ─────────────
            // If L2 consumed client bytes to identify HTTP/TLS, those bytes must be
            // replayed to upstream before the bidirectional streams are attached.
            var uploadResult = new RelayResult();
            var downloadResult = new RelayResult();

            // The replay happens before the copy loops start, so the upstream gets the client's
            // bytes in their original order, and they count toward upload totals like relayed
            // bytes.
            if (l2Probe.BufferedBytes.Length > 0)
            {
                try
                {
                    await proxyClient.GetStream().WriteAsync(l2Probe.BufferedBytes);
                    uploadResult.Bytes += l2Probe.BufferedBytes.Length;
                    Interlocked.Add(ref _state.TotalUploadBytes, l2Probe.BufferedBytes.Length);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[Loc] 预读字节回灌失败: {ex.Message}");
                    try { browserClient.Close(); } catch { }
                    try { proxyClient.Close(); } catch { }
                    return;
                }
            }

            // ── Bidirectional ──────────────
            var idleState = new SharedIdleState();
            // Cancelled on every normal exit so the watchdog loop ends.
            var watchdogCts = new CancellationTokenSource();

            // The upload direction has no limiter; the download direction gets the limiter and the
            // source port for L4FlowTracker byte counts.
            Task uploadTask   = CopyStream(browserStream, proxyClient.GetStream(),
                                           isUpload: true,  result: uploadResult,
                                           tag: $"UP  {srcPort}->{targetHost}:{targetPort}",
                                           state: idleState,
                                           trackPort: (ushort)srcPort);
            Task downloadTask = CopyStream(proxyClient.GetStream(), browserClient.GetStream(),
                                           isUpload: false, result: downloadResult,
                                           tag: $"DN  {srcPort}<-{targetHost}:{targetPort}",
                                           state: idleState,
                                           trackPort: (ushort)srcPort,
                                           limiter: rateLimiter);

            // Watchdog 机制：如果在 120 秒内双方一共都没有发生任何收发(Idle)，强制关闭
            _ = Task.Run(async () => 
            {
                // Checks every 5 s, so a pair idle since t=0 is closed at the first check on or
                // after 120 s. The delay is not tied to the token, so after cancellation the loop
                // can run up to 5 s longer before it exits.
                while (!watchdogCts.Token.IsCancellationRequested)
                {
                    await Task.Delay(5000);
                    if ((DateTime.UtcNow - idleState.LastActivity).TotalSeconds >= 120)
                    {
                        Logger.Warn($"[Loc] 探测到双端彻底空闲超过120秒，启动硬核连接清理机制...");
                        try { browserClient.Close(); proxyClient.Close(); } catch { }
                        break;
                    }
                }
            });

            // ── 优雅关闭：等待任一方向完成后，给另一方向最多30秒排空时间 ──
            // 这样下行完成(zero-length read = upstream EOF)时不会粗暴切断
            // 还在补 ACK/FIN 的上行方向，避免浏览器端诡异RST。
            Task finished = await Task.WhenAny(uploadTask, downloadTask);
            // Tells which direction ended first; the other task may still be running and is
            // drained below.
            bool downloadFirst = finished == downloadTask;
            Logger.Debug($"[Loc] 中继半结: {(downloadFirst?"下行":"上行")}先结束, " +
                         $"DOWN={downloadResult.Bytes}B err={downloadResult.Error??"ok"}, " +
                         $"UP={uploadResult.Bytes}B err={uploadResult.Error??"running"}");

            // An RST is sent only when the download ended first without forwarding any bytes; the
            // early return skips the grace wait and the L4FlowTracker removal.
            Task other = downloadFirst ? uploadTask : downloadTask;
            // 下行收到0字节 (upstream直接断开) -> RST，保障客户端快速异常重试。
            if (downloadResult.Bytes == 0 && downloadFirst)
            {
                Logger.Warn($"[Loc] 下行0字节({targetHost}:{targetPort}), 发送RST");
                try { browserClient.Client.LingerState = new LingerOption(true, 0); } catch { } // RST
                try { watchdogCts.Cancel(); } catch { }
                try { browserClient.Close(); } catch { }
                try { proxyClient.Close(); } catch { }
                return;
            }
            
            // Download finishing first is normal at upstream EOF: the browser gets FIN for it. The
            // other half gets up to 30 s to drain before both sockets are closed anyway.
            if (downloadFirst)
                try { browserClient.Client.Shutdown(SocketShutdown.Send); } catch { }
            // The remaining direction gets at most 30 s; whichever finishes first, both sockets
            // are closed afterwards.
            Task graceTimeout = Task.Delay(30_000);
            if (await Task.WhenAny(other, graceTimeout) == graceTimeout)
                Logger.Warn($"[Loc] 等待另一半超时30s，强制关闭: {targetHost}:{targetPort} SrcPort={srcPort}");

            Logger.Debug($"[Loc] 连接释放: {targetHost}:{targetPort} SrcPort={srcPort}, " +
                         $"DOWN={downloadResult.Bytes}B UP={uploadResult.Bytes}B");
            
            // 清理 watchdog 和异常连接
            try { watchdogCts.Cancel(); } catch { }
            // Closing both ends also breaks any read still pending in the unfinished copy loop.
            try { browserClient.Close(); } catch { }
            try { proxyClient.Close(); } catch { }

            // 清理 L4 流量统计
            L4FlowTracker.Remove((ushort)srcPort);
        }
        catch (Exception ex)
        {
            // Any unexpected exception in setup or relay ends here; the finally block still
            // performs the shared cleanup.
            Logger.Error($"[Loc] HandleConnection 异常: {ex.GetType().Name}: {ex.Message}");
            try { browserClient.Close(); } catch { }
        }
        finally
        {
            // Runs on every exit path: it finalizes the session if one was taken, drops this
            // connection from both maps, closes the upstream if one was registered and closes the
            // browser socket.
            if (ownedSession != null)
            {
                Volatile.Write(ref ownedSession.Lifecycle, ConnectionSession.LifecycleFinalized);
            }
            _activeClients.TryRemove(connId, out _);
            if (_activeUpstreams.TryRemove(connId, out var up))
            {
                try { up.Close(); } catch { }
            }
            try { browserClient.Close(); } catch { }
        }
    }

    /// <summary>
    /// On any exception, including cancellation by the token, the half-open client is closed and
    /// null is returned instead of throwing. The host may be a name, which TcpClient.ConnectAsync
    /// resolves itself.
    /// </summary>
    private static async Task<TcpClient?> ConnectDirectAsync(string host, int port, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        try
        {
            client.NoDelay = true;
            await client.ConnectAsync(host, port, cancellationToken);
            return client;
        }
        catch
        {
            client.Close();
            return null;
        }
    }

    /// <summary>
    /// Relays bytes from src to dst, optionally paced by the L4 rate limiter,
    /// and updates the shared idle state and traffic counters.
    /// </summary>
    private async Task CopyStream(Stream src, Stream dst, bool isUpload, RelayResult result, string tag, SharedIdleState state, ushort trackPort = 0, L4RateLimiter? limiter = null)
    {
        // Each direction has its own buffer, so one read moves at most 16384 bytes.
        byte[] buf = new byte[16384]; // 16KB buffer
        try
        {
            while (true)
            {
                // Activity is stamped before each read and after each successful write;
                // time spent blocked in a read counts towards the idle watchdog.
                state.LastActivity = DateTime.UtcNow;
                
                int n;
                try
                {
                    // The read takes no token, so the loop ends only at EOF, on an exception, or
                    // when the socket is closed from outside.
                    n = await src.ReadAsync(buf);
                }
                catch (Exception ex)
                {
                    result.Error = "ReadErr:" + ex.GetType().Name + ":" + ex.Message;
                    Logger.Warn($"[Relay] {tag} Read异常: {ex.GetType().Name} - {ex.Message}");
                    return;
                }

                // A zero-length read is a normal EOF; Error stays null, which the caller's log
                // shows as "ok" or "running".
                if (n <= 0)
                {
                    Logger.Debug($"[Relay] {tag} EOF (共{result.Bytes}字节)");
                    return;
                }

                try
                {
                    // The limiter is charged before the write, so pacing follows the bytes
                    // actually read; e.g. a full 16384-byte read consumes 16384 units.
                    if (limiter != null)
                        await limiter.ConsumeAsync(n);

                    await dst.WriteAsync(buf, 0, n);
                    state.LastActivity = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    result.Error = "WriteErr:" + ex.GetType().Name + ":" + ex.Message;
                    Logger.Warn($"[Relay] {tag} Write异常(已转发{result.Bytes}B): {ex.GetType().Name} - {ex.Message}");
                    return;
                }

                // Bytes are counted only after a successful write. The shared totals use
                // Interlocked because many handlers add to the same ProxyState, while result.Bytes
                // has a single writer per direction.
                result.Bytes += n;
                if (isUpload)
                {
                    Interlocked.Add(ref _state.TotalUploadBytes, n);
                }
                else
                {
                    Interlocked.Add(ref _state.TotalDownloadBytes, n);
                    if (trackPort != 0) L4FlowTracker.AddDownloadBytes(trackPort, n);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the inner read and write handlers, so the relay task
            // never faults and WhenAny callers always see it complete.
            result.Error = "Outer:" + ex.GetType().Name + ":" + ex.Message;
            Logger.Error($"[Relay] {tag} 外层异常: {ex.Message}");
        }
    }

    // Simple result wrapper because we can't pass 'out' through async copies easily
    private class RelayResult { public long Bytes; public string? Error; }

    /// <summary>
    /// Written by both copy loops and read by the watchdog without a lock; it holds the latest
    /// activity stamp from either direction.
    /// </summary>
    private class SharedIdleState
    {
        public DateTime LastActivity = DateTime.UtcNow;
    }
}
