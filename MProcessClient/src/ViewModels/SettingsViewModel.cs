using System;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MProcessClient.ViewModels;

/// <summary>
/// The kill switch and global proxy flags, the one place they live; kept in state/settings.json
/// and sent to the backend as BLOCK_DIRECT / GLOBAL_PROXY.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private static readonly string SettingsPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "state", "settings.json");

    [ObservableProperty]
    private bool _blockDirectConnect;

    [ObservableProperty]
    private bool _globalProxyEnabled;

    public static SettingsViewModel Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<SettingsViewModel>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
