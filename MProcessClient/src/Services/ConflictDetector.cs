/*
 * Scans running processes for names that contain known keywords of proxies, game accelerators,
 * VPNs and network tools, and finds who holds a local TCP listening port. DetectConflicts checks
 * each process against the keyword table, longest keyword first, and keeps one entry per display
 * name, so a product with several running processes or matching keys appears once.
 * DetectPortConflict asks the OS listener table whether the port is taken, then parses netstat
 * output to name the owner, and excuses the client's own process names. GetSuggestion and
 * GetTypeName turn a ConflictType into user-facing text, each with a generic fallback. No state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MProcessClient.Services;

/// <summary>
/// 通用软件冲突检测器
/// 自动检测可能与云境进程代理产生冲突的第三方软件
/// </summary>
public class ConflictDetector
{
    /// <summary>软件类型</summary>
    public enum ConflictType
    {
        /// <summary>
        /// Proxy is the zero value, so a ConflictInfo whose Type is never set reads as Proxy.
        /// </summary>
        Proxy,           // 代理软件 (Clash/V2Ray/Xray等)
        GameAccelerator, // 游戏加速器 (UU/迅游/BiuBiu等) — 独立分类，有专属提示
        Vpn,             // VPN软件 (WireGuard/OpenVPN等)
        NetworkTool,     // 网络工具 (Fiddler/Charles等)
        /// <summary>
        /// No KnownConflicts entry uses DriverConflict or PortConflict, so DetectConflicts never
        /// produces them; they only reach text through GetSuggestion and GetTypeName.
        /// </summary>
        DriverConflict,  // 驱动冲突 (WinDivert)
        PortConflict,    // 端口冲突
    }

    /// <summary>冲突信息</summary>
    public class ConflictInfo
    {
        /// <summary>
        /// Display name from KnownConflicts, which is also the case-insensitive dedupe key in
        /// DetectConflicts.
        /// </summary>
        public string Name { get; set; } = "";
        public ConflictType Type { get; set; }
        /// <summary>
        /// The running process's own name as Process.ProcessName gives it (no extension), not the
        /// keyword that matched it.
        /// </summary>
        public string ProcessName { get; set; } = "";
        /// <summary>
        /// Id of the first matching process found; later processes with the same display name are
        /// dropped, so other PIDs of that product are not reported.
        /// </summary>
        public int ProcessId { get; set; }
        public string Suggestion { get; set; } = "";
    }

    /// <summary>
    /// 已知冲突软件数据库
    /// key: 进程名关键字(不含扩展名), value: (显示名, 类型)
    /// </summary>
    private static readonly Dictionary<string, (string DisplayName, ConflictType Type)> KnownConflicts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ── 代理软件 ──
            { "clash", ("Clash 代理", ConflictType.Proxy) },
            { "clash-win64", ("Clash for Windows", ConflictType.Proxy) },
            { "clashforwindows", ("Clash for Windows", ConflictType.Proxy) },
            { "clash-verge", ("Clash Verge", ConflictType.Proxy) },
            { "mihomo", ("mihomo (Clash Meta)", ConflictType.Proxy) },
            { "v2ray", ("V2Ray", ConflictType.Proxy) },
            { "v2rayn", ("V2RayN", ConflictType.Proxy) },
            { "xray", ("Xray", ConflictType.Proxy) },
            { "netch", ("Netch 加速器", ConflictType.Proxy) },
            { "sing-box", ("sing-box", ConflictType.Proxy) },
            { "singbox", ("sing-box", ConflictType.Proxy) },
            { "hiddify", ("Hiddify", ConflictType.Proxy) },
            { "nekoray", ("NekoRay", ConflictType.Proxy) },
            { "nekobox", ("NekoBox", ConflictType.Proxy) },

            // ── 网络工具 ──
            { "proxifier", ("Proxifier", ConflictType.NetworkTool) },
            { "sstap", ("SSTap", ConflictType.NetworkTool) },
            { "sockscap64", ("SocksCap64", ConflictType.NetworkTool) },
            { "charles", ("Charles 抓包工具", ConflictType.NetworkTool) },
            { "fiddler", ("Fiddler 抓包工具", ConflictType.NetworkTool) },

            // ── 游戏加速器 (UU / 迅游 / BiuBiu / GoLink 等) ──
            { "UUService", ("UU加速器", ConflictType.GameAccelerator) },
            { "UUBooster", ("UU加速器", ConflictType.GameAccelerator) },
            { "xunyou", ("迅游加速器", ConflictType.GameAccelerator) },
            { "biubiu", ("BiuBiu 加速器", ConflictType.GameAccelerator) },
            { "golink", ("GoLink 加速器", ConflictType.GameAccelerator) },
            { "nn_service", ("NN 加速器", ConflictType.GameAccelerator) },
            { "qiyu", ("奇游加速器", ConflictType.GameAccelerator) },
            { "ak_service", ("AK 加速器", ConflictType.GameAccelerator) },

            // ── VPN ──
            { "wireguard", ("WireGuard VPN", ConflictType.Vpn) },
            { "openvpn", ("OpenVPN", ConflictType.Vpn) },
            { "cloudflare", ("Cloudflare WARP", ConflictType.Vpn) },
            { "warp-svc", ("Cloudflare WARP", ConflictType.Vpn) },
            { "tailscale", ("Tailscale", ConflictType.Vpn) },
            { "zerotier", ("ZeroTier", ConflictType.Vpn) },
        };

    /// <summary>
    /// 检测运行中的冲突软件
    /// </summary>
    public static List<ConflictInfo> DetectConflicts()
    {
        var conflicts = new List<ConflictInfo>();
        // Several keys share a display name, so deduping on it collapses them; for example two
        // keys mapping to one product yield a single ConflictInfo.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The process list is a snapshot; a process that exits before its name or Id is read
            // throws, and the inner catch skips just that process.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // ProcessName carries no .exe extension, which is why the keyword table holds
                    // bare names.
                    string processName = process.ProcessName;

                    // 遍历已知冲突列表，使用包含匹配
                    foreach (var (keyword, (displayName, type)) in KnownConflicts.OrderByDescending(k => k.Key.Length))
                    {
                        // A process matches only the first keyword its name contains. Longer keys
                        // are tried first, so "clash-verge" is not claimed by the shorter "clash".
                        if (processName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                        {
                            // HashSet.Add returns false for a display name already recorded, so a
                            // duplicate is skipped, yet the break below still ends keyword checks
                            // for this process.
                            if (seenNames.Add(displayName))
                            {
                                conflicts.Add(new ConflictInfo
                                {
                                    Name = displayName,
                                    Type = type,
                                    ProcessName = processName,
                                    ProcessId = process.Id,
                                    Suggestion = GetSuggestion(type, displayName)
                                });
                            }
                            break; // 找到匹配后跳出当前进程的循环
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception) { }

        // An empty list results both when nothing matched and when enumerating processes threw.
        return conflicts;
    }

    /// <summary>
    /// 检查指定端口是否被非本程序占用
    /// 返回占用端口的程序名，如果无占用或被本程序占用则返回 null
    /// </summary>
    public static string? DetectPortConflict(int port)
    {
        // Null means three things here: the port is free, it is held by one of the client's own
        // process names, or the listener query itself threw (caught by the outer handler).
        try
        {
            // Only TCP listeners on any local address are checked; a port used only by UDP is
            // treated as free.
            var activeConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            var isInUse = activeConnections.Any(ep => ep.Port == port);

            if (!isInUse) return null;

            // 允许云境自身进程占用端口（用于重连）
            string[] myProcessNames = { "PelviLinProcessProxy", "BelvoVik", "云境进程代理" };
            
            // The listener table gives endpoints without process ids, so netstat's PID column is
            // used to name the owner.
            try
            {
                // 使用 netstat 获取端口对应的进程
                var startInfo = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-aon -p TCP",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                // Process.Start can return null, which is reported as occupied by an unknown
                // process rather than free.
                using var p = Process.Start(startInfo);
                if (p == null) return $"端口 {port} 已被占用（无法识别进程）";
                
                // Output is read to the end before waiting, so netstat cannot stall on a full
                // pipe; WaitForExit then waits at most 5000 ms.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);

                // Splitting on newline leaves a trailing carriage return on each line, which Trim
                // at the column split removes.
                var lines = output.Split('\n');
                foreach (var line in lines)
                {
                    // A cheap filter only; for port 80 a line with :8080 also passes here and is
                    // rejected by the EndsWith test on the local-address column.
                    if (line.Contains($":{port}") && line.Contains("LISTENING"))
                    {
                        var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 5 && parts[1].EndsWith($":{port}") && int.TryParse(parts[4], out var ownerPid))
                        {
                            // 找到了占用端口的 PID
                            try
                            {
                                // GetProcessById throws if the PID has already exited, which falls
                                // to the catch that reports the PID alone.
                                var ownerProc = Process.GetProcessById(ownerPid);
                                // Case-insensitive exact comparison with ProcessName; the first
                                // qualifying netstat line decides the result.
                                if (myProcessNames.Any(name => ownerProc.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    // 是自己的进程（可能刚重启慢了没完全退出），视为安全，不算冲突
                                    return null; 
                                }
                                return $"端口 {port} 被 {ownerProc.ProcessName} (PID: {ownerPid}) 占用";
                            }
                            catch
                            {
                                return $"端口 {port} 被 PID {ownerPid} 占用";
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure launching netstat or reading its output still reports the port as
                // taken, since the listener table already showed it in use.
                return $"端口 {port} 已被占用（无法识别进程）";
            }

            // Reached when the port is listening but no netstat line yielded a parsable owner.
            return $"端口 {port} 已被占用";
        }
        catch (Exception) { return null; }
    }

    private static string GetSuggestion(ConflictType type, string name)
    {
        // DriverConflict and PortConflict return fixed text and ignore name; values outside the
        // enum fall to the generic message.
        return type switch
        {
            ConflictType.Proxy => $"建议关闭 {name}，两个代理软件同时运行可能导致流量路由异常。",
            ConflictType.GameAccelerator => $"建议关闭 {name}，游戏加速器可能拦截或修改网络流量，导致冲突。",
            ConflictType.Vpn => $"建议关闭 {name}，VPN 软件会全局接管网络，可能导致 WinDivert 无法正常工作。",
            ConflictType.NetworkTool => $"建议关闭 {name}，网络工具可能与本软件的流量拦截机制冲突。",
            ConflictType.DriverConflict => "WinDivert 驱动已被其他程序加载，可能导致驱动初始化失败。",
            ConflictType.PortConflict => "本地代理端口已被占用，请更换端口或关闭占用程序。",
            _ => $"检测到 {name} 正在运行，可能与本软件存在冲突。"
        };
    }

    /// <summary>
    /// Maps each enum value to a short category label for display, with a generic label for any
    /// other value.
    /// </summary>
    public static string GetTypeName(ConflictType type)
    {
        return type switch
        {
            ConflictType.Proxy => "代理软件",
            ConflictType.GameAccelerator => "游戏加速器",
            ConflictType.Vpn => "VPN 软件",
            ConflictType.NetworkTool => "网络工具",
            ConflictType.DriverConflict => "驱动冲突",
            ConflictType.PortConflict => "端口冲突",
            _ => "其他"
        };
    }
}
