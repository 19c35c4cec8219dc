using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MProcessClient.Models;
using MProcessClient.Services;
using MProcessClient.Views;

namespace MProcessClient.ViewModels;

/// <summary>
/// The main window: process library, running process groups, proxy pool, kill switch and global
/// proxy, and the engine. It is the caller of the services' user-facing methods.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>The backend's default LocalPort (config.json may change it).</summary>
    private const int BackendLocalPort = 10088;

    private readonly IpcService _ipc = new();
    private readonly EngineService _engine;
    private readonly ProcessLibraryManager _library;
    private readonly ProcessSyncService _sync;
    private readonly FileIntegrityMonitor _integrity = new();
    private bool _isScanning;
    private bool _isExiting;

    public SettingsViewModel Settings { get; } = SettingsViewModel.Load();
    public ObservableCollection<ApplicationItem> ProcessLibrary { get; private set; } = new();
    public ObservableCollection<ProcessGroup> ProcessGroups { get; } = new();
    public ObservableCollection<string> Logs { get; } = new();

    [ObservableProperty] private ObservableCollection<ProxyConfig> _availableProxies = new();
    [ObservableProperty] private ProxyConfig? _selectedProxy;
    [ObservableProperty] private bool _isProxyRunning;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _initStatus = "正在初始化...";
    [ObservableProperty] private bool _isInitializing = true;
    [ObservableProperty] private string _downloadSpeed = "-";
    [ObservableProperty] private string _uploadSpeed = "-";

    public bool GlobalProxyEnabled => Settings.GlobalProxyEnabled;
    public string GlobalProxyProxyDisplay => _engine.LoadedConfig?.DisplayName ?? "(未配置)";

    public MainWindowViewModel()
    {
        _engine = new EngineService(_ipc);
        _library = new ProcessLibraryManager(_ipc) { TelemetryHosts = HostsOf };
        _sync = new ProcessSyncService(_ipc, new ProcessScanner(), new IpCheckerService());

        _engine.StatusMessageChanged += SetStatus;
        _engine.LogMessage += AddLog;
        _engine.IsProxyRunningChanged += running => OnUi(() => IsProxyRunning = running);
        _engine.SpeedUpdated += (down, up) => OnUi(() => (DownloadSpeed, UploadSpeed) = (down, up));
        _engine.InitStatusChanged += status => OnUi(() => InitStatus = status);
        _engine.InitCompleted += () => OnUi(() => IsInitializing = false);
        _library.StatusMessageChanged += SetStatus;
        _library.LogMessage += AddLog;
        _sync.StatusMessageChanged += SetStatus;
        _sync.LogMessage += AddLog;
        _integrity.OnFileQuarantined += file => AddLog($"[完整性] 文件被隔离或删除: {file}");
        _integrity.OnFileRestored += file => AddLog($"[完整性] 文件已恢复: {file}");
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    private void SetStatus(string message) => OnUi(() => StatusMessage = message);

    private void AddLog(string message) => OnUi(() =>
    {
        Logs.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
        while (Logs.Count > 500) Logs.RemoveAt(0);
    });

    /// <summary>The hosts of the proxy an item would use: its assignment, its own proxy, else the engine's.</summary>
    private IEnumerable<string> HostsOf(ApplicationItem item)
    {
        var host = ProxyAssignmentStore.Instance.GetAssignment($"proc:{item.ProcessName}")?.Host;
        if (string.IsNullOrEmpty(host) && !item.UseDefaultProxy) host = item.ProxyConfig?.ProxyHost;
        if (string.IsNullOrEmpty(host)) host = _engine.LoadedConfig?.ProxyHost;
        return string.IsNullOrEmpty(host) ? Array.Empty<string>() : new[] { host };
    }

    /// <summary>The start: checks, libraries, engine, then the stats and refresh loops and the update check.</summary>
    public async Task InitializeAsync()
    {
        foreach (var missing in _integrity.CheckCriticalFiles())
            AddLog($"[完整性] 缺少 {missing.FileName}: {missing.Description} {missing.PossibleCause}");
        _integrity.StartMonitoring();
        foreach (var conflict in ConflictDetector.DetectConflicts())
            AddLog($"[冲突] {ConflictDetector.GetTypeName(conflict.Type)} {conflict.Name} ({conflict.ProcessName}): {conflict.Suggestion}");
        var portOwner = ConflictDetector.DetectPortConflict(BackendLocalPort);
        if (portOwner != null) AddLog($"[冲突] {portOwner}");

        ProcessLibrary = _library.LoadProcessLibrary();
        OnPropertyChanged(nameof(ProcessLibrary));
        AvailableProxies = _engine.LoadAvailableProxies();

        var result = await _engine.AutoStartProxyAsync(ProcessLibrary, AvailableProxies, Settings, () => _isScanning);
        if (result.MatchedProxy != null) SelectedProxy = result.MatchedProxy;
        OnPropertyChanged(nameof(GlobalProxyProxyDisplay));

        _ = _engine.StatsLoopAsync();
        _ = _sync.AutoRefreshLoopAsync(RefreshProcessesAsync);
        await CheckForUpdateAsync();
    }

    private async Task RefreshProcessesAsync()
    {
        _isScanning = true;
        try
        {
            var changed = _engine.LoadAvailableProxiesIfChanged();
            if (changed != null) ReloadProxies(changed);
            var result = await _sync.RefreshProcessesAsync(_engine, AvailableProxies, ProcessLibrary, _isExiting);
            if (_isExiting) return;
            ProcessGroups.Clear();
            foreach (var group in result.Groups) ProcessGroups.Add(group);
        }
        catch (Exception ex)
        {
            AddLog("刷新进程失败: " + ex.Message);
        }
        finally { _isScanning = false; }
    }

    private async Task CheckForUpdateAsync()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        var check = await new UpdateService().CheckForUpdateAsync(version);
        if (!check.Success || !check.HasNewVersion || check.UpdateInfo == null) return;
        var info = check.UpdateInfo;
        var dialog = new UpdateDialog(info) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        if (info.ForceUpdate || dialog.Result == UpdateDialogResult.Update)
        {
            if (Application.Current.MainWindow is MainWindow window)
                await window.StartUpdateAsync(info, info.ForceUpdate);
        }
        else if (dialog.Result == UpdateDialogResult.Ignore)
            UpdateService.IgnoreVersion(info);
    }

    private Task ToggleAsync(ApplicationItem item) => _library.ToggleAcceleration(item, ProcessLibrary);

    // ── Process library ──

    [RelayCommand]
    private void AddApp()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "程序或快捷方式 (*.exe;*.lnk)|*.exe;*.lnk" };
        if (dialog.ShowDialog() == true)
            _library.AddFromPath(dialog.FileName, ProcessLibrary, ToggleAsync);
    }

    /// <summary>Files dropped on the library list.</summary>
    public void AddDroppedFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths) _library.AddProcessFromPath(path, ProcessLibrary);
    }

    [RelayCommand]
    private void ScanInstalledApps()
    {
        var apps = new InstalledAppScanner().ScanInstalled();
        var running = new HashSet<string>(
            System.Diagnostics.Process.GetProcesses().Select(p => p.ProcessName + ".exe"), StringComparer.OrdinalIgnoreCase);
        var vm = new ScanResultsViewModel(apps, running);
        if (new ScanResultsDialog(vm) { Owner = Application.Current.MainWindow }.ShowDialog() != true) return;
        foreach (var app in vm.SelectedApps)
        {
            _library.AddApplicationItem(new ApplicationItem
            {
                DisplayName = app.DisplayName,
                ProcessName = System.IO.Path.GetFileName(app.MainExecutablePath),
                IconPath = app.MainExecutablePath,
                ExecutablePath = app.MainExecutablePath,
                Status = AppStatus.Stopped
            }, ProcessLibrary, IsProxyRunning, ToggleAsync);
        }
    }

    /// <summary>Gives the item the proxy chosen in the pool, or the default proxy when none is chosen.</summary>
    [RelayCommand]
    private void EditApp(ApplicationItem? item)
    {
        if (item == null) return;
        _library.EditApplication(item, new ApplicationItem
        {
            DisplayName = item.DisplayName,
            ProcessName = item.ProcessName,
            IconPath = item.IconPath,
            UseDefaultProxy = SelectedProxy == null,
            ProxyConfig = SelectedProxy,
            AutoAccelerate = item.AutoAccelerate
        }, ProcessLibrary);
        // The process sync sends the proxy stored under this key to the backend.
        if (SelectedProxy != null) ProxyAssignmentStore.Instance.SetAssignment($"proc:{item.ProcessName}", SelectedProxy);
    }

    [RelayCommand]
    private Task RemoveApp(ApplicationItem? item) => _library.RemoveApplication(item, ProcessLibrary);

    [RelayCommand]
    private Task ToggleAcceleration(ApplicationItem? item) => _library.ToggleAcceleration(item, ProcessLibrary);

    [RelayCommand]
    private async Task QuickBoostAll()
    {
        var (added, _) = await _library.QuickBoostAll(ProcessLibrary);
        SetStatus($"一键加速完成：新增 {added} 个。");
    }

    // ── Running processes ──

    [RelayCommand]
    private Task RemoveGroup(ProcessGroup? group) =>
        group == null ? Task.CompletedTask : _sync.RemoveProcessAsync(group.Representative, ProcessGroups);

    [RelayCommand]
    private void KillProcess(RunningProcess? process)
    {
        if (process != null) _sync.KillProcessById(process.Id);
    }

    [RelayCommand]
    private void RefreshExitIp() => _sync.ForceRefreshIp();

    // ── Proxy pool ──

    [RelayCommand]
    private async Task ApplyProxy(ProxyConfig? proxy)
    {
        if (proxy == null) return;
        await _engine.ApplyProxyAsync(proxy);
        OnPropertyChanged(nameof(GlobalProxyProxyDisplay));
    }

    [RelayCommand]
    private async Task ManageProxies()
    {
        var window = new ProxyManagerWindow { Owner = Application.Current.MainWindow };
        bool chosen = window.ShowDialog() == true;
        ReloadProxies(_engine.LoadAvailableProxies());
        if (chosen && window.DataContext is ProxyManagerViewModel { ResultProxy: { } proxy })
        {
            SelectedProxy = AvailableProxies.FirstOrDefault(p => p.ProxyHost == proxy.ProxyHost && p.ProxyPort == proxy.ProxyPort) ?? proxy;
            await ApplyProxy(proxy);
        }
    }

    /// <summary>Replaces the pool and keeps the chosen proxy (same host and port), which the ComboBox clears.</summary>
    private void ReloadProxies(ObservableCollection<ProxyConfig> proxies)
    {
        var selected = SelectedProxy;
        AvailableProxies = proxies;
        SelectedProxy = selected == null ? null
            : proxies.FirstOrDefault(p => p.ProxyHost == selected.ProxyHost && p.ProxyPort == selected.ProxyPort);
    }

    // ── Kill switch, global proxy, engine ──

    [RelayCommand]
    private async Task SetKillSwitch(bool on)
    {
        Settings.BlockDirectConnect = on;
        Settings.Save();
        await _ipc.SendCommandAsync(on ? "BLOCK_DIRECT ON" : "BLOCK_DIRECT OFF");
    }

    [RelayCommand]
    private async Task SetGlobalProxy(bool on)
    {
        Settings.GlobalProxyEnabled = on;
        Settings.Save();
        OnPropertyChanged(nameof(GlobalProxyEnabled));
        await _ipc.SendCommandAsync(on ? "GLOBAL_PROXY ON" : "GLOBAL_PROXY OFF");
    }

    public Task DisableGlobalProxyAsync() => SetGlobalProxy(false);

    [RelayCommand]
    private void OpenSettings()
    {
        var before = (Settings.BlockDirectConnect, Settings.GlobalProxyEnabled);
        var window = new SettingsWindow { DataContext = Settings, Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true)
        {
            (Settings.BlockDirectConnect, Settings.GlobalProxyEnabled) = before;
            return;
        }
        if (Settings.BlockDirectConnect != before.BlockDirectConnect) _ = SetKillSwitch(Settings.BlockDirectConnect);
        if (Settings.GlobalProxyEnabled != before.GlobalProxyEnabled) _ = SetGlobalProxy(Settings.GlobalProxyEnabled);
        Settings.Save();
    }

    [RelayCommand]
    private Task StopEngine() => _engine.ShutdownEngineAsync(false, _sync.AllProcesses,
        new ObservableCollection<RunningProcess>(_sync.AllProcesses), ProcessLibrary);

    [RelayCommand]
    private async Task ProbeBackend()
    {
        var probe = await _ipc.ProbeBackendIpcAsync();
        AddLog($"[后端] 进程={(probe.ProcessRunning ? "运行中" : "未运行")} IPC={(probe.IpcReachable ? "可达" : "不可达")}");
        AddLog(probe.Details);
    }

    /// <summary>Exit: stop the engine (closing the accelerated apps if asked), then the exit cleanup.</summary>
    public async Task ShutdownAsync(bool killAcceleratedApps)
    {
        _isExiting = true;
        _integrity.StopMonitoring();
        await _engine.ShutdownEngineAsync(killAcceleratedApps, _sync.AllProcesses,
            new ObservableCollection<RunningProcess>(_sync.AllProcesses), ProcessLibrary);
        await Task.Run(_engine.CleanExit);
    }
}
