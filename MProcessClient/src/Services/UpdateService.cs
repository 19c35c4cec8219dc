using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MProcessClient.Services;

public enum UpdateDialogResult { Later, Update, Ignore }

/// <summary>The update server's answer: the newest version and its package.</summary>
public class UpdateInfoDto
{
    [JsonPropertyName("version_name")] public string VersionName { get; set; } = "";
    [JsonPropertyName("release_notes")] public string ReleaseNotes { get; set; } = "";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("force_update")] public bool ForceUpdate { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }

    public string GetPreferredSha256() => Sha256 ?? "";
}

public class UpdateCheckResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = "";
    public UpdateInfoDto? UpdateInfo { get; init; }
    public bool HasNewVersion { get; init; }
}

public class UpdateService
{
    // No address of the update server exists in the code base; this placeholder is in the style
    // of CloudPolicy's PolicyApiUrl and must be replaced by the real one.
    private const string UpdateApiUrl = "https://update.example/v1/client/latest";

    private static readonly string IgnoredVersionPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "state", "ignored_version.txt");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// HasNewVersion: the server's version is newer than the running one and, unless forced, not
    /// the version the user ignored.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(Version currentVersion)
    {
        try
        {
            var json = await Http.GetStringAsync(UpdateApiUrl);
            var info = JsonSerializer.Deserialize<UpdateInfoDto>(json);
            if (info == null || !Version.TryParse(info.VersionName.TrimStart('v', 'V'), out var latest))
                return new UpdateCheckResult { ErrorMessage = "更新服务器返回的版本信息无效。" };
            bool newer = latest > currentVersion;
            bool ignored = string.Equals(ReadIgnoredVersion(), info.VersionName, StringComparison.OrdinalIgnoreCase);
            return new UpdateCheckResult
            {
                Success = true,
                UpdateInfo = info,
                HasNewVersion = newer && (info.ForceUpdate || !ignored)
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { ErrorMessage = "检查更新失败: " + ex.Message };
        }
    }

    public static void IgnoreVersion(UpdateInfoDto info)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IgnoredVersionPath)!);
            File.WriteAllText(IgnoredVersionPath, info.VersionName);
        }
        catch { }
    }

    private static string? ReadIgnoredVersion()
    {
        try { return File.Exists(IgnoredVersionPath) ? File.ReadAllText(IgnoredVersionPath).Trim() : null; }
        catch { return null; }
    }
}
