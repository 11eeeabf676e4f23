/*
 * Every change the Performance, Network and Discord pages can plan must pass the security policy
 * the helper enforces, and catalogue ids must be unique so Find and the journal meet the right
 * action.
 */
using Evdebex.Core.Changes;
using Evdebex.Optimization.Catalog;
using Evdebex.Security;
using Evdebex.SystemOps.Discord;
using Evdebex.SystemOps.Startup;

namespace Evdebex.Tests.Optimization;

public sealed class CatalogPolicyTests
{
    public static TheoryData<string, IOptimizationAction> Actions()
    {
        var data = new TheoryData<string, IOptimizationAction>();
        foreach (var action in PerformanceCatalog.All) data.Add(action.Id, action);
        data.Add("startup", new StartupToggleAction(new StartupEntry(
            "Tool", "tool.exe", StartupLocation.MachineRun,
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run|Tool",
            PrivilegeLevel.Administrator, true, null, false, SignatureStatus.NotChecked, null, false, null), enable: false));
        data.Add("dns", new DnsChangeAction(Guid.NewGuid(), ["127.0.0.1"], ["::1"]));
        data.Add("discord", new DiscordAccessAction(new GoodbyeDpiState { Installed = true, Running = true }, ["GoodbyeDPI"]));
        return data;
    }

    [Theory]
    [MemberData(nameof(Actions))]
    public void Every_planned_change_passes_the_policy(string id, IOptimizationAction action)
    {
        Assert.All(action.PlanChanges(), c =>
            Assert.Equal($"{id} {c.Target.Path}: ", $"{id} {c.Target.Path}: {ChangePolicy.Validate(c.Target)}"));
    }

    [Fact]
    public void Catalogue_ids_are_unique() =>
        Assert.Equal(PerformanceCatalog.All.Count, PerformanceCatalog.All.Select(a => a.Id).Distinct().Count());
}
