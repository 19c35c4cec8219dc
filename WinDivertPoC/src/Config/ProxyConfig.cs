/*
 * Holds the proxy settings as JSON properties and keeps one process-wide instance in Current. Load
 * reads a file into a new instance and makes it Current. If the LocalPort setter had to replace
 * the stored port, Load rewrites the file. Save writes an instance and makes it Current. Errors in
 * both are logged, not thrown, and leave Current as it was.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using WinDivertPoC.Utils;

namespace WinDivertPoC.Config;

public class ProxyConfig
{
    public const int DefaultLocalPort = 10088;

    private int _localPort = DefaultLocalPort;

    public string? MagicIp { get; set; } = "198.19.0.1";
    public int ProxyPort { get; set; } = 0;
    public string? ProxyHost { get; set; } = "";
    public string? ProxyUser { get; set; } = "";
    public string? ProxyPass { get; set; } = "";
    public int LocalPort
    {
        get => _localPort;
        // Out-of-range and excluded ports fall back to DefaultLocalPort instead of throwing. JSON
        // deserialization runs through this setter too, so 0 or 10086 in a file both read back as
        // 10088.
        set => _localPort = value is >= 1 and <= 65535 and not 10086 and not 10087
            ? value
            : DefaultLocalPort;
    }

    public static ProxyConfig Current { get; private set; } = new ProxyConfig();

    public static void Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var jsonContent = File.ReadAllText(path);
                var config = JsonSerializer.Deserialize<ProxyConfig>(jsonContent);

                if (config != null)
                {
                    // Current is replaced before the port check, so it already holds the file's
                    // values when the rewrite below runs.
                    Current = config;
                    using var document = JsonDocument.Parse(jsonContent);
                    // Compares the raw JSON port with the value the setter kept. A file holding
                    // 70000 reads back as 10088, so the mismatch triggers a rewrite with the
                    // corrected port.
                    if (document.RootElement.TryGetProperty("LocalPort", out var localPort)
                        && localPort.TryGetInt32(out var configuredLocalPort)
                        && configuredLocalPort != config.LocalPort)
                    {
                        Logger.Info($"[Config] Migrated PelviLin local port: {configuredLocalPort} -> {config.LocalPort}");
                        config.Save(path);
                    }
                    Logger.Info("[Config] Loaded config from " + path);
                }
            }
            else
            {
                Logger.Warn("[Config] Config file not found at " + path + ", using defaults.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[Config] Error loading config: " + ex.Message);
        }
    }

    public void Save(string path)
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var jsonContent = JsonSerializer.Serialize(this, options);
            File.WriteAllText(path, jsonContent);
            Current = this;
            Logger.Info("[Config] Saved config to " + path);
        }
        catch (Exception ex)
        {
            Logger.Error("[Config] Error saving config: " + ex.Message);
        }
    }
}
