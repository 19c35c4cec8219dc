/*
 * Checks that three required files exist under the application folder and watches that folder tree
 * for changes to them. CheckCriticalFiles is a one-time presence check that returns a description
 * of each missing file. StartMonitoring attaches a recursive FileSystemWatcher whose delete,
 * create and rename handlers all funnel into CheckChangedPath, which re-reads the real file state
 * and raises OnFileQuarantined or OnFileRestored. Names starting with WinDivert are looked up in a
 * drivers subfolder, the rest directly in the base folder. Dispose stops the watcher and turns
 * later handler calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MProcessClient.Services
{
    public class FileIntegrityMonitor : IDisposable
    {
        private FileSystemWatcher? _watcher;
        private readonly string _basePath;
        private bool _isMonitoring = false;
        private bool _disposed;

        /// <summary>
        /// Each name here must also be a key in FileDescriptions, because CheckCriticalFiles
        /// indexes that dictionary directly and a missing key would throw KeyNotFoundException.
        /// </summary>
        private static readonly string[] CriticalFiles = new string[]
        {
            "WinDivert.dll",
            "WinDivert64.sys",
            "PelviLinProcessProxy.exe"
        };

        private static readonly Dictionary<string, string> FileDescriptions = new(StringComparer.OrdinalIgnoreCase)
        {
            { "WinDivert.dll", "WinDivert 核心动态库（流量拦截引擎）" },
            { "WinDivert64.sys", "WinDivert 内核驱动（64位系统必需）" },
            { "PelviLinProcessProxy.exe", "代理后端服务程序" },
        };

        public event Action<string>? OnFileQuarantined;
        public event Action<string>? OnFileRestored;

        public FileIntegrityMonitor()
            : this(AppDomain.CurrentDomain.BaseDirectory)
        {
        }

        internal FileIntegrityMonitor(string basePath)
        {
            // Normalized once so the comparisons in CheckChangedPath match watcher paths against a
            // consistent absolute form.
            _basePath = Path.GetFullPath(basePath);
        }

        /// <summary>
        /// Only the name prefix picks the folder, case-insensitively: WinDivert64.sys maps to
        /// &lt;base&gt;\drivers\WinDivert64.sys, while PelviLinProcessProxy.exe maps to
        /// &lt;base&gt;\PelviLinProcessProxy.exe.
        /// </summary>
        private string GetCriticalFilePath(string fileName)
        {
            // WinDivert 驱动文件存放在 drivers 子目录
            if (fileName.StartsWith("WinDivert", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(_basePath, "drivers", fileName);
            }
            return Path.Combine(_basePath, fileName);
        }

        /// <summary>
        /// 启动前检查：返回缺失的关键文件列表
        /// </summary>
        public List<MissingFileInfo> CheckCriticalFiles()
        {
            var missing = new List<MissingFileInfo>();

            foreach (string file in CriticalFiles)
            {
                string path = GetCriticalFilePath(file);
                if (!File.Exists(path))
                {
                    missing.Add(new MissingFileInfo
                    {
                        FileName     = file,
                        FullPath     = path,
                        Description  = FileDescriptions[file],
                        PossibleCause = "检查路径：" + path + "\n请完整解压本品牌安装包并核对该路径。"
                                      + "若文件此前存在后消失，再检查安全软件的隔离记录。"
                    });
                }
            }

            return missing;
        }

        /// <summary>
        /// 运行期持续监控：启动后台 FileSystemWatcher
        /// </summary>
        public void StartMonitoring()
        {
            // Makes repeated calls harmless and prevents a restart after Dispose.
            if (_isMonitoring || _disposed)
                return;
            try
            {
                // IncludeSubdirectories is needed because the driver files sit in the drivers
                // subfolder, not in the base folder itself.
                _watcher = new FileSystemWatcher(_basePath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true
                };

                _watcher.Deleted += OnFileDeleted;
                _watcher.Renamed += OnFileRenamed;
                _watcher.Created += OnFileCreated;

                // Raising is switched on only after every handler is attached, so events start
                // flowing into a fully wired watcher.
                _watcher.EnableRaisingEvents = true;
                _isMonitoring = true;
            }
            catch (Exception)
            {
                // A failure, such as a base directory that does not exist, leaves no watcher and
                // IsMonitoring false, so a later call can try again.
                _watcher?.Dispose();
                _watcher = null;
            }
        }

        public void StopMonitoring()
        {
            // The field is cleared before teardown, so a second call, including the one made from
            // Dispose, finds null and returns early.
            FileSystemWatcher? watcher = _watcher;
            _watcher = null;
            _isMonitoring = false;

            if (watcher == null)
                return;

            watcher.EnableRaisingEvents = false;
            watcher.Deleted -= OnFileDeleted;
            watcher.Renamed -= OnFileRenamed;
            watcher.Created -= OnFileCreated;
            watcher.Dispose();
        }

        public bool IsMonitoring
        {
            get { return _isMonitoring; }
        }
            
        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            CheckChangedPath(e.FullPath, restored: false);
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            CheckChangedPath(e.FullPath, restored: true);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            // 重命名仍是文件系统变更；旧名按删除/隔离处理，新名按恢复处理。
            CheckChangedPath(e.OldFullPath, restored: false);
            CheckChangedPath(e.FullPath, restored: true);
        }

        /// <summary>
        /// Serves both watcher events and direct calls; restored says whether the change could have
        /// brought a file back (create, new rename name) or removed one (delete, old rename name).
        /// </summary>
        internal void CheckChangedPath(string changedPath, bool restored)
        {
            if (_disposed)
                return;

            string normalizedChangedPath;
            try
            {
                normalizedChangedPath = Path.GetFullPath(changedPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
            {
                return;
            }

            // The trailing separator makes a changed directory match only the files beneath it:
            // deleting <base>\drivers gives the prefix <base>\drivers\, which matches
            // <base>\drivers\WinDivert.dll, while a sibling named <base>\driversOld does not.
            string directoryPrefix = normalizedChangedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                     + Path.DirectorySeparatorChar;

            foreach (string file in CriticalFiles)
            {
                string criticalPath = GetCriticalFilePath(file);
                bool affectsFile = string.Equals(criticalPath, normalizedChangedPath, StringComparison.OrdinalIgnoreCase) ||
                                   criticalPath.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase);
                if (!affectsFile)
                    continue;

                // 按当前真实文件系统状态分类。
                bool exists = File.Exists(criticalPath);
                // An event is raised only when the current state agrees with the event kind, so a
                // create whose file is already gone again, or a delete whose file is already back,
                // raises nothing.
                if (restored && exists)
                    OnFileRestored?.Invoke(file);
                else if (!restored && !exists)
                    OnFileQuarantined?.Invoke(file);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before StopMonitoring so handlers still running on watcher threads see it and
            // return early.
            _disposed = true;
            StopMonitoring();
            GC.SuppressFinalize(this);
        }
    }

    public class MissingFileInfo
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
        public string Description { get; set; } = "";
        public string PossibleCause { get; set; } = "";
    }
}
