/*
 * Models for the process list. RunningProcess holds scan data plus proxy display state,
 * ProcessGroup collects processes under one representative row, and RefreshResult bundles the flat
 * list, the groups and the accelerated app names from one refresh.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MProcessClient.Models;

/// <summary>A process found by ProcessScanner; Name is its display name (the image file name).</summary>
public partial class RunningProcess : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string MainWindowTitle { get; set; } = "";
    public string FullPath { get; set; } = "";
    public ImageSource? Icon { get; set; }
    public bool IsBackground { get; set; }
    public int ParentId { get; set; }
    public string CommandLine { get; set; } = "";
    public string? InstanceId { get; set; }
    /// <summary>
    /// The list is get-only, so callers add PIDs to it but cannot replace it.
    /// </summary>
    public List<int> ExtraPids { get; } = new();
    public string DisplayName => Name;

    [ObservableProperty]
    private bool _isAccelerated;

    [ObservableProperty]
    private string? _assignedProxyInfo;

    /// <summary>
    /// These plain properties raise no change notification, unlike AssignedProxyInfo.
    /// </summary>
    public string? AssignedProxyUser { get; set; }
    public string? AssignedProxyPass { get; set; }

    [ObservableProperty]
    private string _displayProxyInfo = "";

    [ObservableProperty]
    private string _displayLocation = "";
}

/// <summary>Processes shown as one row: an emulator instance, a window, or one executable.</summary>
public class ProcessGroup
{
    public string GroupKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// A fresh group gets an empty RunningProcess here, so Representative is not null before it is
    /// assigned.
    /// </summary>
    public RunningProcess Representative { get; set; } = new();
    public ObservableCollection<RunningProcess> Children { get; set; } = new();
}

public class RefreshResult
{
    public List<RunningProcess> ProcessList { get; set; } = new();
    public List<ProcessGroup> Groups { get; set; } = new();
    /// <summary>
    /// This uses the default string comparer, so name lookups are case-sensitive.
    /// </summary>
    public HashSet<string> AcceleratedApps { get; set; } = new();
}
