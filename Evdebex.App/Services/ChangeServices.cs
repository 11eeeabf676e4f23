/*
 * Builds the shared change infrastructure once through Open. It opens the history database,
 * recovers operations interrupted in the previous session, then wires the agent client, router,
 * runner and revert engine around it. Any failure while opening gives an instance with no journal,
 * so callers must check Journal, Runner and Reverter for null.
 */
using Evdebex.Backup;
using Evdebex.Core;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Optimization.Pipeline;
using Evdebex.Security.Agent;

namespace Evdebex.App.Services;

/// <summary>
/// Değişiklik altyapısının paylaşılan parçaları: yükseltilmiş ayrı süreç (ajan), işlem günlüğü,
/// değişiklik yürütücüsü ve geri alma motoru.
/// </summary>
public sealed class ChangeServices : IShutdownParticipant
{
    /// <summary>
    /// Agent and Executor always exist; Runner and Reverter are created only when a journal opened.
    /// A test hands in its own executor.
    /// </summary>
    internal ChangeServices(OperationJournal? journal, string? journalError, int interrupted, IChangeExecutor? executor = null)
    {
        Journal = journal;
        JournalError = journalError;
        InterruptedOnStartup = interrupted;

        // The agent executable is expected beside the app's own binaries.
        Agent = new AgentClient(Path.Combine(AppContext.BaseDirectory, "OxPerf.Agent.exe"));
        Executor = executor ?? new ChangeRouter(Agent);
        if (journal is not null)
        {
            Runner = new OperationRunner(Executor, journal, new AgentRestorePointService(Agent));
            Reverter = new RevertEngine(journal, Executor);
        }
    }

    public string Name => "İşlem geçmişi";

    /// <summary>Açılamadıysa <c>null</c> — bu durumda değişiklik işlemleri devre dışı kalır.</summary>
    public OperationJournal? Journal { get; }

    public string? JournalError { get; }

    /// <summary>Önceki oturumdan yarıda kalmış olarak kurtarılan işlem sayısı.</summary>
    public int InterruptedOnStartup { get; }

    public AgentClient Agent { get; }

    public IChangeExecutor Executor { get; }

    public OperationRunner? Runner { get; }

    public RevertEngine? Reverter { get; }

    /// <summary>İşlem günlüğü veritabanı.</summary>
    public static string DatabasePath => Path.Combine(EvdebexPaths.DataRoot, "history.db");

    /// <summary>Açar ve önceki oturumun yarıda kalmış işlemlerini kurtarır.</summary>
    public static ChangeServices Open()
    {
        OperationJournal? journal = null;
        try
        {
            // The data folder is created first so the database can be created on first run.
            Directory.CreateDirectory(EvdebexPaths.DataRoot);
            journal = new(DatabasePath);
            // The recovered count is kept as InterruptedOnStartup.
            int interrupted = journal.RecoverInterrupted();
            if (interrupted > 0)
            {
                AppLog.Warn($"{interrupted} işlem önceki oturumda yarıda kalmış.", null);
            }

            return new ChangeServices(journal, null, interrupted);
        }
        catch (Exception e)
        {
            // Every exception, including one from recovery, degrades to no journal, keeps the
            // message in JournalError and reports zero interrupted operations. A journal already
            // opened is closed first.
            journal?.Dispose();
            AppLog.Error("İşlem geçmişi veritabanı açılamadı.", e);
            return new ChangeServices(null, e.Message, 0);
        }
    }

    public void Shutdown()
    {
        Agent.Dispose();
        Journal?.Dispose();
    }
}
