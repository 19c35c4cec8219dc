/*
 * Drives a proxy engine that runs in a separate elevated backend, sending it text commands through
 * IpcService and reporting every outcome through events instead of touching the UI.
 * AutoStartProxyAsync connects to the backend and copies its config into _loadedConfig. It then
 * pushes the kill-switch and global-proxy settings and merges the process library into the
 * backend's rule list. ApplyProxyAsync later edits that same _loadedConfig and sends it back.
 * StatsLoopAsync polls traffic counters only while IsProxyRunning is true, and SetProxyRunning is
 * the only code that changes that flag. ShutdownEngineAsync and CleanExit stop the backend and
 * flush DNS, and shutdown can also close accelerated processes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MProcessClient.Models;
using MProcessClient.ViewModels;

namespace MProcessClient.Services
{
    /// <summary>
    /// 引擎服务 - 负责代理池管理、启动/停止流程、自动启动
    /// </summary>
    public class EngineService
    {
        /// <summary>
        /// Every backend request goes through this service; replies are plain strings, and failures
        /// are recognised by prefixes such as ERROR, TIMEOUT or NO_RESPONSE rather than by
        /// exceptions.
        /// </summary>
        private readonly IpcService _ipcService;

        // 当前已加载的完整配置 (从后端同步)
        private ProxyConfig? _loadedConfig;

        // 防止 CleanExit 被 Window_Closed 和 Application.Exit 二次调用
        private int _cleanExitStarted;

        // 事件通知UI更新
        public event Action<string>? StatusMessageChanged;
        public event Action<string>? LogMessage;
        /// <summary>
        /// Raised only when the flag actually changes, because SetProxyRunning compares before
        /// assigning.
        /// </summary>
        public event Action<bool>? IsProxyRunningChanged;
        public event Action<string, string>? SpeedUpdated; // (download, upload) 格式化速度文本
        public event Action<string>? InitStatusChanged;
        /// <summary>
        /// Raised from the finally block of AutoStartProxyAsync, so it fires once per call whether
        /// that call returns early, succeeds or throws.
        /// </summary>
        public event Action? InitCompleted; // 加载完成事件(成功或失败)

        /// <summary>引擎是否运行中</summary>
        public bool IsProxyRunning { get; private set; }

        /// <summary>当前加载的代理配置（用于引擎上下文检测）</summary>
        public ProxyConfig? LoadedConfig
        {
            // Hands out the same instance that ApplyProxyAsync compares against and mutates, so a
            // value set here becomes the base for the next proxy switch.
            get => _loadedConfig;
            set => _loadedConfig = value;
        }

        public EngineService(IpcService ipcService)
        {
            _ipcService = ipcService;
        }

        /// <summary>
        /// 加载可用代理列表
        /// </summary>
        public ObservableCollection<ProxyConfig> LoadAvailableProxies()
        {
            // Never returns null: a missing file, an empty list, a JSON null or a parse error all
            // yield a new empty collection, with the error only logged.
            try
            {
                if (File.Exists(ProxyLibraryPath))
                {
                    // The write time is recorded before parsing, so a file that fails to parse is
                    // not retried by LoadAvailableProxiesIfChanged until its timestamp moves
                    // again.
                    _proxyLibraryLastWrite = File.GetLastWriteTimeUtc(ProxyLibraryPath);
                    var json = File.ReadAllText(ProxyLibraryPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var proxies = JsonSerializer.Deserialize<ObservableCollection<ProxyConfig>>(json, options);
                    if (proxies != null && proxies.Count > 0)
                    {
                        Log($"已加载 {proxies.Count} 个可用代理");
                        return new ObservableCollection<ProxyConfig>(proxies);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("加载代理列表失败: " + ex.Message);
            }

            return new ObservableCollection<ProxyConfig>();
        }

        /// <summary>
        /// 上次读取的 proxy_library.json 修改时间 — 用于避免重复读取
        /// </summary>
        private DateTime _proxyLibraryLastWrite = DateTime.MinValue;

        /// <summary>
        /// 如果 proxy_library.json 有变化则重新加载
        /// 使用文件修改时间判断，避免每次都解析和创建 ObservableCollection
        /// </summary>
        public ObservableCollection<ProxyConfig>? LoadAvailableProxiesIfChanged()
        {
            // Null means "keep the current list": the file is missing, its write time is not newer
            // than the last load, or the check threw. Example: an unchanged timestamp equal to
            // _proxyLibraryLastWrite returns null without reading the file.
            try
            {
                if (!File.Exists(ProxyLibraryPath)) return null;
                var writeTime = File.GetLastWriteTimeUtc(ProxyLibraryPath);
                if (writeTime <= _proxyLibraryLastWrite) return null; // 没变化，直接跳过
                return LoadAvailableProxies();
            }
            catch { return null; }
        }

        /// <summary>
        /// 自动启动流程: 确保后端 + 同步配置 + 加载规则 + 同步进程库
        /// </summary>
        public async Task<AutoStartResult> AutoStartProxyAsync(
            ObservableCollection<ApplicationItem> processLibrary,
            ObservableCollection<ProxyConfig> availableProxies,
            SettingsViewModel settings,
            Func<bool> isScanning)
        {
            // Starts with EngineReady false, RuleCount 0 and both configs null; every early return
            // hands back this partly filled object.
            var result = new AutoStartResult();

            await Task.Delay(100); // 等待窗口渲染完成

            InitStatusChanged?.Invoke("正在连接代理引擎...");

            try
            {
                var progress = new Progress<string>(msg => InitStatusChanged?.Invoke(msg));
                // The 20-second limit applies only to EnsureBackendRunning; the later
                // SendCommandAsync calls are not given this token.
                using var ensureCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                // 1. 确保后端运行 — 单次IPC, 后端自动检查驱动环境
                if (!await _ipcService.EnsureBackendRunning(progress, ensureCts.Token))
                {
                    InitStatusChanged?.Invoke("无法连接后端引擎，请检查提权或重启。");
                    SetStatus("无法连接后端引擎。");
                    Log("[Error] IPC EnsureBackendRunning failed.");
                    return result;
                }

                result.EngineReady = true;

                // 2. 获取后端配置
                try
                {
                    // The reply is treated as Base64 of UTF-8 JSON unless it is empty or starts
                    // with one of the four failure prefixes; a decode or parse error lands in the
                    // catch below and leaves _loadedConfig as it was.
                    var response = await _ipcService.SendCommandAsync("GET_CONFIG");
                    // GET_CONFIG 返回 Base64 编码的 JSON，需要解码
                    if (!string.IsNullOrEmpty(response) &&
                        !response.StartsWith("ERROR") &&
                        !response.StartsWith("FAIL") &&
                        !response.StartsWith("NO_RESPONSE") &&
                        !response.StartsWith("TIMEOUT"))
                    {
                        var decodedBytes = Convert.FromBase64String(response);
                        var decodedJson = Encoding.UTF8.GetString(decodedBytes);
                        // No case-insensitive options here, unlike the library file, so the JSON
                        // property names must match ProxyConfig's as the serializer expects by
                        // default.
                        var config = JsonSerializer.Deserialize<ProxyConfig>(decodedJson);
                        if (config != null)
                        {
                            _loadedConfig = config;
                            // The library entry is matched by host and port only, ignoring
                            // credentials; MatchedProxy stays null when nothing matches.
                            result.LoadedConfig = config;

                            // 查找匹配的代理
                            result.MatchedProxy = availableProxies.FirstOrDefault(p =>
                                p.ProxyHost == config.ProxyHost &&
                                p.ProxyPort == config.ProxyPort);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("同步配置失败: " + ex.Message);
                }

                // 2.5. 同步防漏电 (Kill Switch) 状态 — 在规则之前同步，确保后续操作不漏电
                try
                {
                    // Sent before any rules are added, and a failure is only logged so the
                    // remaining steps still run.
                    var blockCmd = settings.BlockDirectConnect ? "BLOCK_DIRECT ON" : "BLOCK_DIRECT OFF";
                    await _ipcService.SendCommandAsync(blockCmd);
                    Log("[Settings] Kill Switch 已同步: " + (settings.BlockDirectConnect ? "开启" : "关闭"));
                }
                catch (Exception ex)
                {
                    Log("同步 Kill Switch 失败: " + ex.Message);
                }

                // 2.6. 同步全局代理状态
                try
                {
                    var globalProxyCmd = settings.GlobalProxyEnabled ? "GLOBAL_PROXY ON" : "GLOBAL_PROXY OFF";
                    await _ipcService.SendCommandAsync(globalProxyCmd);
                    Log("[Settings] 全局代理已同步: " + (settings.GlobalProxyEnabled ? "开启" : "关闭"));
                }
                catch (Exception ex)
                {
                    Log("同步全局代理失败: " + ex.Message);
                }

                // 3. 获取已拦截规则
                var rulesResponse = await _ipcService.SendCommandAsync("GET_RULES");
                // Case-insensitive, so "Game.exe" and "game.exe" count as the same rule.
                var backendRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(rulesResponse) &&
                    !rulesResponse.StartsWith("ERROR") &&
                    !rulesResponse.StartsWith("NO_RESPONSE") &&
                    !rulesResponse.StartsWith("TIMEOUT"))
                {
                    // The reply is a pipe-separated list; blank pieces are skipped and the rest
                    // trimmed. Example: "a.exe| b |" gives the set {a.exe, b}.
                    var rules = rulesResponse.Split('|');
                    foreach (var r in rules)
                        if (!string.IsNullOrWhiteSpace(r))
                            backendRules.Add(r.Trim());
                }

                // 4. 双向同步: 补录进程库缺失的规则
                int syncCount = 0;
                // Iterates a snapshot because the loop awaits between items and the UI may change
                // the collection meanwhile.
                foreach (var item in processLibrary.ToList())
                {
                    // Strips a trailing ".exe" so a rule stored either way is recognised. Example:
                    // "Game.exe" also checks "Game"; "Tool" checks "Tool" twice.
                    var baseName = item.ProcessName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? item.ProcessName[..^4]
                        : item.ProcessName;

                    // 检查后端是否已有此规则
                    if (!backendRules.Contains(item.ProcessName) && !backendRules.Contains(baseName))
                    {
                        // The full ProcessName is sent; a reply containing "OK" or "Exist" counts
                        // as synced and is added to the set so RuleCount includes it.
                        var addResult = await _ipcService.SendCommandAsync("ADD_NAME " + item.ProcessName);
                        if (addResult != null && (addResult.Contains("OK") || addResult.Contains("Exist")))
                        {
                            syncCount++;
                            backendRules.Add(item.ProcessName);
                        }
                    }
                }

                if (syncCount > 0)
                {
                    Log($"[Sync] 自动同步了 {syncCount} 条规则到后端");
                }

                // 5. 更新引擎状态
                int ruleCount = backendRules.Count;
                // Counts the backend's rules plus the ones added by the sync loop above.
                result.RuleCount = ruleCount;

                // The engine is marked running even with zero rules; only the status text differs
                // below.
                SetProxyRunning(true);

                if (ruleCount > 0)
                {
                    SetStatus($"已自动启动代理，加载了 {ruleCount} 条规则。");
                    Log($"自动启动成功：{ruleCount} 条规则");
                }
                else
                {
                    SetStatus("代理引擎已启动（当前无保存规则）。");
                    Log("自动启动成功：引擎已就绪，规则为空");
                }

                // 6. 等待扫描完成
                InitStatusChanged?.Invoke("正在加载应用列表...");

                // At most 100 polls of 100 ms, about 10 seconds; if scanning is still true after
                // that, startup finishes anyway.
                int waitGuard = 0;
                while (isScanning() && waitGuard++ < 100)
                {
                    await Task.Delay(100);
                }

                InitStatusChanged?.Invoke("启动完成");
                // Keeps the final init status visible for 400 ms before the finally block raises
                // InitCompleted.
                await Task.Delay(400);

                return result;
            }
            catch (Exception ex)
            {
                // EngineReady may already be true here; the partial result is returned and
                // InitCompleted still fires.
                Log("[Error] AutoStart 异常: " + ex.Message);
                InitStatusChanged?.Invoke("启动异常: " + ex.Message);
                return result;
            }
            finally
            {
                InitCompleted?.Invoke();
            }
        }

        /// <summary>
        /// 切换到指定代理
        /// </summary>
        public async Task ApplyProxyAsync(ProxyConfig proxy)
        {
            // 确保 _loadedConfig 不为 null
            if (_loadedConfig == null) _loadedConfig = new ProxyConfig();

            // 如果是相同的代理配置，跳过IPC调用
            if (_loadedConfig.ProxyHost == proxy.ProxyHost &&
                _loadedConfig.ProxyPort == proxy.ProxyPort &&
                _loadedConfig.ProxyUser == (proxy.ProxyUser ?? "") &&
                _loadedConfig.ProxyPass == (proxy.ProxyPass ?? ""))
            {
                // Null user or password on the incoming proxy is compared as "", so it matches
                // stored empty strings. If _loadedConfig was just created above, its other fields
                // are ProxyConfig defaults and are what gets sent below.
                return;
            }

            // Only host, port, user and password are replaced. Every other field from the backend
            // config is sent back unchanged. A refused switch puts the four back.
            var previous = (_loadedConfig.ProxyHost, _loadedConfig.ProxyPort, _loadedConfig.ProxyUser, _loadedConfig.ProxyPass);
            _loadedConfig.ProxyHost = proxy.ProxyHost;
            _loadedConfig.ProxyPort = proxy.ProxyPort;
            _loadedConfig.ProxyUser = proxy.ProxyUser ?? "";
            _loadedConfig.ProxyPass = proxy.ProxyPass ?? "";

            // Encoded the same way GET_CONFIG is decoded during auto-start: JSON, then UTF-8
            // bytes, then Base64.
            var json = JsonSerializer.Serialize(_loadedConfig);
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            SetStatus("切换代理: " + proxy.DisplayName + "...");
            var response = await _ipcService.SendCommandAsync("SET_CONFIG " + base64);

            // Only the exact reply "OK" counts; anything else, null included, takes the restore
            // branch.
            if (response == "OK")
            {
                SetStatus("已切换到: " + proxy.DisplayName);
                // 代理切换后清空后端连接池 — 让所有新连接强制重新走 SOCKS5 路径
                // 现有连接不受影响(TCP已建立)，下次重连时才会使用新代理
                if (IsProxyRunning)
                {
                    // Sent only while the engine is running, and its reply is not checked.
                    await _ipcService.SendCommandAsync("CLEAR_PORT_CACHE");
                    SetStatus("已切换到: " + proxy.DisplayName + " (新连接已生效)");
                }
            }
            else
            {
                (_loadedConfig.ProxyHost, _loadedConfig.ProxyPort, _loadedConfig.ProxyUser, _loadedConfig.ProxyPass) = previous;
                SetStatus("切换失败: " + response);
            }
        }

        /// <summary>
        /// 轮询加载速度 — 每秒查询一次,计算增量
        /// </summary>
        public async Task StatsLoopAsync()
        {
            // The backend reports cumulative byte totals, so speed is the difference between two
            // samples about one second apart. The loop has no exit and ends only if an awaited
            // call throws.
            long prevBytesIn = 0;
            long prevBytesOut = 0;

            while (true)
            {
                if (IsProxyRunning)
                {
                    var resp = await _ipcService.SendCommandAsync("GET_STATS");
                    // TCP 字节数: 入|出
                    if (!string.IsNullOrEmpty(resp) && !resp.StartsWith("ERROR") &&
                        !resp.StartsWith("TIMEOUT") && !resp.StartsWith("NO_RESPONSE"))
                    {
                        var parts = resp.Split('|');
                        // Expects exactly "in|out" with two integers; any other shape is skipped
                        // and the previous baseline kept.
                        if (parts.Length == 2 &&
                            long.TryParse(parts[0], out long tcpIn) && long.TryParse(parts[1], out long tcpOut))
                        {
                            var deltaIn = tcpIn - prevBytesIn;
                            var deltaOut = tcpOut - prevBytesOut;
                            // A total that went backwards yields 0, not a negative speed. Example:
                            // prev 9000, now 400 gives a delta of 0 and a new baseline of 400.
                            if (tcpIn < prevBytesIn) deltaIn = 0;
                            if (tcpOut < prevBytesOut) deltaOut = 0;
                            // The first sample after a reset only sets the baseline. Example: 0/0
                            // then 5000|2000 shows 0 B/s; the next reading 7048|2000 shows "2.0
                            // KB/s" down and "0 B/s" up.
                            if (prevBytesIn == 0 && prevBytesOut == 0) { deltaIn = 0; deltaOut = 0; }

                            prevBytesIn = tcpIn;
                            prevBytesOut = tcpOut;

                            var dlText = FormatSpeed(deltaIn);
                            var ulText = FormatSpeed(deltaOut);
                            SpeedUpdated?.Invoke(dlText, ulText);
                        }
                    }
                }
                else
                {
                    // While stopped the UI shows "-" and the baseline is cleared, so the first
                    // sample after a restart reads as zero instead of the whole total.
                    SpeedUpdated?.Invoke("-", "-");
                    prevBytesIn = 0;
                    prevBytesOut = 0;
                }

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// 停止代理引擎并可选关闭加速进程
        /// </summary>
        public async Task ShutdownEngineAsync(bool killProcesses, List<RunningProcess>? allProcesses, ObservableCollection<RunningProcess>? processes, ObservableCollection<ApplicationItem>? processLibrary)
        {
            SetStatus("正在停止加速引擎...");
            await Task.Delay(50);

            var kernelsToKill = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var launchersToKill = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both bare and ".exe" forms are listed because rule names and process names can
            // appear either way; these names are never killed by this method.
            var exitProtectedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MuMuManager", "MuMuManager.exe",
                "MuMuNxMain", "MuMuNxMain.exe",
            };

            // Rules are read before StopBackendAsync runs below, since the backend is asked to
            // stop afterwards.
            if (killProcesses)
            {
                try
                {
                    var rulesResponse = await _ipcService.SendCommandAsync("GET_RULES");
                    if (!string.IsNullOrWhiteSpace(rulesResponse) && !rulesResponse.StartsWith("ERROR"))
                    {
                        var rules = rulesResponse.Split('|');
                        foreach (var r in rules)
                        {
                            if (!string.IsNullOrWhiteSpace(r))
                            {
                                var clean = r.Trim();
                                // 黑名单保护：跳过模拟器管理器，避免连带杀后台真实实例
                                if (exitProtectedProcesses.Contains(clean)) continue;

                                kernelsToKill.Add(clean);
                                // Each rule's launcher names go into a separate set so they can be
                                // killed before the rule names themselves; protected names are
                                // filtered out of both.
                                foreach (var l in EmulatorHelper.GetLaunchers(clean))
                                {
                                    if (!exitProtectedProcesses.Contains(l))
                                        launchersToKill.Add(l);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 停止进程（后端负责停止WinDivert）
            bool stopped = await _ipcService.StopBackendAsync(timeoutMs: 4000, killOnTimeout: true);
            // A 500 ms pause after the stop request, before the DNS flush and any process kills.
            await Task.Delay(500);

            // 清理 DNS 缓存（加速引擎停止后，DNS 缓存中可能有错误解析结果）
            FlushDnsCache();

            if (killProcesses)
            {
                // With no process list nothing is closed by PID, but the name-based kills further
                // down still run.
                var procs = allProcesses ?? new List<RunningProcess>();

                // 构建加速实例ID集合，用于判断关联进程
                var acceleratedIds = new HashSet<string>();
                // Gathers the instance ids of accelerated processes so that unflagged processes
                // sharing one are also closed. Example: A is accelerated with id "X", B is not but
                // also has "X", so both become targets.
                foreach (var p in procs)
                {
                    if (p.IsAccelerated && !string.IsNullOrEmpty(p.InstanceId))
                        acceleratedIds.Add(p.InstanceId);
                }

                var procsToKill = new List<Process>();
                foreach (var p in procs)
                {
                    // PID 判定 — 已加速进程，或加速实例ID匹配的进程
                    bool isTarget = p.IsAccelerated ||
                        (!string.IsNullOrEmpty(p.InstanceId) && acceleratedIds.Contains(p.InstanceId));
                    // 黑名单保护：跳过模拟器管理器
                    if (isTarget && (exitProtectedProcesses.Contains(p.Name) || exitProtectedProcesses.Contains(p.Name + ".exe")))
                    {
                        continue;
                    }
                    if (isTarget)
                    {
                        try
                        {
                            // Throws when the PID has already exited; the empty catch just skips
                            // that entry.
                            var proc = System.Diagnostics.Process.GetProcessById(p.Id);
                            procsToKill.Add(proc);
                        }
                        catch { }
                    }
                }

                if (procsToKill.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        // Up to five closes run at once because each can wait 3 s for a window to
                        // close; Task.Run keeps those blocking waits off the caller, and using
                        // disposes every Process.
                        Parallel.ForEach(procsToKill, new ParallelOptions { MaxDegreeOfParallelism = 5 }, p =>
                        {
                            using (p) CloseAcceleratedProcess(p);
                        });
                    });
                }

                // Launchers are killed first, then 500 ms pass (only if there were any) before the
                // rule-named processes are killed.
                foreach (var launcherName in launchersToKill) { KillEmulatorByName(launcherName); }
                if (launchersToKill.Count > 0) await Task.Delay(500);
                foreach (var kernelName in kernelsToKill) { KillEmulatorByName(kernelName); }

                // The stop result only changes the status text; the cleanup steps before and after
                // run either way.
                if (stopped)
                {
                    SetStatus("引擎已停止，进程已关闭。");
                    Log("加速引擎已停止，所有加速进程已关闭。");
                }
                else
                {
                    SetStatus("停止失败或引擎未运行。");
                    Log("加速引擎已停止，所有加速进程已关闭。");
                }
            }
            else
            {
                if (stopped)
                {
                    SetStatus("引擎已停止，进程已恢复直连。");
                    Log("加速引擎已停止，所有进程已恢复直连。");
                }
                else
                {
                    SetStatus("停止失败或引擎未运行。");
                    Log("加速引擎已停止，所有进程已恢复直连。");
                }
            }

            // Cleared whether or not the backend confirmed it stopped, which also makes
            // StatsLoopAsync show "-".
            SetProxyRunning(false);

            // UI状态复位
            if (processes != null)
            {
                // Only the in-memory models are reset; this loop does not touch real processes.
                foreach (var p in processes)
                {
                    p.IsAccelerated = false;
                    p.AssignedProxyInfo = null;
                }
            }
            if (processLibrary != null)
            {
                foreach (var app in processLibrary)
                {
                    app.IsAccelerating = false;
                }
            }
        }

        /// <summary>
        /// 退出清理 — 清理 DNS 缓存，并由提权后端停止自身并释放 WinDivert 驱动。
        /// </summary>
        public void CleanExit()
        {
            // The first caller swaps in 1 and continues; every later caller sees 1 and returns at
            // once, even while the first is still cleaning up.
            if (Interlocked.Exchange(ref _cleanExitStarted, 1) == 1)
                return;

            // Runs synchronously: the caller is blocked until ForceCleanupBackendAndDriver returns
            // its result.
            try
            {
                // 1. 清理 DNS 缓存（前台操作，瞬时）
                FlushDnsCache();
                // 2. 先让提权后端自行卸载 WinDivert，避免客户端与后端或 cleanup_wd.ps1 竞争 sc stop/delete
                if (_ipcService.ForceCleanupBackendAndDriver())
                {
                    Log("Exit cleanup: backend stopped and WinDivert driver released by elevated backend.");
                }
                else
                {
                    Log("Exit cleanup: backend cleanup timed out or WinDivert driver is still present.");
                }
            }
            catch (Exception ex)
            {
                Log("Exit cleanup failed: " + ex.Message);
            }
        }

        private void TryStopBackendGracefully()
        {
            try
            {
                // Blocks the calling thread on the async stop, up to its 4-second timeout plus the
                // kill; any exception is logged rather than rethrown.
                _ipcService.StopBackendAsync(timeoutMs: 4000, killOnTimeout: true)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception ex)
            {
                Log("Exit cleanup: graceful backend stop failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true at once when no service is found. Otherwise it runs up to three rounds of
        /// sc stop, 500 ms, sc delete, 800 ms, then re-queries, returning true as soon as the
        /// service is gone; after the third round the answer is one last query.
        /// </summary>
        private bool TryUnloadWinDivertService()
        {
            if (!ServiceExists("WinDivert"))
            {
                Log("未检测到 WinDivert 服务，无需卸载。");
                return true;
            }

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                Log($"正在卸载 WinDivert 服务（第 {attempt}/3 次）...");
                var (stopCode, stopOut) = RunScCommand("stop WinDivert", 6000);
                Log($"sc stop 退出码: {stopCode}, 输出: {stopOut}");

                Thread.Sleep(500);

                var (deleteCode, deleteOut) = RunScCommand("delete WinDivert", 6000);
                Log($"sc delete 退出码: {deleteCode}, 输出: {deleteOut}");
                Thread.Sleep(800);

                if (!ServiceExists("WinDivert"))
                {
                    return true;
                }
            }

            return !ServiceExists("WinDivert");
        }

        /// <summary>
        /// Same three-round stop, delete and re-check loop as the WinDivert routine, for any
        /// service name, without logging when the service is already absent.
        /// </summary>
        private bool TryUnloadWinDivertAliasService(string serviceName)
        {
            if (!ServiceExists(serviceName))
                return true;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                Log($"正在卸载 {serviceName} 服务（第 {attempt}/3 次）...");
                var (stopCode, stopOut) = RunScCommand("stop " + serviceName, 6000);
                Log($"sc stop {serviceName} 退出码: {stopCode}, 输出: {stopOut}");

                Thread.Sleep(500);

                var (deleteCode, deleteOut) = RunScCommand("delete " + serviceName, 6000);
                Log($"sc delete {serviceName} 退出码: {deleteCode}, 输出: {deleteOut}");
                Thread.Sleep(800);

                if (!ServiceExists(serviceName))
                    return true;
            }

            return !ServiceExists(serviceName);
        }

        /// <summary>
        /// "Not installed" is recognised from English or Chinese sc text; otherwise the service
        /// counts as present if sc exited 0 or printed SERVICE_NAME. A timeout (-2) or a launch
        /// failure (-1) matches neither check, so it reads as absent.
        /// </summary>
        private bool ServiceExists(string serviceName)
        {
            var (queryCode, queryOut) = RunScCommand("query " + serviceName, 4000);
            var lower = queryOut.ToLowerInvariant();
            if (lower.Contains("does not exist") || lower.Contains("指定的服务未安装") || lower.Contains("不存在"))
            {
                return false;
            }
            return queryCode == 0 || lower.Contains("service_name");
        }

        /// <summary>
        /// Returns sc's own exit code, or -1 when it fails to start, -2 on timeout after killing
        /// its process tree, and -3 on an exception, with the message as output.
        /// </summary>
        private (int ExitCode, string Output) RunScCommand(string arguments, int timeoutMs)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sc",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var p = new Process { StartInfo = psi };
            try
            {
                if (!p.Start())
                {
                    return (-1, "sc 启动失败");
                }

                // Both pipes are read asynchronously before waiting, so sc cannot stall on a full
                // output buffer while WaitForExit blocks.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                var stderrTask = p.StandardError.ReadToEndAsync();

                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return (-2, "命令超时: sc " + arguments);
                }

                try
                {
                    // Allows the readers one more second; a reader that has not finished
                    // contributes an empty string.
                    Task.WaitAll(new[] { stdoutTask, stderrTask }, 1000);
                }
                catch { }

                var stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
                var stderr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty;
                var combined = (stdout + " " + stderr).Trim();
                // Stdout and stderr are joined on one line with newlines turned into " | ", and
                // empty output becomes "<empty>", so each call is one readable log entry.
                return (p.ExitCode, string.IsNullOrWhiteSpace(combined) ? "<empty>" : combined.Replace(Environment.NewLine, " | "));
            }
            catch (Exception ex)
            {
                return (-3, ex.Message);
            }
        }

        /// <summary>清理系统 DNS 缓存</summary>
        public void FlushDnsCache()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "ipconfig",
                    Arguments = "/flushdns",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Waits at most 3 s; the success line is logged once the wait returns, and the
                // exit code is not read.
                using var flush = System.Diagnostics.Process.Start(psi);
                flush?.WaitForExit(3000);
                Log("DNS 缓存已清理");
            }
            catch (Exception ex)
            {
                Log("清理 DNS 缓存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Repeated calls with the same value do nothing, so subscribers see only real transitions.
        /// </summary>
        public void SetProxyRunning(bool running)
        {
            if (IsProxyRunning != running)
            {
                IsProxyRunning = running;
                IsProxyRunningChanged?.Invoke(running);
            }
        }

        private void SetStatus(string msg)
        {
            var safeMsg = SanitizeUserMessage(msg);
            StatusMessageChanged?.Invoke(safeMsg);
        }

        private void Log(string msg)
        {
            var safeMsg = SanitizeUserMessage(msg);
            LogMessage?.Invoke(safeMsg);
        }

        private static string SanitizeUserMessage(string msg)
        {
            // 保留为 no-op，直接返回原消息。
            return msg;
        }

        // 代理文件路径
        private static readonly string StateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state");
        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        private static readonly string ProxyLibraryPath = Path.Combine(StateDir, "proxy_library.json");

        /// <summary>格式化字节速度为人类可读字符串</summary>
        private static string FormatSpeed(long bytesPerSec)
        {
            // Binary units with one decimal in the current culture's format. Example: 1023 gives
            // "1023 B/s", 1536 gives "1.5 KB/s", 3145728 gives "3.0 MB/s".
            if (bytesPerSec < 1024) return $"{bytesPerSec} B/s";
            if (bytesPerSec < 1048576) return $"{bytesPerSec / 1024.0:F1} KB/s";
            return $"{bytesPerSec / 1048576.0:F1} MB/s";
        }

        /// <summary>按内核身份名杀模拟器进程（exe 或启动器名称）。</summary>
        internal static void KillEmulatorByName(string exeName)
        {
            try
            {
                // GetProcessesByName takes names without an extension, so ".exe" is removed
                // case-insensitively. Kill failures are ignored and every Process handle is
                // disposed.
                var processes = System.Diagnostics.Process.GetProcessesByName(exeName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase));
                foreach (var p in processes)
                {
                    try { p.Kill(); } catch { } finally { p.Dispose(); }
                }
            }
            catch { }
        }

        /// <summary>关闭单个加速进程：有窗口先软退出，超时或无窗口则强杀。</summary>
        private void CloseAcceleratedProcess(Process p)
        {
            try
            {
                // 有可见窗口的进程：先 CloseMainWindow 让进程自然退出
                // 无窗口/后台进程：直接 Kill 终止
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    // 软退出：发 WM_CLOSE，给进程 3 秒自己保存状态退出
                    p.CloseMainWindow();

                    if (!p.WaitForExit(3000))
                    {
                        // 软退出无效 → 强杀
                        p.Kill();
                    }
                }
                else
                {
                    // 无窗口进程（后台工具、CMD 等）直接强杀
                    p.Kill();
                }
                // Called from the Parallel.ForEach workers, so LogMessage subscribers are invoked
                // on pool threads. If reading the name after the kill throws, the catch swallows
                // it and nothing is logged.
                Log($"已关闭加速进程: {p.ProcessName} ({p.Id})");
            }
            catch { }
        }
    }

    /// <summary>
    /// 自动启动结果
    /// </summary>
    public class AutoStartResult
    {
        /// <summary>
        /// True once the backend answered, even if config, settings or rule sync failed afterwards.
        /// </summary>
        public bool EngineReady { get; set; }
        public int RuleCount { get; set; }
        public ProxyConfig? LoadedConfig { get; set; }
        /// <summary>
        /// Null when GET_CONFIG failed or no library entry has the same host and port.
        /// </summary>
        public ProxyConfig? MatchedProxy { get; set; }
    }
}
