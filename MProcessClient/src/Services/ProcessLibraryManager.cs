/*
 * Keeps the user's application list in a JSON file and edits an in-memory observable collection
 * that the caller owns and passes into each method. Most methods that change the collection then
 * save the whole list back to the file. New entries come from an executable path, from a shortcut
 * resolved to its .exe target through the WScript.Shell COM object, or from an item the caller has
 * already built; duplicates are found by comparing process names without regard to case.
 * Acceleration is switched on and off by sending ADD_NAME and REMOVE_NAME commands through
 * IpcService, and IsAccelerating changes only when the reply matches. Emulator launchers bring in
 * their companion processes as hidden entries that are added, removed and toggled along with them,
 * and all user-facing text leaves through two events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using MProcessClient.Models;

namespace MProcessClient.Services
{
    public class ProcessLibraryManager
    {
        /// <summary>
        /// The path is built from the application's base directory and is shared by every instance;
        /// the state subfolder is created on save if it is missing.
        /// </summary>
        private static readonly string ProcessLibraryPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "state", "process_library.json");

        /// <summary>
        /// This is the only route to the engine, used by EditApplication, RemoveApplication,
        /// ToggleAcceleration and QuickBoostAll.
        /// </summary>
        private readonly IpcService _ipcService;

        /// <summary>
        /// Raised through SetStatus; when nothing is subscribed, the message is dropped without
        /// error.
        /// </summary>
        public event Action<string>? StatusMessageChanged;
        /// <summary>
        /// Raised only through Log, which QuickBoostAll uses for its per-item results.
        /// </summary>
        public event Action<string>? LogMessage;
        /// <summary>
        /// This is passed as a lambda to TelemetryService.BeginAttempt in ToggleAcceleration. By
        /// default it yields no hosts.
        /// </summary>
        internal Func<ApplicationItem, IEnumerable<string>> TelemetryHosts { get; set; } =
            _ => Array.Empty<string>();

        public ProcessLibraryManager(IpcService ipcService)
        {
            _ipcService = ipcService;
        }

        /// <summary>
        /// An empty collection is returned when the file is missing, unreadable, or holds null or
        /// invalid JSON. Read errors and invalid JSON raise a status message; invalid JSON is first
        /// copied to process_library.json.bak, so the next save does not lose its entries.
        /// </summary>
        public ObservableCollection<ApplicationItem> LoadProcessLibrary()
        {
            try
            {
                if (File.Exists(ProcessLibraryPath))
                {
                    var json = File.ReadAllText(ProcessLibraryPath);

                    try
                    {
                        var library = JsonSerializer.Deserialize<ObservableCollection<ApplicationItem>>(json);

                        if (library != null)
                        {
                            foreach (var item in library)
                            {
                                // Companion entries are set hidden on every load, whatever
                                // IsHidden the file stored for them.
                                if (EmulatorHelper.IsKnownCompanion(item.ProcessName))
                                    item.IsHidden = true;
                            }

                            return library;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If this copy throws, the outer catch reports the copy error instead of
                        // the JSON error, and the empty collection is still returned.
                        File.Copy(ProcessLibraryPath, ProcessLibraryPath + ".bak", true);
                        SetStatus($"加载进程库失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus($"加载进程库失败: {ex.Message}");
            }

            // This is also reached when the file is missing or the JSON deserializes to null, with
            // no status raised in either case.
            return new ObservableCollection<ApplicationItem>();
        }

        /// <summary>
        /// Rewrites the whole file with indented JSON. Failures become a status message and are not
        /// thrown, so callers go on as though the save succeeded.
        /// </summary>
        public void SaveProcessLibrary(ObservableCollection<ApplicationItem> processLibrary)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(processLibrary, options);
                // CreateDirectory does nothing if the folder exists, so calling it on every save
                // only matters for the first one.
                var directory = Path.GetDirectoryName(ProcessLibraryPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(ProcessLibraryPath, json);
            }
            catch (Exception ex)
            {
                SetStatus($"保存进程库失败: {ex.Message}");
            }
        }

        /// <summary>
        /// This adds only .exe files that exist. The new item has AutoAccelerate false and no
        /// ExecutablePath, and no companions are added and no acceleration is started.
        /// </summary>
        public void AddProcessFromPath(string filePath, ObservableCollection<ApplicationItem> processLibrary)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

            var ext = Path.GetExtension(filePath).ToLower();

            if (ext == ".lnk")
            {
                try
                {
                    // Any COM or dynamic-binding failure in this block is swallowed. The extension
                    // then stays ".lnk" and the method returns at the .exe check with no status.
                    var type = Type.GetTypeFromProgID("WScript.Shell");
                    if (type != null)
                    {
                        dynamic? shell = Activator.CreateInstance(type);
                        dynamic? shortcut = shell?.CreateShortcut(filePath);
                        var target = (string?)shortcut?.TargetPath;

                        // The target is used only if it exists and ends in .exe; otherwise the
                        // shortcut is rejected below.
                        if (!string.IsNullOrEmpty(target) && File.Exists(target) && target.ToLower().EndsWith(".exe"))
                        {
                            filePath = target;
                            ext = Path.GetExtension(filePath).ToLower();
                        }
                    }
                }
                catch { }
            }

            if (ext != ".exe") return;

            var processName = Path.GetFileName(filePath);
            // The comparison uses the file name with its extension, ignoring case, so "Game.EXE"
            // matches an existing "game.exe".
            if (processLibrary.Any(p => p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
            {
                SetStatus($"应用已存在: {processName}");
                return;
            }

            var newItem = new ApplicationItem
            {
                DisplayName = Path.GetFileNameWithoutExtension(filePath),
                ProcessName = processName,
                IconPath = filePath,
                UseDefaultProxy = true,
                AutoAccelerate = false,
                Status = AppStatus.Stopped
            };

            processLibrary.Add(newItem);
            SaveProcessLibrary(processLibrary);
            SetStatus($"已添加应用: {newItem.DisplayName}");
        }

        /// <summary>
        /// Unlike AddProcessFromPath, this does not check that the file exists or that it is an
        /// .exe, so any non-empty path becomes an entry. It sets ExecutablePath and AutoAccelerate
        /// and returns the new item, or null when the path is empty or the entry is a duplicate.
        /// </summary>
        public ApplicationItem? AddFromPath(string path, ObservableCollection<ApplicationItem> processLibrary, Func<ApplicationItem, Task>? toggleAcceleration = null)
        {
            if (string.IsNullOrEmpty(path)) return null;

            if (Path.GetExtension(path).ToLower() == ".lnk")
            {
                try
                {
                    var type = Type.GetTypeFromProgID("WScript.Shell");
                    if (type != null)
                    {
                        dynamic? shell = Activator.CreateInstance(type);
                        dynamic? lnk = shell?.CreateShortcut(path);
                        var target = lnk?.TargetPath;
                        // A null target makes File.Exists return false, so the null-forgiving
                        // operator is reached only for a real path. If resolution fails, the .lnk
                        // path itself is added.
                        if (File.Exists(target) && target!.ToLower().EndsWith(".exe"))
                        {
                            path = target;
                        }
                    }
                }
                catch { }
            }

            var processName = Path.GetFileName(path);
            var name = Path.GetFileNameWithoutExtension(path);

            if (processLibrary.Any(p => p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
            {
                SetStatus($"应用 {name} 已存在。");
                return null;
            }

            var newItem = new ApplicationItem
            {
                DisplayName = name,
                ProcessName = processName,
                IconPath = path,
                ExecutablePath = path,
                UseDefaultProxy = true,
                AutoAccelerate = true,
                Status = AppStatus.Stopped
            };

            processLibrary.Add(newItem);
            SetStatus($"已添加: {name}");

            // The launcher is saved on its own first; when companions are added, the list is saved
            // a second time below.
            SaveProcessLibrary(processLibrary);

            if (EmulatorHelper.IsEmulatorLauncher(processName))
            {
                var companions = EmulatorHelper.GetCompanions(processName);
                foreach (var compName in companions)
                {
                    if (!processLibrary.Any(p => p.ProcessName.Equals(compName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // These companions get only a name, process name, icon and hidden flag;
                        // the other fields keep the ApplicationItem defaults.
                        var compItem = new ApplicationItem
                        {
                            DisplayName = $"{name} (内核)",
                            ProcessName = compName,
                            IconPath = path,
                            IsHidden = true
                        };
                        processLibrary.Add(compItem);
                    }
                }
                SaveProcessLibrary(processLibrary);
            }

            if (newItem.AutoAccelerate && toggleAcceleration != null)
            {
                // AutoAccelerate was set true above, so this runs whenever a callback is given.
                // The returned Task is not awaited, so this method returns before acceleration
                // finishes.
                toggleAcceleration(newItem);
            }

            return newItem;
        }

        /// <summary>
        /// The item is added exactly as given. Companions copy its proxy settings and
        /// AutoAccelerate flag, and the list is saved once after all additions.
        /// </summary>
        public void AddApplicationItem(ApplicationItem newItem, ObservableCollection<ApplicationItem> processLibrary, bool isProxyRunning, Func<ApplicationItem, Task>? toggleAcceleration = null)
        {
            if (processLibrary.Any(p => p.ProcessName.Equals(newItem.ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                SetStatus("该应用已存在于列表中");
                return;
            }

            processLibrary.Add(newItem);

            if (EmulatorHelper.IsEmulatorLauncher(newItem.ProcessName))
            {
                var companions = EmulatorHelper.GetCompanions(newItem.ProcessName);

                foreach (var compName in companions)
                {
                    if (!processLibrary.Any(p => p.ProcessName.Equals(compName, StringComparison.OrdinalIgnoreCase)))
                    {
                        var compItem = new ApplicationItem
                        {
                            DisplayName = newItem.DisplayName + " (内核)",
                            ProcessName = compName,
                            IconPath = newItem.IconPath,
                            UseDefaultProxy = newItem.UseDefaultProxy,
                            ProxyConfig = newItem.ProxyConfig,
                            AutoAccelerate = newItem.AutoAccelerate,
                            Status = AppStatus.Stopped,
                            IsHidden = true
                        };
                        processLibrary.Add(compItem);
                    }
                }
                // The next status call follows at once, so a subscriber that shows only the latest
                // message will show that one.
                SetStatus("检测到模拟器，已自动添加内核进程。");
            }

            SaveProcessLibrary(processLibrary);
            SetStatus($"已添加应用: {newItem.DisplayName}");

            // Acceleration starts only while the proxy is reported as running. The callback's Task
            // is not awaited.
            if (newItem.AutoAccelerate && isProxyRunning && toggleAcceleration != null)
            {
                toggleAcceleration(newItem);
            }
        }

        /// <summary>
        /// Fields are copied onto the existing object so that references and bindings to it see the
        /// change. ExecutablePath, Status, IsHidden and IsAccelerating are not copied. A renamed
        /// app that is accelerating moves to its new name in the engine.
        /// </summary>
        public void EditApplication(ApplicationItem original, ApplicationItem updated, ObservableCollection<ApplicationItem> processLibrary)
        {
            // Because the comparison ignores case, a rename that only changes case sends nothing.
            // Both commands are started without waiting, their replies are discarded, and
            // companion entries are not touched.
            if (original.IsAccelerating && !original.ProcessName.Equals(updated.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                _ = _ipcService.SendCommandAsync($"REMOVE_NAME {original.ProcessName}");
                _ = _ipcService.SendCommandAsync($"ADD_NAME {updated.ProcessName}");
            }
            original.DisplayName = updated.DisplayName;
            original.ProcessName = updated.ProcessName;
            original.IconPath = updated.IconPath;
            original.UseDefaultProxy = updated.UseDefaultProxy;
            original.ProxyConfig = updated.ProxyConfig;
            original.AutoAccelerate = updated.AutoAccelerate;

            SaveProcessLibrary(processLibrary);
            SetStatus($"已更新应用: {original.DisplayName}");
        }

        /// <summary>
        /// The REMOVE_NAME reply is awaited but not checked, so the entry leaves the list even if
        /// the engine refused.
        /// </summary>
        public async Task RemoveApplication(ApplicationItem? item, ObservableCollection<ApplicationItem> processLibrary)
        {
            if (item == null) return;

            if (item.IsAccelerating)
            {
                await _ipcService.SendCommandAsync($"REMOVE_NAME {item.ProcessName}");
            }

            if (EmulatorHelper.IsEmulatorLauncher(item.ProcessName))
            {
                var companions = EmulatorHelper.GetCompanions(item.ProcessName);
                var toRemove = new List<ApplicationItem>();

                foreach (var compName in companions)
                {
                    // Each companion found is unregistered if it is accelerating and then queued
                    // for removal; names with no entry are skipped.
                    var compItem = processLibrary.FirstOrDefault(p => p.ProcessName.Equals(compName, StringComparison.OrdinalIgnoreCase));
                    if (compItem != null)
                    {
                        if (compItem.IsAccelerating)
                        {
                            await _ipcService.SendCommandAsync($"REMOVE_NAME {compItem.ProcessName}");
                        }
                        toRemove.Add(compItem);
                    }
                }

                foreach (var compItem in toRemove)
                {
                    processLibrary.Remove(compItem);
                }
            }

            processLibrary.Remove(item);
            // There is one save after the launcher and all its companions are gone.
            SaveProcessLibrary(processLibrary);
            SetStatus($"已从进程库移除 {item.DisplayName}。");
        }

        /// <summary>
        /// The direction is chosen by the item's current IsAccelerating. Companions are switched by
        /// recursive calls that only go the same way, so each companion sends its own command and
        /// reports its own status.
        /// </summary>
        public async Task ToggleAcceleration(ApplicationItem? item, ObservableCollection<ApplicationItem> processLibrary)
        {
            if (item == null) return;

            if (item.IsAccelerating)
            {
                var response = await _ipcService.SendCommandAsync($"REMOVE_NAME {item.ProcessName}");

                // This is a substring match on the reply. A null reply, or one without "OK",
                // leaves IsAccelerating true and reports the raw reply.
                if (response != null && response.Contains("OK"))
                {
                    item.IsAccelerating = false;
                    SetStatus($"已停止加速 {item.DisplayName}");

                    if (EmulatorHelper.IsEmulatorLauncher(item.ProcessName))
                    {
                        var companions = EmulatorHelper.GetCompanions(item.ProcessName);
                        foreach (var compName in companions)
                        {
                            var compItem = processLibrary.FirstOrDefault(p => p.ProcessName.Equals(compName, StringComparison.OrdinalIgnoreCase));
                            if (compItem != null && compItem.IsAccelerating)
                            {
                                await ToggleAcceleration(compItem, processLibrary);
                            }
                        }
                    }
                }
                else
                {
                    SetStatus($"停止加速失败: {response}");
                }
            }
            else
            {
                // Disposal runs on every exit from this branch. Cancelled is called only when the
                // user declines, EngineReady only on success, and backend or command failures
                // return with neither.
                using var telemetryAttempt = TelemetryService.BeginAttempt("app_acceleration", () => TelemetryHosts(item));

                // AddFromPath and both companion builders store the launcher's executable path in
                // IconPath. A companion therefore runs this same bridge check against the
                // launcher's path.
                if (!string.IsNullOrEmpty(item.IconPath) && EmulatorHelper.IsBridgeMode(item.IconPath))
                {
                    var result = MessageBox.Show(
                        "检测到该模拟器似乎处于【桥接模式】。\n\n桥接模式下流量可能无法被代理捕获，建议切换为【NAT网络】模式。\n\n是否仍要继续加速？",
                        "配置警告",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                    {
                        telemetryAttempt.Cancelled();
                        return;
                    }
                }

                // The backend is started here only for enabling; the stop path sends REMOVE_NAME
                // without this check.
                if (!await _ipcService.EnsureBackendRunning())
                {
                    SetStatus("启动后端引擎失败，无法加速。");
                    return;
                }

                var response = await _ipcService.SendCommandAsync($"ADD_NAME {item.ProcessName}");

                // A reply that says the name already exists or is a duplicate counts as success,
                // so an item already known to the engine is still marked as accelerating.
                if (response != null && (response.Contains("OK") || response.Contains("Exist") || response.Contains("Duplicate")))
                {
                    telemetryAttempt.EngineReady();
                    item.IsAccelerating = true;
                    SetStatus($"已启动加速 {item.DisplayName}");

                    if (EmulatorHelper.IsEmulatorLauncher(item.ProcessName))
                    {
                        var companions = EmulatorHelper.GetCompanions(item.ProcessName);
                        foreach (var compName in companions)
                        {
                            var compItem = processLibrary.FirstOrDefault(p => p.ProcessName.Equals(compName, StringComparison.OrdinalIgnoreCase));
                            if (compItem != null && !compItem.IsAccelerating)
                            {
                                // Each companion goes through the full enable path, including its
                                // own telemetry attempt, backend check and, on failure, its own
                                // error box.
                                await ToggleAcceleration(compItem, processLibrary);
                            }
                        }
                    }
                }
                else
                {
                    SetStatus($"启动加速失败: {response}");
                    // Failure is reported twice: once as status and once as a modal box that
                    // blocks until dismissed.
                    MessageBox.Show($"启动加速失败: {response}\n\n进程名: {item.ProcessName}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// This enables every entry that is not yet accelerating, hidden companions included, by
        /// its own ADD_NAME; there is no recursion, telemetry or save. If the backend cannot start,
        /// it returns (0, 0) at once.
        /// </summary>
        public async Task<(int added, int removed)> QuickBoostAll(ObservableCollection<ApplicationItem> processLibrary)
        {
            if (!await _ipcService.EnsureBackendRunning())
            {
                SetStatus("无法启动后端引擎。");
                return (0, 0);
            }

            int addedCount = 0;
            int removedCount = 0;

            // The loop runs over a snapshot, so changes to the collection while a command is
            // awaited do not break enumeration.
            var items = processLibrary.ToList();
            foreach (var item in items)
            {
                if (!item.IsAccelerating)
                {
                    var response = await _ipcService.SendCommandAsync($"ADD_NAME {item.ProcessName}");
                    // The same reply rule as ToggleAcceleration applies; failures are only logged,
                    // and the loop goes on to the next item.
                    if (response != null && (response.Contains("OK") || response.Contains("Exist") || response.Contains("Duplicate")))
                    {
                        item.IsAccelerating = true;
                        addedCount++;
                        Log($"已加速: {item.DisplayName}");
                    }
                    else
                    {
                        Log($"加速失败 {item.DisplayName}: {response}");
                    }
                }
            }

            return (addedCount, removedCount);
        }

        /// <summary>
        /// Both helpers invoke with the null-conditional operator, so raising with no subscriber is
        /// a no-op.
        /// </summary>
        private void SetStatus(string msg) => StatusMessageChanged?.Invoke(msg);
        private void Log(string msg) => LogMessage?.Invoke(msg);
    }
}
