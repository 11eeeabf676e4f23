/*
 * The optimization pipeline over a journal in a temporary folder and a fake executor that keeps
 * target states in memory: preview, apply and revert, rollback after a failed or cancelled write,
 * nothing to change, and the restore-point rule.
 */
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Optimization.Pipeline;

namespace Evdebex.Tests.Optimization;

public sealed class OperationRunnerTests : IDisposable
{
    /// <summary>
    /// Each instance gets a new temporary folder holding its own journal database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("evdebex-opt-").FullName;
    private readonly OperationJournal _journal;
    private readonly FakeExecutor _executor = new();

    public OperationRunnerTests() => _journal = new OperationJournal(Path.Combine(_dir, "journal.db"));

    public void Dispose()
    {
        _journal.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private static ChangeTarget T(string path) => new("registry", path);

    /// <summary>
    /// Wraps the (path, desired) pairs as registry changes, which PlanChanges returns in the given
    /// order.
    /// </summary>
    private static FakeAction Plan(params (string Path, string Desired)[] changes) =>
        new(changes.Select(c => new PlannedChange(T(c.Path), c.Desired)).ToList());

    /// <summary>
    /// Without an argument the runner gets null for the restore-point service. Those tests pass
    /// RunOptions(false), except the NothingToDo test, which passes RunOptions(true). Only the
    /// restore-point theory supplies a service.
    /// </summary>
    private OperationRunner Runner(IRestorePointService? rp = null) => new(_executor, _journal, rp!);

    [Fact]
    public async Task Preview_pairs_current_and_desired_and_marks_applied_ones()
    {
        // Target "a" is at "0" and should become "1". Target "b" is already at "1".
        _executor.States["a"] = "0";
        _executor.States["b"] = "1";

        var preview = await Runner().PreviewAsync(Plan(("a", "1"), ("b", "1")), CancellationToken.None);

        // Each entry pairs the captured and desired state, whether they already match, and
        // Describe's text for the current state.
        Assert.Equal(
            new[] { ("0", "1", false, "=0"), ("1", "1", true, "=1") },
            preview.Changes.Select(c => (c.CurrentState, c.DesiredState, c.AlreadyApplied, c.CurrentText)));
        Assert.False(preview.IsFullyApplied);
        // A preview captures states only and must never write.
        Assert.Empty(_executor.Writes);
    }

    [Fact]
    public async Task Apply_journals_Applied_and_RevertEngine_reverts_it()
    {
        _executor.States["a"] = "0";
        _executor.States["b"] = "0";

        var result = await Runner().ApplyAsync(Plan(("a", "1"), ("b", "2")), "t", new RunOptions(false), CancellationToken.None);

        Assert.Equal(RunOutcome.Applied, result.Outcome);
        Assert.Equal(("1", "2"), (_executor.States["a"], _executor.States["b"]));
        Assert.Equal(OperationStatus.Applied, _journal.Get(result.Operation!.Id)!.Status);
        Assert.Contains(_journal.GetRevertible(), o => o.Id == result.Operation.Id);

        // A separate RevertEngine on the same journal and executor undoes the run, so the record
        // the runner wrote must hold the Before values the engine needs.
        var revert = await new RevertEngine(_journal, _executor).RevertAsync(result.Operation.Id, false, CancellationToken.None);

        Assert.Equal(RevertOutcome.Reverted, revert.Outcome);
        Assert.Equal(("0", "0"), (_executor.States["a"], _executor.States["b"]));
        Assert.Equal(OperationStatus.Reverted, _journal.Get(result.Operation.Id)!.Status);
    }

    [Fact]
    public async Task Failed_write_rolls_back_written_changes_in_reverse_order()
    {
        foreach (var p in new[] { "a", "b", "c" }) _executor.States[p] = "0";
        // "a" and "b" are written, then "c" throws ChangeException before it is logged. Rollback
        // writes the Before values in reverse, "b" first and then "a", giving a=1, b=1, b=0, a=0.
        // Nothing is logged for "c".
        _executor.FailOn = "c";

        var result = await Runner().ApplyAsync(Plan(("a", "1"), ("b", "1"), ("c", "1")), "t", new RunOptions(false), CancellationToken.None);

        Assert.Equal(RunOutcome.FailedRolledBack, result.Outcome);
        Assert.Equal(new[] { "a=1", "b=1", "b=0", "a=0" }, _executor.Writes);
        Assert.Equal(OperationStatus.Failed, _journal.Get(result.Operation!.Id)!.Status);
    }

    [Fact]
    public async Task Cancelled_write_rolls_back_and_completes_the_record()
    {
        foreach (var p in new[] { "a", "b" }) _executor.States[p] = "0";
        _executor.FailOn = "b";
        // A cancellation thrown at "b" is handled like a failed write. "a" is rolled back, and the
        // record ends as Failed rather than staying Pending.
        _executor.FailWith = new OperationCanceledException();

        var result = await Runner().ApplyAsync(Plan(("a", "1"), ("b", "1")), "t", new RunOptions(false), CancellationToken.None);

        Assert.Equal(RunOutcome.FailedRolledBack, result.Outcome);
        Assert.Equal(new[] { "a=1", "a=0" }, _executor.Writes);
        Assert.Equal(OperationStatus.Failed, _journal.Get(result.Operation!.Id)!.Status);
    }

    [Fact]
    public async Task Nothing_to_change_reports_NothingToDo_and_journals_nothing()
    {
        _executor.States["a"] = "1";

        // "a" is already at its desired state. The runner returns NothingToDo and creates no
        // record, even with RunOptions(true) and a null service.
        var result = await Runner().ApplyAsync(Plan(("a", "1")), "t", new RunOptions(true), CancellationToken.None);

        Assert.Equal(RunOutcome.NothingToDo, result.Outcome);
        Assert.Empty(_journal.GetRecent());
    }

    /// <summary>
    /// Failed and ElevationDenied give RestorePointFailed with no writes. Skipped goes on and
    /// writes once. Every case still has a record, and its RestorePoint holds the outcome.
    /// </summary>
    [Theory]
    [InlineData(RestorePointOutcome.Failed, RunOutcome.RestorePointFailed, 0)]
    [InlineData(RestorePointOutcome.ElevationDenied, RunOutcome.RestorePointFailed, 0)]
    [InlineData(RestorePointOutcome.Skipped, RunOutcome.Applied, 1)]
    public async Task Restore_point_refused_writes_nothing_and_skipped_goes_on(
        RestorePointOutcome rp, RunOutcome expected, int writes)
    {
        _executor.States["a"] = "0";

        var result = await Runner(new FakeRestorePoints(rp))
            .ApplyAsync(Plan(("a", "1")), "t", new RunOptions(true), CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(writes, _executor.Writes.Count);
        Assert.Equal(rp, _journal.Get(result.Operation!.Id)!.RestorePoint);
    }

    /// <summary>
    /// Only Id and PlanChanges carry data. The keys are empty, and the action applies to every
    /// profile.
    /// </summary>
    private sealed class FakeAction(IReadOnlyList<PlannedChange> changes) : IOptimizationAction
    {
        public string Id => "test.action";
        public string TitleKey => "";
        public string DescriptionKey => "";
        public string SideEffectsKey => "";
        public OptimizationCategory Category => OptimizationCategory.Quick;
        public RiskLevel Risk => RiskLevel.Low;
        public bool RequiresRestart => false;
        public bool IsApplicable(SystemProfile profile) => true;
        public IReadOnlyList<PlannedChange> PlanChanges() => changes;
    }

    /// <summary>
    /// Writes logs each successful write as "path=state" in order. A write to the FailOn path
    /// throws FailWith, or ChangeException when that is null, before logging or changing the state.
    /// </summary>
    private sealed class FakeExecutor : IChangeExecutor
    {
        public Dictionary<string, string> States { get; } = [];
        public List<string> Writes { get; } = [];
        public string? FailOn { get; set; }
        public Exception? FailWith { get; set; }

        public Task<string> CaptureAsync(ChangeTarget target, CancellationToken cancellationToken) =>
            Task.FromResult(States[target.Path]);

        public Task ApplyAsync(ChangeTarget target, string state, CancellationToken cancellationToken)
        {
            if (target.Path == FailOn) throw FailWith ?? new ChangeException("yazılamadı: " + target.Path);
            Writes.Add($"{target.Path}={state}");
            States[target.Path] = state;
            return Task.CompletedTask;
        }

        public bool StatesEqual(ChangeTarget target, string a, string b) => a == b;
        public string Describe(ChangeTarget target, string state) => "=" + state;
    }

    /// <summary>
    /// Every call returns the same given outcome, with its name as the result's text.
    /// </summary>
    private sealed class FakeRestorePoints(RestorePointOutcome outcome) : IRestorePointService
    {
        public Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken) =>
            Task.FromResult(new RestorePointResult(outcome, null, outcome.ToString()));
    }
}
