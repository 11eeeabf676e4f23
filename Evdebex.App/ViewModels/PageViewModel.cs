using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;

namespace Evdebex.App.ViewModels;

/// <summary>Base for the pages the navigation shell hosts.</summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>
    /// Only the key is stored, so the title follows the current language instead of the one active
    /// at construction.
    /// </summary>
    private readonly string _titleKey;

    protected PageViewModel(string key, string titleKey, string glyph)
    {
        _titleKey = titleKey;
        Key = key;
        Glyph = glyph;
    }

    public string Key { get; }

    public string Glyph { get; }

    /// <summary>
    /// Nothing is cached, so each read returns the current language, but bindings only re-read it
    /// after RefreshTexts raises the change.
    /// </summary>
    public string Title => Loc.Instance[_titleKey];

    /// <summary>Re-raises the localized texts when the language changes.</summary>
    public virtual void RefreshTexts() => OnPropertyChanged(nameof(Title));

    /// <summary>Called when the page becomes the selected one; derived pages refresh their data here.</summary>
    public virtual void OnActivated()
    {
    }

    public virtual void OnDeactivated()
    {
    }
}

/// <summary>A section whose final behavior is built in a later phase.</summary>
public sealed class PlaceholderPageViewModel : PageViewModel
{
    private readonly string _descriptionKey;
    private readonly string _phase;

    public PlaceholderPageViewModel(string key, string titleKey, string glyph, string descriptionKey, string phase)
        : base(key, titleKey, glyph)
    {
        _descriptionKey = descriptionKey;
        _phase = phase;
    }

    public string Description => Loc.Instance[_descriptionKey];

    /// <summary>
    /// The phase string is passed as a format argument and is not localized itself.
    /// </summary>
    public string PhaseText => Loc.Instance.Format("Placeholder_Phase", _phase);

    public override void RefreshTexts()
    {
        // The base call is kept so that Title is raised along with the placeholder's own texts.
        base.RefreshTexts();
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(PhaseText));
    }
}
