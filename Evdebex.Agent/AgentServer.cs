/*
 * The helper's request loop over one connected pipe: it reads a request, runs its command and
 * writes one response that echoes the request's Id, strictly in turn. It returns when the client
 * closes the pipe, when no request came for AgentClient.IdleTimeout, or when the caller's token is
 * cancelled (the client process ended). Change commands pass ChangePolicy first, which is the last
 * gate before a handler writes; a repair runs in the background, so the loop keeps answering.
 * A failing command answers Success=false with its message instead of ending the loop.
 */
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Memory;
using Evdebex.Security;
using Evdebex.Security.Agent;
using Evdebex.SystemOps.Memory;

namespace Evdebex.Agent;

/// <summary>Kanal üzerinden gelen istekleri sırayla yanıtlar.</summary>
public sealed class AgentServer
{
    private readonly Func<string, IChangeHandler> _handlers;
    private readonly RepairRunner _repair = new();

    /// <param name="handlers">The handler for a change kind, <c>ChangeHandlers.Get</c> in the helper.</param>
    public AgentServer(Func<string, IChangeHandler> handlers) => _handlers = handlers;

    /// <summary>Serves <paramref name="pipe"/> until the client leaves, goes idle or the token ends.</summary>
    public async Task RunAsync(Stream pipe, CancellationToken cancellationToken)
    {
        while (true)
        {
            AgentRequest? request;
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                idle.CancelAfter(AgentClient.IdleTimeout);
                try
                {
                    request = await AgentProtocol.ReadAsync<AgentRequest>(pipe, idle.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    AppLog.Info(cancellationToken.IsCancellationRequested
                        ? "Yönetici yardımcısı: istemci kapandı."
                        : "Yönetici yardımcısı: boşta kaldığı için kapanıyor.");
                    return;
                }
            }
            if (request is null)
            {
                AppLog.Info("Yönetici yardımcısı: istemci kanalı kapattı.");
                return;
            }
            var response = await HandleAsync(request, cancellationToken).ConfigureAwait(false);
            await AgentProtocol.WriteAsync(pipe, response with { Id = request.Id }, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task<AgentResponse> HandleAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        try
        {
            switch (request.Command)
            {
                case AgentCommand.Ping:
                case AgentCommand.Status:
                case AgentCommand.RepairStatus:
                    return new AgentResponse { Success = true, RepairStatus = _repair.Status };

                case AgentCommand.Capture:
                case AgentCommand.Apply:
                    return Change(request);

                case AgentCommand.CreateRestorePoint:
                {
                    var result = await RestorePointCreator
                        .CreateAsync(request.Description ?? "Evdebex", cancellationToken).ConfigureAwait(false);
                    return new AgentResponse
                    {
                        Success = result.Outcome != RestorePointOutcome.Failed,
                        Error = result.Outcome == RestorePointOutcome.Failed ? result.Message : null,
                        RestorePoint = result
                    };
                }

                case AgentCommand.CleanMemory when request.MemoryAreas is { } areas:
                {
                    var report = await Task.Run(() => MemoryCleaner.Clean(areas), cancellationToken)
                        .ConfigureAwait(false);
                    return new AgentResponse
                    {
                        Success = true, Memory = report with { Elevated = Environment.IsPrivilegedProcess }
                    };
                }

                case AgentCommand.StartRepair when request.Repair is { } kind:
                    return _repair.Start(kind) is { } started
                        ? new AgentResponse { Success = true, RepairStatus = started }
                        : Refused("Başka bir onarım zaten çalışıyor.");

                case AgentCommand.CancelRepair:
                    return _repair.Cancel()
                        ? new AgentResponse { Success = true, RepairStatus = _repair.Status }
                        : Refused("Durdurulabilecek bir onarım çalışmıyor.");

                default:
                    return Refused("Geçersiz istek: " + request.Command);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppLog.Error("Yönetici yardımcısı isteği yürütemedi: " + request.Command, exception);
            return Refused(exception.Message);
        }
    }

    /// <summary>Capture or Apply of the request's target, once ChangePolicy allowed it.</summary>
    private AgentResponse Change(AgentRequest request)
    {
        if (request.Target is not { } target || (request.Command == AgentCommand.Apply && request.State is null))
        {
            return Refused("Geçersiz istek: " + request.Command);
        }
        if (ChangePolicy.Validate(target) is { } refusal)
        {
            AppLog.Warn($"İlke reddetti: {target.Kind} {target.Path}: {refusal}");
            return Refused(refusal);
        }
        var handler = _handlers(target.Kind);
        if (request.Command == AgentCommand.Capture)
        {
            return new AgentResponse { Success = true, State = handler.Capture(target.Path) };
        }
        handler.Apply(target.Path, request.State!);
        AppLog.Info($"Uygulandı: {target.Kind} {target.Path}");
        return new AgentResponse { Success = true };
    }

    private static AgentResponse Refused(string message) => new() { Success = false, Error = message };
}
