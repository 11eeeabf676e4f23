/*
 * Keeps one Windows service in line with a JSON snapshot, and reads that snapshot back from it.
 * Capture reads the service's configuration and status through Scm and encodes them as a
 * GoodbyeDpiState. Apply decodes such a snapshot and creates, reconfigures, starts, stops or
 * deletes the service to match it. The profile and scope are kept only in the service's command
 * line, so Capture recovers them by matching it against GoodbyeDpiMethods.CommandLine output.
 * StatesEqual and Describe work on the same JSON, and the methods that take a path first check
 * that it names the one managed service.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evdebex.Core.Changes;
using Evdebex.Network.Discord;
using Evdebex.SystemOps.Services;

namespace Evdebex.SystemOps.Discord;

public sealed record GoodbyeDpiState
{
    /// <summary>
    /// Enums are written as their names, and null members are left out, so NotInstalled serializes
    /// to just Installed and Running.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static GoodbyeDpiState NotInstalled { get; } = new() { Installed = false };
    public bool Installed { get; init; }
    public string? Method { get; init; }
    public DpiScope? Scope { get; init; }
    public bool? AutoStart { get; init; }
    public bool Running { get; init; }

    /// <summary>
    /// Throws FormatException when the JSON is the literal null; malformed JSON surfaces as
    /// JsonException from the serializer.
    /// </summary>
    public static GoodbyeDpiState Parse(string json) =>
        JsonSerializer.Deserialize<GoodbyeDpiState>(json, Options) ??
        throw new FormatException("Boş GoodbyeDPI durumu.");

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}

public sealed class GoodbyeDpiHandler : IChangeHandler
{
    public const string DisplayName = "OxPerf GoodbyeDPI";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public string Kind => ChangeKinds.DpiService;

    public string Capture(string path)
    {
        Validate(path);
        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect);
        using Scm.Handle? service = Scm.OpenService(manager, path, Scm.ServiceQueryStatus | Scm.ServiceQueryConfig);
        if (service is null) return GoodbyeDpiState.NotInstalled.ToJson();

        // Only the start type and command line are used, and the command line alone tells which
        // profile and scope were applied.
        var (_, start, command) = Scm.GetConfig(service, path);
        var parsed = GoodbyeDpiMethods.Parse(command);
        uint status = Scm.GetState(service, path);
        // A service that is still starting counts as running, so a state captured mid-start
        // matches a desired Running state.
        return new GoodbyeDpiState
        {
            Installed = true,
            Method = parsed?.Method.Id ?? "Unknown",
            Scope = parsed?.Scope,
            AutoStart = start == Scm.ServiceAutoStart,
            Running = status is Scm.ServiceRunning or Scm.ServiceStartPending
        }.ToJson();
    }

    public void Apply(string path, string state)
    {
        Validate(path);
        GoodbyeDpiState desired;
        // Malformed input becomes a ChangeException, so callers see a single failure type.
        try { desired = GoodbyeDpiState.Parse(state); }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ChangeException("Geçersiz GoodbyeDPI durumu.", exception);
        }

        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect | Scm.ScManagerCreateService);
        // Opened with every right the later branches may need, and null when the service does not
        // exist yet; the finally block disposes it, including the handle that Create returns.
        Scm.Handle? service = Scm.OpenService(manager, path,
            Scm.ServiceQueryConfig | Scm.ServiceQueryStatus | Scm.ServiceChangeConfig | Scm.ServiceStart | Scm.ServiceStop | Scm.Delete);
        try
        {
            if (!desired.Installed)
            {
                if (service is not null)
                {
                    // A running service is stopped before deletion, so its process does not keep
                    // running while the entry is removed.
                    if (Scm.GetState(service, path) != Scm.ServiceStopped)
                        Scm.StopAndWait(service, path, Timeout);
                    Scm.DeleteService(service, path);
                }
                return;
            }

            // A missing or "Unknown" method finds no match and is rejected here, so a state
            // captured from a hand-edited service cannot be reapplied.
            DpiMethod method = GoodbyeDpiMethods.Find(desired.Method!)
                ?? throw new ChangeException("Bilinmeyen GoodbyeDPI yöntemi: " + desired.Method);
            DpiScope scope = desired.Scope ?? throw new ChangeException("GoodbyeDPI kapsamı belirtilmedi.");
            // A null AutoStart falls back to demand start.
            uint startType = desired.AutoStart == true ? Scm.ServiceAutoStart : Scm.ServiceDemandStart;
            string commandLine = GoodbyeDpiMethods.CommandLine(method, scope);

            // Binaries are put in place before the service is created or
            // reconfigured — the service image path points at them.
            GoodbyeDpiPackage.EnsureInstalled();

            bool wasRunning = false;
            bool commandChanged = true;
            if (service is null)
            {
                service = Scm.Create(manager, path, DisplayName, commandLine, startType);
            }
            else
            {
                uint current = Scm.GetState(service, path);
                wasRunning = current is Scm.ServiceRunning or Scm.ServiceStartPending;
                // The comparison ignores case, as GoodbyeDpiMethods.Parse does.
                commandChanged = !string.Equals(
                    Scm.GetConfig(service, path).Command, commandLine, StringComparison.OrdinalIgnoreCase);
                // A running service is stopped when its command changes or when it should end up
                // stopped; for example, a running Alt1 asked to become a running Alt2 is stopped
                // here, and because wasRunning is reset to false it is started again below.
                if (wasRunning && (commandChanged || !desired.Running))
                {
                    Scm.StopAndWait(service, path, Timeout);
                    wasRunning = false;
                }
                // Runs even when nothing changed, so the start type is always rewritten.
                Scm.Reconfigure(service, path, commandLine, startType, DisplayName);
            }

            Scm.SetDescription(service, path,
                "OxPerf tarafından yönetilir. Discord erişimi için GoodbyeDPI (github.com/dpi-author/GoodbyeDPI-Turkey 0.2.3rc3-turkey).");

            // A service that is already running with an unchanged command is not restarted.
            if (desired.Running && !wasRunning)
            {
                // The conflict and file checks run only just before starting, so the new
                // configuration has already been saved when either of them throws.
                EnsureNoConflict();
                if (!GoodbyeDpiPackage.IsInstalled())
                    throw new ChangeException("GoodbyeDPI dosyaları doğrulanamadı; hizmet başlatılmadı.");
                Scm.StartAndWait(service, path, Timeout);
            }
        }
        finally
        {
            service?.Dispose();
        }
    }

    /// <summary>
    /// Any two uninstalled states count as equal whatever their other members; otherwise record
    /// equality compares every property, and an unparsable input throws ChangeException.
    /// </summary>
    public bool StatesEqual(string a, string b) =>
        (!Parse(a).Installed && !Parse(b).Installed) || Parse(a) == Parse(b);

    public string Describe(string state)
    {
        GoodbyeDpiState parsed = Parse(state);
        // Only a Turkish UI culture gets Turkish text; every other culture falls back to English.
        bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        if (!parsed.Installed) return tr ? "Kurulu değil" : "Not installed";
        // Ids other than Default, Unknown and null lose their first three characters, so "Alt4" is
        // shown as "Alternative 4".
        string method = parsed.Method switch
        {
            "Default" => tr ? "Varsayılan yöntem" : "Default method",
            "Unknown" or null => tr ? "OxPerf dışında değiştirilmiş" : "changed outside OxPerf",
            _ => (tr ? "Alternatif " : "Alternative ") + parsed.Method![3..]
        };
        // A null scope, as captured from an unrecognised command line, is shown as "?".
        string scope = parsed.Scope switch
        {
            DpiScope.Discord => tr ? "yalnızca Discord" : "Discord only",
            DpiScope.All => tr ? "tüm siteler" : "all sites",
            _ => "?"
        };
        string schedule = parsed.AutoStart == true
            ? (tr ? "Windows ile başlar" : "starts with Windows")
            : (tr ? "el ile başlar" : "starts manually");
        string run = parsed.Running ? (tr ? "çalışıyor" : "running") : (tr ? "durduruldu" : "stopped");
        return $"{method}, {scope}, {schedule}, {run}";
    }

    private static void EnsureNoConflict()
    {
        // Any running service from the scan blocks the start unless its name matches the managed
        // service, compared without regard to case.
        DpiServiceInfo? conflict = DpiServiceScanner.Scan()
            .FirstOrDefault(s => s.Running && !string.Equals(s.Name, ChangeKinds.DpiServicePath, StringComparison.OrdinalIgnoreCase));
        if (conflict is not null)
            throw new ChangeException($"Bu bilgisayarda başka bir GoodbyeDPI hizmeti çalışıyor ({conflict.Name}). İkisi aynı anda çalışamaz.");
        if (DpiServiceScanner.IsOtherDpiToolRunning())
            throw new ChangeException("zapret (winws.exe) çalışıyor. GoodbyeDPI ile aynı anda çalışamaz.");
    }

    private static void Validate(string path)
    {
        // The comparison is exact and case-sensitive, and uses the same name that EnsureNoConflict
        // skips.
        if (path != ChangeKinds.DpiServicePath)
            throw new ChangeException("Geçersiz GoodbyeDPI hedefi: " + path);
    }

    private static GoodbyeDpiState Parse(string state)
    {
        try { return GoodbyeDpiState.Parse(state); }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ChangeException("Geçersiz GoodbyeDPI durumu.", exception);
        }
    }
}
