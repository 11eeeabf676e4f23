/*
 * Wraps a DpiMethod as a selectable chip whose localized texts are looked up on every read, so
 * they follow the current language. Setting IsSelected to true hands this item to the callback
 * given at construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.SystemOps.Discord;

namespace Evdebex.App.ViewModels;

/// <summary>One selectable DPI-bypass method chip.</summary>
public sealed partial class DpiMethodItem : ObservableObject
{
    private readonly Action<DpiMethodItem> _onSelected;

    public DpiMethodItem(DpiMethod method, Action<DpiMethodItem> onSelected)
    {
        this._onSelected = onSelected;
        Method = method;
    }

    public DpiMethod Method { get; }

    public string ShortTitle => Loc.Instance[Method.TitleKey + "_Short"];
    public string Title => Loc.Instance[Method.TitleKey];
    public string Description => Loc.Instance[Method.DescriptionKey];

    /// <summary>Re-evaluate every localized text on a language switch.</summary>
    public void RefreshTexts() => OnPropertyChanged(string.Empty);

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only selection invokes the callback. Clearing IsSelected reports nothing, so the owner
        // must deselect the other chips itself.
        if (value)
        {
            this._onSelected(this);
        }
    }

    public override string ToString() => Title;
}
