/*
 * Lists the possible final results of one optimization run, covering success, nothing to change,
 * and the failure cases.
 */
namespace Evdebex.Optimization.Pipeline;

public enum RunOutcome
{
    Applied,
    NothingToDo,
    BackupFailed,
    /// <summary>Geri alma noktası alınamadı; hiçbir şey değiştirilmedi.</summary>
    RestorePointFailed,
    /// <summary>Uygulama başarısız oldu ve geri alındı.</summary>
    FailedRolledBack,
    /// <summary>Uygulama başarısız oldu; değişikliklerin bir kısmı kalmış olabilir.</summary>
    FailedNeedsAttention,
    ElevationDenied,
}
