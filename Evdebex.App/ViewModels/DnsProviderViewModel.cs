/*
 * Wraps an optional DNS preset for display, where a null preset stands for the automatic resolver
 * and falls back to a fixed id and localized texts. Latency, fastest and current flags are set
 * from outside, and changing the current flag also notifies CanApply.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.Network.Dns;

namespace Evdebex.App.ViewModels;

/// <summary>Vista enriquecida de un resolvedor DNS para la interfaz.</summary>
public sealed partial class DnsProviderViewModel : ObservableObject
{
    public const string AutomaticId = "Automatic";

    public DnsProviderViewModel(DnsPreset? preset) => Preset = preset;

    public DnsPreset? Preset { get; }

    /// <summary>
    /// Every automatic entry shares this constant id, because it has no preset to supply one.
    /// </summary>
    public string Id => Preset?.Id ?? AutomaticId;

    public bool IsAutomatic => Preset is null;

    public string Name => Preset?.Name ?? Loc.Instance["Dns_Automatic"];

    public string Description => Loc.Instance[Preset?.DescriptionKey ?? "Dns_Automatic_Desc"];

    /// <summary>
    /// IPv4 addresses fill the first line and IPv6 the second, each joined with a middle-dot
    /// separator.
    /// </summary>
    public string AddressesText => Preset is null
        ? Loc.Instance["Dns_Automatic_Addresses"]
        : string.Join("  ·  ", Preset.IPv4) + Environment.NewLine + string.Join("  ·  ", Preset.IPv6);

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanApply))]
    private bool _isCurrent;

    [ObservableProperty] private string? _latencyText;
    [ObservableProperty] private bool _isFastest;

    /// <summary>El resolvedor en uso no se puede volver a aplicar (no tiene sentido).</summary>
    public bool CanApply => !IsCurrent;

    /// <summary>
    /// Tells bindings to read the localized texts from Loc.Instance again; Id and the observable
    /// fields raise no notification here.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(AddressesText));
    }
}
