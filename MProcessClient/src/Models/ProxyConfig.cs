using System;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MProcessClient.Models;

/// <summary>
/// The backend's config.json (GET_CONFIG / SET_CONFIG) and one entry of the proxy pool
/// (state/proxy_library.json). The JSON names are the backend's.
/// </summary>
public partial class ProxyConfig : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _proxyHost = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private int _proxyPort;

    [ObservableProperty]
    private string _proxyUser = "";

    [ObservableProperty]
    private string _proxyPass = "";

    /// <summary>Backend fields the client does not edit; left out when unknown so the backend keeps its own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MagicIp { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LocalPort { get; set; }

    [JsonIgnore]
    public string DisplayName => $"{ProxyHost}:{ProxyPort}";

    // Results of the last check (ProxyDetectionLogWindow).
    [ObservableProperty]
    [property: JsonIgnore]
    private string _status = "未检测";

    [ObservableProperty]
    [property: JsonIgnore]
    private long _latency;

    [ObservableProperty]
    [property: JsonIgnore]
    private ProxyIpInfo? _ipInfo;

    [ObservableProperty]
    [property: JsonIgnore]
    private DateTime? _lastCheckTime;

    [ObservableProperty]
    [property: JsonIgnore]
    private string? _errorMessage;
}

/// <summary>The exit IP of a proxy and its location text.</summary>
public class ProxyIpInfo
{
    public string Ip { get; set; } = "";
    public string FormattedDisplay { get; set; } = "";
}
