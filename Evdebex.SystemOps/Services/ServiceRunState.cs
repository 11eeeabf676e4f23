/*
 * The snapshot of a service's start mode together with whether it runs, and the "service-run"
 * change handler that holds a service to it: it sets the start mode first, then starts or stops
 * the service. Only the services named in SupportedServices are handled, the same list the change
 * policy allows for this kind; the DPI takeover stops and disables them and a revert brings them
 * back.
 */
using System.Globalization;
using System.Text.Json;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Services;

public sealed record ServiceRunState
{
    public bool Exists { get; init; }
    public ServiceStartMode? Start { get; init; }
    public bool Running { get; init; }

    /// <summary>
    /// Throws FormatException when the JSON is the literal null; malformed JSON surfaces as
    /// JsonException from the serializer.
    /// </summary>
    public static ServiceRunState Parse(string json) =>
        JsonSerializer.Deserialize<ServiceRunState>(json, ServiceStartState.Options) ??
        throw new FormatException("Boş hizmet durumu.");

    public string ToJson() => JsonSerializer.Serialize(this, ServiceStartState.Options);
}

public sealed class ServiceRuntimeHandler : IChangeHandler
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>Kept equal to ChangePolicy's AllowedRuntimeServices.</summary>
    private static readonly string[] SupportedServices = ["GoodbyeDPI"];

    public string Kind => ChangeKinds.ServiceRuntime;

    /// <summary>Whether this handler may stop and start the service; the name ignores case.</summary>
    public static bool IsSupported(string name) =>
        SupportedServices.Contains(name, StringComparer.OrdinalIgnoreCase);

    public string Capture(string path)
    {
        Validate(path);
        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect);
        using Scm.Handle? service = Scm.OpenService(manager, path, Scm.ServiceQueryConfig | Scm.ServiceQueryStatus);
        if (service is null) return new ServiceRunState { Exists = false }.ToJson();
        // A service that is still starting counts as running, as GoodbyeDpiHandler counts it.
        uint status = Scm.GetState(service, path);
        return new ServiceRunState
        {
            Exists = true,
            Start = Scm.GetStartMode(service, path),
            Running = status is Scm.ServiceRunning or Scm.ServiceStartPending
        }.ToJson();
    }

    public void Apply(string path, string state)
    {
        Validate(path);
        ServiceRunState desired = Parse(state);
        // A service that was not there is neither created nor deleted.
        if (!desired.Exists) return;
        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect);
        using Scm.Handle service = Scm.OpenService(manager, path,
            Scm.ServiceQueryConfig | Scm.ServiceQueryStatus | Scm.ServiceChangeConfig | Scm.ServiceStart | Scm.ServiceStop)
            ?? throw new ChangeException("Hizmet bulunamadı: " + path);

        // The start mode is written first, so a disabled service can be started again on revert.
        if (desired.Start is { } start) Scm.SetStartMode(service, path, start);
        uint current = Scm.GetState(service, path);
        bool running = current is Scm.ServiceRunning or Scm.ServiceStartPending;
        if (desired.Running && !running) Scm.StartAndWait(service, path, Timeout);
        else if (!desired.Running && current != Scm.ServiceStopped) Scm.StopAndWait(service, path, Timeout);
    }

    /// <summary>Any two missing services count as equal; otherwise record equality.</summary>
    public bool StatesEqual(string a, string b) =>
        (!Parse(a).Exists && !Parse(b).Exists) || Parse(a) == Parse(b);

    public string Describe(string state)
    {
        ServiceRunState parsed = Parse(state);
        if (!parsed.Exists) return ServiceStartState.NotInstalledText();
        bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        string run = parsed.Running ? (tr ? "çalışıyor" : "running") : (tr ? "durduruldu" : "stopped");
        return ServiceStartState.Text(parsed.Start) + ", " + run;
    }

    private static void Validate(string path)
    {
        if (!IsSupported(path))
            throw new ChangeException("Bu hizmet izin listesinde değil: " + path);
    }

    private static ServiceRunState Parse(string state)
    {
        try { return ServiceRunState.Parse(state); }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ChangeException("Geçersiz hizmet durumu.", exception);
        }
    }
}
