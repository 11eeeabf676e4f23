/*
 * The snapshot of one service's start mode as the change journal stores it, and the "service"
 * change handler that reads and writes it through Scm. A service that is not installed captures
 * as not existing; applying such a state leaves the machine alone, since a missing service is
 * not created and an installed one is not deleted.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Services;

public sealed record ServiceStartState
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public bool Exists { get; init; }
    public ServiceStartMode? Start { get; init; }

    public static ServiceStartState Of(ServiceStartMode mode) => new() { Exists = true, Start = mode };

    /// <summary>
    /// Throws FormatException when the JSON is the literal null; malformed JSON surfaces as
    /// JsonException from the serializer.
    /// </summary>
    public static ServiceStartState Parse(string json) =>
        JsonSerializer.Deserialize<ServiceStartState>(json, Options) ??
        throw new FormatException("Boş hizmet durumu.");

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>The start mode in the UI language: Turkish for a Turkish UI, English otherwise.</summary>
    internal static string Text(ServiceStartMode? mode)
    {
        bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        return mode switch
        {
            ServiceStartMode.Boot => tr ? "önyüklemede başlar" : "boot start",
            ServiceStartMode.System => tr ? "sistemle başlar" : "system start",
            ServiceStartMode.Automatic => tr ? "otomatik" : "automatic",
            ServiceStartMode.AutomaticDelayed => tr ? "otomatik (gecikmeli)" : "automatic (delayed)",
            ServiceStartMode.Manual => tr ? "el ile" : "manual",
            ServiceStartMode.Disabled => tr ? "devre dışı" : "disabled",
            _ => "?"
        };
    }

    internal static string NotInstalledText() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "Hizmet kurulu değil" : "Service not installed";
}

public sealed class ServiceStartHandler : IChangeHandler
{
    public string Kind => ChangeKinds.ServiceStartup;

    public string Capture(string path)
    {
        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect);
        using Scm.Handle? service = Scm.OpenService(manager, path, Scm.ServiceQueryConfig);
        return service is null
            ? new ServiceStartState { Exists = false }.ToJson()
            : ServiceStartState.Of(Scm.GetStartMode(service, path)).ToJson();
    }

    public void Apply(string path, string state)
    {
        ServiceStartState desired = Parse(state);
        if (!desired.Exists) return;
        using Scm.Handle manager = Scm.OpenManager(Scm.ScManagerConnect);
        using Scm.Handle service = Scm.OpenService(manager, path, Scm.ServiceQueryConfig | Scm.ServiceChangeConfig)
            ?? throw new ChangeException("Hizmet bulunamadı: " + path);
        Scm.SetStartMode(service, path, desired.Start ?? throw new ChangeException("Hizmet başlangıç türü belirtilmedi."));
    }

    /// <summary>Any two missing services count as equal; otherwise record equality.</summary>
    public bool StatesEqual(string a, string b) =>
        (!Parse(a).Exists && !Parse(b).Exists) || Parse(a) == Parse(b);

    public string Describe(string state)
    {
        ServiceStartState parsed = Parse(state);
        return parsed.Exists ? ServiceStartState.Text(parsed.Start) : ServiceStartState.NotInstalledText();
    }

    private static ServiceStartState Parse(string state)
    {
        try { return ServiceStartState.Parse(state); }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ChangeException("Geçersiz hizmet durumu.", exception);
        }
    }
}
