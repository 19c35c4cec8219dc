/*
 * Holds one selectable process entry for binding, where only IsSelected raises change
 * notifications, and DisplayText adds a running marker when IsRunning.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MProcessClient.ViewModels;

public partial class RecommendedProcessOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string DisplayName { get; init; } = string.Empty;
    public string ProcessName { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
    public string DisplayText =>
        IsRunning ? $"{DisplayName} ({ProcessName}) [运行中]" : $"{DisplayName} ({ProcessName})";
}
