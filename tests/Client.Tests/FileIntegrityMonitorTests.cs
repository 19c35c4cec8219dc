using MProcessClient.Services;

namespace Client.Tests;

public class FileIntegrityMonitorTests
{
    [Fact]
    public void Missing_drivers_are_reported_and_a_deleted_file_is_quarantined_then_restored()
    {
        var root = Directory.CreateTempSubdirectory("client").FullName;
        File.WriteAllText(Path.Combine(root, "PelviLinProcessProxy.exe"), "");
        using var monitor = new FileIntegrityMonitor(root);

        var missing = monitor.CheckCriticalFiles();
        Assert.Equal(new[] { "WinDivert.dll", "WinDivert64.sys" }, missing.Select(m => m.FileName));
        Assert.Equal(Path.Combine(root, "drivers", "WinDivert64.sys"), missing[1].FullPath);

        var drivers = Directory.CreateDirectory(Path.Combine(root, "drivers")).FullName;
        var sys = Path.Combine(drivers, "WinDivert64.sys");
        File.WriteAllText(Path.Combine(drivers, "WinDivert.dll"), "");
        File.WriteAllText(sys, "");
        Assert.Empty(monitor.CheckCriticalFiles());

        var events = new List<string>();
        monitor.OnFileQuarantined += file => events.Add("quarantined " + file);
        monitor.OnFileRestored += file => events.Add("restored " + file);
        File.Delete(sys);
        monitor.CheckChangedPath(sys, restored: false);
        File.WriteAllText(sys, "");
        monitor.CheckChangedPath(sys, restored: true);
        Assert.Equal(new[] { "quarantined WinDivert64.sys", "restored WinDivert64.sys" }, events);
    }
}
