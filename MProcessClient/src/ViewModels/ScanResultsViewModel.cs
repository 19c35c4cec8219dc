using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using MProcessClient.Services;

namespace MProcessClient.ViewModels;

/// <summary>The installed applications as rows to pick; running ones are marked.</summary>
public partial class ScanResultsViewModel
{
    private readonly Dictionary<RecommendedProcessOption, InstalledAppScanner.InstalledAppInfo> _apps = new();

    public ObservableCollection<RecommendedProcessOption> Options { get; } = new();
    public Action<bool?>? CloseAction { get; set; }

    public ScanResultsViewModel(IEnumerable<InstalledAppScanner.InstalledAppInfo> apps, ISet<string> runningNames)
    {
        foreach (var app in apps)
        {
            var processName = Path.GetFileName(app.MainExecutablePath);
            var option = new RecommendedProcessOption
            {
                DisplayName = app.DisplayName,
                ProcessName = processName,
                IsRunning = runningNames.Contains(processName)
            };
            _apps[option] = app;
            Options.Add(option);
        }
    }

    public IEnumerable<InstalledAppScanner.InstalledAppInfo> SelectedApps =>
        Options.Where(o => o.IsSelected).Select(o => _apps[o]);

    [RelayCommand]
    private void Confirm() => CloseAction?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseAction?.Invoke(false);
}
