/*
 * Creates the restore point before a risky change through the elevated helper's
 * CreateRestorePoint command. A refused elevation gives ElevationDenied; a helper that answers
 * without a result, or cannot be reached, gives Failed with its message.
 */
using Evdebex.Core.Changes;
using Evdebex.Security.Agent;

namespace Evdebex.App.Services;

/// <summary>Geri yükleme noktasını yönetici yardımcısı üzerinden oluşturur.</summary>
public sealed class AgentRestorePointService : IRestorePointService
{
    private readonly AgentClient _agent;

    public AgentRestorePointService(AgentClient agent) => _agent = agent;

    public async Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _agent.SendAsync(
                new AgentRequest { Command = AgentCommand.CreateRestorePoint, Description = description },
                cancellationToken).ConfigureAwait(false);
            return response.RestorePoint
                   ?? new RestorePointResult(RestorePointOutcome.Failed, null, response.Error);
        }
        catch (ChangeException ex)
        {
            return new RestorePointResult(
                ex.ElevationDenied ? RestorePointOutcome.ElevationDenied : RestorePointOutcome.Failed, null, ex.Message);
        }
    }
}
