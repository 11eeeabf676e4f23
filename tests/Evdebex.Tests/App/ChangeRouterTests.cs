/*
 * The app's change executor: a user-level target passes ChangePolicy before its handler writes it.
 */
using Evdebex.App.Services;
using Evdebex.Core.Changes;
using Evdebex.Security.Agent;

namespace Evdebex.Tests.App;

public sealed class ChangeRouterTests
{
    [Fact]
    public async Task A_user_level_registry_target_outside_HKCU_is_refused_before_its_handler()
    {
        // The agent client exists only so the router can be built; the refusal is expected before
        // any handler touches the registry.
        using var agent = new AgentClient("no-helper");
        var router = new ChangeRouter(agent);

        // An HKLM key paired with PrivilegeLevel.User must throw ChangeException from ApplyAsync
        // itself.
        var error = await Assert.ThrowsAsync<ChangeException>(() => router.ApplyAsync(
            new ChangeTarget("registry", @"HKLM\SOFTWARE\EVDEBEX|x", PrivilegeLevel.User), "1", CancellationToken.None));

        Assert.Equal("Kullanıcı düzeyindeki işlemler yalnızca HKCU altında çalışabilir.", error.Message);
    }
}
