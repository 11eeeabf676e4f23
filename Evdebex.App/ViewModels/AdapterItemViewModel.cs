/*
 * Wraps one network adapter as a selectable list row. Its display text comes from the wrapped info
 * plus a localized wired or wireless label, and setting IsSelected to true reports the row to an
 * optional callback supplied by the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.Network.Adapters;

namespace Evdebex.App.ViewModels;

/// <summary>
/// Tek bir arayüz noktasının satır görünümü. Seçimi dışarıya pazarlıksız bildirir:
/// bir satır seçildiğinde menüdeki öteki seçimler temizlenir ki kaza kapsamı bir
/// arayüz, bir preset ya da "hepsi" arasında sarkmasın diye.
/// </summary>
public sealed partial class AdapterItemViewModel : ObservableObject
{
    private readonly Action<AdapterItemViewModel>? onSelected;

    public AdapterItemViewModel(NetworkAdapterInfo info,Action<AdapterItemViewModel>? onSelected = null)
    {
        this.onSelected=onSelected;
        Info=info;
    }

    /// <summary>Arayüz — hem düzenlerken saklanan değerin hem de butonun yolladığının kendisi.</summary>
    public NetworkAdapterInfo Info { get; }

    public string Name => Info.Name;
    public string Kind => Loc.Instance[Info.IsWireless?"Net_Wireless":"Net_Wired"];

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Only a change to true calls the callback. Turning a row off reports nothing, and with no
    /// callback a selection affects only this row.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if(value){ onSelected?.Invoke(this); }
    }
}
