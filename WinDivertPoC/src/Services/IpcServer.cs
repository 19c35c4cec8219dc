/*
 * Runs a named-pipe command server through which another process reads and changes the proxy's
 * routing state. Start launches a background loop that creates a message-mode pipe instance, waits
 * for a client, hands the connection to ProcessClient and immediately creates the next instance,
 * so several clients can be served at once. ProcessClient reads one text line per request, passes
 * it to HandleCommand and writes back a one-line reply such as OK, FAIL with a reason, a data
 * string, UNKNOWN or ERROR. Commands change the shared ProxyState and RuleManager, and most
 * changes are followed by InvalidatePortCaches so cached routing decisions are recomputed. Stop
 * cancels the one token shared by the loop and every client handler.
 */
using WinDivertPoC.Config;
using WinDivertPoC.Decision;
using WinDivertPoC.Utils;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace WinDivertPoC.Services
{
    [SupportedOSPlatform("windows")]
    public class IpcServer
    {
        // 常量保持不变，因为客户端（GUI）连接的就是这个名字
        private const string PipeName = "TorveToPipe";
        private readonly RuleManager _ruleManager;
        private readonly ProxyState _state;
        /// <summary>
        /// Optional SID string that BuildPipeSecurity grants full control of the pipe, next to the
        /// server's own user, Administrators and LocalSystem; a value that does not parse is logged
        /// and left out of the ACL.
        /// </summary>
        private readonly string? _clientSid;
        /// <summary>
        /// Shared by ServerLoop and every ProcessClient it starts, so the single Cancel in Stop
        /// ends all of them.
        /// </summary>
        private CancellationTokenSource _cts;

        public IpcServer(RuleManager ruleManager, ProxyState state, string? clientSid = null)
        {
            _ruleManager = ruleManager;
            _state = state;
            _clientSid = clientSid;
            _cts = new CancellationTokenSource();
        }

        public void Start()
        {
            // Start returns without waiting; the pipe exists only once ServerLoop has created its
            // first instance.
            Task.Run(() => ServerLoop(_cts.Token));
            // Logs the identities the pipe ACL is built from, together with the session id.
            var serverSid = WindowsIdentity.GetCurrent().User?.Value ?? "(unknown)";
            Logger.Info($"[IPC] Server started on pipe: {PipeName}; ServerSID={serverSid}; ClientSID={_clientSid ?? "(none)"}; Session={System.Diagnostics.Process.GetCurrentProcess().SessionId}");
        }

        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Each iteration owns one pipe instance until a client connects; from then on
        /// ProcessClient owns and disposes it. On cancellation the pending instance is disposed and
        /// the loop ends. On any other error the instance is disposed, the error logged, and the
        /// loop waits one second before retrying so that a persistent failure does not spin.
        /// </summary>
        private async Task ServerLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? pipeServer = null;
                try
                {
                    pipeServer = CreatePipeServer();

                    // Cancelling the token aborts this wait with OperationCanceledException, which
                    // is the normal way out of the loop.
                    await pipeServer.WaitForConnectionAsync(token);

                    Logger.Debug("[IPC] Client connected.");

                    // 使用独立 Task 处理客户端，主循环立刻回去等待下一个连接
                    _ = ProcessClient(pipeServer, token);
                }
                catch (OperationCanceledException)
                {
                    pipeServer?.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    pipeServer?.Dispose();
                    Logger.Error($"[IPC] Server Loop Error: {ex.Message}");
                    await Task.Delay(1000, token);
                }
            }
        }

        /// <summary>
        /// First tries to create the pipe with the explicit ACL from BuildPipeSecurity. If that
        /// throws, it creates the pipe with default security so the channel still comes up, without
        /// the restricted access list. Both paths use message mode, asynchronous I/O and
        /// MaxAllowedServerInstances, which lets ServerLoop keep a new instance listening while
        /// earlier ones are still serving clients.
        /// </summary>
        private NamedPipeServerStream CreatePipeServer()
        {
            try
            {
                var pipeSecurity = BuildPipeSecurity();
                Logger.Info("[IPC] Creating ACL pipe: TorveToPipe");
                return NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity: pipeSecurity,
                    HandleInheritability.None);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[IPC] ACL pipe creation failed, falling back to default ACL: {ex.Message}");
                return new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);
            }
        }

        /// <summary>
        /// Grants FullControl to the current process user, the optional client SID, the built-in
        /// Administrators group and LocalSystem; no other principal gets an entry in this ACL. An
        /// unparsable client SID drops only that one entry and leaves the other three in place.
        /// </summary>
        private PipeSecurity BuildPipeSecurity()
        {
            var security = new PipeSecurity();
            AddPipeAccess(security, WindowsIdentity.GetCurrent().User);
            if (!string.IsNullOrWhiteSpace(_clientSid))
            {
                try
                {
                    AddPipeAccess(security, new SecurityIdentifier(_clientSid));
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[IPC] Invalid client SID '{_clientSid}': {ex.Message}");
                }
            }

            AddPipeAccess(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            AddPipeAccess(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            return security;
        }

        /// <summary>
        /// A null SID, which WindowsIdentity.User can return, is skipped instead of failing the
        /// whole ACL.
        /// </summary>
        private static void AddPipeAccess(PipeSecurity security, SecurityIdentifier? sid)
        {
            if (sid is null)
                return;

            security.AddAccessRule(new PipeAccessRule(
                sid,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
        }

        /// <summary>
        /// Host is compared case-insensitively and the credentials exactly, with a null username or
        /// password counting as empty. Example: a stored rule (Host "HOST-A", Port 1080, null,
        /// null) matches host "host-a", port 1080, user "" and pass null.
        /// </summary>
        private static bool IsSameProxyRule(ProxyRule rule, string? host, int port, string? user, string? pass)
        {
            return string.Equals(rule.Host, host, StringComparison.OrdinalIgnoreCase)
                && rule.Port == port
                && string.Equals(rule.Username ?? "", user ?? "", StringComparison.Ordinal)
                && string.Equals(rule.Password ?? "", pass ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Serves one connected client until the client closes its end, the token is cancelled or
        /// an I/O error occurs. Requests are handled strictly one at a time, and each line is
        /// answered before the next one is read. ReadLineAsync takes no token, so cancellation is
        /// noticed only after the current read returns. The using declarations dispose the reader
        /// and writer when the try block ends, and the finally block then disposes the pipe
        /// whatever happened.
        /// </summary>
        private async Task ProcessClient(NamedPipeServerStream pipe, CancellationToken token)
        {
            try
            {
                using var reader = new StreamReader(pipe);
                // AutoFlush pushes each reply onto the pipe as soon as it is written; without it
                // the client would wait on a reply still held in the writer's buffer.
                using var writer = new StreamWriter(pipe) { AutoFlush = true };

                while (pipe.IsConnected && !token.IsCancellationRequested)
                {
                    // Pipe 读取必须保留 await，不能 Dispose 后继续处理。
                    var line = await reader.ReadLineAsync();
                    if (line == null) break; // 客户端断开

                    var response = await HandleCommand(line, token).ConfigureAwait(false);
                    await writer.WriteLineAsync(response);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[IPC] Client Error: {ex.Message}");
            }
            finally
            {
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Splits a space-separated command line; the first token, upper-cased, picks the action,
        /// and the reply is one string. Any exception not caught inside a branch becomes "ERROR
        /// &lt;message&gt;", so a malformed request does not end the client session. ADD_NAME and
        /// REMOVE_NAME re-slice the raw text so a name can contain spaces. All other commands read
        /// single tokens, so their host, user, password and id arguments cannot contain spaces.
        /// </summary>
        internal async Task<string> HandleCommand(string command, CancellationToken token)
        {
            try
            {
                // RemoveEmptyEntries collapses runs of spaces, so "PING" and "  PING  " both yield
                // the single token "PING".
                var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    Logger.Warn($"[IPC] Empty command received");
                    return "FAIL EmptyCommand";
                }

                // Only the command word is case-folded; arguments keep their case.
                var cmd = parts[0].ToUpper();
                
                // 统计与周期性状态查询不应进入 Info 日志，会造成磁盘爆炸。
                bool isSilentCmd = cmd == "GET_STATS" || cmd == "PING" || cmd == "GET_RULES" || cmd == "GET_PID_RULES" || cmd == "GET_CONFIG" || cmd == "GET_INSTANCE_RULES" || cmd == "GET_POLICY_VERSION";
                
                if (isSilentCmd) Logger.Debug($"[IPC] {cmd}");
                else Logger.Info($"[IPC] Received: {cmd}");

                switch (cmd)
                {
                    // ADD_PID_RULE 命令
                    case "ADD_PID_RULE":
                        // Format: ADD_PID_RULE <pid> <host> <port> [user] [pass]. The pid and port
                        // must parse as integers, and tokens after the sixth are ignored. Example:
                        // "ADD_PID_RULE 4242 proxyhost 1080 u p" gives pidRule 4242, hostRule
                        // "proxyhost", portRule 1080, userRule "u", passRule "p".
                        if (parts.Length > 3 && int.TryParse(parts[1], out int pidRule) && int.TryParse(parts[3], out int portRule))
                        {
                            var hostRule = parts[2];
                            var userRule = parts.Length > 4 ? parts[4] : null;
                            var passRule = parts.Length > 5 ? parts[5] : null;
                            var proxyRule = new ProxyRule { Host = hostRule, Port = portRule, Username = userRule, Password = passRule };
                            // unchanged is true only when this PID already maps to an identical
                            // rule. In that case host preparation, the usual cache invalidation
                            // and the policy reload below are skipped.
                            bool unchanged = _state.PidRules.TryGetValue(pidRule, out var existingPidRule)
                                && existingPidRule != null
                                && IsSameProxyRule(existingPidRule, hostRule, portRule, userRule, passRule);

                            // PrepareProxyHostAsync is an optional hook; it is awaited before the
                            // rule is stored, so the new rule is never visible before the hook has
                            // finished.
                            if (!unchanged && _state.PrepareProxyHostAsync != null)
                                await _state.PrepareProxyHostAsync(hostRule, token).ConfigureAwait(false);

                            // The rule is written even when unchanged, replacing the stored
                            // instance with an equal one.
                            _state.PidRules[pidRule] = proxyRule;

                            bool processNameChanged = false;
                            // Only rules that carry a username are mirrored into ProcessNameProxy
                            // under the process's name. processNameChanged records whether that
                            // entry actually differed, which matters when the PID rule itself is
                            // unchanged.
                            if (!string.IsNullOrEmpty(userRule))
                            {
                                // Any exception from the name lookup or the mirror update is
                                // swallowed. The PID rule has already been stored, so the command
                                // still succeeds.
                                try
                                {
                                    var processName = NativeMethods.GetProcessName(pidRule);
                                    if (!string.IsNullOrEmpty(processName))
                                    {
                                        processNameChanged = !_state.ProcessNameProxy.TryGetValue(processName, out var existingNameRule)
                                            || existingNameRule == null
                                            || !IsSameProxyRule(existingNameRule, hostRule, portRule, userRule, passRule);
                                        _state.ProcessNameProxy[processName] = proxyRule;
                                        Logger.Debug($"[IPC] ProcessNameProxy Updated: {processName} -> {hostRule}:{portRule}");
                                    }
                                }
                                catch { }
                            }

                            // An identical PID rule still invalidates the port caches when its
                            // name mirror changed, but it never triggers a policy reload.
                            if (unchanged)
                            {
                                if (processNameChanged)
                                    _state.InvalidatePortCaches();
                                Logger.Debug($"[IPC] PID Rule unchanged: {pidRule} -> {hostRule}:{portRule}");
                                return "OK";
                            }

                            Logger.Info($"[IPC] PID Rule Added: {pidRule} -> {hostRule}:{portRule} (Auth: {!string.IsNullOrEmpty(userRule)})");
                            // 清除端口缓存，确保规则立即生效
                            _state.InvalidatePortCaches();
                            // Additions ask L3RuleStore to reload; the removal commands do not.
                            L3RuleStore.TriggerReload();
                            return "OK";
                        }
                        return "FAIL InvalidParams";

                    case "REMOVE_PID_RULE":
                        // The process name is resolved before any removal. The name entry is then
                        // dropped whenever the name resolves, even if another PID with the same
                        // executable name set it. Removing a PID that has no rule still returns
                        // OK.
                        if (parts.Length > 1 && int.TryParse(parts[1], out int pidToRemoveRule))
                        {
                            // 获取进程名（在字典修改前）
                            var processName = NativeMethods.GetProcessName(pidToRemoveRule);
                            
                            // 移除 PID 规则
                            _state.PidRules.TryRemove(pidToRemoveRule, out _);
                            
                            // 移除 ProcessNameProxy 缓存（解决规则删除后进程仍走代理的问题）
                            if (!string.IsNullOrEmpty(processName))
                            {
                                _state.ProcessNameProxy.TryRemove(processName, out _);
                            }
                            
                            _state.InvalidatePortCaches();
                            Logger.Info($"[IPC] PID Rule Removed: {pidToRemoveRule}");
                            return "OK";
                        }
                        return "FAIL InvalidPID";

                    // === 条码代理命令 ===

                    case "ADD_INSTANCE_RULE":
                        // 格式: ADD_INSTANCE_RULE <条码> <代理IP> <端口> [用户名] [密码]
                        if (parts.Length > 3 && int.TryParse(parts[3], out int instPort))
                        {
                            var instanceId = parts[1];       // 条码
                            var instHost = parts[2];       // 代理IP
                            var instUser = parts.Length > 4 ? parts[4] : null; // 用户名
                            var instPass = parts.Length > 5 ? parts[5] : null;

                            if (_state.PrepareProxyHostAsync != null)
                                await _state.PrepareProxyHostAsync(instHost, token).ConfigureAwait(false);

                            // 条码 -> 代理IP:端口
                            _state.InstanceIdRules[instanceId] = new ProxyRule 
                            { 
                                Host = instHost,           // 代理 IP
                                Port = instPort,          // 端口
                                Username = instUser,
                                Password = instPass 
                            };
                            Logger.Info($"[IPC] InstanceId Rule Added: {instanceId} -> {instHost}:{instPort} (Auth: {!string.IsNullOrEmpty(instUser)})");
                            Logger.Info($"[IPC] Total InstanceId Rules: {_state.InstanceIdRules.Count}");
                            
                            // 调试：打印所有 InstanceIdRules
                            foreach (var kv in _state.InstanceIdRules)
                            {
                                Logger.Debug($"[IPC]   - Instance '{kv.Key}' -> {kv.Value.Host}:{kv.Value.Port}");
                            }
                            
                            _state.InvalidatePortCaches();
                            L3RuleStore.TriggerReload();
                            return "OK";
                        }
                        Logger.Warn($"[IPC] ADD_INSTANCE_RULE failed: Invalid params. Parts={parts.Length}");
                        return "FAIL InvalidParams";

                    case "REMOVE_INSTANCE_RULE":
                        // Returns OK whether or not the id existed.
                        if (parts.Length > 1)
                        {
                            var instToRemove = parts[1];
                            _state.InstanceIdRules.TryRemove(instToRemove, out _);
                            _state.InvalidatePortCaches();
                            Logger.Info($"[IPC] InstanceId Rule Removed: {instToRemove}");
                            return "OK";
                        }
                        return "FAIL InvalidInstanceId";

                    // === 进程名规则命令 ===
                    
                    case "ADD_PID":
                        // Resolves the PID to its current process name and adds a name rule
                        // through RuleManager; the PID itself is not stored.
                        if (parts.Length > 1 && int.TryParse(parts[1], out int pidAdd))
                        {
                            var name = NativeMethods.GetProcessName(pidAdd);
                            if (!string.IsNullOrEmpty(name))
                            {
                                _ruleManager.AddRule(name);
                                _state.InvalidatePortCaches();
                                return "OK";
                            }
                            return "FAIL ProcessNotFound";
                        }
                        return "FAIL InvalidPID";
                        
                    case "ADD_NAME":
                        if (parts.Length > 1)
                        {
                            // Takes everything after the command word instead of parts[1], so a
                            // name with spaces survives. Example: "  ADD_NAME  My App.exe "
                            // becomes "ADD_NAME  My App.exe" after TrimStart, slicing off the 8
                            // characters of "ADD_NAME" leaves "  My App.exe", and Trim gives "My
                            // App.exe".
                            var processName = command.TrimStart()[parts[0].Length..].Trim();
                            if (!string.IsNullOrWhiteSpace(processName))
                            {
                                _ruleManager.AddRule(processName);
                                _state.InvalidatePortCaches();
                                return "OK";
                            }
                        }
                        return "FAIL InvalidName";

                    case "REMOVE_NAME":
                        if (parts.Length > 1)
                        {
                            // Uses the same slicing as ADD_NAME, so names with spaces can be
                            // removed too.
                            var processName = command.TrimStart()[parts[0].Length..].Trim();
                            if (!string.IsNullOrWhiteSpace(processName))
                            {
                                _ruleManager.RemoveRule(processName);
                                _state.InvalidatePortCaches();
                                return "OK";
                            }
                        }
                        return "FAIL InvalidName";
                        
                    case "GET_STATS":
                        // Interlocked.Read gives an untorn 64-bit read of counters that other
                        // threads update. The reply has the download total first, e.g.
                        // "1048576|2048".
                        return $"{Interlocked.Read(ref _state.TotalDownloadBytes)}|{Interlocked.Read(ref _state.TotalUploadBytes)}";
                        
                    case "PING":
                        return "PONG";
                        
                    case "STOP":
                        Logger.Info("[IPC] STOP command received.");
                        // Signals Program.ExitEvent and replies OK without waiting for anything to
                        // shut down.
                        Program.ExitEvent.Set();
                        return "OK";
                        
                    case "GET_RULES":
                        var rules = _ruleManager.GetRules();
                        // Rule names are joined with "|"; with no rules the reply is an empty
                        // line, unlike GET_PID_RULES, which answers "EMPTY".
                        return string.Join("|", rules);
                    
                    case "REMOVE_PID":
                        if (parts.Length > 1 && int.TryParse(parts[1], out int pidRem))
                        {
                            var name = NativeMethods.GetProcessName(pidRem);
                            if (!string.IsNullOrEmpty(name))
                            {
                                _ruleManager.RemoveRule(name);
                                _state.InvalidatePortCaches();
                                return "OK";
                            }
                            return "FAIL ProcessNotFound";
                        }
                        return "FAIL InvalidPID";
                        
                    case "GET_PID_RULES":
                        var sb = new System.Text.StringBuilder();
                        foreach (var kv in _state.PidRules)
                        {
                            // 格式: pid:host:port:username:password|
                            var rule = kv.Value;
                            // Example: PID 4242 mapped to proxyhost:1080 with no credentials
                            // appends "4242:proxyhost:1080::|". The trailing "|" is trimmed below,
                            // and an empty dictionary answers "EMPTY".
                            sb.Append($"{kv.Key}:{rule.Host}:{rule.Port}:{rule.Username ?? ""}:{rule.Password ?? ""}|");
                        }
                        // 移除末尾的 |
                        if (sb.Length > 0) sb.Length--;
                        if (sb.Length == 0) return "EMPTY";
                        return sb.ToString();

                    case "GET_INSTANCE_RULES":
                        var sbInst = new System.Text.StringBuilder();
                        foreach (var kv in _state.InstanceIdRules)
                        {
                            // 格式: instanceId:host:port:username:password|
                            var rule = kv.Value;
                            sbInst.Append($"{kv.Key}:{rule.Host}:{rule.Port}:{rule.Username ?? ""}:{rule.Password ?? ""}|");
                        }
                        if (sbInst.Length > 0) sbInst.Length--;
                        if (sbInst.Length == 0) return "EMPTY";
                        return sbInst.ToString();

                    // 清除端口缓存命令
                    case "CLEAR_PORT_CACHE":
                        // Besides clearing the port caches, this empties ConnectionMap and asks
                        // the listener, if one is set, to close all connections. closed is 0 when
                        // there is no listener.
                        _state.InvalidatePortCaches();
                        _state.ConnectionMap.Clear(); // 清空连接映射表，强制重新判断规则
                        var closed = _state.Listener?.KillAllConnections() ?? 0;  // 强制关闭所有连接
                        Logger.Info($"[IPC] All caches cleared + {closed} active connections killed.");
                        return "OK";

                    // === 配置读写 ===
                    case "GET_CONFIG":
                        // The JSON is Base64-encoded so the reply contains no line breaks and fits
                        // the one-line-per-reply protocol.
                        var currentJson = System.Text.Json.JsonSerializer.Serialize(ProxyConfig.Current);
                        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(currentJson));

                    // Expects the same Base64 JSON that GET_CONFIG produces, as a single token.
                    // Bad Base64 or JSON answers "FAIL <message>", and a JSON literal null falls
                    // through to "FAIL InvalidData". The relative path "config.json" resolves
                    // against the process's current directory.
                    case "SET_CONFIG":
                        if (parts.Length > 1)
                        {
                            try 
                            {
                                var b64 = parts[1];
                                var bytes = Convert.FromBase64String(b64);
                                var jsonStr = System.Text.Encoding.UTF8.GetString(bytes);
                                
                                var newConfig = System.Text.Json.JsonSerializer.Deserialize<ProxyConfig>(jsonStr);
                                if (newConfig != null)
                                {
                                    if (_state.PrepareProxyHostAsync != null)
                                        await _state.PrepareProxyHostAsync(newConfig.ProxyHost, token).ConfigureAwait(false);

                                    // 自动保存到 config.json，防止重启丢失
                                    newConfig.Save("config.json");
                                    
                                    // 强制刷新缓存，立即生效
                                    _state.InvalidatePortCaches();
                                    
                                    return "OK";
                                }
                            }
                            catch (Exception ex)
                            {
                                return "FAIL " + ex.Message;
                            }
                        }
                        return "FAIL InvalidData";

                    case "BLOCK_DIRECT":
                        if (parts.Length > 1)
                        {
                            // Any argument other than ON, compared case-insensitively, turns the
                            // flag off; e.g. "BLOCK_DIRECT yes" sets false. No caches are cleared
                            // here.
                            var val = parts[1].Equals("ON", StringComparison.OrdinalIgnoreCase);
                            _state.BlockDirectConnect = val;
                            Logger.Info($"[IPC] BlockDirectConnect = {val}");
                            return "OK";
                        }
                        return "FAIL InvalidParams";

                    case "GLOBAL_PROXY":
                        if (parts.Length > 1)
                        {
                            // Uses the same ON test as BLOCK_DIRECT. Cached routes, the connection
                            // map and open connections are all cleared, so existing traffic is
                            // re-decided under the new setting.
                            var val = parts[1].Equals("ON", StringComparison.OrdinalIgnoreCase);
                            _state.GlobalProxyEnabled = val;
                            // 切换全局代理时，清除所有路由缓存和连接映射表
                            // 否则之前缓存的路由决策会被继续使用，导致切换不生效
                            _state.InvalidatePortCaches();
                            _state.ConnectionMap.Clear();
                            // 强制关闭现有连接，让客户端用新规则重新建链。
                            var closedConnections = _state.Listener?.KillAllConnections() ?? 0;
                            Logger.Info($"[IPC] GlobalProxyEnabled = {val}; reason={(val ? "GLOBAL_PROXY_ON" : "GLOBAL_PROXY_OFF")}; cleared caches; closed={closedConnections}");
                            return "OK";
                        }
                        return "FAIL InvalidParams";

                    case "GET_POLICY_VERSION":
                        return L3RuleStore.GetVersionInfo();

                    case "RELOAD_POLICY":
                        L3RuleStore.TriggerReload();
                        return "OK";

                    // Unknown command words answer "UNKNOWN" rather than an error.
                    default:
                        return "UNKNOWN";
                }
            }
            catch (Exception ex)
            {
                return "ERROR " + ex.Message;
            }
        }
    }
}
