/*
 * Scans the running Windows processes into RunningProcess models and folds processes that belong
 * to the same emulator instance into one entry per instance. ScanAsync does all the work on a
 * thread-pool task. It joins Process.GetProcesses with a single WMI snapshot of command lines and
 * parent ids, and falls back to native calls for missing paths and parents. It then groups
 * processes in three passes: by their own instance id, by their parent's id, and by companion-name
 * matching. Each group is reduced to one representative whose ExtraPids lists the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Interop; // For Imaging.CreateBitmapSourceFromHIcon
using System.Windows.Media;
using MProcessClient.Models;
using MProcessClient.Utils;
using System.Management;

namespace MProcessClient.Services
{
    public class ProcessScanner
    {
        /// <summary>
        /// Runs the whole scan inside Task.Run, so the WMI query, native calls and icon extraction
        /// stay off the caller's thread. The returned list holds one representative per group plus
        /// every candidate that joined no group, sorted by Name.
        /// </summary>
        public async Task<List<RunningProcess>> ScanAsync()
        {
            return await Task.Run(() => 
            {
                // 1. 获取所有进程及其父进程关系
                var processDetails = GetProcessDetails(); // Keep detailed info (Cmd, PPID)
                // The WMI snapshot is taken before this process list, so a process started in
                // between has no entry in processDetails and uses the native parent lookup with an
                // empty command line.
                var allSystemProcs = Process.GetProcesses();
                var candidates = new List<RunningProcess>();
                
                // 1. 基础扫描: 过滤并提取信息
                foreach (var p in allSystemProcs)
                {
                    // Disposes each Process at the end of its iteration; everything the model
                    // needs is read into locals or the model first.
                    using var owned = p;
                    try
                    {
                        // 忽略自身
                        if (p.ProcessName.Equals("BelvoVik", StringComparison.OrdinalIgnoreCase) ||
                            p.ProcessName.Equals("PelviLinProcessProxy", StringComparison.OrdinalIgnoreCase)) continue;

                        // 过滤无关后台进程
                        if (IsEdgeBackgroundProcess(p)) continue;

                        // 获取详细信息
                        string path = null;
                        System.Windows.Media.ImageSource icon = null;
                        // Path and icon failures are swallowed here so the process is still
                        // listed, with an empty FullPath and no icon.
                        try 
                        {
                            path = GetProcessPath(p); // Try safe path first
                            if (!string.IsNullOrEmpty(path)) {
                                icon = ExtractIcon(path);
                            }
                        } 
                        catch { }

                        // 获取进程详情
                        string cmd = "";
                        int parentId = 0;
                        // If WMI did not return this PID, cmd stays empty and parentId stays 0
                        // until the native fallback below.
                        if (processDetails.TryGetValue(p.Id, out var d)) 
                        {
                            cmd = d.Cmd; 
                            parentId = d.Ppid;
                        }
                        
                        // 如果详情中没有父PID 尝试获取
                        if (parentId == 0)
                        {
                            // Also reached when WMI reported a parent of 0; the native lookup
                            // returns 0 again when it cannot open or query the process.
                            parentId = GetParentProcessIdNative(p.Id);
                        }

                        // 确定显示名称
                        string displayName = p.ProcessName;
                        // Uses the executable's file name when a path is known, e.g.
                        // "C:\x\Foo.exe" gives "Foo.exe", so later name checks may see names with
                        // or without ".exe".
                        if (!string.IsNullOrEmpty(path))
                        {
                            try { displayName = System.IO.Path.GetFileName(path); } catch { }
                        }

                        // IsBackground is true whenever the process has no main window handle;
                        // representative selection below depends on it.
                        var model = new RunningProcess
                        {
                            Id = p.Id,
                            Name = displayName, // Use File Name instead of Process Name
                            MainWindowTitle = p.MainWindowTitle,
                            FullPath = path ?? "",
                            Icon = icon,
                            IsBackground = (p.MainWindowHandle == IntPtr.Zero),
                            ParentId = parentId,
                            CommandLine = cmd
                        };
                        
                        // 尝试获取模拟器实例ID
                        string instanceId = EmulatorHelper.GetEmulatorInstanceId(model.Name, cmd);
                        // The command line is tried first and the window title only as a second
                        // source, so a title never overrides a command-line id.
                        if (string.IsNullOrEmpty(instanceId)) 
                        {
                            instanceId = EmulatorHelper.TryGetInstanceIdFromTitle(model.Name, model.MainWindowTitle);
                        }

                        if (!string.IsNullOrEmpty(instanceId))
                        {
                            model.InstanceId = instanceId;
                            // 如果窗口标题为空 设置友好的实例ID标题
                            if (string.IsNullOrEmpty(model.MainWindowTitle) || model.MainWindowTitle == @"窗口: " + instanceId)
                            {
                                // Only fills an empty title; a real window title is kept because
                                // the second condition just rewrites the same text.
                                model.MainWindowTitle = "窗口: " + instanceId;
                            }
                        }
                        else if (EmulatorHelper.IsEmulatorLauncher(model.Name) || EmulatorHelper.IsKnownCompanion(model.Name))
                        {
                             // 模拟器主程序或已知配套组件(即使未被识别为Launcher或者只有部分参数)
                             if (string.IsNullOrEmpty(model.MainWindowTitle)) model.MainWindowTitle = "(后台: " + model.Name + ")";
                        }

                        // Any exception while building one model drops only that process, not the
                        // scan.
                        candidates.Add(model);
                    } 
                    catch { }
                }

                // 2. 逻辑组合与关联
                var groups = new Dictionary<string, List<RunningProcess>>();
                var ungrouped = new List<RunningProcess>();
                // Lookup by PID so the parent links below can reach the parent's model and change
                // it in place.
                var candidateMap = candidates.ToDictionary(c => c.Id);

                // Creates the group on first use and ignores a PID already in it. Duplicates can
                // arise because a parent may be added here through propagation and again later in
                // this loop, once its InstanceId has been set.
                void AddToGroup(string groupId, RunningProcess proc)
                {
                    if (!groups.ContainsKey(groupId)) groups[groupId] = new List<RunningProcess>();
                    if (!groups[groupId].Any(x => x.Id == proc.Id))
                    {
                        groups[groupId].Add(proc);
                    }
                }

                foreach (var c in candidates)
                {
                    if (!string.IsNullOrEmpty(c.InstanceId))
                    {
                        // Propagation goes only one step: a launcher or companion parent without
                        // its own id takes the child's id. Example: child 200 with id "1" and
                        // parent 100 named as a companion puts 100 into group "1" as well.
                        AddToGroup(c.InstanceId, c);
                        // Parent Propagation (1-step up)
                        if (c.ParentId > 0)
                        {
                            if (candidateMap.TryGetValue(c.ParentId, out var parentCandidate))
                            {
                                if (string.IsNullOrEmpty(parentCandidate.InstanceId) && (EmulatorHelper.IsKnownCompanion(parentCandidate.Name) || EmulatorHelper.IsEmulatorLauncher(parentCandidate.Name)))
                                {
                                    parentCandidate.InstanceId = c.InstanceId;
                                    // If the parent was visited earlier it is already in
                                    // ungrouped; the next pass keeps it there, and processedIds
                                    // later prevents it from being emitted twice.
                                    AddToGroup(c.InstanceId, parentCandidate);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Processes without an id wait for the parent-based and name-based passes.
                        ungrouped.Add(c);
                    }
                }

                // 2.2 处理无ID进程：尝试通过 父PID链 或 同名宿主匹配 到已有组
                // 重点关注: shell_render/Bootloader (这类进程命令行参数可能不全或Tab替换)
                var stillUngrouped = new List<RunningProcess>();
                foreach (var p in ungrouped)
                {
                    bool matched = false;
                    // 1. 尝试通过父进程匹配
                    // ParentId is the WMI parent, or the native one when WMI did not list the process.
                    if (p.ParentId > 0)
                    {
                        // Only a parent that already has an InstanceId counts, and only the direct
                        // parent is checked, not the wider chain.
                        if (candidateMap.TryGetValue(p.ParentId, out var parentProc) && !string.IsNullOrEmpty(parentProc.InstanceId))
                        {
                            p.InstanceId = parentProc.InstanceId;
                            AddToGroup(p.InstanceId, p);
                            matched = true;
                        }
                    }
                    if (!matched)
                    {
                        stillUngrouped.Add(p);
                    }
                }

                // 2.5 尝试匹配: 名字包含关系 (针对Bootloader/shell_render等可能未被全识别的进程)
                var finalUngrouped = new List<RunningProcess>();
                // Only emulator launchers can match in this pass; everything else goes straight to
                // finalUngrouped.
                foreach (var p in stillUngrouped)
                {
                    bool matched = false;
                    
                    // A. 尝试将 启动器 匹配给 已包含其伴生进程(如Bootloader)的组
                    // 即使该启动器很久没有绘制窗口(在后台运行)
                    if (EmulatorHelper.IsEmulatorLauncher(p.Name))
                    {
                        // GetCompanions supplies the names whose presence in a group marks that
                        // group as this launcher's instance.
                        var companions = EmulatorHelper.GetCompanions(p.Name);
                        if (companions.Length > 0)
                        {
                            foreach (var kvp in groups)
                            {
                                var groupProcs = kvp.Value;
                                // 如果该组包含它的任一伴生进程,且不包含它自己
                                bool isCompanionOfGroup = groupProcs.Any(m => companions.Any(comp => m.Name.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Equals(comp.Replace(".exe", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase)));
                                string cNameNoExt = p.Name.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
                                bool hasSelf = groupProcs.Any(m => m.Name.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Equals(cNameNoExt, StringComparison.OrdinalIgnoreCase));

                                // Skipping groups that already hold a process with the same name
                                // keeps a second copy of the launcher out of an instance.
                                if (isCompanionOfGroup && !hasSelf)
                                {
                                    p.InstanceId = kvp.Key;
                                    AddToGroup(kvp.Key, p);
                                    matched = true;
                                    // Takes the first qualifying group in dictionary enumeration
                                    // order and stops, so a launcher joins at most one group.
                                    break; 
                                }
                            }
                        }
                    }

                    if (!matched) finalUngrouped.Add(p);
                }

                // 3. 结果生成
                var result = new List<RunningProcess>();
                var processedIds = new HashSet<int>();

                // Each group becomes one result row; members other than the representative are
                // reported only through ExtraPids.
                foreach(var kvp in groups)
                {
                    var members = kvp.Value;
                    if (members.Count == 0) continue;

                    // 选代表: 优先带界面的主程序
                    var representative = members.FirstOrDefault(x => !x.IsBackground && EmulatorHelper.IsEmulatorLauncher(x.Name))
                                         ?? members.FirstOrDefault(x => EmulatorHelper.IsEmulatorLauncher(x.Name))
                                         ?? members.FirstOrDefault(x => !x.IsBackground)
                                         ?? members.First();

                    // 重置关联PID
                    representative.ExtraPids.Clear();
                    
                    // 关联其他
                    foreach(var m in members)
                    {
                        // Every member, the representative included, is marked as handled so the
                        // leftover loop does not list it again.
                        processedIds.Add(m.Id);
                        if (m.Id != representative.Id) 
                        {
                            representative.ExtraPids.Add(m.Id);
                        }
                    }
                    result.Add(representative);
                }

                // Adds candidates that belong to no group, in either state of InstanceId, so every
                // scanned process that survived filtering appears once.
                foreach(var p in candidates)
                {
                    if (!processedIds.Contains(p.Id)) 
                    {
                        // 对于有InstanceId但未成功组合的进程 兜底显示
                        if (!string.IsNullOrEmpty(p.InstanceId))
                        {
                             result.Add(p);
                        }
                        else 
                        {
                            result.Add(p);
                        }
                    }
                }

                // Sorts by the display name with the default string comparer.
                return result.OrderBy(x => x.Name).ToList();
            });
        }

        /// <summary>
        /// Hides msedge processes unless they have both a main window handle and a non-empty title.
        /// Any other process name returns false at once, and a failure while reading the process
        /// also keeps it.
        /// </summary>
        private bool IsEdgeBackgroundProcess(Process p)
        {
            try
            {
                if (!p.ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase)) return false;
                // 如果有窗口句柄 且有标题 则保留
                if (p.MainWindowHandle != IntPtr.Zero && !string.IsNullOrEmpty(p.MainWindowTitle)) return false;
                
                // 其他情况过滤
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs one WMI query over Win32_Process and maps PID to command line and parent PID. A row
        /// that fails to convert is skipped; if the whole query fails an empty map is returned, and
        /// every parent then comes from the native lookup.
        /// </summary>
        private Dictionary<int, (string Cmd, int Ppid)> GetProcessDetails()
        {
            var dict = new Dictionary<int, (string, int)>();
            try 
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, CommandLine FROM Win32_Process"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject m in results)
                    {
                        try 
                        {
                            int pid = Convert.ToInt32(m["ProcessId"]);
                            int ppid = Convert.ToInt32(m["ParentProcessId"]);
                            string cmd = m["CommandLine"]?.ToString();
                            // A null CommandLine, which WMI gives when it cannot read it, is
                            // stored as an empty string.
                            dict[pid] = (cmd ?? "", ppid);
                        } 
                        catch { }
                    }
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Tries MainModule first; when reading it throws, the path comes from the native query by
        /// PID instead.
        /// </summary>
        private string GetProcessPath(Process p)
        {
            try
            {
                return p.MainModule?.FileName;
            }
            catch {}

            return GetProcessPathNative(p.Id);
        }

        /// <summary>
        /// Reads the parent PID through NtQueryInformationProcess with class 0 (basic information),
        /// whose InheritedFromUniqueProcessId field is the parent id.
        /// </summary>
        private int GetParentProcessIdNative(int pid)
        {
             try
            {
                var pbi = new Utils.NativeMethods.PROCESS_BASIC_INFORMATION();
                int returnLength;
                
                // PROCESS_QUERY_INFORMATION
                IntPtr hProcess = Utils.NativeMethods.OpenProcess(0x0400, false, pid);
                // The limited access right is tried second because it can succeed where full query
                // rights are refused.
                if (hProcess == IntPtr.Zero) 
                {
                     // PROCESS_QUERY_LIMITED_INFORMATION
                     hProcess = Utils.NativeMethods.OpenProcess(0x1000, false, pid);
                }

                if (hProcess != IntPtr.Zero)
                {
                    try
                    {
                        int status = Utils.NativeMethods.NtQueryInformationProcess(
                            hProcess, 0, 
                            ref pbi, Marshal.SizeOf(pbi), out returnLength);

                        // A status of 0 means success; any other status leaves the result at 0,
                        // the same value callers treat as "no parent".
                        if (status == 0)
                        {
                            return pbi.InheritedFromUniqueProcessId.ToInt32();
                        }
                    }
                    finally
                    {
                        // The handle is closed in finally, so it is released even if the query
                        // throws.
                        Utils.NativeMethods.CloseHandle(hProcess);
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns null when the process cannot be opened or the image name does not fit the
        /// buffer.
        /// </summary>
        private string GetProcessPathNative(int pid)
        {
            // PROCESS_QUERY_LIMITED_INFORMATION
            IntPtr hprocess = NativeMethods.OpenProcess(0x1000, false, pid);
            if (hprocess != IntPtr.Zero)
            {
                try
                {
                    StringBuilder builder = new StringBuilder(1024);
                    // Capacity goes in as the buffer size in characters and is passed by ref, so
                    // the API can write back the length it used.
                    int capacity = builder.Capacity;
                    if (NativeMethods.QueryFullProcessImageName(hprocess, 0, builder, ref capacity))
                    {
                        return builder.ToString();
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(hprocess);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a frozen bitmap of the executable's first icon, or null when the file has no
        /// icon or extraction fails.
        /// </summary>
        private ImageSource ExtractIcon(string path)
        {
            IntPtr hIconLarge = IntPtr.Zero;
            IntPtr hIconSmall = IntPtr.Zero;
            try
            {
                // Asks for one icon at index 0; count is the number of icons extracted.
                uint count = NativeMethods.ExtractIconEx(path, 0, out hIconLarge, out hIconSmall, 1);
                if (count > 0)
                {
                    // The large icon is used when available, otherwise the small one.
                    IntPtr hIcon = hIconLarge != IntPtr.Zero ? hIconLarge : hIconSmall;
                    
                    if (hIcon != IntPtr.Zero)
                    {
                        var source = Imaging.CreateBitmapSourceFromHIcon(
                            hIcon, 
                            System.Windows.Int32Rect.Empty, 
                            BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the bitmap usable from other threads, which is needed
                        // because it is created on the Task.Run thread and read elsewhere.
                        source.Freeze();
                        return source;
                    }
                }
            }
            catch { }
            finally
            {
                // Both icon handles are destroyed on every path, including after a successful
                // conversion, so none leak.
                if (hIconLarge != IntPtr.Zero) NativeMethods.DestroyIcon(hIconLarge);
                if (hIconSmall != IntPtr.Zero) NativeMethods.DestroyIcon(hIconSmall);
            }
            return null;
        }
    }
}
