/*
 * The app's change executor. Reading needs no elevation, so capture, comparison and description run
 * in this process through the kind's handler. A User target is written here as well, after
 * ChangePolicy allows it (a refusal throws ChangeException with the policy's message, as the helper
 * answers one); an Administrator target is written by the elevated helper through its apply
 * command, which asks the same policy. The kinds
 * memory, update and repair are journal records only: their state text is already the description.
 * A refused elevation comes from the agent client as a ChangeException with ElevationDenied set.
 */
using Evdebex.Core.Changes;
using Evdebex.Security;
using Evdebex.Security.Agent;
using Evdebex.SystemOps;

namespace Evdebex.App.Services;

/// <summary>
/// Değişiklikleri yürütür: okuma bu süreçte, yönetici hedeflerine yazma yardımcı üzerinden.
/// </summary>
public sealed class ChangeRouter : IChangeExecutor
{
    private readonly AgentClient _agent;

    public ChangeRouter(AgentClient agent) => _agent = agent;

    public Task<string> CaptureAsync(ChangeTarget target, CancellationToken cancellationToken)
        => Task.FromResult(ChangeHandlers.Get(target.Kind).Capture(target.Path));

    public async Task ApplyAsync(ChangeTarget target, string state, CancellationToken cancellationToken)
    {
        if (target.Privilege == PrivilegeLevel.User)
        {
            if (ChangePolicy.Validate(target) is { } refusal)
            {
                throw new ChangeException(refusal);
            }
            ChangeHandlers.Get(target.Kind).Apply(target.Path, state);
            return;
        }

        var response = await _agent.SendAsync(
            new AgentRequest { Command = AgentCommand.Apply, Target = target, State = state },
            cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            throw new ChangeException(response.Error ?? "Yönetici yardımcısı değişikliği yazamadı.");
        }
    }

    public bool StatesEqual(ChangeTarget target, string a, string b)
        => ChangeHandlers.Get(target.Kind).StatesEqual(a, b);

    public string Describe(ChangeTarget target, string state)
        => target.Kind is ChangeKinds.MemoryClean or ChangeKinds.AppUpdate or ChangeKinds.Repair
            ? state
            : ChangeHandlers.Get(target.Kind).Describe(state);
}
