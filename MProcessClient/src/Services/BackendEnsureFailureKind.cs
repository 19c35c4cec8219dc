/*
 * Outcomes a backend availability check can report, from None to Unknown.
 */
namespace MProcessClient.Services;

public enum BackendEnsureFailureKind
{
    None,
    BackendNotFound,
    BackendExitedQuickly,
    StaleBackendRepairFailed,
    LaunchCancelledOrFailed,
    PipeTimeout,
    PipeReadTimeout,
    PipeAccessDenied,
    Cancelled,
    Unknown
}
