using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MProcessClient.Models;
using MProcessClient.Services;
using MProcessClient.Views;

namespace MProcessClient.ViewModels;

/// <summary>
/// The proxy pool in state/proxy_library.json, which EngineService reads: add, edit, import,
/// remove, check, and choose one (ResultProxy).
/// </summary>
public partial class ProxyManagerViewModel : ObservableObject
{
    private static readonly string ProxyLibraryPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "state", "proxy_library.json");

    private readonly ProxyDetectionService _detection = new();

    public ObservableCollection<ProxyConfig> Proxies { get; }

    [ObservableProperty]
    private ProxyConfig? _selectedProxy;

    public ProxyConfig? ResultProxy { get; private set; }
    public Action? CloseAction { get; set; }

    public ProxyManagerViewModel()
    {
        Proxies = new EngineService(new IpcService()).LoadAvailableProxies();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProxyLibraryPath)!);
            File.WriteAllText(ProxyLibraryPath, JsonSerializer.Serialize(Proxies, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存代理列表失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Add()
    {
        var proxy = new ProxyConfig();
        if (new ProxyEditWindow { DataContext = proxy, Owner = Owner() }.ShowDialog() != true) return;
        Proxies.Add(proxy);
        Save();
    }

    [RelayCommand]
    private void Edit(ProxyConfig? proxy)
    {
        if (proxy == null) return;
        var copy = new ProxyConfig { ProxyHost = proxy.ProxyHost, ProxyPort = proxy.ProxyPort, ProxyUser = proxy.ProxyUser, ProxyPass = proxy.ProxyPass };
        if (new ProxyEditWindow { DataContext = copy, Owner = Owner() }.ShowDialog() != true) return;
        (proxy.ProxyHost, proxy.ProxyPort, proxy.ProxyUser, proxy.ProxyPass) = (copy.ProxyHost, copy.ProxyPort, copy.ProxyUser, copy.ProxyPass);
        Save();
    }

    /// <summary>Lines "IP:Port" or "IP:Port:User:Pass"; other lines are skipped.</summary>
    [RelayCommand]
    private void Import()
    {
        var dialog = new ProxyImportWindow { Owner = Owner() };
        if (dialog.ShowDialog() != true) return;
        int added = 0;
        foreach (var line in dialog.ImportText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(':');
            if ((parts.Length != 2 && parts.Length != 4) || !int.TryParse(parts[1], out int port) || port is <= 0 or > 65535) continue;
            Proxies.Add(new ProxyConfig
            {
                ProxyHost = parts[0], ProxyPort = port,
                ProxyUser = parts.Length == 4 ? parts[2] : "", ProxyPass = parts.Length == 4 ? parts[3] : ""
            });
            added++;
        }
        Save();
        MessageBox.Show($"已导入 {added} 个代理。", "导入", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Remove(ProxyConfig? proxy)
    {
        if (proxy == null || !Proxies.Remove(proxy)) return;
        Save();
    }

    [RelayCommand]
    private void Check(ProxyConfig? proxy) => ShowDetection(proxy, isDeep: false);

    [RelayCommand]
    private void DeepCheck(ProxyConfig? proxy) => ShowDetection(proxy, isDeep: true);

    private void ShowDetection(ProxyConfig? proxy, bool isDeep)
    {
        if (proxy == null) return;
        var testHost = Owner()?.SelectedTestTarget ?? "global.bing.com";
        new ProxyDetectionLogWindow(proxy, _detection, isDeep, testHost) { Owner = Owner() }.ShowDialog();
    }

    [RelayCommand]
    private void Choose(ProxyConfig? proxy)
    {
        if (proxy == null) return;
        ResultProxy = proxy;
        CloseAction?.Invoke();
    }

    private ProxyManagerWindow? Owner() =>
        Application.Current?.Windows.OfType<ProxyManagerWindow>().FirstOrDefault(w => w.DataContext == this);
}
