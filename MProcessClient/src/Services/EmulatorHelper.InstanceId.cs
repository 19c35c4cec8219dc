using System;
using System.Text.RegularExpressions;

namespace MProcessClient.Services;

// The backend compiles this file too, so both parts derive the same instance id.
public static partial class EmulatorHelper
{
    /// <summary>
    /// 从模拟器启动器的命令行中提取实例 ID
    /// </summary>
    public static string? GetEmulatorInstanceId(string processName, string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return null;

        // 雷电: --comment leidian0 或 index=0 / id=0
        if (processName.StartsWith("Ld", StringComparison.OrdinalIgnoreCase) || 
            processName.StartsWith("dnplayer", StringComparison.OrdinalIgnoreCase))
        {
            // The --comment word is returned as written, for example "leidian0". Only the
            // index=/id= form gets the "leidian" prefix added.
            var match = Regex.Match(commandLine, @"--comment\s+[""']?(\w+)[""']?");
            if (match.Success) return match.Groups[1].Value;

            match = Regex.Match(commandLine, @"(?:index|id)=[""']?(\d+)[""']?");
            if (match.Success) return "leidian" + match.Groups[1].Value;
        }

        // 夜神: --comment nox / --comment Nox_0 / --comment Nox_2 / -name nox / -clone 0 / -vm nox / -title "夜神模拟器-n"
        if (processName.StartsWith("Nox", StringComparison.OrdinalIgnoreCase))
        {
            var match = Regex.Match(commandLine, @"--comment\s+[""']?(\w+)[""']?");
            // Once --comment is present the result is always decided here, so the -name/-clone/-vm
            // and -title forms are tried only without it. "nox" maps to "Nox_0" and "nox3" to
            // "Nox_3". A "Nox_" value is returned with its own casing, and a word without trailing
            // digits becomes "Nox_0".
            if (match.Success)
            {
                var val = match.Groups[1].Value;
                if (val.Equals("nox", StringComparison.OrdinalIgnoreCase)) return "Nox_0";
                if (val.StartsWith("Nox_", StringComparison.OrdinalIgnoreCase)) return val;
                var numMatch = Regex.Match(val, @"(\d+)$");
                return numMatch.Success ? "Nox_" + numMatch.Groups[1].Value : "Nox_0";
            }
            // -name nox / -clone 0 / -vm nox
            match = Regex.Match(commandLine, @"-(?:clone|name|vm)[:\s]+[""']?(\w+)[""']?");
            if (match.Success)
            {
                var val = match.Groups[1].Value;
                if (val.Equals("nox", StringComparison.OrdinalIgnoreCase)) return "Nox_0";
                if (val.StartsWith("Nox_", StringComparison.OrdinalIgnoreCase)) return val;
                var numMatch = Regex.Match(val, @"(\d+)$");
                return numMatch.Success ? "Nox_" + numMatch.Groups[1].Value : "Nox_0";
            }
            // -title "夜神模拟器-n" 或 -title "夜神模拟器"
            var titleMatch = Regex.Match(commandLine, @"-title[:\s]+[""']?夜神模拟器(?:-(\d+))?[""']?");
            if (titleMatch.Success)
            {
                var num = titleMatch.Groups[1].Value;
                return string.IsNullOrEmpty(num) ? "Nox_0" : "Nox_" + num;
            }
        }

        // MEmu: --comment MEmu / --comment <number>
        if (processName.StartsWith("MEmu", StringComparison.OrdinalIgnoreCase))
        {
            var match = Regex.Match(commandLine, @"--comment\s+[""']?(\w+)[""']?");
            if (match.Success) return match.Groups[1].Value;
        }

        // MuMu / Nemu / VMM / MuMuManager / MuMuNxMain / MuMuVMM: 提取并规范化为数字
        if (processName.Contains("MuMu", StringComparison.OrdinalIgnoreCase) ||
            processName.Contains("Nemu", StringComparison.OrdinalIgnoreCase) ||
            processName.Contains("VMM", StringComparison.OrdinalIgnoreCase))
        {
            // 1. MuMuPlayer 标准格式: MuMuPlayer-12.0.1.42-0
            var match = Regex.Match(commandLine, @"--comment\s+MuMuPlayer-[\d.]+-(\d+)");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // 2. -v 1 格式
            match = Regex.Match(commandLine, @"-v\s+(\d+)");
            if (match.Success) return match.Groups[1].Value;

            // 3. -m nemu-vm-base_1 格式
            match = Regex.Match(commandLine, @"-m\s+nemu-vm-base_(\d+)");
            if (match.Success) return match.Groups[1].Value;

            // 4. 其他位置的 nemu-vm-base
            match = Regex.Match(commandLine, @"nemu-vm-base(?:_(\d+))?");
            if (match.Success)
            {
                var val = match.Groups[1].Value;
                return string.IsNullOrEmpty(val) ? "0" : val;
            }

            // 5. index=1 或 -m 1
            match = Regex.Match(commandLine, @"index=(\d+)");
            if (match.Success) return match.Groups[1].Value;

            // The -m value is returned verbatim, so an id from here need not be numeric.
            match = Regex.Match(commandLine, @"-m\s+(\S+)");
            if (match.Success) return match.Groups[1].Value;

            // 6. MuMuNxDevice.exe 无参数运行时视为默认实例 0
            if (processName.Contains("MuMuNxDevice", StringComparison.OrdinalIgnoreCase))
            {
                // A command line holding only the executable path, quoted or not, counts as
                // default instance 0.
                if (string.IsNullOrWhiteSpace(commandLine) || 
                    commandLine.Trim().EndsWith(".exe\"", StringComparison.OrdinalIgnoreCase) ||
                    commandLine.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return "0";
                }
            }
        }

        // Null lets callers put the process in a shared group instead of an instance.
        return null; // 扫描不到，归为通用组
    }
}
