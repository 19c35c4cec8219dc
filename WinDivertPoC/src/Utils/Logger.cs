/*
 * Static logging used across the program. It writes timestamped lines to the console and appends
 * them to a per-day file in a logs folder under the application base directory. FileLogLevel gates
 * both outputs for Info, Warn and Error, while Debug output also reaches the console when
 * EnableDebug is set. High-frequency Debug messages are recognised by prefix and thinned by
 * per-prefix counters before anything is printed or written. The threshold defaults to Info unless
 * an environment variable names another level.
 */
using System;
using System.IO;
using System.Threading;

namespace WinDivertPoC.Utils;

public static class Logger
{
    public static bool EnableDebug { get; set; } = false;

    /// <summary>
    /// 默认文件日志等级。
    /// 默认 Info，避免数据面逐包写盘；可通过环境变量 MPROXY_LOG_LEVEL 覆盖。
    /// </summary>
    public static LogLevel FileLogLevel { get; set; } = ResolveDefaultFileLogLevel();

    private const string LogDirectory = "logs";
    /// <summary>
    /// Serialises file appends across threads so entries do not interleave; console writes are not
    /// taken under it.
    /// </summary>
    private static readonly object _lock = new object();

    /// <summary>
    /// Debug 汇聚日志计数器：前 10 条完整，之后按 200 条 1 条汇总。
    /// </summary>
    private static long _tcpOutDbgCounter   = 0;
    /// <summary>
    /// Each prefix family in ShouldSampleOut has its own counter, so a burst in one family does not
    /// thin another.
    /// </summary>
    private static long _cacheHitDbgCounter = 0;
    private static long _dnsDbgCounter      = 0;
    private static long _relayDbgCounter    = 0;

    /// <summary>
    /// Called under the lock for every entry, so the date in the file name switches the output file
    /// at local midnight. The folder is created when missing.
    /// </summary>
    private static string GetLogFilePath()
    {
        string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogDirectory);
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        return Path.Combine(logDir, $"log-{DateTime.Now:yyyy-MM-dd}.txt");
    }

    /// <summary>写入日志文件（线程安全）</summary>
    private static void WriteToFile(LogLevel level, string levelTag, string message)
    {
        // Entries below the threshold return before the lock is taken.
        if (level < FileLogLevel) return;
        try
        {
            lock (_lock)
            {
                string filePath = GetLogFilePath();
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{levelTag}] {message}{Environment.NewLine}";
                File.AppendAllText(filePath, logEntry);
            }
        }
        catch
        {
            // 忽略文件写入错误，避免影响主业务
        }
    }

    public static void Info(string message)
    {
        if (LogLevel.Info >= FileLogLevel)
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [INF] {message}");
        WriteToFile(LogLevel.Info, "INF", message);
    }

    public static void Warn(string message)
    {
        if (LogLevel.Warn >= FileLogLevel)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [WRN] {message}");
            Console.ResetColor();
        }
        WriteToFile(LogLevel.Warn, "WRN", message);
    }

    public static void Error(string message)
    {
        if (LogLevel.Error >= FileLogLevel)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [ERR] {message}");
            Console.ResetColor();
        }
        WriteToFile(LogLevel.Error, "ERR", message);
    }

    public static void Debug(string message)
    {
        // Debug 汇聚：高频路径前 10 条完整、后续 1/200 汇总以控制磁盘 IO。
        // 日志等级由 FileLogLevel 显式覆盖。
        if (FileLogLevel <= LogLevel.Debug && ShouldSampleOut(message))
            return;

        // With a higher threshold, EnableDebug still prints to the console, while WriteToFile
        // discards the entry.
        if (EnableDebug || LogLevel.Debug >= FileLogLevel)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [DBG] {message}");
            Console.ResetColor();
        }
        WriteToFile(LogLevel.Debug, "DBG", message);
    }

    /// <summary>
    /// 判断 Debug 消息是否被采样滤除。
    /// 未被滤除的消息仍会继续输出，避免冷路径诊断信息丢失。
    /// </summary>
    private static bool ShouldSampleOut(string message)
    {
        // 按前缀分类，各自维持独立计数器
        if (message.StartsWith("[TCP OUT]", StringComparison.Ordinal))
            return ShouldDrop(ref _tcpOutDbgCounter);

        if (message.StartsWith("[Cache Hit]", StringComparison.Ordinal))
            return ShouldDrop(ref _cacheHitDbgCounter);

        if (message.StartsWith("[DNS]", StringComparison.Ordinal))
            return ShouldDrop(ref _dnsDbgCounter);

        if (message.StartsWith("[Relay]", StringComparison.Ordinal))
            return ShouldDrop(ref _relayDbgCounter);

        return false;
    }

    /// <summary>前 10 条返回 false（不滤除），之后按 200 条 1 条返回 false</summary>
    private static bool ShouldDrop(ref long counter)
    {
        // Interlocked.Increment keeps the count exact across threads. Messages 1 to 10 pass, then
        // only every 200th passes: n = 11 is dropped, while n = 200 and n = 400 pass.
        long n = Interlocked.Increment(ref counter);
        return n > 10 && (n % 200 != 0);
    }

    private static LogLevel ResolveDefaultFileLogLevel()
    {
        var overrideLevel = Environment.GetEnvironmentVariable("MPROXY_LOG_LEVEL");
        if (!string.IsNullOrWhiteSpace(overrideLevel))
        {
            // Matching ignores case and surrounding spaces: " warn " selects Warn, and an
            // unrecognised value such as "TRACE" falls back to Info.
            switch (overrideLevel.Trim().ToUpperInvariant())
            {
                case "DEBUG":
                    return LogLevel.Debug;
                case "INFO":
                    return LogLevel.Info;
                case "WARN":
                    return LogLevel.Warn;
                case "ERROR":
                    return LogLevel.Error;
            }
        }

        return LogLevel.Info;
    }
}
