/*
 * Plain data holders for backend status: one records whether a backend process runs and its IPC
 * channel answers, the other tracks readiness, process id, pipe state and the last ensure outcome.
 */
using System;

namespace MProcessClient.Services
{
    public class BackendIpcProbeResult
    {
        public bool ProcessRunning { get; set; }
        public bool IpcReachable { get; set; }
        public string Details { get; set; } = "";
    }

    public class BackendSessionState
    {
        public bool IsElevatedBackendReady { get; set; }
        public int? BackendPid { get; set; }
        public bool PipeReady { get; set; }
        public DateTime? LastReadyAt { get; set; }
        public BackendEnsureResult LastEnsureResult { get; set; } = BackendEnsureResult.Ok();
    }
}
