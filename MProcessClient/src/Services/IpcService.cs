/*
 * Talks to a local backend process over a named pipe using one-line text requests and replies, and
 * starts, probes and stops that backend. EnsureBackendRunningDetailed is the main path: a quick
 * PING, a check that the executable exists, a wait on any backend already running, an elevated
 * launch that can pass unresponsive PIDs for cleanup, and a longer wait for PONG. Ensure and
 * readiness outcomes pass through SetLast, which mirrors them into LastEnsureResult and
 * SessionState. The stop methods clear that shared state again. Failures come back as result
 * objects or sentinel strings rather than exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Runtime.CompilerServices;

namespace MProcessClient.Services;

public class IpcService
{
    /// <summary>
    /// Every connection here opens this pipe name, so the backend has to serve a pipe of exactly
    /// this name for any PING or command to succeed.
    /// </summary>
    private const string PipeName = "TorveToPipe";
    private const string BackendExecutable = "PelviLinProcessProxy.exe";
    /// <summary>
    /// This is the executable name without its extension, which is the form
    /// Process.GetProcessesByName matches on. All process counting, waiting and killing here goes
    /// by this name rather than by path.
    /// </summary>
    private const string BackendProcessName = "PelviLinProcessProxy";

    /// <summary>
    /// It starts as a success value, so readers see a ready state before any check has run; SetLast
    /// overwrites it after each ensure or readiness check.
    /// </summary>
    public BackendEnsureResult LastEnsureResult { get; private set; } = BackendEnsureResult.Ok("Backend is ready");
    public BackendSessionState SessionState { get; } = new BackendSessionState();

    public async Task<string> SendCommandAsync(string command)
    {
        return await SendCommandAsync(command, 800, 3000, 1);
    }

    /// <summary>
    /// Returns the backend's first reply line, or a sentinel: TIMEOUT when every connect attempt
    /// timed out, TIMEOUT_READ when no line arrives within readTimeoutMs, NO_RESPONSE when the pipe
    /// closes without a line, and ERROR plus the message for other exceptions. Each call opens and
    /// disposes its own pipe, so nothing is held between commands.
    /// </summary>
    public async Task<string> SendCommandAsync(string command, int connectTimeoutMs, int readTimeoutMs, int retries = 1)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Zero or negative retries still make one attempt. With retries 2 and a 1500 ms
            // connect timeout, a missing server costs about 1500 + 150 + 1500 ms before TIMEOUT.
            var left = Math.Max(1, retries);
            while (left > 0)
            {
                try
                {
                    await client.ConnectAsync(connectTimeoutMs);
                    break;
                }
                catch (TimeoutException)
                {
                    left--;
                    if (left == 0) return "TIMEOUT";
                    await Task.Delay(150);
                }
            }

            using var reader = new StreamReader(client);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync(command);
            // The read is raced against a delay rather than cancelled, so on timeout the pending
            // read is abandoned and the pipe is disposed on return.
            var readTask = reader.ReadLineAsync();
            var response = await Task.WhenAny(readTask, Task.Delay(readTimeoutMs));
            if (response == readTask) return await readTask ?? "NO_RESPONSE";
            return "TIMEOUT_READ";
        }
        catch (TimeoutException) { return "TIMEOUT"; }
        catch (UnauthorizedAccessException ex) { return "ERROR AccessDenied " + ex.Message; }
        catch (Exception ex) { return $"ERROR {ex.Message}"; }
    }

    /// <summary>
    /// These are Boolean wrappers over EnsureBackendRunningDetailed; the full result stays
    /// available through LastEnsureResult.
    /// </summary>
    public async Task<bool> EnsureBackendRunning()
    {
        var result = await EnsureBackendRunningDetailed(null, CancellationToken.None);
        return result.Success;
    }

    public async Task<bool> EnsureBackendRunning(IProgress<string>? progress, CancellationToken ct)
    {
        var result = await EnsureBackendRunningDetailed(progress, ct);
        return result.Success;
    }

    /// <summary>
    /// Uses a more tolerant 300/500 ms ping than the first probe of the ensure path, and records
    /// the outcome so SessionState reflects this check too.
    /// </summary>
    public async Task<bool> IsBackendIpcReadyAsync()
    {
        var result = await PingWithShortTimeout(300, 500);
        SetLast(result);
        return result.Success;
    }

    public async Task<BackendEnsureResult> EnsureBackendRunningDetailed(IProgress<string>? progress, CancellationToken ct)
    {
        // A very short ping comes first, so a backend that is already serving costs about 350 ms
        // at most and needs no process scan or elevation.
        var firstPing = await PingWithShortTimeout(150, 200);
        if (firstPing.Success)
            return SetLast(BackendEnsureResult.Ok("后端 IPC 已就绪"));

        var backendPath = FindBackendPath();
        // FindBackendPath falls back to a bare file name, which File.Exists resolves against the
        // current directory, so a failed search ends here as BackendNotFound.
        if (!File.Exists(backendPath))
        {
            return SetLast(BackendEnsureResult.Fail(
                BackendEnsureFailureKind.BackendNotFound,
                "未找到后端代理程序",
                $"Expected: {backendPath}",
                backendPath));
        }

        var existing = GetBackendProcesses();
        List<BackendProcessInfo>? staleProcesses = null;
        var staleFailureDetail = "";
        // A backend process that exists but gives no PONG within 3 s is not killed here. Its PIDs
        // are handed to the elevated launch below, and its details are kept for a later failure
        // message.
        if (existing.Count > 0)
        {
            progress?.Report("检测到后端进程，正在等待 IPC 响应...");
            var waitResult = await WaitForPipeReadyAsync(3000, progress, ct, backendPath);
            if (waitResult.Success)
                return SetLast(waitResult);

            progress?.Report("旧后端 IPC 无响应，将在本次提权启动中安全清理...");
            staleProcesses = existing;
            staleFailureDetail = $"{DescribeBackendProcesses(existing)}{Environment.NewLine}{waitResult.Detail}";
        }

        progress?.Report("正在启动代理引擎（需要管理员权限）...");
        // Success here only means the launch was accepted; readiness is decided by the 10 s wait
        // that follows.
        var startResult = StartBackendProcess(backendPath, staleProcesses);
        if (!startResult.Success)
        {
            progress?.Report("代理引擎启动被取消或失败。");
            return SetLast(startResult);
        }

        progress?.Report("代理引擎已启动，正在等待 IPC 初始化...");
        var readyResult = await WaitForPipeReadyAsync(10000, progress, ct, backendPath);
        if (readyResult.Success)
            return SetLast(readyResult);

        // A failed wait is classified here. If no backend process is left, it exited after launch.
        // Otherwise, when stale processes were handed over, the repair is reported as failed with
        // the details of both waits; if not, the last ping failure stands.
        var backends = GetBackendProcesses();
        if (backends.Count == 0)
        {
            return SetLast(BackendEnsureResult.Fail(
                BackendEnsureFailureKind.BackendExitedQuickly,
                "后端启动后很快退出",
                readyResult.Detail,
                backendPath));
        }

        if (staleProcesses != null)
        {
            return SetLast(BackendEnsureResult.Fail(
                BackendEnsureFailureKind.StaleBackendRepairFailed,
                "旧后端进程无响应，且本次提权清理后仍无法建立 IPC",
                $"{staleFailureDetail}{Environment.NewLine}{readyResult.Detail}",
                backendPath));
        }

        return SetLast(readyResult);
    }

    /// <summary>
    /// This is diagnostic only: it reports process and pipe state without calling SetLast, so
    /// LastEnsureResult and SessionState stay as they were. Details holds the process list, the
    /// ping outcome and a logs folder beside the backend executable.
    /// </summary>
    public async Task<BackendIpcProbeResult> ProbeBackendIpcAsync()
    {
        var backends = GetBackendProcesses();
        if (backends.Count == 0)
        {
            return new BackendIpcProbeResult
            {
                ProcessRunning = false,
                IpcReachable = false,
                Details = "后端进程未运行。"
            };
        }

        var ping = await PingWithShortTimeout(300, 500);
        return new BackendIpcProbeResult
        {
            ProcessRunning = true,
            IpcReachable = ping.Success,
            Details = $"{DescribeBackendProcesses(backends)}{Environment.NewLine}" +
                      $"{(ping.Success ? "IPC PING 正常。" : $"IPC 不可达：{ping.Message} {ping.Detail}")}{Environment.NewLine}" +
                      $"日志目录：{Path.Combine(Path.GetDirectoryName(FindBackendPath()) ?? AppDomain.CurrentDomain.BaseDirectory, "logs")}"
        };
    }

    /// <summary>
    /// Polls PING every 250 ms until one returns PONG or timeoutMs passes. The time check runs
    /// before each ping, so a ping in flight can push the total past timeoutMs by up to about 350
    /// ms. Cancellation is checked before each ping and during each delay.
    /// </summary>
    private async Task<BackendEnsureResult> WaitForPipeReadyAsync(int timeoutMs, IProgress<string>? progress, CancellationToken ct, string backendPath)
    {
        var sw = Stopwatch.StartNew();
        var last = BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeTimeout, "等待 IPC 响应超时", "", backendPath);
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (ct.IsCancellationRequested)
                return BackendEnsureResult.Fail(BackendEnsureFailureKind.Cancelled, "等待 IPC 时被取消", "", backendPath);

            var ping = await PingWithShortTimeout();
            if (ping.Success)
                return BackendEnsureResult.Ok("后端 IPC 已就绪");

            // The latest ping failure is kept so the timeout result carries its kind and detail,
            // for example PipeAccessDenied instead of a plain timeout.
            last = ping;
            progress?.Report($"等待代理引擎响应... ({sw.ElapsedMilliseconds / 1000}s)");
            try
            {
                await Task.Delay(250, ct);
            }
            catch
            {
                return BackendEnsureResult.Fail(BackendEnsureFailureKind.Cancelled, "等待 IPC 时被取消", "", backendPath);
            }
        }

        return BackendEnsureResult.Fail(last.FailureKind, "等待后端 IPC 响应超时", last.Detail, backendPath);
    }

    private BackendEnsureResult StartBackendProcess(string backendPath, List<BackendProcessInfo>? staleProcesses = null)
    {
        try
        {
            // The current user's SID is passed to the backend; if it cannot be read,
            // BuildBackendArguments leaves the option out.
            var clientSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
            // runas requires UseShellExecute and raises the Windows elevation prompt. Declining
            // that prompt throws, and the catch turns this into LaunchCancelledOrFailed.
            var psi = new ProcessStartInfo
            {
                FileName = backendPath,
                Arguments = BuildBackendArguments(clientSid, staleProcesses, backendPath),
                WorkingDirectory = Path.GetDirectoryName(backendPath) ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Only the local handle is released while the backend keeps running; Start can return
            // null, which is still treated as a successful launch.
            Process.Start(psi)?.Dispose();
            return BackendEnsureResult.Ok($"后端已启动：{backendPath}");
        }
        catch (Exception ex)
        {
            return BackendEnsureResult.Fail(
                BackendEnsureFailureKind.LaunchCancelledOrFailed,
                "启动后端失败或 UAC 被取消",
                ex.Message,
                backendPath);
        }
    }

    /// <summary>
    /// Builds one flat argument string. For example, a SID S and stale PIDs 1200 and 3400 give
    /// --client-sid S --stop-stale --pids 1200,3400 --expected-path-base64 ...
    /// --continue-start-after-repair. With no SID and no stale processes the result is empty.
    /// </summary>
    private static string BuildBackendArguments(string clientSid, List<BackendProcessInfo>? staleProcesses, string backendPath)
    {
        var args = new List<string>();
        if (!string.IsNullOrWhiteSpace(clientSid))
        {
            args.Add($"--client-sid {clientSid}");
        }

        if (staleProcesses is { Count: > 0 })
        {
            var pids = string.Join(",", staleProcesses.Select(p => p.ProcessId));
            var expectedPath = Path.GetFullPath(backendPath);
            // The full path is sent as Base64 of its UTF-8 bytes so spaces or quotes in it cannot
            // split the command line.
            var expectedBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedPath));
            args.Add($"--stop-stale --pids {pids} --expected-path-base64 {expectedBase64} --continue-start-after-repair");
        }

        return string.Join(" ", args);
    }

    /// <summary>
    /// Succeeds only when the reply line is exactly PONG. Connect errors map to PipeTimeout,
    /// PipeAccessDenied or Unknown, and a wrong or missing reply is tagged PipeReadTimeout. The
    /// 150/200 ms defaults keep each poll in WaitForPipeReadyAsync short.
    /// </summary>
    private async Task<BackendEnsureResult> PingWithShortTimeout(int connectTimeoutMs = 150, int readTimeoutMs = 200)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(connectTimeoutMs);
            }
            catch (TimeoutException ex)
            {
                return BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeTimeout, "连接 IPC 管道超时", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeAccessDenied, "没有权限访问 IPC 管道", ex.Message);
            }
            catch (Exception ex)
            {
                return BackendEnsureResult.Fail(BackendEnsureFailureKind.Unknown, "连接 IPC 管道失败", ex.Message);
            }

            using var reader = new StreamReader(client);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync("PING");
            var readTask = reader.ReadLineAsync();
            var response = await Task.WhenAny(readTask, Task.Delay(readTimeoutMs));
            if (response == readTask)
                return await readTask == "PONG"
                    ? BackendEnsureResult.Ok("PONG")
                    : BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeReadTimeout, "IPC 响应异常", "未收到 PONG");

            return BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeReadTimeout, "读取 IPC 响应超时");
        }
        catch (UnauthorizedAccessException ex)
        {
            return BackendEnsureResult.Fail(BackendEnsureFailureKind.PipeAccessDenied, "没有权限访问 IPC 管道", ex.Message);
        }
        catch (Exception ex)
        {
            return BackendEnsureResult.Fail(BackendEnsureFailureKind.Unknown, "IPC PING 失败", ex.Message);
        }
    }

    /// <summary>
    /// Sends STOP with two connect attempts, then waits up to timeoutMs for every process of that
    /// name to vanish, killing them on timeout if allowed. Session state is cleared only when they
    /// are gone, but true is also returned when STOP was acknowledged with OK while the process
    /// remained.
    /// </summary>
    public async Task<bool> StopBackendAsync(int timeoutMs = 4000, bool killOnTimeout = true)
    {
        var acknowledged = await SendCommandAsync("STOP", 1500, 3000, 2) == "OK";
        var exited = await WaitForBackendExitedAsync(timeoutMs, killOnTimeout);
        if (exited)
        {
            SessionState.IsElevatedBackendReady = false;
            SessionState.PipeReady = false;
            SessionState.BackendPid = null;
        }
        return exited || acknowledged;
    }

    /// <summary>
    /// Blocks the caller on StopBackendAsync with a 10 s wait. Session state is cleared whatever
    /// the outcome. True requires both a successful stop and that neither driver service name
    /// reports a non-stopped state.
    /// </summary>
    public bool ForceCleanupBackendAndDriver()
    {
        try
        {
            var stopped = StopBackendAsync(10000).GetAwaiter().GetResult();
            Thread.Sleep(500);
            var windivert = DriverServiceNeedsCleanup("WinDivert") || DriverServiceNeedsCleanup("WinDivert14");
            SessionState.IsElevatedBackendReady = false;
            SessionState.PipeReady = false;
            SessionState.BackendPid = null;
            return stopped && !windivert;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls by process name every 150 ms. After the timeout it kills each process with its child
    /// processes and waits up to timeoutMs for each one, so the worst case is roughly timeoutMs
    /// times one plus the process count. The answer comes from a fresh name lookup, not from the
    /// kills.
    /// </summary>
    private static async Task<bool> WaitForBackendExitedAsync(int timeoutMs, bool killOnTimeout = true)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (Process.GetProcessesByName(BackendProcessName).Length == 0)
                return true;
            await Task.Delay(150);
        }

        if (!killOnTimeout)
            return false;

        try
        {
            foreach (var proc in Process.GetProcessesByName(BackendProcessName))
            {
                try
                {
                    proc.Kill(true);
                    proc.WaitForExit(timeoutMs);
                }
                catch
                {
                    // Ignore races: the backend may exit between polling and kill.
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch
        {
        }

        return Process.GetProcessesByName(BackendProcessName).Length == 0;
    }

    /// <summary>
    /// Options are space-separated. The PID list is added only when it is non-empty, while the
    /// Base64 UTF-8 full path is always appended.
    /// </summary>
    private static string BuildExitCleanupArguments(List<BackendProcessInfo> backendProcesses, string backendPath)
    {
        var args = new List<string>
        {
            "--stop-stale",
            "--unload-windivert"
        };

        if (backendProcesses.Count > 0)
        {
            args.Add("--pids");
            args.Add(string.Join(",", backendProcesses.Select(p => p.ProcessId)));
        }

        var expectedPath = Path.GetFullPath(backendPath);
        var expectedBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedPath));
        args.Add("--expected-path-base64");
        args.Add(expectedBase64);

        return string.Join(" ", args);
    }

    /// <summary>
    /// Runs sc query and reads the STATE line; true means the service is installed and not stopped.
    /// For example, STATE : 4 RUNNING parses 4 and returns true, while STATE : 1 STOPPED returns
    /// false. A missing service, a query over 3 s or any exception counts as nothing to clean.
    /// </summary>
    private static bool DriverServiceNeedsCleanup(string serviceName)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sc",
                Arguments = $"query {serviceName}",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(psi);
            if (process == null) return false;

            // Both streams are drained concurrently before the wait, so a full output buffer
            // cannot stall sc before it exits.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(3000))
            {
                try
                {
                    process.Kill(true);
                }
                catch
                {
                    // Ignore races: query may exit between timeout and kill.
                }
                return false;
            }

            Task.WaitAll(stdoutTask, stderrTask);
            var output = $"{stdoutTask.Result} {stderrTask.Result}";
            // A non-zero exit whose text lacks SERVICE_NAME, as for an unknown service, means
            // there is nothing to clean.
            if (process.ExitCode != 0 && !output.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase))
                return false;

            foreach (var rawLine in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!rawLine.Contains("STATE", StringComparison.OrdinalIgnoreCase)) continue;
                var colon = rawLine.IndexOf(':');
                // A STATE line without a colon ends the parse and leaves the decision to the
                // keyword scan below.
                if (colon < 0) break;
                var segment = rawLine[(colon + 1)..].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? "";
                if (int.TryParse(segment, out var state))
                    return state != 1; // 1 = STOPPED
            }

            // This is the fallback when no numeric state was found: running, pending or paused
            // wording counts as still active.
            return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ||
                   output.Contains("PENDING", StringComparison.OrdinalIgnoreCase) ||
                   output.Contains("PAUSED", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks first beside the client executable, then in a build output folder five levels up. It
    /// tries Debug before Release, and the plain folder before win-x64. If none exists, the bare
    /// file name is returned.
    /// </summary>
    private string FindBackendPath()
    {
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        var sameDir = Path.Combine(appDir, BackendExecutable);
        if (File.Exists(sameDir))
            return sameDir;

        string[] configCandidates = ["Debug", "Release"];
        string[] rids = ["", "win-x64"];

        foreach (var config in configCandidates)
        {
            foreach (var rid in rids)
            {
                // An empty rid leaves a double slash, which Replace collapses.
                var relativePath = Path.GetFullPath(Path.Combine(appDir, $"../../../../../Core/MProcessProxy/bin/{config}/net9.0-windows/{rid}/{BackendExecutable}".Replace("//", "/")));
                if (File.Exists(relativePath))
                    return relativePath;
            }
        }
        return BackendExecutable;
    }

    /// <summary>
    /// PipeReady and IsElevatedBackendReady both follow Success. On success the PID of the first
    /// backend process found is stored. On failure the PID is cleared only when no backend process
    /// remains, so a running but unresponsive backend keeps its earlier PID.
    /// </summary>
    private BackendEnsureResult SetLast(BackendEnsureResult result)
    {
        LastEnsureResult = result;
        SessionState.LastEnsureResult = result;
        SessionState.PipeReady = result.Success;
        SessionState.IsElevatedBackendReady = result.Success;
        if (result.Success)
        {
            SessionState.LastReadyAt = DateTime.Now;
            SessionState.BackendPid = GetBackendProcesses().FirstOrDefault()?.ProcessId;
        }
        else if (GetBackendProcesses().Count == 0)
        {
            SessionState.BackendPid = null;
        }
        return result;
    }

    /// <summary>
    /// Takes a snapshot by name and disposes each Process at once, keeping only the PID, session
    /// and path. Session -1 and the SafeGet marker texts show values that could not be read.
    /// </summary>
    private static List<BackendProcessInfo> GetBackendProcesses()
    {
        var result = new List<BackendProcessInfo>();
        foreach (var process in Process.GetProcessesByName(BackendProcessName))
        {
            try
            {
                result.Add(new BackendProcessInfo
                {
                    ProcessId = process.Id,
                    SessionId = SafeGetSessionId(process),
                    ExecutablePath = SafeGetProcessPath(process)
                });
            }
            finally
            {
                process.Dispose();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns false when the PID does not exist, when the process has exited, or when the lookup
    /// throws for any other reason.
    /// </summary>
    private static bool IsProcessRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static int SafeGetSessionId(Process process)
    {
        try { return process.SessionId; }
        catch { return -1; }
    }

    /// <summary>
    /// Reading MainModule can throw for processes the client cannot inspect; that case yields a
    /// marker text instead of failing the whole scan.
    /// </summary>
    private static string SafeGetProcessPath(Process process)
    {
        try { return process.MainModule?.FileName ?? "(unknown)"; }
        catch { return "(access denied)"; }
    }

    /// <summary>
    /// Produces one line per process, used in the probe details and in the stale-process failure
    /// text.
    /// </summary>
    private static string DescribeBackendProcesses(List<BackendProcessInfo> processes)
    {
        if (processes.Count == 0)
            return "未发现后端进程。";

        return string.Join(Environment.NewLine,
            processes.Select(p => $"PID={p.ProcessId}, Session={p.SessionId}, Path={p.ExecutablePath}"));
    }

    private class BackendProcessInfo
    {
        public int ProcessId { get; set; }
        public int SessionId { get; set; }
        public string ExecutablePath { get; set; } = "";
    }
}
