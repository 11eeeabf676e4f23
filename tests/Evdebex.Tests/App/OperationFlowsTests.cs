/*
 * The shared apply and revert flows of the pages. Revert runs OperationFlows.RevertAsync over a
 * RevertEngine on a temporary journal, with an in-memory executor and a dialog stand-in that
 * answers as told. Apply reporting turns each RunOutcome into its status line or its dialog.
 */
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Optimization.Pipeline;

namespace Evdebex.Tests.App;

/// <summary>
/// The constructor and Dispose run around each test, so every test gets its own journal folder and
/// fresh fakes.
/// </summary>
public sealed class OperationFlowsTests : IDisposable
{
    /// <summary>
    /// The part after '|' is the value name within the registry key.
    /// </summary>
    private static readonly ChangeTarget Target = new("registry", @"HKCU\Control Panel\Desktop|MenuShowDelay");

    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("evdebex-flows-");
    private readonly FakeExecutor _executor = new();
    private readonly FakeDialogs _dialogs = new();
    private readonly ChangeServices _services;
    private readonly OperationRecord _op;

    /// <summary>
    /// The constructor journals a completed, applied change from "400" to "100". It then sets the
    /// executor to "100", the recorded after-value, so a revert by default sees no drift.
    /// </summary>
    public OperationFlowsTests()
    {
        var journal = new OperationJournal(Path.Combine(_dir.FullName, "history.db"));
        _services = new ChangeServices(journal, null, 0, _executor);
        _op = journal.Begin("act.menu", "Menü", [(Target, "400", "100")]);
        // The status is set before Complete so that the journal keeps the operation as Applied.
        _op.Status = OperationStatus.Applied;
        journal.Complete(_op);
        _executor.State = "100";
    }

    [Fact]
    public async Task Clean_revert_marks_the_operation_Reverted_without_asking()
    {
        // The live state equals the recorded after-value, so the revert needs no confirmation.
        var (completed, message) = await OperationFlows.RevertAsync(_services, _dialogs, _op.Id, "Menü", CancellationToken.None);

        Assert.True(completed);
        Assert.Equal("«Menü» geri alındı.", message);
        Assert.Empty(_dialogs.Shown);
        // The executor is written back to the recorded before-value.
        Assert.Equal("400", _executor.State);
        Assert.Equal(OperationStatus.Reverted, _services.Journal!.Get(_op.Id)!.Status);
    }

    [Fact]
    public async Task Conflict_asks_and_a_yes_forces_the_revert()
    {
        // "250" differs from the recorded "100", which is a conflict. The single Danger dialog
        // must show the current value, and the true answer forces the revert anyway.
        _executor.State = "250";
        _dialogs.Answer = true;

        var (completed, _) = await OperationFlows.RevertAsync(_services, _dialogs, _op.Id, "Menü", CancellationToken.None);

        var ask = Assert.Single(_dialogs.Shown);
        Assert.Equal(DialogKind.Danger, ask.Kind);
        Assert.Contains("250", Assert.Single(ask.Details!));
        Assert.True(completed);
        Assert.Equal("400", _executor.State);
        Assert.Equal(OperationStatus.Reverted, _services.Journal!.Get(_op.Id)!.Status);
    }

    /// <summary>
    /// The first three outcomes return a status line and show no dialog. The other four show a
    /// dialog and return null. The "ayrıntı" message appears in none of the expected texts.
    /// </summary>
    [Theory]
    [InlineData(RunOutcome.Applied, "«Menü» uygulandı.", null)]
    [InlineData(RunOutcome.NothingToDo, "«Menü» zaten uygulanmış; değiştirilecek bir şey yok.", null)]
    [InlineData(RunOutcome.RestorePointFailed, "Hiçbir şey değiştirilmedi.", null)]
    [InlineData(RunOutcome.ElevationDenied, null, "Yönetici izni verilmedi; hiçbir şey değiştirilmedi.")]
    [InlineData(RunOutcome.BackupFailed, null, "Mevcut değerler okunamadı ya da kaydedilemedi; güvenlik için hiçbir şey değiştirilmedi.")]
    [InlineData(RunOutcome.FailedRolledBack, null, "Uygulama başarısız oldu; yazılan değerler eski hâline döndürüldü.")]
    [InlineData(RunOutcome.FailedNeedsAttention, null, "Uygulama başarısız oldu ve bazı değerler geri döndürülemedi. Geçmiş sayfasından geri almayı deneyin.")]
    public void ReportApply_gives_a_status_line_or_a_dialog(RunOutcome outcome, string? status, string? dialogBody)
    {
        var line = OperationFlows.ReportApply(_dialogs, "Menü", false, new RunResult(outcome, Message: "ayrıntı"));

        Assert.Equal(status, line);
        // SingleOrDefault gives null when no dialog was shown, which matches the null expectation.
        Assert.Equal(dialogBody, _dialogs.Shown.SingleOrDefault()?.Body);
    }

    [Fact]
    public void ReportApply_adds_the_restart_note_and_the_restore_point()
    {
        // Passing true adds the restart sentence. A created restore point adds its number, here
        // 12, after it.
        var line = OperationFlows.ReportApply(_dialogs, "Menü", true, new RunResult(RunOutcome.Applied,
            RestorePoint: new RestorePointResult(RestorePointOutcome.Created, 12, null)));

        Assert.Equal("«Menü» uygulandı. Etkili olması için bilgisayarı yeniden başlatın. Geri yükleme noktası oluşturuldu (#12).", line);
    }

    /// <summary>
    /// The services are shut down before the folder holding history.db is deleted.
    /// </summary>
    public void Dispose()
    {
        _services.Shutdown();
        _dir.Delete(recursive: true);
    }

    /// <summary>
    /// One string stands for the state of every target: Capture returns it and Apply replaces it.
    /// Equality is plain string comparison, and Describe returns the raw state, which is why the
    /// conflict detail contains "250".
    /// </summary>
    internal sealed class FakeExecutor : IChangeExecutor
    {
        public string State { get; set; } = "";
        public Task<string> CaptureAsync(ChangeTarget target, CancellationToken cancellationToken) => Task.FromResult(State);
        public Task ApplyAsync(ChangeTarget target, string state, CancellationToken cancellationToken)
        {
            State = state;
            return Task.CompletedTask;
        }
        public bool StatesEqual(ChangeTarget target, string a, string b) => a == b;
        public string Describe(ChangeTarget target, string state) => state;
    }

    /// <summary>
    /// Every request is recorded in order. Each one gets the preset answer, which is false unless a
    /// test sets it.
    /// </summary>
    internal sealed class FakeDialogs : IDialogService
    {
        public List<DialogRequest> Shown { get; } = [];
        public bool Answer { get; set; }
        public bool Show(DialogRequest request)
        {
            Shown.Add(request);
            return Answer;
        }
    }
}
