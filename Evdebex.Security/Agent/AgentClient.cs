/*
 * Starts the elevated helper on demand and carries one request at a time to it over a named pipe.
 * SendAsync takes the lock and lets EnsureConnectedAsync either reuse the current pipe or launch a
 * fresh helper behind a UAC prompt. It then stamps a new request id, writes the request and reads
 * one response, which must echo that id. The pipe, the process and the last-use time are shared
 * state guarded by the lock; any transport failure, mismatched id or cancelled exchange goes
 * through Reset, so the next call starts over with a new helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Core.Memory;
using Evdebex.Core.Repair;

namespace Evdebex.Security.Agent;

/// <summary>
/// Yönetici yardımcısını UAC onayıyla başlatır ve istekleri adlandırılmış kanal
/// üzerinden ona iletir.
/// </summary>
public sealed class AgentClient : IShutdownParticipant, IDisposable
{
    /// <summary>Boşta hiç istek gelmezse yardımcı kendini bu süre sonra kapatır.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Subtracted from IdleTimeout in IsAvailable, so the pipe is reused only while at least 10
    /// seconds remain before the helper's idle shutdown; after 50 seconds without use a new helper
    /// is started.
    /// </summary>
    private static readonly TimeSpan SafetyMargin = TimeSpan.FromSeconds(10);

    private string _agentPath;
    /// <summary>
    /// Serializes SendAsync and connection setup, because the pipe carries strictly one request
    /// followed by its response.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private Process? _process;
    /// <summary>
    /// Set on connect and after each good response; it drives the idle check in IsAvailable.
    /// </summary>
    private DateTime _lastUseUtc;
    /// <summary>
    /// Incremented before use, so the first request gets id 1.
    /// </summary>
    private int _nextId;

    public AgentClient(string agentExecutablePath) => _agentPath = agentExecutablePath;

    public string Name => "Yönetici yardımcısı";

    /// <summary>
    /// All three must hold, so a pipe still marked connected is not reused once the idle window is
    /// nearly spent.
    /// </summary>
    public bool IsAvailable => _pipe is { IsConnected: true } && _process is { HasExited: false }
        && DateTime.UtcNow - _lastUseUtc < IdleTimeout - SafetyMargin;

    public async Task<AgentResponse> SendAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Waiting honours the caller's token, so a cancelled caller never touches the shared pipe.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            // Any Id the caller set is replaced, which keeps ids unique per client and lets the
            // check below detect a stale reply.
            var req = request with { Id = Interlocked.Increment(ref _nextId) };
            // Long operations get longer limits, such as 5 minutes for CreateRestorePoint and 3
            // minutes for CleanMemory; everything else must answer within 30 seconds.
            var timeout = req.Command switch
            {
                AgentCommand.CreateRestorePoint => TimeSpan.FromMinutes(5),
                AgentCommand.CleanMemory => TimeSpan.FromMinutes(3),
                AgentCommand.StartRepair or AgentCommand.CancelRepair => TimeSpan.FromMinutes(1),
                _ => TimeSpan.FromSeconds(30)
            };
            // Linked so that either the caller's cancellation or the per-command limit stops the
            // write and the read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            await AgentProtocol.WriteAsync(_pipe!, req, cts.Token).ConfigureAwait(false);
            var response = await AgentProtocol.ReadAsync<AgentResponse>(_pipe!, cts.Token)
                .ConfigureAwait(false);
            // A null read means the helper closed the pipe.
            if (response is null)
            {
                throw new ChangeException("Yönetici yardımcısı beklenmedik şekilde kapandı.");
            }
            _lastUseUtc = DateTime.UtcNow;
            if (response.Id != req.Id)
            {
                // Kimlik eşleşmezse kanal eşzamanlılığını yitirmiştir; kanalı kapatmak
                // eski yanıtların sonraki isteğe sızmasını engeller.
                Reset();
                throw new ChangeException("Yönetici yardımcısından beklenmeyen yanıt alındı.");
            }
            return response;
        }
        catch (Exception exception)
            when ((exception is IOException or InvalidDataException or OperationCanceledException)
                  && !cancellationToken.IsCancellationRequested)
        {
            // Çağıranın kendi iptali dışındaki kesintilerde kanal sıfırlanır.
            Reset();
            throw new ChangeException("Yönetici yardımcısıyla iletişim kurulamadı: " + exception.Message,
                exception);
        }
        catch (OperationCanceledException)
        {
            // The caller's own cancellation can leave a reply unread on the pipe, so the pipe is
            // reset as well and the cancellation goes on to the caller.
            Reset();
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    void IShutdownParticipant.Shutdown() => Dispose();

    public void Dispose()
    {
        Reset();
        // Also reached through Shutdown; once the semaphore is disposed, any further SendAsync
        // call fails on it.
        _lock.Dispose();
    }

    /// <summary>
    /// When a fresh helper is needed, the old pipe and process are dropped first, and the new
    /// helper gets a newly generated pipe name plus this process's id and user SID on its command
    /// line.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        if (IsAvailable) return;
        Reset();
        if (!File.Exists(_agentPath))
        {
            throw new ChangeException("Yönetici yardımcısı bulunamadı: " + _agentPath);
        }
        var pipe = AgentProtocol.NewPipeName();
        var currentSid = WindowsIdentity.GetCurrent().User?.Value;
        if (currentSid is null)
        {
            throw new ChangeException("Kullanıcı kimliği okunamadı.");
        }
        // UseShellExecute with the "runas" verb is what makes Windows show the UAC prompt;
        // ProcessStartInfo ignores Verb when shell execution is off.
        var startInfo = new ProcessStartInfo(_agentPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = $"--pipe {pipe} --client-pid {Environment.ProcessId} --client-sid {currentSid}"
        };
        try
        {
            AppLog.Info("Yönetici yardımcısı için UAC onayı isteniyor.");
            _process = Process.Start(startInfo)
                ?? throw new ChangeException("Yönetici yardımcısı başlatılamadı.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Windows cancelled-operation code raised when the user
            // declines the prompt; ElevationDenied marks this case so it can be told apart from a
            // launch failure.
            AppLog.Info("Kullanıcı yönetici iznini vermedi.");
            throw new ChangeException("Yönetici izni verilmedi. İşlem yapılmadı.", exception)
            {
                ElevationDenied = true
            };
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new ChangeException("Yönetici yardımcısı başlatılamadı: " + exception.Message, exception);
        }
        var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            // Gives the helper 20 seconds after launch to open its end of the pipe; caller
            // cancellation still surfaces as OperationCanceledException.
            await client.ConnectAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (TimeoutException timeout)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            // Adding the exit code when the helper has already quit separates a helper that ended
            // from one that was only slow.
            var exit = _process.HasExited ? $" (çıkış kodu {_process.ExitCode})" : string.Empty;
            throw new ChangeException("Yönetici yardımcısına bağlanılamadı" + exit + ".", timeout);
        }
        _pipe = client;
        // Starting the idle clock here keeps IsAvailable true for the first request.
        _lastUseUtc = DateTime.UtcNow;
        AppLog.Info("Yönetici yardımcısına bağlanıldı.");
    }

    /// <summary>
    /// Disposing the Process object only releases its handle and does not end the helper process;
    /// this runs after failures and on shutdown.
    /// </summary>
    private void Reset()
    {
        _pipe?.Dispose();
        _pipe = null;
        _process?.Dispose();
        _process = null;
    }
}

/// <summary>
/// Message sent to the helper; SendAsync overwrites Id, so callers can leave it unset, and the
/// nullable members may stay empty.
/// </summary>
public sealed record AgentRequest
{
    public int Id { get; init; }
    public AgentCommand Command { get; init; }
    public ChangeTarget? Target { get; init; }
    public string? State { get; init; }
    public string? Description { get; init; }
    public MemoryAreas? MemoryAreas { get; init; }
    public RepairKind? Repair { get; init; }
}

/// <summary>
/// Reply from the helper; Id must equal the request's id, or SendAsync resets the pipe and throws.
/// </summary>
public sealed record AgentResponse
{
    public int Id { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? State { get; init; }
    public RestorePointResult? RestorePoint { get; init; }
    public MemoryCleanReport? Memory { get; init; }
    /// <summary>Onarım işleminin durumu.</summary>
    public RepairStatus? RepairStatus { get; init; }
}
