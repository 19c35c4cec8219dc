/*
 * Diverts outbound IPv4 traffic through WinDivert and decides, flow by flow, whether the owning
 * process should be proxied. Proxied TCP packets are rewritten to reach a local listener, and the
 * listener's replies are rewritten back using the session stored in ProxyState.ConnectionMap. DNS
 * queries on UDP 53 from target processes, or from any process in global mode, are answered with
 * fake IPs or forwarded through the SOCKS upstream; UDP 443/80 is dropped for proxied cases. Start
 * blocks on the receive loop until Stop closes the handle. When a packet's owning process is not
 * yet known, a copy is handed to a background task that polls ownership and then replays it once
 * with deferral disabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using WinDivertPoC.Config;
using WinDivertPoC.Decision;
using WinDivertPoC.Dns;
using WinDivertPoC.Utils;

namespace WinDivertPoC
{
    public class PacketInterceptor
    {
        /// <summary>
        /// Holds the exact delegate published into the shared state, so Detach can remove it by
        /// reference and leave alone a hook that another instance installed later.
        /// </summary>
        private Func<string, CancellationToken, Task>? _prepareProxyHostHook;
        private void AttachBootstrapPreparation()
        {
            _prepareProxyHostHook = PrepareProxyHostBeforePublicationAsync;
            // Volatile.Write makes the hook visible to other threads before the constructor
            // returns. The same delegate object goes into the field and the shared slot, which
            // lets the CompareExchange in Detach match it.
            Volatile.Write(ref _state.PrepareProxyHostAsync, _prepareProxyHostHook);
        }

        private void DetachBootstrapPreparation()
        {
            // Clears the shared hook only if it still holds this instance's delegate. If something
            // else has replaced it, nothing changes.
            Interlocked.CompareExchange(ref _state.PrepareProxyHostAsync, null,
                _prepareProxyHostHook);
        }

        /// <summary>
        /// Pre-resolves a proxy host name against every system resolver before a configuration is
        /// published. Blank hosts and literal IP addresses return at once. The work is bounded by
        /// the caller's token, this interceptor's stop token and a two-second timeout. A timeout, a
        /// stop, or an error while the caller is not cancelled is swallowed, and then the bootstrap
        /// is told the configuration changed. If the caller's own token is cancelled, the exception
        /// propagates and no change notification is sent.
        /// </summary>
        private async Task PrepareProxyHostBeforePublicationAsync(string host, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host, out _)) return;
            using var fence = CancellationTokenSource.CreateLinkedTokenSource(
                token, _dnsStop.Token);
            // Two-second cap. For example, a resolver that never answers costs at most two seconds
            // before the OperationCanceledException filter below absorbs it.
            fence.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                // WaitAsync on the fence token stops the wait at the deadline even if a
                // PrepareAsync call ignores its token.
                await Task.WhenAll(ProxyDnsBootstrap.GetSystemResolvers().Select(resolver =>
                    _dnsBootstrap.PrepareAsync(host, resolver, fence.Token))).WaitAsync(
                    fence.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (!token.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (_dnsStop.IsCancellationRequested) { }
            catch (Exception ex) when (!token.IsCancellationRequested)
            { Logger.Debug($"[DNS] Configuration bootstrap preparation incomplete ({ex.GetType().Name})."); }
            // Reached after the preparations succeed or after a swallowed failure, so the
            // bootstrap re-reads the configuration in both cases.
            _dnsBootstrap.NotifyConfigurationChanged();
        }

        /// <summary>
        /// WinDivert handle. It is set by Start, and whichever of Stop or the loop's finally block
        /// swaps it to zero first closes it. Worker code compares its captured handle with this
        /// field to detect a stop or a restart.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Cancelled once by Stop. It ends the bootstrap, queued DNS forwards, deferred-ownership
        /// tasks and the receive loop.
        /// </summary>
        private readonly CancellationTokenSource _dnsStop = new();
        /// <summary>
        /// Allows at most 32 DNS forwards in flight. A query that finds no free slot is answered
        /// with SERVFAIL instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _dnsSlots = new(32);
        private readonly ProxyDnsBootstrap _dnsBootstrap = new();
        /// <summary>
        /// Per-flow decision cache, keyed by the 4-tuple and validated against the routing revision
        /// and the global-proxy flag passed to TryGet.
        /// </summary>
        private readonly PacketFlowCache _flows = new();
        /// <summary>
        /// Allows at most 128 packets to wait for ownership at once. Above that, packets needing
        /// deferral are dropped.
        /// </summary>
        private readonly SemaphoreSlim _ownershipSlots = new(128);
        /// <summary>
        /// Marks packets already waiting for ownership. The query part is the DNS transaction ID
        /// for port-53 UDP and 0 otherwise, so a retransmission of a pending packet is not queued
        /// twice.
        /// </summary>
        private readonly ConcurrentDictionary<(byte Protocol, PacketFlowKey Flow, ushort Query), byte> _pendingOwnership = new();
        private readonly ProxyState _state;
        private readonly RuleManager _ruleManager;
        private readonly IPAddress _localIp;
        private readonly IPAddress _magicIp;
        private readonly IPAddress _proxyIp;
        private readonly int _localPort;
        private readonly DecisionEngine _decisionEngine;
        /// <summary>
        /// Volatile because background DNS and deferral tasks read it to stop touching the handle
        /// after Stop.
        /// </summary>
        private volatile bool _isRunning = false;

        public PacketInterceptor(
            ProxyState state, RuleManager ruleManager, IPAddress localIp, IPAddress proxyIp)
        {
            _state = state;
            _ruleManager = ruleManager;
            _localIp = localIp;
            _proxyIp = proxyIp;
            var proxyConfig = ProxyConfig.Current;
            // IPAddress.Parse throws on a malformed MagicIp, so a bad setting fails construction
            // before any capture starts.
            _magicIp = IPAddress.Parse(proxyConfig.MagicIp);
            _localPort = proxyConfig.LocalPort;
            _decisionEngine = new DecisionEngine();
            // Attached in the constructor so the hook is live for configuration changes even
            // before Start runs.
            AttachBootstrapPreparation();
        }

        /// <summary>
        /// Order matters: the hook is detached and the flag cleared before the token is cancelled,
        /// so tasks that wake on cancellation already see a stopped interceptor. Closing the handle
        /// last unblocks the receive loop.
        /// </summary>
        public void Stop()
        {
            DetachBootstrapPreparation();
            _isRunning = false;
            _dnsStop.Cancel();
            // Drops cached flow decisions so a later Start re-evaluates every flow.
            _flows.Clear();
            _dnsBootstrap.StopAsync();
            Socks5DnsForwarder.ClearCaches();

            // -1 is INVALID_HANDLE_VALUE from a failed open. The handle is taken from the field
            // once, so Stop and the capture loop's finally never both close it.
            var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
            if (handle != IntPtr.Zero && handle != new IntPtr(-1))
            {
                // 主动关闭句柄会触发 Recv 返回错误，循环机制会处理
                try 
                {
                    WinDivert.WinDivertClose(handle);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on the caller's thread and returns only when the receive loop ends, or earlier if
        /// Stop cancels the initial DNS preparation.
        /// </summary>
        public void Start()
        {
            try
            {
                // Synchronously waits until the configured proxy host is prepared on every system
                // resolver, so the first proxied connection can already resolve its upstream.
                Task.WhenAll(ProxyDnsBootstrap.GetSystemResolvers().Select(resolver =>
                    _dnsBootstrap.PrepareConfiguredAsync(
                        _state, ProxyConfig.Current, resolver, _dnsStop.Token)))
                    .GetAwaiter().GetResult();
                // Covers the case where every preparation finished normally but Stop was requested
                // meanwhile. The method then returns without opening a handle.
                _dnsStop.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (_dnsStop.IsCancellationRequested)
            {
                return;
            }

            var sb = new StringBuilder();
            // The tcpExclusions clauses are built but never appended below, so only UDP traffic on
            // these ports is excluded from capture.
            var excludedPorts = new[] { 3389, 5900, 5938, 3008, 3010 };
            var tcpExclusions = new StringBuilder();
            var udpExclusions = new StringBuilder();
            // 构造排除 WK 端口的过滤子句
            foreach (var port in excludedPorts) 
            { 
                tcpExclusions.Append($" and tcp.SrcPort != {port} and tcp.DstPort != {port}"); 
                udpExclusions.Append($" and udp.SrcPort != {port} and udp.DstPort != {port}"); 
            }

            // 主过滤器：拦截出站 IPv4、远程、非本机目标的流量
            sb.Append("( outbound and !loopback and ip.DstAddr != ");
            // Packets to the upstream proxy address and to the local address are left out of
            // capture, so the proxy's own upstream connection is not redirected again.
            sb.Append(_proxyIp.ToString()); sb.Append(" and ip.DstAddr != ");
            sb.Append(_localIp.ToString()); sb.Append(" and ( ");
            // TCP 不排除 WK
            sb.Append(" ( tcp");
            sb.Append(" ) ");
            sb.Append(" or ");
            // UDP 叠加 WK 端口排除
            sb.Append(" ( udp");
            sb.Append(udpExclusions.ToString());
            sb.Append(" ) ");
            // MagicIP
            sb.Append(" or ");
            sb.Append(" ip.DstAddr == ");
            sb.Append(_magicIp.ToString());
            sb.Append(" ) )");
            // 回程流量的特殊匹配
            sb.Append(" or ( outbound and tcp.SrcPort == ");
            sb.Append(_localPort);
            sb.Append(" )");

            // With example values, the result reads "( outbound and !loopback and ip.DstAddr != P
            // and ip.DstAddr != L and ( ( tcp ) or ( udp and udp.SrcPort != 3389 ... ) or
            // ip.DstAddr == M ) ) or ( outbound and tcp.SrcPort == 8080 )".
            var filter = sb.ToString();
            try
            {
                _handle = WinDivert.WinDivertOpen(filter, WinDivert.WinDivertLayer.Network, 0, 0);
            }
            catch (Exception ex)
            {
                Logger.Error($"[NetworkEngine] WinDivert 驱动打开异常: {ex.Message}");
                throw;
            }
            // WinDivertOpen reports failure as INVALID_HANDLE_VALUE (-1). Zero is also treated as
            // failure.
            if (_handle == new IntPtr(-1) || _handle == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                Logger.Error("[NetworkEngine] WinDivert 驱动打开失败!");
                Logger.Error($"[NetworkEngine] 错误代码: {error}"); // 87=Invalid Param, 5=Access Denied, 2=File Not Found
                Logger.Error($"[NetworkEngine] 过滤器: {filter}");
                Logger.Error($"[NetworkEngine] 本地IP: {_localIp} | 代理IP: {_proxyIp} | MagicIP: {_magicIp} | 端口: {_localPort}");

                // 针对常见错误给出具体建议
                switch (error)
                {
                    case 87:
                        Logger.Error("[NetworkEngine] 原因: 过滤器语法错误或 IP 地址无效");
                        Logger.Error("[NetworkEngine]   - 检查本地 IP 是否为 0.0.0.0 或 null（网络适配器可能未就绪）");
                        Logger.Error("[NetworkEngine]   - 检查过滤器规则是否有语法问题");
                        break;
                    case 5:
                        Logger.Error("[NetworkEngine] 原因: 权限不足，请以管理员权限运行");
                        break;
                    case 2:
                        Logger.Error("[NetworkEngine] 原因: WinDivert.dll 或 WinDivert64.sys 文件未找到");
                        break;
                    case 577:
                        Logger.Error("[NetworkEngine] 原因: 驱动签名验证失败（需关闭安全启动或使用签名驱动）");
                        break;
                    case 654:
                        Logger.Error("[NetworkEngine] Reason: an incompatible WinDivert driver is already loaded or did not fully unload. Try stopping/deleting WinDivert/WinDivert14 or rebooting.");
                        break;
                    case 1275:
                        Logger.Error("[NetworkEngine] 原因: 驱动被系统策略阻止（需禁用 DSE 或签名驱动）");
                        break;
                    case 1753:
                        Logger.Error("[NetworkEngine] 原因: WinDivert 服务未找到");
                        break;
                    default:
                        Logger.Error("[NetworkEngine] 可能原因:");
                        Logger.Error("[NetworkEngine]   1. WinDivert64.sys 文件不存在");
                        Logger.Error("[NetworkEngine]   2. 未以管理员权限运行");
                        Logger.Error("[NetworkEngine]   3. 其他程序正在使用 WinDivert");
                        break;
                }
                // The error code, filter and addresses have already been logged above, so the
                // exception message stays short.
                throw new Exception($"Failed to open NetworkEngine (Error: {error}). Ensure Admin & Driver installed.");
            }

            // 65535 is the largest possible IPv4 total length, so any captured packet fits in this
            // buffer.
            int bufferSize = 65535;
            IntPtr packetBuffer = Marshal.AllocHGlobal(bufferSize);

            // 将 WinDivertAddress 移出循环，循环内复用。
            var addressInfo = new WinDivert.WinDivertAddress();
            uint recvLen = 0;

            // The buffer is zeroed once and then reused for every packet. Each handler works only
            // on the first recvLen bytes.
            for (int i = 0; i < bufferSize; ++i) Marshal.WriteByte(packetBuffer, i, 0);
            // Set before the background refresh and the loop start, because handlers and deferred
            // tasks return immediately while it is false.
            _isRunning = true;
          
            // The factory lambda reads ProxyConfig.Current on every call, so the background
            // refresh follows configuration changes instead of a snapshot.
            _dnsBootstrap.StartBackground(
                _state, () => ProxyConfig.Current, _dnsStop.Token);

            try
            {
                while (_isRunning && !_dnsStop.IsCancellationRequested)
                {
                    if (WinDivert.WinDivertRecv(_handle, packetBuffer, (uint)bufferSize, out recvLen, ref addressInfo))
                    {
                        try
                        {
                            // Defensive bound: a reported length larger than the buffer skips the
                            // packet without reinjecting it.
                            if (recvLen > bufferSize) continue;

                            // IPv4 IHL is the low nibble of byte 0, counted in 32-bit words. For
                            // example, 0x45 gives 5 × 4 = 20 bytes of IP header.
                            int header = (Marshal.ReadByte(packetBuffer, 0) & 0xF) * 4;
                            // IPv4 protocol field. 6 is TCP, 17 is UDP, and every other protocol
                            // is reinjected unchanged.
                            byte protocol = Marshal.ReadByte(packetBuffer, 9);
                            var sw = Stopwatch.StartNew(); // 用于性能监控

                            if (protocol == 6) HandleTcp(_handle, packetBuffer, ref addressInfo, recvLen, header);
                            else if (protocol == 17) HandleUdp(_handle, packetBuffer, ref addressInfo, recvLen, header);
                            else WinDivert.WinDivertSend(_handle, packetBuffer, recvLen, out _, ref addressInfo);

                            sw.Stop();
                            // Any handler taking over 10 ms is logged, since the loop handles
                            // packets one at a time and a slow one delays all traffic behind it.
                            if (sw.ElapsedMilliseconds > 10)
                                Logger.Warn($"[Perf] Slow Packet Processing ({protocol}): {sw.ElapsedMilliseconds}ms");
                        }
                        catch (Exception ex)
                        {
                            // 捕获工作线程内的异常，防止单个包导致整个代理停止
                            if (!_isRunning) break;
                            Logger.Error($"[Error] Packet processing: {ex.Message}");
                        }
                    }
                    else
                    {
                        // Recv 失败：检查是否是关闭导致的正常退出
                        if (!_isRunning) break;

                        // Read right after the failed Recv, before any other call can overwrite
                        // the thread's last error.
                        var errCode = Marshal.GetLastWin32Error();
                        // 6: 句柄无效 (通常是主动关闭), 995: 操作已中止
                        if (errCode == 6 || errCode == 995) break;

                        // Other receive errors are logged and the loop keeps receiving.
                        Logger.Warn($"[NetworkEngine] Recv failed, error={errCode}");
                    }
                }
            }
            finally
            {
                // 保证无论循环因何种原因断开，都能释放非托管内存
                Marshal.FreeHGlobal(packetBuffer);
                // The Exchange takes the handle exactly once. If Stop already closed it, the field
                // is zero here and no second close happens.
                var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
                if (handle != IntPtr.Zero)
                {
                    WinDivert.WinDivertClose(handle);
                }
            }
        }


        /// <summary>
        /// Decides what to do with one TCP packet: reinject unchanged, drop, defer until the owner
        /// is known, map a listener reply back to its client, or redirect to the local listener.
        /// Returning without WinDivertSend drops the captured packet.
        /// </summary>
        private void HandleTcp(IntPtr handle, IntPtr packet, ref WinDivert.WinDivertAddress address, uint length, int header,
            bool allowDefer = true)
        {
            // A deferred replay that arrives after Stop or after a restart with a new handle is
            // dropped here.
            if (!_isRunning || handle != _handle) return;

            // A packet needs a full 20-byte TCP header after the IP header to read ports and
            // flags. Anything shorter is reinjected untouched.
            if (header < 20 || length < header + 20)
            {
                WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                return;
            }

            // TCP ports are big-endian. Bytes 0x01 0xBB give (1 << 8) | 187 = 443.
            int srcPort = (Marshal.ReadByte(packet, header) << 8) | Marshal.ReadByte(packet, header + 1);
            int dstPort = (Marshal.ReadByte(packet, header + 2) << 8) | Marshal.ReadByte(packet, header + 3);
            byte[] srcIpBytes = new byte[4], dstIpBytes = new byte[4];
            // IPv4 source address is at offset 12 and destination at offset 16.
            Marshal.Copy(packet + 12, srcIpBytes, 0, 4);
            Marshal.Copy(packet + 16, dstIpBytes, 0, 4);
            var srcIp = new IPAddress(srcIpBytes);
            var dstIp = new IPAddress(dstIpBytes);

            // 非 Outbound 流量立即放行
            if (!address.Outbound)
            {
                WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                return;
            }

            // 回程流量处理 (MagicIP 或 LocalPort)
            if (dstIp.Equals(_magicIp) || srcPort == _localPort)
            {
                if (_state.ConnectionMap.TryGetValue(dstPort, out var session))
                {
                    Marshal.Copy(session.Target.Address.GetAddressBytes(), 0, packet + 12, 4);
                    Marshal.Copy(session.Source.Address.GetAddressBytes(), 0, packet + 16, 4);
                    Marshal.WriteByte(packet, header, (byte)(session.Target.Port >> 8));
                    Marshal.WriteByte(packet, header + 1, (byte)session.Target.Port);
                    // The reply is injected inbound so the client's stack accepts it as coming
                    // from the original target.
                    address.Outbound = false; // 回程必须转为 Inbound
                    WinDivert.WinDivertHelperCalcChecksums(packet, length, ref address, 0);
                }
                WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                return;
            }

            // 业务流量处理
            var flow = new PacketFlowKey(srcIp, (ushort)srcPort, dstIp, (ushort)dstPort);
            // The flags byte is at offset 13. Mask 0x12 keeps SYN and ACK, and 0x02 means SYN
            // without ACK, which is the opening packet of a connection.
            bool synPacket = (Marshal.ReadByte(packet, header + 13) & 0x12) == 0x02;
            // Marshal.ReadInt32 reads in host byte order, so this is the raw sequence field
            // unswapped. It is only handed to the flow cache together with the SYN flag.
            uint sequence = unchecked((uint)Marshal.ReadInt32(packet, header + 4));
            // The global flag and routing revision are read once, so the whole evaluation uses one
            // view. The revision is checked again before the result is cached.
            bool localGlobalProxyEnabled = _state.GlobalProxyEnabled;
            long revision = _state.RoutingRevision;
            if (!_flows.TryGet(flow, revision, localGlobalProxyEnabled, synPacket, sequence, out var flowContext))
            {
                // A new SYN on a reused source port clears stale per-port entries. The
                // ConnectionMap entry is removed only if it has the same endpoints, and the
                // KeyValuePair overload removes it only while the key still maps to that same
                // value.
                if (synPacket)
                {
                    _state.PortProxyCache.TryRemove((ushort)srcPort, out _);
                    _state.PortToUpstreamProxy.TryRemove(srcPort, out _);
                    if (_state.ConnectionMap.TryGetValue(srcPort, out var old) &&
                        old.Source.Equals(new IPEndPoint(srcIp, srcPort)) &&
                        old.Target.Equals(new IPEndPoint(dstIp, dstPort)))
                        _state.ConnectionMap.TryRemove(
                            new KeyValuePair<int, ConnectionSession>(srcPort, old));
                }
                ProcessIdentity? owner = null;
                var evalIsTarget = localGlobalProxyEnabled;
                // In global mode every flow is a target routed through the configured default
                // proxy, and no owner lookup is done.
                var evalRule = localGlobalProxyEnabled ? DefaultRule() : null;
                if (!localGlobalProxyEnabled)
                {
                    // An unresolved owner means no decision yet. The first attempt is deferred. A
                    // replay (allowDefer false) is dropped, because nothing is sent.
                    if (!TryGetOwner(flow, true, out owner))
                    {
                        if (allowDefer)
                            DeferForOwnership(handle, packet, length, address, 6, flow);
                        return;
                    }
                    // Rule precedence: instance ID, then PID, then process-name match. For a name
                    // match, a valid per-name proxy wins and otherwise the default proxy applies.
                    if (owner!.InstanceId != null &&
                        _state.InstanceIdRules.TryGetValue(owner.InstanceId, out var ruleById))
                    {
                        evalIsTarget = true;
                        evalRule = ruleById;
                    }
                    else if (_state.PidRules.TryGetValue(owner.ProcessId, out var ruleByPid))
                    {
                        evalIsTarget = true;
                        evalRule = ruleByPid;
                    }
                    else if (_ruleManager.IsTargetProcess(owner.ProcessName))
                    {
                        evalIsTarget = true;
                        evalRule = _state.ProcessNameProxy.TryGetValue(
                            owner.ProcessName, out var ruleByName) &&
                            DnsRoutingPolicy.IsValid(ruleByName) ? ruleByName : DefaultRule();
                    }
                }
                // The cached context gets its own copy, so later changes to a shared rule object
                // cannot alter this flow's routing.
                evalRule = evalRule == null ? null : CopyRule(evalRule);
                flowContext = new PacketFlowContext(
                    owner, evalRule, evalIsTarget, revision, localGlobalProxyEnabled,
                    sequence, Environment.TickCount64);
                // The rules changed during evaluation. Instead of caching a possibly stale
                // decision, the packet is deferred and evaluated again, or dropped on a replay.
                if (revision != _state.RoutingRevision)
                {
                    if (allowDefer)
                        DeferForOwnership(handle, packet, length, address, 6, flow);
                    return;
                }
                // While instance rules exist, flows of emulator processes whose
                // instance is still unknown are not cached.
                if (owner == null || owner.InstanceId != null ||
                    _state.InstanceIdRules.IsEmpty ||
                    !ProcessOwnershipCache.IsPotentialEmulator(owner.ProcessName))
                    _flows.Set(flow, flowContext);
                // The decision is also published per source port in the shared state.
                _state.PortProxyCache[(ushort)srcPort] = evalIsTarget;
                _state.PortToUpstreamProxy[srcPort] = evalRule;
            }

            // Destinations in 198.18.x.x are FakeIP answers and are always
            // treated as targets.
            bool isFakeDnsRequest = dstIp.ToString().StartsWith(
                "198.18.", StringComparison.Ordinal);
            bool effectiveIsTarget = flowContext.IsTarget || isFakeDnsRequest;
            // A context without an upstream, such as a fake-IP destination from a non-target
            // process, falls back to the default proxy.
            var upstream = flowContext.Upstream ?? DefaultRule();
            // Whether any valid upstream proxy is configured, either globally
            // or through a PID, instance or process-name rule.
            bool hasAnyUpstreamProxy = DnsRoutingPolicy.IsValid(DefaultRule()) ||
                _state.PidRules.Values.Any(DnsRoutingPolicy.IsValid) ||
                _state.InstanceIdRules.Values.Any(DnsRoutingPolicy.IsValid) ||
                _state.ProcessNameProxy.Values.Any(DnsRoutingPolicy.IsValid);
            // True only for a proxied flow whose upstream L3RuleStore identifies as its own
            // verified proxy.
            bool isOwnUpstream = effectiveIsTarget &&
                L3RuleStore.IsOwnVerifiedProxy(upstream.Host, upstream.Port, upstream.Username ?? "");
            // The decision engine starts from TunnelThroughProxy for targets and Passthrough
            // otherwise, and may override that using the context flags.
            var decision = _decisionEngine.Evaluate(new ConnectionContext
            {
                SourcePort = (ushort)srcPort,
                DestinationPort = (ushort)dstPort,
                SourceIp = srcIp,
                DestinationIp = dstIp,
                ProcessId = flowContext.Identity?.ProcessId ?? 0,
                ProcessName = flowContext.Identity?.ProcessName ?? string.Empty,
                InstanceId = flowContext.Identity?.InstanceId ?? string.Empty,
                IsTargetProcess = flowContext.IsTarget || effectiveIsTarget,
                IsFakeDnsRequest = isFakeDnsRequest,
                BlockDirectConnect = _state.BlockDirectConnect,
                GlobalProxyEnabled = localGlobalProxyEnabled,
                HasAnyUpstreamProxy = hasAnyUpstreamProxy,
                IsOwnUpstream = isOwnUpstream,
                InitialAction = effectiveIsTarget
                    ? DecisionAction.TunnelThroughProxy
                    : DecisionAction.Passthrough
            });
            // Block drops the packet by not reinjecting it.
            if (decision.Action == DecisionAction.Block)
            {
                return;
            }
            // Only TunnelThroughProxy and Throttle redirect the connection. Any other action is
            // reinjected unchanged.
            effectiveIsTarget = decision.Action is DecisionAction.TunnelThroughProxy or
                DecisionAction.Throttle;

            if (!effectiveIsTarget)
            {
                WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                return;
            }
            if (!DnsRoutingPolicy.IsValid(upstream))
            {
                // Without a usable upstream the packet passes through, unless
                // direct connections are blocked or global proxy mode is on.
                if (!_state.BlockDirectConnect && !localGlobalProxyEnabled)
                    WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                // A blocked or global-mode packet without a valid upstream is dropped here.
                return;
            }
            // The session records the original endpoints, identity and a private copy of the
            // upstream rule. The return path and the listener recover the real destination from
            // it.
            var captured = new ConnectionSession
            {
                Source = new IPEndPoint(srcIp, srcPort),
                Target = new IPEndPoint(dstIp, dstPort),
                Identity = flowContext.Identity,
                UpstreamProxy = CopyRule(upstream),
                HasCapturedContext = true
            };
            // If the source port is still held by a different live session, the packet is dropped
            // instead of overwriting that session.
            if (!TryRegisterSession(_state, (ushort)srcPort, captured))
                return;

            // 修正出口流量 & 发送
            Marshal.Copy(_localIp.GetAddressBytes(), 0, packet + 16, 4);
            Marshal.WriteByte(packet, header + 2, (byte)(_localPort >> 8));
            Marshal.WriteByte(packet, header + 3, (byte)_localPort);
            Marshal.Copy(_magicIp.GetAddressBytes(), 0, packet + 12, 4);
            address.Outbound = false; // WinDivert 的 Target 模式需要在发送前将其置为 false/Inbound

            // Both IP addresses and a port changed, so the IP and TCP checksums must be recomputed
            // before injection.
            WinDivert.WinDivertHelperCalcChecksums(packet, length, ref address, 0);
            WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
        }


        /// <summary>
        /// Handles UDP: drops web-port UDP in proxied cases, hands port 53 to TryHandleDns, and
        /// reinjects the rest.
        /// </summary>
        private void HandleUdp(IntPtr handle, IntPtr packet, ref WinDivert.WinDivertAddress address, uint length, int header,
            bool allowDefer = true)
        {
            if (!_isRunning || handle != _handle) return;
            // 8 bytes is the minimum UDP header. Shorter packets are reinjected without
            // inspection.
            if (header < 20 || length < header + 8)
            {
                WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
                return;
            }
            int dstPort = (Marshal.ReadByte(packet, header + 2) << 8) | Marshal.ReadByte(packet, header + 3);

            // QUIC 熔断
            if (dstPort == 443 || dstPort == 80)
            {
                // 全局代理或阻止直连时，丢弃代理目标进程的 QUIC 包
                if (_state.GlobalProxyEnabled || _state.BlockDirectConnect)
                {
                    // In global mode all such packets are dropped regardless of owner. With only
                    // BlockDirectConnect set, just the target processes' packets are dropped.
                    if (_state.GlobalProxyEnabled) return;
                    // Copied into managed memory so ReadFlow can parse it.
                    var udpPacket = new byte[length];
                    Marshal.Copy(packet, udpPacket, 0, udpPacket.Length);
                    var flow = ReadFlow(udpPacket);
                    // With no owner known the packet is deferred, or dropped when this is already
                    // a replay.
                    if (!TryGetOwner(flow, false, out var owner))
                    {
                        if (allowDefer)
                            DeferForOwnership(handle, packet, length, address, 17, flow);
                        return;
                    }
                    if (_state.PidRules.ContainsKey(owner.ProcessId) ||
                        (owner.InstanceId != null &&
                         _state.InstanceIdRules.ContainsKey(owner.InstanceId)) ||
                        _ruleManager.IsTargetProcess(owner.ProcessName) ||
                        _state.ProcessNameProxy.ContainsKey(owner.ProcessName))
                        return;
                }
            }

            // When TryHandleDns declines (returns false), the query goes to its original resolver
            // unchanged.
            if (dstPort == 53 && TryHandleDns(handle, packet, address, length, allowDefer))
                return;

            WinDivert.WinDivertSend(handle, packet, length, out _, ref address);
        }

        /// <summary>
        /// Returns true when it has taken over the query: answered it, queued a forward, or
        /// deferred it. The caller must then not reinject the original. False means the caller
        /// reinjects the query unchanged.
        /// </summary>
        private bool TryHandleDns(IntPtr handle, IntPtr buffer, WinDivert.WinDivertAddress address, uint length,
            bool allowDefer = true)
        {
            var packet = new byte[length];
            Marshal.Copy(buffer, packet, 0, packet.Length);

            // Packets that are not a parsable DNS query with a question pass through.
            if (!DnsMessage.TryGetQuery(packet, out var query, out var resolver) ||
                !DnsMessage.TryReadQuestion(query, out var question)) return false;

            int header = (packet[0] & 0x0F) * 4;
            ushort dnsQueryId = (ushort)((packet[header] << 8) | packet[header + 1]);
            // Queries the bootstrap recognises as its own probes pass through, so its resolution
            // reaches the real resolver.
            if (_dnsBootstrap.IsProbe(dnsQueryId, resolver)) return false;
            _dnsBootstrap.ObserveResolver(resolver);
            // Names that TryGetRoot matches for the current configuration go directly to the real
            // resolver and are not proxied.
            if (_dnsBootstrap.TryGetRoot(
                    _state, ProxyConfig.Current, question.Domain, out _))
                return false;

            ProcessIdentity? owner = null;
            // In global mode no owner is needed. Otherwise an unresolved owner defers the query,
            // and on replay it is answered with SERVFAIL instead of leaking to the direct
            // resolver.
            if (!_state.GlobalProxyEnabled && !TryGetOwner(
                    ReadFlow(packet), false, out owner))
            {
                if (allowDefer)
                    DeferForOwnership(handle, buffer, length, address, 17, ReadFlow(packet));
                else
                    SendDnsReply(handle, packet, DnsMessage.CreateResponse(query, null,
                        DnsMessage.ResponseCode.ServerFailure), address);
                return true;
            }
            int pid = owner?.ProcessId ?? 0;
            string? processName = owner?.ProcessName;
            bool instanceTarget = owner?.InstanceId != null &&
                _state.InstanceIdRules.ContainsKey(owner.InstanceId);
            // pid must be positive. A missing owner (global mode) never counts as a target
            // process.
            bool processTarget = pid > 0 && (_state.PidRules.ContainsKey(pid) ||
                instanceTarget || processName != null &&
                (_ruleManager.IsTargetProcess(processName) ||
                 _state.ProcessNameProxy.ContainsKey(processName)));
            // Marks queries from the DNS client service process, whose identity TryGetOwner may
            // synthesise.
            bool systemDns = pid > 0 && pid == _state.ProcessOwnership.DnsClientProcessId;
            var upstream = DnsRoutingPolicy.SelectUpstream(
                _state, ProxyConfig.Current, pid, processName,
                processTarget, systemDns, _ruleManager.GetRules().Any());

            if (upstream == null)
            {
                // With no upstream, the query passes through unless global mode is on or a target
                // process has direct connections blocked. In those cases it gets SERVFAIL.
                if (!_state.GlobalProxyEnabled && (!processTarget || !_state.BlockDirectConnect))
                    return false;
                SendDnsReply(handle, packet,
                    DnsMessage.CreateResponse(query, null, DnsMessage.ResponseCode.ServerFailure),
                    address);
                return true;
            }

            // Once global proxy mode is active, DNS must
            // remain within the same FakeIP/SOCKS CONNECT model as application
            // traffic. Returning a local source DNS answer would otherwise
            // reveal the original destination to the last-mile DNS service.
            if (_state.GlobalProxyEnabled)
            {
                var fakeReply = DnsMessage.CreateResponse(
                    query, _state.GetFakeIp, DnsMessage.ResponseCode.NoError);
                SendDnsReply(handle, packet, fakeReply, address);
                return true;
            }

            // In class IN, AAAA and types 64 and 65 get a NOERROR reply with no answer records and
            // are never forwarded.
            bool unsupportedQuestion = question.Class == DnsMessage.ClassInternet &&
                (question.Type == DnsMessage.TypeAAAA || question.Type is 64 or 65);
            if (unsupportedQuestion)
            {
                var nodata = DnsMessage.CreateResponse(
                    query, null, DnsMessage.ResponseCode.NoError);
                SendDnsReply(handle, packet, nodata, address);
                return true;
            }

            // Bound concurrent queries; when every slot is busy the query is
            // answered with SERVFAIL.
            if (!_dnsSlots.Wait(0))
            {
                var busy = DnsMessage.CreateResponse(
                    query, null, DnsMessage.ResponseCode.ServerFailure);
                SendDnsReply(handle, packet, busy, address);
                return true;
            }
            // Copied now, so a rule changed while the forward is queued does not affect it.
            var upstreamSnapshot = new ProxyRule
            {
                Host = upstream.Host,
                Port = upstream.Port,
                Username = upstream.Username,
                Password = upstream.Password
            };
            // Forwarded on the thread pool so the receive loop never waits on the network. The
            // slot taken above is released in finally on every path.
            _ = Task.Run(async () =>
            {
                try
                {
                    var response = await Socks5DnsForwarder.ResolveAsync(
                        query, upstreamSnapshot, resolver, _dnsStop.Token);
                    SendDnsReply(handle, packet, response, address);
                }
                catch (OperationCanceledException) when (_dnsStop.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    // Network text, provider banners and credentials are deliberately
                    // not logged. SERVFAIL fails only this Windows DNS transaction.
                    Logger.Warn($"[DNS] resolution_failed source={(systemDns ? "Dnscache" : "target_process")} pid={pid} transports=TCP53/HTTPS443; returning SERVFAIL.");
                    // Any forwarding failure other than a stop gives the client a SERVFAIL for
                    // this transaction.
                    var fail = DnsMessage.CreateResponse(
                        query, null, DnsMessage.ResponseCode.ServerFailure);
                    SendDnsReply(handle, packet, fail, address);
                }
                finally { _dnsSlots.Release(); }
            });
            return true;
        }

        /// <summary>
        /// Builds a UDP reply to the request and injects it inbound, with checksums recomputed,
        /// into the stack of the querying process.
        /// </summary>
        private void SendDnsReply(IntPtr handle, byte[] request,
            byte[] response, WinDivert.WinDivertAddress address)
        {
            // Late replies from async tasks are discarded after Stop or after the handle changes.
            if (!_isRunning || handle != _handle || _dnsStop.IsCancellationRequested) return;
            var reply = DnsMessage.CreateUdpReply(request, response);
            var replyBuffer = Marshal.AllocHGlobal(reply.Length);
            try
            {
                Marshal.Copy(reply, 0, replyBuffer, reply.Length);
                address.Outbound = false;
                // Flags the packet as an injected impostor before it is sent back through
                // WinDivert.
                address.Impostor = true;
                WinDivert.WinDivertHelperCalcChecksums(replyBuffer, (uint)reply.Length, ref address, 0);
                if (!WinDivert.WinDivertSend(handle, replyBuffer, (uint)reply.Length, out _, ref address))
                {
                    Logger.Warn($"[DNS] Response injection failed: Win32={Marshal.GetLastWin32Error()}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(replyBuffer);
            }
        }

        /// <summary>
        /// Looks up the owning process. TCP uses the full 4-tuple and UDP only the local endpoint.
        /// It returns false while ownership is unknown or, with instance rules present, while an
        /// emulator-like process is unresolved and has no other rule.
        /// </summary>
        private bool TryGetOwner(PacketFlowKey flow, bool tcp, out ProcessIdentity identity)
        {
            var ownership = _state.ProcessOwnership;
            bool found = tcp
                ? ownership.TryGetTcpOwner(flow.Source, flow.SourcePort,
                    flow.Target, flow.TargetPort, out identity)
                : ownership.TryGetUdpOwner(flow.Source, flow.SourcePort, out identity);
            // Fallback for UDP: a socket owned by the DNS client PID gets a synthesised
            // svchost.exe identity with no instance ID.
            if (!found && !tcp && ownership.DnsClientProcessId > 0 &&
                ownership.TryGetUdpOwnerPid(flow.Source, flow.SourcePort, out int hostPid) &&
                hostPid == ownership.DnsClientProcessId)
            {
                identity = new ProcessIdentity(
                    hostPid, 0, "svchost.exe", null, true);
                found = true;
            }
            if (!found) return false;

            // Keeps the PID→instance cache in step with every successful lookup, including
            // removing a stale instance ID.
            if (identity.InstanceId != null)
                _state.PidInstanceIdCache[identity.ProcessId] = identity.InstanceId;
            else
                _state.PidInstanceIdCache.TryRemove(identity.ProcessId, out _);

            // Host process identity must not wait for inspection of every GUEST
            // command line. Only PIDs with a plausible vendor image name are
            // eligible for instance resolution; this keeps the hot path bounded
            // while preserving exact instance rules when enabled.
            if (!_state.InstanceIdRules.IsEmpty &&
                ProcessOwnershipCache.IsPotentialEmulator(identity.ProcessName) &&
                identity.InstanceId == null)
            {
                // Starts instance resolution. Until it completes, or afterwards when only instance
                // rules could apply, the owner counts as unknown, so the caller defers.
                ownership.RequestInstance(identity);
                if (!identity.InstanceResolutionComplete ||
                    (!_state.PidRules.ContainsKey(identity.ProcessId) &&
                     !_ruleManager.IsTargetProcess(identity.ProcessName) &&
                     !_state.ProcessNameProxy.ContainsKey(identity.ProcessName)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the 4-tuple from a managed copy. It needs at least IHL + 4 bytes, which HandleUdp
        /// and TryHandleDns ensure before calling.
        /// </summary>
        private static PacketFlowKey ReadFlow(byte[] packet)
        {
            int hlen = (packet[0] & 0x0F) * 4;
            return new PacketFlowKey(
                new IPAddress(packet.AsSpan(12, 4)),
                (ushort)((packet[hlen] << 8) | packet[hlen + 1]),
                new IPAddress(packet.AsSpan(16, 4)),
                (ushort)((packet[hlen + 2] << 8) | packet[hlen + 3]));
        }

        private void DeferForOwnership(IntPtr handle, IntPtr buffer, uint length,
            WinDivert.WinDivertAddress address, byte protocol, PacketFlowKey flow)
        {
            // Deferred packets are keyed by protocol, flow and, for DNS, the
            // query ID, so a retransmitted packet is not queued twice.
            int localHeader = (Marshal.ReadByte(buffer, 0) & 0x0F) * 4;
            // The DNS transaction ID sits 8 bytes into the UDP header. 20 = 8-byte UDP header +
            // 12-byte DNS header must be present, otherwise the key part is 0.
            ushort queryKey = protocol == 17 && flow.TargetPort == 53 &&
                length >= localHeader + 20
                ? (ushort)((Marshal.ReadByte(buffer, localHeader + 8) << 8) |
                           Marshal.ReadByte(buffer, localHeader + 9))
                : (ushort)0;
            var deferKey = (protocol, flow, queryKey);
            // A packet already pending under the same key is dropped.
            if (!_pendingOwnership.TryAdd(deferKey, 0)) return;
            // With every slot taken the packet is dropped, and its key is removed so a later
            // retransmission can try again.
            if (!_ownershipSlots.Wait(0))
            {
                _pendingOwnership.TryRemove(deferKey, out _);
                return;
            }
            // Copied because the receive loop reuses the unmanaged buffer for the next packet.
            var copy = new byte[length];
            Marshal.Copy(buffer, copy, 0, copy.Length);
            // Asks the ownership table to refresh, so the polling below can find the new socket.
            _state.ProcessOwnership.RequestRefresh();
            _ = Task.Run(async () =>
            {
                try
                {
                    long started = Environment.TickCount64;
                    bool ready = false;
                    while (!_dnsStop.IsCancellationRequested && _isRunning && handle == _handle)
                    {
                        if (TryGetOwner(flow, protocol == 6, out _))
                        {
                            ready = true;
                            break;
                        }
                        // Wait longer when the socket owner is already known but
                        // not yet usable, e.g. while its instance is resolved.
                        bool hasOwner = protocol == 6
                            ? _state.ProcessOwnership.TryGetTcpOwner(flow.Source, flow.SourcePort,
                                flow.Target, flow.TargetPort, out _)
                            : _state.ProcessOwnership.TryGetUdpOwner(flow.Source, flow.SourcePort, out _);
                        // Polls every 5 ms for up to 250 ms with no owner at all, or 1500 ms when
                        // an owner exists but is not usable yet. For example, an owner still
                        // resolving its instance gets about 300 polls.
                        if (Environment.TickCount64 - started >= (hasOwner ? 1500 : 250)) break;
                        await Task.Delay(5, _dnsStop.Token).ConfigureAwait(false);
                    }
                    if (!_isRunning || handle != _handle || _dnsStop.IsCancellationRequested)
                        return;
                    if (!ready)
                    {
                        // On timeout, DNS queries are answered with SERVFAIL and every other
                        // packet is dropped.
                        if (protocol == 17 && flow.TargetPort == 53 &&
                            DnsMessage.TryGetQuery(copy, out var deniedQuery, out _))
                            SendDnsReply(handle, copy,
                                DnsMessage.CreateResponse(
                                    deniedQuery, null,
                                    DnsMessage.ResponseCode.ServerFailure),
                                address);
                        return;
                    }
                    var replay = Marshal.AllocHGlobal(copy.Length);
                    try
                    {
                        Marshal.Copy(copy, 0, replay, copy.Length);
                        int header = (copy[0] & 0x0F) * 4;
                        // The replay runs with allowDefer false, so a second ownership miss drops
                        // the packet instead of queuing it again.
                        if (protocol == 6)
                            HandleTcp(handle, replay, ref address, length, header,
                                allowDefer: false);
                        else
                            HandleUdp(handle, replay, ref address, length, header,
                                allowDefer: false);
                    }
                    finally { Marshal.FreeHGlobal(replay); }
                }
                catch (OperationCanceledException) when (_dnsStop.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    if (_isRunning) Logger.Debug($"[Ownership] Deferred packet failed: {ex.GetType().Name}");
                }
                finally
                {
                    // The key and the slot are released on every exit path, including early
                    // returns and exceptions.
                    _pendingOwnership.TryRemove(deferKey, out _);
                    _ownershipSlots.Release();
                }
            });
        }

        /// <summary>
        /// Claims the ConnectionMap entry for a source port, making up to 4 attempts against
        /// concurrent writers. The same endpoints count as success, for example a retransmitted
        /// SYN. A different previous session is replaced only if finalized, or if its lifecycle is
        /// 0 and it was captured at least 10 s ago. For example, a phase-0 session captured 3 s ago
        /// makes this return false.
        /// </summary>
        internal static bool TryRegisterSession(
            ProxyState state, ushort port, ConnectionSession captured)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                if (!state.ConnectionMap.TryGetValue(port, out var previous))
                {
                    if (state.ConnectionMap.TryAdd(port, captured))
                        return true;
                    continue;
                }
                if (previous.Source.Equals(captured.Source) &&
                    previous.Target.Equals(captured.Target))
                    return true;
                int phase = Volatile.Read(ref previous.Lifecycle);
                if (phase != ConnectionSession.LifecycleFinalized &&
                    (phase != 0 ||
                     Environment.TickCount64 - previous.CapturedAt < 10000))
                    return false;
                // TryUpdate succeeds only if the entry is still the previous session. If another
                // thread changed it, the loop re-reads and tries again.
                if (state.ConnectionMap.TryUpdate(port, captured, previous))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the four connection fields into a new rule.
        /// </summary>
        private static ProxyRule CopyRule(ProxyRule rule) =>
            new()
            {
                Host = rule.Host, Port = rule.Port,
                Username = rule.Username, Password = rule.Password
            };

        /// <summary>
        /// Builds a fresh rule from the current configuration on each call, so configuration
        /// changes take effect on the next evaluation.
        /// </summary>
        private static ProxyRule DefaultRule()
        {
            var proxyConfig = ProxyConfig.Current;
            return new ProxyRule
            {
                Host = proxyConfig.ProxyHost, Port = proxyConfig.ProxyPort,
                Username = proxyConfig.ProxyUser, Password = proxyConfig.ProxyPass
            };
        }
    }
}
