/*
 * The pages' view models over a journal in a temporary folder, with the flows tests' in-memory
 * executor and dialogs: the Performance page's row revert keeps its outcome line through the row's
 * refresh, and the Network page drops a stale adapter's DNS read, whose error here is the
 * unsupported-build refusal that this machine gives.
 */
using Evdebex.App.Services;
using Evdebex.App.ViewModels;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Network.Adapters;
using Evdebex.Optimization.Catalog;
using System.Net.NetworkInformation;

namespace Evdebex.Tests.App;

public sealed class PageViewModelTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("evdebex-pages-");
    private readonly OperationJournal _journal;
    private readonly OperationFlowsTests.FakeExecutor _executor = new();
    private readonly ChangeServices _services;

    public PageViewModelTests()
    {
        _journal = new OperationJournal(Path.Combine(_dir.FullName, "history.db"));
        _services = new ChangeServices(_journal, null, 0, _executor);
    }

    public void Dispose()
    {
        _journal.Dispose();
        _dir.Delete(recursive: true);
    }

    private long Applied(string actionId)
    {
        var op = _journal.Begin(actionId, "t", [(new ChangeTarget("registry", @"HKCU\Control Panel\Desktop|MenuShowDelay"), "400", "100")]);
        op.Status = OperationStatus.Applied;
        _journal.Complete(op);
        return op.Id;
    }

    [Fact]
    public async Task Performance_row_revert_shows_its_outcome_after_the_row_is_read_again()
    {
        var item = new ActionItemViewModel(PerformanceCatalog.Find("perf.MenuDelay")!) { RevertOperationId = Applied("perf.MenuDelay") };
        _executor.State = "100";
        var vm = new PerformanceViewModel(_services, new OperationFlowsTests.FakeDialogs { Answer = true }, null!);

        await vm.RevertCommand.ExecuteAsync(item);

        Assert.Equal("400", _executor.State);
        Assert.Equal("«Menü gecikmesini kısalt» geri alındı.", vm.StatusMessage);
    }

    [Fact]
    public void Network_stale_adapter_read_that_fails_leaves_the_new_adapter_revert()
    {
        AdapterItemViewModel Adapter(Guid id) => new(new NetworkAdapterInfo(id, "eth", "", NetworkInterfaceType.Ethernet, 0,
            [], [], [], null, [], [], true, false, false));
        var (a, b) = (Adapter(Guid.NewGuid()), Adapter(Guid.NewGuid()));
        Applied(DnsChangeAction.IdFor(a.Info.Id));
        long revertB = Applied(DnsChangeAction.IdFor(b.Info.Id));
        var vm = new NetworkViewModel(_services, new OperationFlowsTests.FakeDialogs { Answer = true });
        var ui = new QueuedContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        try
        {
            // a's read ends before b is chosen; its continuation then runs after b's.
            vm.SelectedAdapter = a;
            Assert.True(SpinWait.SpinUntil(() => ui.Count == 1, 5000));
            vm.SelectedAdapter = b;
            Assert.True(SpinWait.SpinUntil(() => ui.Count == 2, 5000));
            ui.Run(1);
            ui.Run(0);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        Assert.Equal(revertB, vm.RevertOperationId);
    }

    /// <summary>Holds posted continuations until the test runs them, in the order it chooses.</summary>
    private sealed class QueuedContext : SynchronizationContext
    {
        private readonly List<(SendOrPostCallback Callback, object? State)> _posted = [];
        public int Count { get { lock (_posted) return _posted.Count; } }
        public override void Post(SendOrPostCallback d, object? state) { lock (_posted) _posted.Add((d, state)); }
        public void Run(int index) => _posted[index].Callback(_posted[index].State);
    }
}
