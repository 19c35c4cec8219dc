/*
 * Observable model of one process-library entry. Each [ObservableProperty] field generates a
 * property that raises change notifications, so bound views follow edits to fields such as Status
 * or IsAccelerating.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MProcessClient.Models;

public enum AppStatus { Stopped, Running, Invalid, NotFound }

/// <summary>One entry of the process library (state/process_library.json).</summary>
public partial class ApplicationItem : ObservableObject
{
    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _processName = "";

    [ObservableProperty]
    private string _iconPath = "";

    [ObservableProperty]
    private string _executablePath = "";

    /// <summary>
    /// New entries start on the default proxy, and ProxyConfig stays null until a proxy of its own
    /// is set.
    /// </summary>
    [ObservableProperty]
    private bool _useDefaultProxy = true;

    [ObservableProperty]
    private ProxyConfig? _proxyConfig;

    [ObservableProperty]
    private bool _autoAccelerate;

    [ObservableProperty]
    private AppStatus _status;

    [ObservableProperty]
    private bool _isHidden;

    [ObservableProperty]
    private bool _isAccelerating;

    [ObservableProperty]
    private bool _isSelected;
}
