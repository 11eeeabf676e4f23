/*
 * Holds the main pages and the secondary pages, tracks the current one, and activates or
 * deactivates pages so only the current page of a visible window is active. Two selection
 * properties split Current across the two navigation lists, and every page refreshes its texts
 * when the language changes.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evdebex.App.ViewModels;

/// <summary>Üst düzey pencerenin gezgini: hangi düz bölmenin açık olduğu ve
/// ekler (Geçmiş, Ayarlar).</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private PageViewModel _current;

    public ShellViewModel(
        HomeViewModel home, PerformanceViewModel performance, MemoryViewModel memory,
        NetworkViewModel network, AppsViewModel apps, ToolsViewModel tools,
        SettingsViewModel settings, HistoryViewModel history)
    {
        Settings = settings;
        History = history;
        SecondaryPages = [history, settings];
        Pages = [home, performance, memory, network, apps, tools];
        // The window starts as not visible, so this first page is not activated until
        // SetWindowVisible(true).
        _current = Pages[0];

        Localization.Loc.Instance.LanguageChanged += (_, _) =>
        {
            // All pages refresh, including ones not currently shown.
            foreach (var p in Pages.Concat(SecondaryPages))
            {
                p.RefreshTexts();
            }
        };
    }

    public IReadOnlyList<PageViewModel> Pages { get; }
    public IReadOnlyList<PageViewModel> SecondaryPages { get; }
    public SettingsViewModel Settings { get; }
    public HistoryViewModel History { get; }

    /// <summary>Düz bölmeler arasındaki seçim
    /// (bkz. <see cref="OnCurrentChanged"/>).</summary>
    public PageViewModel? SelectedMain
    {
        // Returns null while a secondary page is current, so the main list shows no selection.
        get => Pages.Contains(Current) ? Current : null;
        // Null is ignored, so a list clearing its selection when the other list takes over does
        // not change Current.
        set { if (value is not null) Current = value; }
    }

    /// <summary>Ekler (Geçmiş, Ayarlar) arasındaki seçim.</summary>
    public PageViewModel? SelectedSecondary
    {
        get => SecondaryPages.Contains(Current) ? Current : null;
        set { if (value is not null) Current = value; }
    }

    /// <summary>Belirli bir bölüme yönlendirir.</summary>
    public void Navigate(string key)
    {
        // The first page with the key wins; an unknown key leaves the current page unchanged.
        var p = Pages.Concat(SecondaryPages).FirstOrDefault(p => p.Key == key);
        if (p is not null)
        {
            Current = p;
        }
    }

    /// <summary>Pencere görünürlüğü değiştiğinde çağrılır; görünmeyen
    /// pencerede açık ekran etkinleştirilmez.</summary>
    public void SetWindowVisible(bool visible)
    {
        if (_windowVisible == visible)
        {
            return;
        }

        _windowVisible = visible;
        if (visible)
        {
            Current.OnActivated();
        }
        else
        {
            Current.OnDeactivated();
        }
    }

    private bool _windowVisible;

    partial void OnCurrentChanging(PageViewModel value)
    {
        // Runs before Current is replaced, so Current here is still the outgoing page.
        if (_windowVisible)
        {
            Current.OnDeactivated();
        }
    }

    partial void OnCurrentChanged(PageViewModel value)
    {
        // Both selection properties depend on Current and have no notifications of their own.
        OnPropertyChanged(nameof(SelectedMain));
        OnPropertyChanged(nameof(SelectedSecondary));
        if (_windowVisible)
        {
            value.OnActivated();
        }
    }
}
