/*
 * Maps emulator launcher process names to the worker processes that do the real work, and answers
 * lookups both ways over that one table. Other helpers classify a name as launcher or worker using
 * exact, extension-insensitive and prefix comparison, pull an instance id from a window title,
 * build a display label from a group of running processes, and read an emulator config file to
 * decide its network mode. The table is only read after initialization, so every method is a
 * stateless lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MProcessClient.Services;

/// <summary>
/// 模拟器进程伴侣链映射表
/// 所有模拟器启动器与其真实工作进程的关系都在此定义
/// </summary>
public static partial class EmulatorHelper
{
    /// <summary>模拟器伴侣映射: 启动器进程名 → 工作进程名列表</summary>
    private static readonly Dictionary<string, string[]> _mappings = new(StringComparer.OrdinalIgnoreCase)
    {
        { "dnplayer.exe", ["LdBoxHeadless.exe", "LdVBoxHeadless.exe", "Ld9BoxHeadless.exe"] },
        { "dnplayer", ["LdBoxHeadless.exe", "LdVBoxHeadless.exe", "Ld9BoxHeadless.exe"] },
        { "Nox.exe", ["NoxVMHandle.exe"] },
        { "Nox", ["NoxVMHandle.exe"] },
        { "MuMuPlayer.exe", ["NemuHeadless.exe"] },
        { "MuMuPlayer", ["NemuHeadless.exe"] },
        { "MuMuManager.exe", ["MuMuVMMHeadless.exe", "MuMuVMM.exe"] },
        { "MuMuNxMain.exe", ["MuMuVMMHeadless.exe", "MuMuVMM.exe"] },
        { "MuMuNxDevice.exe", ["MuMuVMMHeadless.exe", "MuMuVMM.exe"] },
        { "BlueStacks.exe", ["HD-Player.exe"] },
    };

    /// <summary>
    /// 获取模拟器启动器对应的所有伴侣进程名
    /// </summary>
    public static string[] GetCompanions(string processName)
    {
        // Exact key lookup, case-insensitive through the dictionary comparer; some launchers are
        // listed with and without .exe, others only with it, so a bare name for the latter returns
        // an empty array.
        return _mappings.TryGetValue(processName, out var companions) ? companions : Array.Empty<string>();
    }

    /// <summary>
    /// 反向查找: 通过伴侣进程名反查启动器进程名
    /// </summary>
    public static List<string> GetLaunchers(string kernelProcessName)
    {
        var result = new List<string>();
        // Every entry is scanned, so a worker listed under a launcher's .exe and bare keys returns
        // both keys, and one shared by several launchers returns all of them.
        foreach (var (launcher, companions) in _mappings)
        {
            foreach (var comp in companions)
            {
                // Comparison is exact apart from case, and every stored worker name ends in .exe,
                // so a caller must pass the .exe form to get any result.
                if (string.Equals(comp, kernelProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(launcher);
                    // Stops after the first hit so one launcher is added at most once.
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 判断进程名是否为已知模拟器启动器
    /// </summary>
    public static bool IsEmulatorLauncher(string processName)
    {
        // Three tests per key: name equals key, name equals key without .exe, or key equals name
        // without .exe; so "X" matches key "X.exe" by the second and "X.exe" matches key "X" by
        // the third.
        foreach (var key in _mappings.Keys)
        {
            if (string.Equals(key, processName, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(key.Replace(".exe", "", StringComparison.OrdinalIgnoreCase), processName, StringComparison.OrdinalIgnoreCase))
                return true;

            var procBase = processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(key, procBase, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 判断进程名是否为模拟器（包括工作进程或伴侣进程）
    /// </summary>
    public static bool IsEmulatorProcess(string processName)
    {
        return IsEmulatorLauncher(processName) || IsKnownCompanion(processName);
    }

    /// <summary>
    /// 检查是否为已知模拟器工作进程（伴侣）
    /// </summary>
    public static bool IsKnownCompanion(string processName)
    {
        foreach (var companions in _mappings.Values)
        {
            foreach (var comp in companions)
            {
                if (string.Equals(comp, processName, StringComparison.OrdinalIgnoreCase))
                    return true;
                
                // 带/不带 .exe 的比对
                var bareComp = comp.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
                // Lets a bare process name match a stored .exe worker name.
                if (string.Equals(bareComp, processName, StringComparison.OrdinalIgnoreCase))
                    return true;

                // 支持前缀匹配：进程名为伴侣进程名的前缀时也视为匹配
                // 仅在进程名长度足够长时才进行前缀匹配，避免误伤其他进程
                if (processName.Length > 5 && bareComp.StartsWith(processName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 从窗口标题中尝试提取雷电模拟器/夜神模拟器的实例 ID
    /// </summary>
    public static string? TryGetInstanceIdFromTitle(string processName, string title)
    {
        // Returns ids in two formats, "leidianN" for the dnplayer/Ld branch and "Nox_N" for the
        // Nox branch, or null for other processes, empty titles or no match.
        if (string.IsNullOrEmpty(title)) return null;

        // 仅识别 leidian 实例 (dnplayer, Ld, LdVBox, Ld9Box)
        if (processName.StartsWith("dnplayer", StringComparison.OrdinalIgnoreCase) ||
            processName.StartsWith("Ld", StringComparison.OrdinalIgnoreCase))
        {
            // 匹配原生标题: 雷电模拟器 或 雷电模拟器-n
            if (title.Contains("雷电模拟器"))
            {
                // The index group is optional, so the native title alone matches with an empty
                // group and yields "leidian0", while the same title followed by "-2" yields
                // "leidian2".
                var match = Regex.Match(title, @"雷电模拟器(?:-(\d+))?");
                if (match.Success)
                {
                    var indexStr = match.Groups[1].Value;
                    if (!string.IsNullOrEmpty(indexStr)) return "leidian" + indexStr; // 多开实例: leidian1, leidian2...
                    return "leidian0"; // 默认: leidian0
                }
            }
            // 匹配自定义窗口: 窗口: leidian0 或 窗口1
            else
            {
                // A custom title carrying an explicit id after the colon returns it unchanged, for
                // example "leidian3".
                var match = Regex.Match(title, @"窗口: (leidian\d+)");
                if (match.Success) return match.Groups[1].Value;
                // Needs a hyphen or space before the window word, so a title ending in " - " plus
                // the word and 2 gives "leidian2".
                match = Regex.Match(title, @"[- ]+窗口(\d+)");
                if (match.Success) return "leidian" + match.Groups[1].Value;
            }
        }
        // 识别 Nox 实例: 夜神模拟器 / NoxPlayer / 夜神模拟器-n / NoxPlayer-n
        else if (processName.StartsWith("Nox", StringComparison.OrdinalIgnoreCase))
        {
            // 主窗口: "夜神模拟器" 或 "NoxPlayer"
            if (title == "夜神模拟器" || title.Equals("NoxPlayer", StringComparison.OrdinalIgnoreCase))
            {
                // Only an exact main title maps to instance 0; any suffix goes to the numbered
                // patterns below.
                return "Nox_0";
            }
            // 多开/后续窗口: 夜神模拟器-2, NoxPlayer-3 等
            var match = Regex.Match(title, @"夜神模拟器\s*-?\s*(\d+)");
            if (match.Success) return "Nox_" + match.Groups[1].Value;
            match = Regex.Match(title, @"(?i)NoxPlayer\s*-?\s*(\d+)");
            if (match.Success) return "Nox_" + match.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// 检测实例的显示名称（如：雷电模拟器(64位)、MuMu 12、夜神模拟器(64位)）
    /// </summary>
    public static string GetEmulatorDisplayName(IEnumerable<MProcessClient.Models.RunningProcess> processes, string instanceId)
    {
        // Materialized once because HasName and HasPath each enumerate the whole set on every
        // call.
        var procs = processes.ToList();
        
        // Each test is a case-insensitive substring check across all processes in the group, so
        // one matching process is enough.
        bool HasName(string s) => procs.Any(v => v.Name.Contains(s, StringComparison.OrdinalIgnoreCase));
        bool HasPath(string s) => procs.Any(w => w.FullPath.Contains(s, StringComparison.OrdinalIgnoreCase));

        string baseName = "";
        string suffix = "";

        // 解析窗口/实例编号后缀
        if (!string.IsNullOrEmpty(instanceId))
        {
            // Takes trailing digits as the window number: "leidian2" gives " - 窗口2", "Nox_0" gives
            // 0, an id without trailing digits gives 0, and an empty id adds no suffix.
            var match = Regex.Match(instanceId, @"(\d+)$");
            var indexNum = match.Success ? match.Groups[1].Value : "0";
            suffix = " - 窗口" + indexNum;
        }

        // 雷电模拟器
        if (HasName("dnplayer") || HasName("Ld"))
        {
            string ver = "";
            // Earlier tests win, so a path with LDPlayer9 is version 9 even if another path holds
            // LDPlayer4; a plain LDPlayer path without 7 or 5 leaves the version empty.
            if (HasName("Ld9Box") || HasPath("LDPlayer9"))
                ver = "9";
            else if (HasPath("LDPlayer4"))
                ver = "4";
            else if (HasPath("LDPlayer3") || HasName("LdBoxHeadless"))
                ver = "3";
            else if (HasPath("LDPlayer"))
            {
                if (HasPath("LDPlayer7") || HasPath("leidian7")) ver = "7";
                else if (HasPath("LDPlayer5") || HasPath("leidian5")) ver = "5";
            }

            string bit = "";
            // True when any process path contains "64" anywhere, directory or file name.
            if (HasPath("64")) bit = "(64位)";

            // With version 9 and 64-bit the label is the brand, 9 and the 64-bit marker; without
            // either it falls back to the full emulator name.
            if (!string.IsNullOrEmpty(ver))
                baseName = "雷电" + ver + bit;
            else if (!string.IsNullOrEmpty(bit))
                baseName = "雷电" + bit;
            else
                baseName = "雷电模拟器";

            return baseName + suffix;
        }

        // MuMu 模拟器
        if (HasName("MuMu") || HasName("Nemu") || HasName("VMM"))
        {
            if (HasName("MuMuVMM") || HasPath("MuMuPlayer-12"))
                baseName = "MuMu 12";
            else if (HasName("Nemu"))
                baseName = "MuMu (旧版)";
            else
                baseName = "MuMu模拟器";

            return baseName + suffix;
        }

        // 夜神模拟器
        if (HasName("Nox"))
        {
            var bit = HasPath("64") ? "(64位)" : "";
            return "夜神模拟器" + bit + suffix;
        }

        // 蓝叠模拟器
        if (HasName("BlueStacks") || HasName("HD-Player"))
        {
            string ver = "";
            // The version strings carry a leading space so they read apart from the brand; neither
            // folder marker leaves the version empty.
            if (HasPath("BlueStacks_nxt")) ver = " 5";
            else if (HasPath("BlueStacks_cn")) ver = " 4";

            // Unlike the other brands, the 64-bit marker can also come from a process name.
            string bit = HasPath("64") || HasName("64") ? "(64位)" : "";
            return "蓝叠" + ver + bit + suffix;
        }

        // 逍遥模拟器
        if (HasName("MEmu"))
        {
            var bit = HasPath("64") ? "(64位)" : "";
            return "逍遥模拟器" + bit + suffix;
        }

        // No brand matched, so the label is empty and the window suffix is dropped.
        return "";
    }

    /// <summary>
    /// 检测雷电模拟器是否使用桥接模式(NAT)
    /// </summary>
    public static bool IsBridgeMode(string processPath)
    {
        if (string.IsNullOrEmpty(processPath)) return false;
        
        var fileName = System.IO.Path.GetFileName(processPath);
        // Falls back to an empty directory, which makes the config path relative to the current
        // directory.
        var dir = System.IO.Path.GetDirectoryName(processPath) ?? "";

        // 1. 雷电模拟器
        if (fileName.StartsWith("dnplayer", StringComparison.OrdinalIgnoreCase))
        {
            // 检查配置文件 leidian.config
            var configPath = System.IO.Path.Combine(dir, "vms", "leidian0", "leidian.config");
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    // A plain substring test for the key with value 1, with no space or one space
                    // after the colon; other spacing or formats return false.
                    var content = System.IO.File.ReadAllText(configPath);
                    // 如果包含 networkInterfaceType: 1，说明是 NAT 模式
                    if (content.Contains("\"networkInterfaceType\": 1") || content.Contains("\"networkInterfaceType\":1"))
                    {
                        return true;
                    }
                }
                catch { }
            }
        }
        
        // False for non-dnplayer paths, a missing config, a read failure, or any other setting
        // value.
        return false;
    }
}
