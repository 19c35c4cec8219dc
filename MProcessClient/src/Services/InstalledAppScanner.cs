/*
 * Finds installed copies of a fixed list of emulators, browsers and games by reading the
 * machine-wide and per-user uninstall registry entries. Each entry with a display name gets an
 * install folder, taken from InstallLocation or else derived from its icon or uninstaller path. If
 * the display name contains a key of _targets, that key's executable names are probed in the
 * folder root, then in Player, then in bin. One set of found executable paths keeps results unique
 * across both hives, both registry views and overlapping keys. A final direct read of one vendor
 * registry key adds an install that the uninstall entries did not yield.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace MProcessClient.Services
{
    /// <summary>
    /// 扫描主机系统已安装的应用程序（存储在 HKLM 与 HKCU 卸载注册表下）
    /// </summary>
    public class InstalledAppScanner
    {
        public class InstalledAppInfo
        {
            public string DisplayName { get; set; } = "";
            public string InstallLocation { get; set; } = "";
            public string MainExecutablePath { get; set; } = "";
            public string DisplayIcon { get; set; } = "";
        }

        /// <summary>
        /// Both the native and the 32-bit redirected uninstall paths are read, since 32-bit
        /// installers register under WOW6432Node on 64-bit Windows.
        /// </summary>
        private readonly string[] _uninstallKeys = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Keys are matched as case-insensitive substrings of DisplayName rather than through this
        /// dictionary's comparer, so one display name can match several keys; keys listing the same
        /// executables then find the same file, and scannedPaths drops the repeat.
        /// </summary>
        private readonly Dictionary<string, string[]> _targets = new(StringComparer.OrdinalIgnoreCase)
        {
            { "雷电模拟器", new[] { "dnplayer.exe", "LdBoxHeadless.exe", "Ld9BoxHeadless.exe", "LdVBoxHeadless.exe" } },
            { "MuMu模拟器", new[] { "MuMuNxMain.exe", "MuMuPlayer.exe", "NemuPlayer.exe", "MuMuManager.exe" } },
            { "夜神模拟器", new[] { "Nox.exe", "NoxVMHandle.exe" } },
            { "Nox", new[] { "Nox.exe", "NoxVMHandle.exe" } },
            { "Nox App Player", new[] { "Nox.exe", "NoxVMHandle.exe" } },
            { "逍遥模拟器", new[] { "MEmu.exe", "MEmuHeadless.exe" } },
            { "蓝叠模拟器", new[] { "BlueStacks.exe", "HD-Player.exe" } },
            { "腾讯手游助手", new[] { "AppMarket.exe", "AndroidEmulator.exe", "aow_exe.exe" } },
            { "雷神模拟器", new[] { "LsBoxHeadless.exe" } },
            { "天天模拟器", new[] { "TBoxHeadless.exe" } },
            { "猩猩模拟器", new[] { "UEmuHeadless.exe" } },
            { "Google Chrome", new[] { "chrome.exe" } },
            { "Microsoft Edge", new[] { "msedge.exe" } },
            { "天龙八部", new[] { "Game.exe" } },
            { "魔兽世界", new[] { "Wow.exe" } },
            { "鹿鼎记", new[] { "LDJGame.exe" } },
            { "剑灵", new[] { "bns.exe", "client.exe" } }
        };

        public List<InstalledAppInfo> ScanInstalled()
        {
            var results = new List<InstalledAppInfo>();
            // Shared with TryScanNoxDirect so the final lookup does not add an executable already
            // found here.
            var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Any failure outside the per-entry handler abandons the rest of the registry walk,
            // but the direct lookup below still runs.
            try
            {
                RegistryKey[] anchors = new[] { Registry.LocalMachine, Registry.CurrentUser };

                foreach (var anchor in anchors)
                {
                    foreach (var keyPath in _uninstallKeys)
                    {
                        // OpenSubKey returns null when the path is absent, for example WOW6432Node
                        // on a 32-bit system, and that path is skipped.
                        using var uninstallKey = anchor.OpenSubKey(keyPath);
                        if (uninstallKey == null) continue;

                        var subKeyNames = uninstallKey.GetSubKeyNames();
                        foreach (var subKeyName in subKeyNames)
                        {
                            // Catching per entry keeps one unreadable or malformed entry from
                            // ending the scan of the others.
                            try
                            {
                                using var appKey = uninstallKey.OpenSubKey(subKeyName);
                                if (appKey == null) continue;

                                // The as string cast yields null for values stored as other
                                // registry types, which are then treated like missing values.
                                var displayName = appKey.GetValue("DisplayName") as string;
                                var installLocation = appKey.GetValue("InstallLocation") as string;
                                var displayIcon = appKey.GetValue("DisplayIcon") as string;
                                var uninstallString = appKey.GetValue("UninstallString") as string;

                                if (string.IsNullOrEmpty(displayName)) continue;

                                // 若没有安装位置，尝试从图标或卸载程序路径提取目录
                                if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(displayIcon))
                                {
                                    // Quotes are trimmed only at the ends and the icon path wins
                                    // over the uninstaller path; an icon value such as
                                    // "C:\App\app.exe",0 still gives C:\App, because the index
                                    // suffix follows the file name. Whether that folder exists is
                                    // checked further down.
                                    installLocation = Path.GetDirectoryName(displayIcon.Trim('"', '\''));
                                }
                                else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(uninstallString))
                                {
                                    try
                                    {
                                        // An uninstall string that carries arguments after the
                                        // path fails File.Exists, or throws and is caught, so the
                                        // location stays empty and the entry is skipped.
                                        string cleanUninstall = uninstallString.Trim('"', '\'');
                                        if (File.Exists(cleanUninstall))
                                            installLocation = Path.GetDirectoryName(cleanUninstall);
                                    }
                                    catch { }
                                }

                                // Without an existing folder there is nothing to probe for
                                // executables, so the entry is dropped.
                                if (string.IsNullOrEmpty(installLocation) || !Directory.Exists(installLocation))
                                    continue;

                                foreach (var target in _targets)
                                {
                                    // A display name containing a longer key also contains any
                                    // shorter key inside it, so both entries are tried for the
                                    // same install.
                                    if (displayName.Contains(target.Key, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // found stops the scan after the first executable added
                                        // for this key; a hit skipped as already seen leaves found
                                        // false, so the next name is still tried.
                                        bool found = false;
                                        foreach (string exeName in target.Value)
                                        {
                                            if (found) break;

                                            // For each name the root is tried first, and only if
                                            // that file is absent are the Player and then the bin
                                            // subfolders tried for the same name before the next
                                            // name.
                                            string rootCandidate = Path.Combine(installLocation, exeName);
                                            if (File.Exists(rootCandidate))
                                            {
                                                if (!scannedPaths.Contains(rootCandidate))
                                                {
                                                    // Only a root hit keeps the registry icon value;
                                                    // Player and bin hits use the executable itself as
                                                    // the icon.
                                                    results.Add(new InstalledAppInfo
                                                    {
                                                        DisplayName = displayName,
                                                        InstallLocation = installLocation,
                                                        MainExecutablePath = rootCandidate,
                                                        DisplayIcon = string.IsNullOrEmpty(displayIcon) ? rootCandidate : displayIcon
                                                    });
                                                    scannedPaths.Add(rootCandidate);
                                                    found = true;
                                                }
                                            }
                                            else
                                            {
                                                string playerCandidate = Path.Combine(installLocation, "Player", exeName);
                                                if (File.Exists(playerCandidate))
                                                {
                                                    if (!scannedPaths.Contains(playerCandidate))
                                                    {
                                                        results.Add(new InstalledAppInfo
                                                        {
                                                            DisplayName = displayName,
                                                            InstallLocation = installLocation,
                                                            MainExecutablePath = playerCandidate,
                                                            DisplayIcon = playerCandidate
                                                        });
                                                        scannedPaths.Add(playerCandidate);
                                                        found = true;
                                                    }
                                                }
                                                else
                                                {
                                                    string binCandidate = Path.Combine(installLocation, "bin", exeName);
                                                    if (File.Exists(binCandidate))
                                                    {
                                                        if (!scannedPaths.Contains(binCandidate))
                                                        {
                                                            results.Add(new InstalledAppInfo
                                                            {
                                                                DisplayName = displayName,
                                                                InstallLocation = installLocation,
                                                                MainExecutablePath = binCandidate,
                                                                DisplayIcon = binCandidate
                                                            });
                                                            scannedPaths.Add(binCandidate);
                                                            found = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // 额外直接尝试读取一些特殊模拟器（如夜神）的硬编码注册表节点
            TryScanNoxDirect(results, scannedPaths);

            return results;
        }

        /// <summary>
        /// Reads an install folder from a fixed key under HKLM and looks for the expected
        /// executable there, then in that folder's parent, then in the parent's bin subfolder.
        /// </summary>
        private void TryScanNoxDirect(List<InstalledAppInfo> results, HashSet<string> scannedPaths)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BigNox\VirtualBox");
                string? installDir = key?.GetValue("InstallDir") as string;
                if (!string.IsNullOrEmpty(installDir))
                {
                    string expected = Path.Combine(installDir, "Nox.exe");
                    if (!File.Exists(expected))
                    {
                        // Trimming the trailing separator makes a value like C:\Vendor\VM\ give
                        // the parent C:\Vendor rather than C:\Vendor\VM; the fallback to
                        // installDir covers a root folder, for which GetDirectoryName returns
                        // null.
                        string parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(installDir)) ?? installDir;
                        expected = Path.Combine(parent, "Nox.exe");
                        if (!File.Exists(expected))
                        {
                            expected = Path.Combine(parent, "bin", "Nox.exe");
                        }
                    }

                    // expected now holds the last candidate tried, so a miss on all three adds
                    // nothing.
                    if (File.Exists(expected) && !scannedPaths.Contains(expected))
                    {
                        // InstallLocation is the folder of whichever candidate matched, not the
                        // raw registry value.
                        results.Add(new InstalledAppInfo
                        {
                            DisplayName = "夜神模拟器",
                            InstallLocation = Path.GetDirectoryName(expected) ?? "",
                            MainExecutablePath = expected,
                            DisplayIcon = expected
                        });
                        scannedPaths.Add(expected);
                    }
                }
            }
            catch { }
        }
    }
}
