/*
 * Downloads an update archive, verifies its SHA-256 against the value from the server, and hands
 * off to an external updater process. PrepareAndStartUpdateAsync resolves the install root and
 * downloads into a fresh temporary folder. After the hash matches, it copies the updater into that
 * folder, so the updater does not run from the folder it replaces. It then starts the updater with
 * this process id, the archive path, the target folder, the hash and the executable to relaunch.
 * Failed checks and caught exceptions are returned as a StartUpdateResult carrying a message
 * instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MProcessClient.Services;

public sealed class UpdateInstallService
{
    /// <summary>
    /// Both names are resolved relative to the install root from ResolveInstallRoot.
    /// </summary>
    private const string UpdaterFileName = "PelviLinUpdater.exe";
    private const string LauncherFileName = "云境进程代理.exe";

    public async Task<StartUpdateResult> PrepareAndStartUpdateAsync(UpdateInfoDto info)
    {
        if (info == null)
        {
            return StartUpdateResult.Fail("更新信息为空。");
        }

        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            return StartUpdateResult.Fail("更新下载地址为空。");
        }

        try
        {
            // The updater must already sit in the install root; when it is missing, the method
            // fails before any download.
            var installRoot = ResolveInstallRoot();
            var updaterSource = Path.Combine(installRoot, UpdaterFileName);
            if (!File.Exists(updaterSource))
            {
                return StartUpdateResult.Fail($"未找到更新器：{UpdaterFileName}");
            }

            // Each attempt gets a new GUID folder, so repeated updates never share files. Format N
            // gives 32 hex digits without dashes.
            var tempRoot = Path.Combine(Path.GetTempPath(), "PelviLinUpdater", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            var zipPath = Path.Combine(tempRoot, "update.zip");
            var updaterTempPath = Path.Combine(tempRoot, UpdaterFileName);

            await DownloadFileAsync(info.DownloadUrl, zipPath).ConfigureAwait(false);

            // NormalizeSha256 trims the server value and strips dashes from it, ComputeFileSha256
            // produces the same lowercase hex form, and the comparison also ignores case.
            var expectedSha = NormalizeSha256(info.GetPreferredSha256());
            // A missing or blank expected hash refuses the update instead of skipping
            // verification.
            if (string.IsNullOrWhiteSpace(expectedSha))
            {
                return StartUpdateResult.Fail("服务端未返回更新包 SHA256，已拒绝自动更新。");
            }

            var actualSha = ComputeFileSha256(zipPath);
            if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                return StartUpdateResult.Fail($"更新包校验失败。期望={expectedSha}，实际={actualSha}");
            }

            File.Copy(updaterSource, updaterTempPath, overwrite: true);

            var restartExe = ResolveRestartExecutable(installRoot);
            var args =
                $"--pid {Process.GetCurrentProcess().Id} " +
                $"--zip {Quote(zipPath)} " +
                $"--target {Quote(installRoot)} " +
                $"--sha256 {Quote(expectedSha)} " +
                $"--restart {Quote(restartExe)}";

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterTempPath,
                Arguments = args,
                WorkingDirectory = tempRoot,
                UseShellExecute = true
            };

            // Success only means the updater process was started; nothing waits for it to finish.
            Process.Start(startInfo);
            return StartUpdateResult.SuccessResult();
        }
        catch (Exception ex)
        {
            return StartUpdateResult.Fail($"准备更新失败：{ex.Message}");
        }
    }

    private static async Task DownloadFileAsync(string url, string destinationPath)
    {
        // A new client is used per download, with a ten-minute timeout. ResponseHeadersRead
        // returns once the headers arrive, so the body streams straight to disk without being
        // buffered in memory.
        using var client = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        using var response = await client
            .GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);

        // A non-success status throws, and PrepareAndStartUpdateAsync turns that into a failure
        // result.
        response.EnsureSuccessStatusCode();

        await using var remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var local = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await remote.CopyToAsync(local).ConfigureAwait(false);
    }

    private static string ResolveInstallRoot()
    {
        // Trailing separators are trimmed so GetFileName returns the last folder. For example,
        // C:\App\bin\ becomes C:\App\bin, whose name is bin, so the install root is C:\App.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // 若当前进程从 bin 子目录启动，则将更新目录提升到安装根目录。
        if (string.Equals(Path.GetFileName(baseDir), "bin", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Directory.GetParent(baseDir);
            if (parent != null)
            {
                return parent.FullName;
            }
        }

        return baseDir;
    }

    /// <summary>
    /// Restart order is the launcher in the root, then bin\BelvoVik.exe, then this executable
    /// (BelvoVik.exe).
    /// The result can be an empty string.
    /// </summary>
    private static string ResolveRestartExecutable(string installRoot)
    {
        var launcher = Path.Combine(installRoot, LauncherFileName);
        if (File.Exists(launcher))
        {
            return launcher;
        }

        var direct = Path.Combine(installRoot, "bin", "BelvoVik.exe");
        if (File.Exists(direct))
        {
            return direct;
        }

        return Environment.ProcessPath ?? string.Empty;
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any embedded quotes; a null value
    /// becomes a pair of empty quotes.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    private static string ComputeFileSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        // BitConverter gives uppercase pairs separated by dashes. Removing the dashes and
        // lowercasing leaves 64 lowercase hex characters.
        return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Null or whitespace input returns empty, which the caller treats as no hash supplied.
    /// </summary>
    private static string NormalizeSha256(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        return raw.Trim().Replace("-", string.Empty).ToLowerInvariant();
    }
}

/// <summary>
/// Success results keep an empty ErrorMessage. Fail turns a null message into an empty string, so
/// neither factory yields a null ErrorMessage.
/// </summary>
public sealed class StartUpdateResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;

    public static StartUpdateResult SuccessResult()
    {
        return new StartUpdateResult { Success = true };
    }

    public static StartUpdateResult Fail(string errorMessage)
    {
        return new StartUpdateResult
        {
            Success = false,
            ErrorMessage = errorMessage ?? string.Empty
        };
    }
}
