/*
 * RevertEngine over a journal on a temporary SQLite file, with an in-memory executor standing in
 * for the registry and services: a clean revert, and a target changed by hand after the operation,
 * refused without force and written back with it.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;

namespace Evdebex.Tests.Backup;

/// <summary>
/// The constructor runs again for each test, so every test gets its own folder, journal, executor
/// and applied operation.
/// </summary>
public sealed class RevertTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("evdebex-revert-");
    private readonly OperationJournal _journal;
    private readonly FakeExecutor _executor = new();
    private readonly RevertEngine _engine;
    private readonly OperationRecord _op;

    /// <summary>
    /// The shared rows are recorded as Applied. The executor is set to each row's After value, so
    /// the targets look as they would after a real apply.
    /// </summary>
    public RevertTests()
    {
        _journal = new OperationJournal(Path.Combine(_dir.FullName, "history.db"));
        _engine = new RevertEngine(_journal, _executor);
        _op = _journal.Begin("act", "Başlık", JournalTests.Rows);
        // The state is keyed by target path: @"HKCU\A\x" gets "1" and "SysMain" gets "Disabled".
        foreach (var (target, _, after) in JournalTests.Rows) _executor.State[target.Path] = after;
        _op.Status = OperationStatus.Applied;
        _journal.Complete(_op);
    }

    [Fact]
    public async Task Clean_revert_writes_before_values_and_marks_Reverted()
    {
        var result = await _engine.RevertAsync(_op.Id, force: false, CancellationToken.None);

        Assert.Equal(RevertOutcome.Reverted, result.Outcome);
        // Each target must be back at its Before value: "0" for the registry row and "Auto" for
        // the service.
        Assert.Equal(JournalTests.Rows.Select(r => r.Before), JournalTests.Rows.Select(r => _executor.State[r.Target.Path]));
        var stored = _journal.Get(_op.Id)!;
        Assert.Equal(OperationStatus.Reverted, stored.Status);
        Assert.NotNull(stored.RevertedUtc);
    }

    [Fact]
    public async Task Conflict_is_refused_without_force_and_written_with_force()
    {
        var path = JournalTests.Rows[0].Target.Path;
        // The registry value becomes "2", which differs from the recorded After value "1". That
        // makes it a conflict.
        _executor.State[path] = "2";

        // When the revert is refused, nothing is written. Even the unchanged service keeps
        // "Disabled", and the record stays Applied.
        var refused = await _engine.RevertAsync(_op.Id, force: false, CancellationToken.None);
        Assert.Equal(RevertOutcome.ConflictsNeedConfirmation, refused.Outcome);
        Assert.Equal("2", Assert.Single(refused.Conflicts).Current);
        Assert.Equal("2", _executor.State[path]);
        Assert.Equal("Disabled", _executor.State["SysMain"]);
        Assert.Equal(OperationStatus.Applied, _journal.Get(_op.Id)!.Status);

        // With force, the conflicting value is overwritten too, and both targets get their Before
        // values.
        var forced = await _engine.RevertAsync(_op.Id, force: true, CancellationToken.None);
        Assert.Equal(RevertOutcome.Reverted, forced.Outcome);
        Assert.Equal("0", _executor.State[path]);
        Assert.Equal("Auto", _executor.State["SysMain"]);
    }

    /// <summary>
    /// The journal is disposed first so that its database file is closed before the folder is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        _journal.Dispose();
        _dir.Delete(recursive: true);
    }

    /// <summary>
    /// Keeps target states in a dictionary keyed by path. CaptureAsync on a path that was never set
    /// throws KeyNotFoundException. States compare as exact strings, and Describe returns the raw
    /// state.
    /// </summary>
    private sealed class FakeExecutor : IChangeExecutor
    {
        public Dictionary<string, string> State { get; } = [];
        public Task<string> CaptureAsync(ChangeTarget target, CancellationToken cancellationToken) => Task.FromResult(State[target.Path]);
        public Task ApplyAsync(ChangeTarget target, string state, CancellationToken cancellationToken)
        {
            State[target.Path] = state;
            return Task.CompletedTask;
        }
        public bool StatesEqual(ChangeTarget target, string a, string b) => a == b;
        public string Describe(ChangeTarget target, string state) => state;
    }
}
