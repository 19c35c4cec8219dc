/*
 * Keeps the running-process list in step with a local proxy engine that is reached by text
 * commands over IPC. Each call to RefreshProcessesAsync scans processes, reads the engine's app
 * and PID rules, and assigns proxies to emulator instances and to matched apps, handing out stored
 * assignments or round-robin picks. It then sends only the PID and instance rules that changed and
 * starts exit-IP lookups for the display. Last, it groups the processes for the UI and updates the
 * app library. Shared dictionaries remember what was already sent and looked up, so repeated 1.5 s
 * refreshes stay quiet until ForceRefreshIp or ClearIpCache resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MProcessClient.Models;

namespace MProcessClient.Services;

public class ProcessSyncService
{
    private readonly IpcService _ipcService;
    private readonly ProcessScanner _scanner;
    private readonly IpCheckerService _ipChecker;

    // ——强制刷新标志：确保在 Dispatcher 清空 DisplayProxyInfo 之后再重新填充的计数器（自动减一）——
    private volatile int _forceIpRefreshCycles;
    
    // 自动分配代理时的轮询指针
    private int _autoAssignIndex = 0;

    /// <summary>当前在线进程全量数据（供模拟器页等使用）。</summary>
    public List<RunningProcess> AllProcesses { get; private set; } = new();
    public event Action<string>? StatusMessageChanged;
    public event Action<string>? LogMessage;

    /// <summary>
    /// Maps a proxy display key ("host:port" or "user@host:port") to the exit-IP text from a
    /// successful lookup.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _ipCache = new();
    /// <summary>
    /// Maps a proxy display key to the UTC time before which a failed lookup is not retried. It is
    /// set to 30 seconds after the failure.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _ipRetryNotBefore = new();
    /// <summary>
    /// Maps each PID to the rule key last sent or confirmed for it. This stops the same
    /// ADD_PID_RULE being sent on every refresh, and it decides whether REMOVE_PID_RULE is needed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _sentPidRules = new();
    /// <summary>
    /// Maps an instance id to its last sent "host:port:user:pass" string, so ADD_INSTANCE_RULE and
    /// CLEAR_PORT_CACHE go out only when the assignment changes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _sentInstanceRules = new();

    // 已手动停止的 PID 临时排除集合（避免 ShowBackground 模式下被下一次轮询重新拾取）
    private readonly HashSet<int> _removedPids = new();

    public ProcessSyncService(IpcService ipcService, ProcessScanner scanner, IpCheckerService ipChecker)
    {
        _ipcService = ipcService;
        _scanner = scanner;
        _ipChecker = ipChecker;
    }

    /// <summary>
    /// Builds the dedupe key for one PID rule. A null user or password becomes an empty string, so
    /// (42, "h", "1080", null, null) gives "42|h|1080||".
    /// </summary>
    private static string BuildProxyRuleKey(int pid, string host, string port, string? user, string? pass)
    {
        return $"{pid}|{host}|{port}|{user ?? ""}|{pass ?? ""}";
    }

    /// <summary>
    /// Tells whether the engine already reports this exact rule for the PID. It rebuilds the
    /// endpoint in the same "user@host:port" or "host:port" form used when GET_PID_RULES is parsed.
    /// The endpoint is compared case-insensitively, and the user and password ordinally.
    /// </summary>
    private static bool IsPidRuleCurrent(
        Dictionary<int, (string EndpointKey, string ActualUser, string ActualPass)> pidToProxy,
        int pid,
        string host,
        string port,
        string? user,
        string? pass)
    {
        if (!pidToProxy.TryGetValue(pid, out var current))
        {
            return false;
        }

        var desiredUser = user ?? "";
        var desiredPass = pass ?? "";
        var desiredEndpoint = string.IsNullOrEmpty(desiredUser) ? $"{host}:{port}" : $"{desiredUser}@{host}:{port}";

        return string.Equals(current.EndpointKey, desiredEndpoint, StringComparison.OrdinalIgnoreCase)
            && string.Equals(current.ActualUser ?? "", desiredUser, StringComparison.Ordinal)
            && string.Equals(current.ActualPass ?? "", desiredPass, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sends ADD_PID_RULE only when the engine does not already hold the rule and the same key was
    /// not sent before. The key is recorded in both cases, so a lagging GET_PID_RULES reply does
    /// not cause a resend every cycle.
    /// </summary>
    private async Task SendPidRuleIfChangedAsync(
        Dictionary<int, (string EndpointKey, string ActualUser, string ActualPass)> pidToProxy,
        int pid,
        string host,
        int port,
        string? user,
        string? pass,
        string reason)
    {
        var portStr = port.ToString();
        var ruleKey = BuildProxyRuleKey(pid, host, portStr, user, pass);

        // If the engine already matches, the key is recorded so that a later change is still
        // detected against the right baseline.
        if (IsPidRuleCurrent(pidToProxy, pid, host, portStr, user, pass))
        {
            _sentPidRules[pid] = ruleKey;
            return;
        }

        if (_sentPidRules.TryGetValue(pid, out var lastSent) && lastSent == ruleKey)
        {
            return;
        }

        Log($"[Auto] Sync PID rule ({reason}): PID={pid} -> {host}:{port}");
        var pidCmd = $"ADD_PID_RULE {pid} {host} {port}";
        // Credentials are added only when a user is set. The password then follows it as a
        // separate token.
        if (!string.IsNullOrEmpty(user)) pidCmd += $" {user} {pass}";
        await _ipcService.SendCommandAsync(pidCmd);
        _sentPidRules[pid] = ruleKey;
    }

    /// <summary>
    /// 周期性刷新：每轮先等待 1.5s，再调用 refreshAction（例如 MainWindow.RefreshProcessList）。
    /// </summary>
    public async Task AutoRefreshLoopAsync(Func<Task> refreshAction)
    {
        // Loops until the process ends. An exception from refreshAction escapes and ends the loop,
        // because it is not caught here.
        while (true)
        {
            await Task.Delay(1500);
            await refreshAction();
        }
    }

    public async Task<RefreshResult> RefreshProcessesAsync(EngineService engine, ObservableCollection<ProxyConfig>? availableProxies, ObservableCollection<ApplicationItem> processLibrary, bool isExiting)
    {
        // During shutdown an empty result is returned, before any scan or IPC traffic.
        if (isExiting) return new RefreshResult();

        // Both the bare and the ".exe" forms are listed, because scanned names may come in either
        // form. The comparer ignores case.
        var ignoredProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "crashpad_handler", "crashpad_handler.exe",
            "MuMuManager.exe",
            "MuMuNxMain", "MuMuNxMain.exe",
            "adb", "adb.exe",
            "conhost", "conhost.exe",
            "svchost", "svchost.exe"
        };

        // 1. 扫描进程
        var processes = await _scanner.ScanAsync();

        // 过滤系统噪音进程
        var acceleratedProcesses = processes.Where(p => {
            if (ignoredProcesses.Contains(p.Name)) return false;
            // 已手动停止的 PID 在 ShowBackground 模式下不再重新出现
            lock (_removedPids) if (_removedPids.Contains(p.Id)) return false;
            return true;
        }).ToList();

        // 检查 IPC 状态
        var pingResp = await _ipcService.SendCommandAsync("PING");
        // The engine counts as running only when it answers PING with PONG. Any other reply, such
        // as an error or timeout text, marks it stopped for this cycle.
        bool proxyRunning = string.Equals(pingResp, "PONG", StringComparison.OrdinalIgnoreCase);

        // 获取规则（活跃进程名 + PID→代理映射）
        // 注意：GET_RULES 会在切换代理的极短空窗期返回空集合。
        // 因此这里只信任明确返回的有效规则响应；为空/错误/超时一律视为“本轮无法确认”。
        var acceleratedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rulesResponse = await _ipcService.SendCommandAsync("GET_RULES");
        // Any reply that is empty or starts with a known failure prefix leaves acceleratedApps
        // empty. The code treats that as not confirmable for this round.
        if (!string.IsNullOrEmpty(rulesResponse)
            && !rulesResponse.StartsWith("ERROR")
            && !rulesResponse.StartsWith("NO_RESPONSE")
            && !rulesResponse.StartsWith("TIMEOUT"))
        {
            // The reply is a '|'-separated list of app names. Blank entries are dropped and the
            // rest are trimmed.
            var rules = rulesResponse.Split('|');
            foreach (var r in rules)
            {
                if (!string.IsNullOrWhiteSpace(r))
                {
                    acceleratedApps.Add(r.Trim());
                }
            }
        }
        engine.SetProxyRunning(proxyRunning);

        // The reply holds '|'-separated entries of the form pid:host:port[:user[:pass]]. For
        // example, "42:proxyhost:1080:u:p" becomes pidToProxy[42] = ("u@proxyhost:1080", "u",
        // "p"). Entries with fewer than three fields or a non-numeric PID are skipped.
        var pidRulesResponse = await _ipcService.SendCommandAsync("GET_PID_RULES");
        Log($"[GET_PID_RULES] Response received ({pidRulesResponse?.Length ?? 0} chars)");
        var pidToProxy = new Dictionary<int, (string EndpointKey, string ActualUser, string ActualPass)>();
        if (!string.IsNullOrEmpty(pidRulesResponse) &&
            !pidRulesResponse.StartsWith("ERROR") &&
            !pidRulesResponse.StartsWith("EMPTY") &&
            !pidRulesResponse.StartsWith("UNKNOWN"))
        {
            var parts = pidRulesResponse.Split('|');
            foreach (var p in parts)
            {
                var kv = p.Split(':');
                if (kv.Length >= 3 && int.TryParse(kv[0], out int pid))
                {
                    string host = kv[1];
                    string port = kv[2];

                    string user = kv.Length > 3 ? kv[3] : "";
                    string pass = kv.Length > 4 ? kv[4] : "";
                    string displayKey = string.IsNullOrEmpty(user) ? $"{host}:{port}" : $"{user}@{host}:{port}";
                    pidToProxy[pid] = (displayKey, user, pass);
                }
            }
        }

        // 用于标记已经处理过（被规则覆盖）的进程 ID，防止被实例级/全局规则覆盖
        var processedPids = new HashSet<int>();

        // 记录哪些实例/代理是首次被赋予进程（用于发送规则）
        var newInstances = new HashSet<string>();

        // 先为带有实例标记但还没有代理规则的进程处理
        foreach (var p in acceleratedProcesses)
        {
            // Only processes with an instance id are handled in this pass. Processes without one
            // go to the app-rule pass below.
            if (string.IsNullOrEmpty(p.InstanceId)) continue;

            var instAssignment = ProxyAssignmentStore.Instance.GetAssignment(p.InstanceId);
            
            // 如果没有找到配置，且是首次发现该实例且引擎已启动，则自动分配代理
            if (instAssignment == null && availableProxies != null && availableProxies.Count > 0 && proxyRunning)
            {
                // Auto-assignment needs three things: no stored assignment, at least one available
                // proxy, and a running engine. Reading the assignment back from the store picks up
                // the stored form of the proxy.
                var autoProxy = availableProxies[_autoAssignIndex % availableProxies.Count];
                _autoAssignIndex++;
                ProxyAssignmentStore.Instance.SetAssignment(p.InstanceId, autoProxy);
                Log($"[Auto-Assign] 新实例 {p.InstanceId} 自动分配代理: {autoProxy.DisplayName}");
                SetStatus($"已自动为 {p.InstanceId} 分配代理: {autoProxy.DisplayName}");
                // 重新取值以获取带有连接端口的代理配置
                instAssignment = ProxyAssignmentStore.Instance.GetAssignment(p.InstanceId);
            }

            if (instAssignment != null)
            {
                var assignment = $"{instAssignment.Host}:{instAssignment.Port}";
                var hostPort = string.IsNullOrEmpty(instAssignment.Username) 
                    ? assignment 
                    : $"{instAssignment.Username}@{instAssignment.Host}:{instAssignment.Port}";

                // 如果规则未发送过，也可能是重启后首次发现（或引擎刚启动）
                if (!newInstances.Contains(p.InstanceId))
                {
                    var instKey = $"{instAssignment.Host}:{instAssignment.Port}:{instAssignment.Username}:{instAssignment.Password}";
                    // When there is no earlier record, lastSentKey stays null, so the log shows
                    // "(新建)". A different key logs "变更" instead.
                    if (!_sentInstanceRules.TryGetValue(p.InstanceId, out var lastSentKey) || lastSentKey != instKey)
                    {
                        Log($"[Auto] 实例 {p.InstanceId} 代理规则{(lastSentKey == null ? "(新建)" : "变更")} -> {hostPort}，追发规则并清空缓存");
                        // 注入该实例的实际网络代理规则
                        var instCmd = $"ADD_INSTANCE_RULE {p.InstanceId} {instAssignment.Host} {instAssignment.Port} {instAssignment.Username} {instAssignment.Password}";
                        await _ipcService.SendCommandAsync(instCmd);

                        // 清空底层端口缓存，强制让持久连接能够穿透并重新走代理链路
                        await _ipcService.SendCommandAsync("CLEAR_PORT_CACHE"); 
                        _sentInstanceRules[p.InstanceId] = instKey;
                    }
                    newInstances.Add(p.InstanceId);
                }

                // 遍历该实例下的所有进程（主进程 + 挂靠的子进程）
                var allChildPids = new List<int> { p.Id };
                allChildPids.AddRange(p.ExtraPids);

                foreach (var pid in allChildPids)
                {
                    processedPids.Add(pid);
                    await SendPidRuleIfChangedAsync(pidToProxy, pid, instAssignment.Host, instAssignment.Port, instAssignment.Username, instAssignment.Password, $"instance:{p.InstanceId}");
                }

                p.AssignedProxyInfo = hostPort;
                p.AssignedProxyUser = instAssignment.Username;
                p.AssignedProxyPass = instAssignment.Password;
                p.IsAccelerated = true;
                // This turns a null display text into an empty string. A non-empty text from an
                // earlier step is kept.
                if (string.IsNullOrEmpty(p.DisplayProxyInfo)) p.DisplayProxyInfo = "";
            }
        }

        // 关联具有真实代理规则的进程
        foreach (var p in acceleratedProcesses)
        {
            // Skips PIDs handled by the instance pass and any process with an instance id, even
            // one that had no assignment.
            if (processedPids.Contains(p.Id) || !string.IsNullOrEmpty(p.InstanceId)) continue;
            var nameNoExt = p.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p.Name.Substring(0, p.Name.Length - 4) : p.Name;

            // A process matches an app rule by its name as scanned, by the name without ".exe", or
            // by the name with ".exe" added. So "game.exe" matches a rule "game".
            if (acceleratedApps.Contains(p.Name) || acceleratedApps.Contains(nameNoExt) || acceleratedApps.Contains($"{p.Name}.exe"))
            {
                // App assignments are stored under "proc:" plus the process name, which keeps them
                // apart from instance ids in the same store.
                var procKey = $"proc:{p.Name}";
                var appAssignment = ProxyAssignmentStore.Instance.GetAssignment(procKey);

                // 如果没有找到配置，且是首次发现该进程且引擎已启动，则自动分配代理
                if (appAssignment == null && availableProxies != null && availableProxies.Count > 0 && proxyRunning)
                {
                    var autoProxy = availableProxies[_autoAssignIndex % availableProxies.Count];
                    _autoAssignIndex++;
                    ProxyAssignmentStore.Instance.SetAssignment(procKey, autoProxy);
                    Log($"[Auto-Assign] 新应用 {p.Name} 自动分配代理: {autoProxy.DisplayName}");
                    appAssignment = ProxyAssignmentStore.Instance.GetAssignment(procKey);
                }

                if (appAssignment != null)
                {
                    string hostPort;
                    if (string.IsNullOrEmpty(appAssignment.Username)) {
                        hostPort = $"{appAssignment.Host}:{appAssignment.Port}";
                    } else {
                        hostPort = $"{appAssignment.Username}@{appAssignment.Host}:{appAssignment.Port}";
                    }

                    await SendPidRuleIfChangedAsync(pidToProxy, p.Id, appAssignment.Host, appAssignment.Port, appAssignment.Username, appAssignment.Password, $"process:{p.Name}");

                    p.AssignedProxyInfo = hostPort;
                    p.AssignedProxyUser = appAssignment.Username;
                    p.AssignedProxyPass = appAssignment.Password;
                    p.IsAccelerated = true;
                    if (string.IsNullOrEmpty(p.DisplayProxyInfo)) p.DisplayProxyInfo = "";
                    // PID_RULE 已下发后，必须在本轮记入 processedPids，
                    // 否则后续按引擎返回规则的处理会覆盖精确分配。
                    processedPids.Add(p.Id);
                }
            }
        }

        // 更新所有进程的代理状态
        foreach (var p in acceleratedProcesses)
        {
            // When a process got no exact assignment this round, the engine's own PID rule wins.
            // Changing the endpoint clears the display fields, so the exit IP is looked up again.
            if (pidToProxy.TryGetValue(p.Id, out var pr))
            {
                // 未被精确分配的进程以引擎返回的 PID 规则为准
                if (!processedPids.Contains(p.Id) && pr.EndpointKey != p.AssignedProxyInfo)
                {
                    p.AssignedProxyInfo = pr.EndpointKey;
                    p.AssignedProxyUser = pr.ActualUser;
                    p.AssignedProxyPass = pr.ActualPass;
                    p.DisplayLocation = "";
                    p.DisplayProxyInfo = "";
                }
            }

            var nameNoExt = p.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p.Name.Substring(0, p.Name.Length - 4) : p.Name;
            bool inLibrary = acceleratedApps.Contains(p.Name) || acceleratedApps.Contains(nameNoExt) || acceleratedApps.Contains($"{p.Name}.exe");
            // A main window title with the "窗口:" prefix marks the process as an emulator window.
            // It is then treated as accelerated even when no rule names it.
            bool isEmulator = !string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.StartsWith("窗口:");

            if (inLibrary || isEmulator || p.IsAccelerated)
            {
                {
                    p.IsAccelerated = true;

                    // 如果 AssignedProxyInfo 为空，但属于需要加速的进程类型，可以在这里兜底设置 AssignedProxyInfo
                    // 以避免进程实际还在用代理，但刚启动还没分配 AssignedProxyInfo 导致后续流程取不到值返回“无启用代理”
                    var prInfo = p.AssignedProxyInfo;
                    // The fallback applies only to processes without an instance id. The engine's
                    // loaded proxy comes first; when its host is empty, the first available proxy
                    // is used instead.
                    if (string.IsNullOrEmpty(prInfo) && string.IsNullOrEmpty(p.InstanceId) && availableProxies != null && availableProxies.Count > 0)
                    {
                        // 尝试使用引擎默认代理或第一个代理进行兜底，避免界面空白
                        var fallbackHost = engine.LoadedConfig?.ProxyHost ?? "";
                        var fallbackPort = engine.LoadedConfig?.ProxyPort ?? 0;
                        var fallbackUser = engine.LoadedConfig?.ProxyUser ?? "";
                        var fallbackPass = engine.LoadedConfig?.ProxyPass ?? "";
                        if (string.IsNullOrEmpty(fallbackHost))
                        {
                            var firstProxy = availableProxies[0];
                            fallbackHost = firstProxy.ProxyHost;
                            fallbackPort = firstProxy.ProxyPort;
                            fallbackUser = firstProxy.ProxyUser ?? "";
                            fallbackPass = firstProxy.ProxyPass ?? "";
                        }
                        if (!string.IsNullOrEmpty(fallbackHost))
                        {
                            prInfo = string.IsNullOrEmpty(fallbackUser)
                                ? $"{fallbackHost}:{fallbackPort}"
                                : $"{fallbackUser}@{fallbackHost}:{fallbackPort}";
                            p.AssignedProxyInfo = prInfo;
                            p.AssignedProxyUser = fallbackUser;
                            p.AssignedProxyPass = fallbackPass;
                        }
                    }

                    // 非强制刷新周期内，沿用上一轮同一进程、同一代理的显示结果，避免状态"闪烁"
                    // Only a finished lookup (its result is in _ipCache) is carried over. A pending or
                    // failed one is not, so the lookup below runs again for this object.
                    if (_forceIpRefreshCycles <= 0)
                    {
                        var previous = AllProcesses?.FirstOrDefault(x => x.Id == p.Id);
                        // Four things are needed to keep the earlier text: same PID, same assigned
                        // endpoint, non-empty earlier text, and a cached result for the endpoint.
                        if (previous != null && previous.AssignedProxyInfo == p.AssignedProxyInfo && !string.IsNullOrEmpty(previous.DisplayProxyInfo) &&
                            _ipCache.ContainsKey(prInfo ?? ""))
                        {
                            p.DisplayProxyInfo = previous.DisplayProxyInfo;
                            p.DisplayLocation = previous.DisplayLocation;
                        }
                    }

                    // prInfo must contain a host before the colon, so ":1080" or a value without a
                    // colon counts as not configured.
                    if (!string.IsNullOrEmpty(prInfo) && prInfo.Contains(":") && !prInfo.StartsWith(":"))
                    {
                        if (string.IsNullOrEmpty(p.DisplayProxyInfo))
                        {
                            // During forced cycles the cache is skipped, and control goes on to
                            // the retry check and a fresh lookup.
                            if (_forceIpRefreshCycles <= 0 && _ipCache.TryGetValue(prInfo, out string? cachedInfo))
                            {
                                p.DisplayProxyInfo = cachedInfo;
                            }
                            else
                            {
                                // Within 30 seconds of a failed lookup for this endpoint, a wait
                                // message is shown and no new lookup is started.
                                if (_ipRetryNotBefore.TryGetValue(prInfo, out var retryAt) && retryAt > DateTime.UtcNow)
                                {
                                    p.DisplayProxyInfo = "代理出口查询稍后重试";
                                }
                                else
                                {
                                    p.DisplayProxyInfo = "正在查询...";
                                    Log($"[Refresh] 发起查询: {p.Name} ({p.Id}) Proxy={prInfo} Cycle={_forceIpRefreshCycles}");
                                    // The lookup is started without being awaited. It writes its
                                    // result straight into p.DisplayProxyInfo when it finishes,
                                    // and it catches its own exceptions.
                                    _ = FetchRealIpForProxy(prInfo, p, engine, availableProxies);
                                }
                            }
                        }
                    }
                    else
                    {
                        var isInstance = !string.IsNullOrEmpty(p.InstanceId);
                        p.DisplayProxyInfo = isInstance ? "(请在批量分配中配置)" : "(未配置代理)";
                    }
                }
            }

            // 同步该进程及其子进程的 PID 规则
            var childPids = new List<int> { p.Id };
            // ExtraPids is null-checked here before its children are added.
            if (p.ExtraPids != null) childPids.AddRange(p.ExtraPids);

            var assignedProxyInfo = p.AssignedProxyInfo ?? "";
            // 已分配代理的进程下发 PID 规则，否则撤销此前下发过的规则
            bool hasAnyAssignment = p.IsAccelerated && !string.IsNullOrEmpty(assignedProxyInfo);
            foreach (var pid in childPids)
            {
                // PIDs already synced by the instance or app passes are skipped, so each PID gets
                // at most one rule decision per refresh.
                if (processedPids.Contains(pid)) continue;

                if (hasAnyAssignment)
                {
                    // Without a colon no port can be parsed, so no rule is sent. Any earlier rule
                    // for the PID is also left in place.
                    if (!assignedProxyInfo.Contains(":")) continue;

                    var proxyPart = assignedProxyInfo;
                    // Removes a "user@" prefix, so "u@proxyhost:1080" gives host "proxyhost" and
                    // port "1080". The credentials come from the separate AssignedProxyUser and
                    // AssignedProxyPass fields.
                    if (proxyPart.Contains('@')) proxyPart = proxyPart.Substring(proxyPart.IndexOf('@') + 1);
                    var segments = proxyPart.Split(':');
                    if (segments.Length >= 2)
                    {
                        var host = segments[0];
                        var port = segments[1];
                        var user = p.AssignedProxyUser ?? "";
                        var pass = p.AssignedProxyPass ?? "";
                        var ruleKey = BuildProxyRuleKey(pid, host, port, user, pass);

                        if (IsPidRuleCurrent(pidToProxy, pid, host, port, user, pass))
                        {
                            _sentPidRules[pid] = ruleKey;
                            continue;
                        }

                        if (_sentPidRules.TryGetValue(pid, out var last) && last == ruleKey) continue;

                        var pidCmd = $"ADD_PID_RULE {pid} {host} {port}";
                        if (!string.IsNullOrEmpty(user)) pidCmd += $" {user} {pass}";
                        await _ipcService.SendCommandAsync(pidCmd);
                        _sentPidRules[pid] = ruleKey;
                    }
                }
                else
                {
                    // 当进程不再需要代理时，发送 REMOVE_PID_RULE
                    if (!_sentPidRules.ContainsKey(pid)) continue;
                    await _ipcService.SendCommandAsync($"REMOVE_PID_RULE {pid}");
                    _sentPidRules.TryRemove(pid, out _);
                }
            }
        }

        // 2. 将计算后的数据交还主线程
        var groups = acceleratedProcesses.Where(p => p.IsAccelerated || !string.IsNullOrEmpty(p.InstanceId)).GroupBy(p =>
        {
            if (!string.IsNullOrEmpty(p.InstanceId)) return p.InstanceId;
            if (!string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.StartsWith("窗口:")) return $"{p.Name}_{p.Id}";
            return p.Name;
        }).Select(g =>
        {
            // false sorts before true, so a foreground process is picked first. Among those, one
            // with a window title is preferred.
            var representative = g.OrderBy(x => x.IsBackground).ThenByDescending(x => !string.IsNullOrEmpty(x.MainWindowTitle)).First();

            string? emulatorName = EmulatorHelper.GetEmulatorDisplayName(g, representative.InstanceId);
            // emulatorName 是实例名 (DisplayName) 而非 InstanceId; 此处折叠使用实例名
            string displayName = !string.IsNullOrEmpty(emulatorName) ? emulatorName : (representative.DisplayName);

            // 构建 Children: 加入 ExtraPids 对应的后台进程
            var children = new List<RunningProcess>(g.ToList());
            foreach (var p in g)
            {
                foreach (var extraPid in p.ExtraPids)
                {
                    // 避免与已列入主进程重复
                    if (!children.Any(c => c.Id == extraPid))
                    {
                        string extraName = "(后台进程)";
                        // If the PID has exited or cannot be opened, the lookup fails and the
                        // placeholder name "(后台进程)" is kept.
                        try { extraName = System.Diagnostics.Process.GetProcessById(extraPid).ProcessName; } catch { }
                        children.Add(new RunningProcess
                        {
                            Id = extraPid,
                            Name = extraName,
                            MainWindowTitle = "",
                            FullPath = "",
                            IsBackground = true,
                            InstanceId = representative.InstanceId
                        });
                    }
                }
            }

            return new ProcessGroup
            {
                GroupKey = g.Key,
                DisplayName = displayName,
                Representative = representative,
                Children = new ObservableCollection<RunningProcess>(children)
            };
        }).ToList();

        // Saved as the previous list for the next refresh's display carry-over and for
        // ForceRefreshIp.
        AllProcesses = acceleratedProcesses;

        // Lowered only after the whole pass has used the current value. A force therefore affects
        // exactly the next three refreshes.
        if (_forceIpRefreshCycles > 0) _forceIpRefreshCycles--;

        // 3. 刷新应用库状态
        foreach (var libItem in processLibrary)
        {
            var libNameNoExt = libItem.ProcessName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? libItem.ProcessName.Substring(0, libItem.ProcessName.Length - 4)
                : libItem.ProcessName;
            bool isInRules = acceleratedApps.Contains(libItem.ProcessName)
                          || acceleratedApps.Contains(libNameNoExt)
                          || acceleratedApps.Contains($"{libItem.ProcessName}.exe");
            // IsAccelerating and IsSelected mirror whether the engine's app rules name this item,
            // using the same three-form name match as the process passes.
            libItem.IsAccelerating = isInRules;
            libItem.IsSelected = isInRules;

            if (acceleratedProcesses.Any(p =>
                    p.Name.Equals(libItem.ProcessName, StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Equals(libNameNoExt, StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Equals($"{libItem.ProcessName}.exe", StringComparison.OrdinalIgnoreCase)))
            {
                // A running match sets Running unless the item is Invalid. Without a match it
                // becomes Stopped, unless it is already Stopped or NotFound, so NotFound is kept.
                if (libItem.Status != AppStatus.Invalid)
                    libItem.Status = AppStatus.Running;
            }
            else if (libItem.Status != AppStatus.Stopped && libItem.Status != AppStatus.NotFound)
            {
                libItem.Status = AppStatus.Stopped;
            }
        }

        SetStatus($"发现 {acceleratedProcesses.Count} 个进程。");

        return new RefreshResult
        {
            ProcessList = acceleratedProcesses,
            Groups = groups,
            AcceleratedApps = acceleratedApps
        };
    }

    /// <summary>
    /// Finds the exit IP behind one proxy endpoint and writes it into p.DisplayProxyInfo. Results
    /// are cached per proxyKey, and failures block retries for 30 seconds. This method is started
    /// without being awaited, so every failure is caught here and shown as text.
    /// </summary>
    public async Task FetchRealIpForProxy(string proxyKey, RunningProcess p, EngineService engine, ObservableCollection<ProxyConfig>? availableProxies)
    {
        string host = "";
        int port = 0;
        string user = "";
        string pass = "";
        try
        {
            user = p.AssignedProxyUser;
            pass = p.AssignedProxyPass;

            var proxyPart = proxyKey;
            if (proxyKey.Contains('@'))
            {
                int atIndex = proxyKey.IndexOf('@');
                proxyPart = proxyKey.Substring(atIndex + 1);
            }

            var parts = proxyPart.Split(':');
            // Exactly two parts are expected after any "user@" prefix is removed. Anything else
            // leaves host empty, and the method returns early.
            if (parts.Length == 2)
            {
                host = parts[0];
                if (int.TryParse(parts[1], out int parsedPort))
                {
                    port = parsedPort;
                }
            }

            // When the process carries no user, credentials are taken from the engine's loaded
            // config if host and port match it. Otherwise they come from the first available proxy
            // with the same host and port and a non-empty user.
            if (string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(host))
            {
                if (engine.LoadedConfig is not null && host == engine.LoadedConfig.ProxyHost && port == engine.LoadedConfig.ProxyPort)
                {
                    user = engine.LoadedConfig.ProxyUser;
                    pass = engine.LoadedConfig.ProxyPass;
                }
                if (string.IsNullOrEmpty(user) && availableProxies is not null)
                {
                    var match = availableProxies.FirstOrDefault(x => x.ProxyHost == host && x.ProxyPort == port && !string.IsNullOrEmpty(x.ProxyUser));
                    if (match is not null)
                    {
                        user = match.ProxyUser;
                        pass = match.ProxyPass;
                    }
                }
            }

            if (string.IsNullOrEmpty(host) || port == 0)
            {
                // An endpoint that cannot be parsed leaves the display text as the caller set it,
                // and no retry delay is recorded.
                return;
            }

            // Another lookup for the same endpoint may have finished already, in which case its
            // cached text is used.
            if (_ipCache.TryGetValue(proxyKey, out var cachedIp))
            {
                p.DisplayProxyInfo = cachedIp;
                return;
            }

            Log($"[FetchRealIp] Start: {host}:{port} User={user}");
            var checkResult = await _ipChecker.CheckIpResultAsync(host, port, user, pass);

            if (checkResult.Success && !string.IsNullOrEmpty(checkResult.DisplayText))
            {
                Log($"[FetchRealIp] Success: {checkResult.DisplayText}");
                _ipCache[proxyKey] = checkResult.DisplayText;
                _ipRetryNotBefore.TryRemove(proxyKey, out _);
                p.DisplayProxyInfo = checkResult.DisplayText;
            }
            else
            {
                // The failure is recorded, so refreshes in the next 30 seconds show the wait
                // message instead of querying again.
                _ipRetryNotBefore[proxyKey] = DateTime.UtcNow.AddSeconds(30);
                var displayError = string.IsNullOrWhiteSpace(checkResult.DisplayText)
                    ? "查询失败"
                    : checkResult.DisplayText;
                Log($"[FetchRealIp] Failed: Proxy={proxyKey} Display={displayError} Detail={checkResult.ErrorMessage}");
                p.DisplayProxyInfo = displayError;
            }
        }
        catch (Exception ex)
        {
            _ipRetryNotBefore[proxyKey] = DateTime.UtcNow.AddSeconds(30);
            Log($"[FetchRealIp] Exception: Proxy={proxyKey} Detail={ex}");
            p.DisplayProxyInfo = "查询失败";
        }
    }

    /// <summary>
    /// Clears the lookup caches and the sent-rule records, so the next refresh sends every PID and
    /// instance rule again and looks up every exit IP again. It also starts three forced cycles. It
    /// uses Application.Current.Dispatcher, so a WPF application must be running.
    /// </summary>
    public void ForceRefreshIp()
    {
        _ipCache.Clear();  // 必须清空 — 否则 FetchRealIpForProxy 会命中旧缓存
        _ipRetryNotBefore.Clear();
        _sentPidRules.Clear();     // 让 ADD_PID_RULE/ADD_INSTANCE_RULE 重发
        _sentInstanceRules.Clear();
        _forceIpRefreshCycles = 3;  // 3 次轮询周期，跳过 UI 缓存覆盖，强制从头判断
        // 强制把当前在线进程的旧 DisplayProxyInfo 同步清空，确保 UI 立刻消除过期的代理出口显示
        Log("[ForceRefreshIp] 触发强制刷新, Cycles=3");
        // Invoke runs the clear on the UI thread and waits for it, so the display is empty before
        // this method returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (AllProcesses != null)
            {
                foreach (var p in AllProcesses)
                {
                    p.DisplayProxyInfo = "";
                }
            }
        });
    }
    /// <summary>
    /// Unlike ForceRefreshIp, this resets only the exit-IP results and the retry delays. The
    /// sent-rule records and the forced-cycle count are left as they are.
    /// </summary>
    public void ClearIpCache()
    {
        _ipCache.Clear();
        _ipRetryNotBefore.Clear();
    }

    /// <summary>
    /// 移除进程组：结束组内所有进程、通知引擎清理规则，并从列表移除该组。
    /// </summary>
    /// <param name="targetProcess">进程组的代表进程 (Representative) 或任意可能代表目标的进程</param>
    /// <param name="processGroups">引用列表，移除操作直接作用于此</param>
    public async Task RemoveProcessAsync(RunningProcess targetProcess, ObservableCollection<ProcessGroup> processGroups)
    {
        // Kills every process in the group that holds targetProcess, as representative or as a
        // child, and tells the engine to drop each PID. If no group matches, only targetProcess
        // itself is stopped.
        if (targetProcess == null) return;

        var groupToRemove = processGroups.FirstOrDefault(g =>
            g.Representative.Id == targetProcess.Id ||
            g.Children.Any(c => c.Id == targetProcess.Id));

        // 收集所有需要杀的 PID
        var allPidsToKill = new List<int>();
        if (groupToRemove != null)
        {
            foreach (var child in groupToRemove.Children)
            {
                allPidsToKill.Add(child.Id);
                // Each PID is hidden from the next refreshes before the kill, so a refresh running
                // at the same time does not list it again.
                lock (_removedPids) _removedPids.Add(child.Id);
            }
        }
        else
        {
            allPidsToKill.Add(targetProcess.Id);
            lock (_removedPids) _removedPids.Add(targetProcess.Id);
        }

        SetStatus($"正在停止 {targetProcess.Name} 及其关联进程...");

        // 逐个杀进程并通知引擎清理规则
        foreach (var pid in allPidsToKill)
        {
            try
            {
                // Kill failures are swallowed, for example when the process has already exited or
                // access is denied. REMOVE_PID is still sent for every PID.
                using (var proc = System.Diagnostics.Process.GetProcessById(pid)) proc.Kill();
                Log($"已关闭进程 PID={pid}");
            }
            catch { }

            await _ipcService.SendCommandAsync($"REMOVE_PID {pid}");
        }

        // 从列表中移除整组
        if (groupToRemove != null)
        {
            processGroups.Remove(groupToRemove);
        }

        SetStatus($"已停止 {targetProcess.Name}（共 {allPidsToKill.Count} 个进程）");

        // 5 秒后清除临时排除，避免永久误伤
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            foreach (var pid in allPidsToKill)
            {
                lock (_removedPids) _removedPids.Remove(pid);
            }
        });
    }

    /// <summary>
    /// 按 PID 结束单个进程。
    /// </summary>
    public void KillProcessById(int pid)
    {
        try
        {
            using (var proc = System.Diagnostics.Process.GetProcessById(pid)) proc.Kill();
            Log($"已关闭进程 PID={pid}");
        }
        catch { }
    }

    /// <summary>
    /// Raises StatusMessageChanged with the message after SanitizeUserMessage. With no subscribers
    /// nothing happens.
    /// </summary>
    private void SetStatus(string msg)
    {
        StatusMessageChanged?.Invoke(SanitizeUserMessage(msg));
    }

    /// <summary>
    /// Raises LogMessage the same way, through SanitizeUserMessage.
    /// </summary>
    private void Log(string msg)
    {
        LogMessage?.Invoke(SanitizeUserMessage(msg));
    }

    /// <summary>
    /// Returns the message unchanged. Both SetStatus and Log send their text through it.
    /// </summary>
    private static string SanitizeUserMessage(string msg)
    {
        return msg;
    }
}
