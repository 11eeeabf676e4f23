/*
 * Holds the current UI language and serves translated strings from the embedded Strings resources.
 * Loc is one shared instance. XAML reaches it through indexer bindings, usually created by
 * TrExtension, while code calls the indexer or Format. SetLanguage switches the culture and
 * updates the thread defaults. It then raises "Item[]" so indexer bindings re-read, and raises
 * LanguageChanged for code that builds text itself. A missing key shows as the key in brackets.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;
using Evdebex.Core.Settings;

namespace Evdebex.App.Localization;

/// <summary>
/// Translation store (tr + en).
/// Bindings read through the indexer; a language switch raises <c>PropertyChanged</c>
/// so every binding refreshes without restart.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private static readonly ResourceManager Resources = new(
        "Evdebex.App.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// Turkish is the starting language until SetLanguage switches it.
    /// </summary>
    private CultureInfo _culture = new("tr-TR");

    private Loc()
    {
    }

    public static Loc Instance { get; } = new();

    public CultureInfo Culture => _culture;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    /// <summary>Indexer entry used by XAML bindings: <c>{Binding [SomeKey], Source={x:Static …}}</c>.</summary>
    public string this[string key] => Resources.GetString(key, _culture) ?? $"[{key}]";

    public string Format(string key, params object[] args)
    {
        // The current culture is passed so that numbers in the arguments get that language's
        // separators.
        return string.Format(_culture, this[key], args);
    }

    public void SetLanguage(AppLanguage language)
    {
        // Any value other than English selects Turkish.
        var culture = new CultureInfo(language == AppLanguage.English ? "en-US" : "tr-TR");

        // Comparing culture names means a repeated call refreshes no bindings and raises no
        // events.
        if (culture.Name == _culture.Name)
        {
            return;
        }

        _culture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // "Item[]" is the property name WPF treats as a change to the indexer, so every indexer
        // binding re-reads its key.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>XAML shortcut: <c>{loc:Tr SelectedFiles}</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension(string key) : System.Windows.Markup.MarkupExtension
{
    public string Key { get; set; } = key;

    /// <summary>
    /// Wraps the key in a one-way binding to the Loc indexer, so text set this way updates on every
    /// language switch. Asking the binding for its own value yields the binding expression for the
    /// target property.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new System.Windows.Data.Binding($"[{Key}]")
        {
            Source = Loc.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
}
