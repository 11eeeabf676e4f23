/*
 * Defines the row objects the apps lists show: suggested-app cards, installed or updatable winget
 * packages, and optional runtime components. The two selectable types get observable properties
 * through CommunityToolkit source generation. They call an owner-supplied callback whenever
 * IsSelected changes, so the owner can recount its selection. Display strings come from
 * Loc.Instance, and each RefreshTexts re-raises the localized properties after a culture change.
 * Packages that PackageRules marks as protected can be selected only in the updates list.
 */
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.Packages;

namespace Evdebex.App.ViewModels;

/// <summary>A selectable suggested-app card.</summary>
public sealed partial class AppEntryItem : ObservableObject
{
    /// <summary>
    /// Called on every IsSelected change, whether the user or code made it; the owner decides what
    /// to recompute.
    /// </summary>
    private readonly Action _onSelectionChanged;

    public AppEntryItem(string id, string name, string? version, AppCategory? category,
        Action onSelectionChanged)
    {
        _onSelectionChanged = onSelectionChanged;
        Id = id;
        Name = name;
        Version = version;
        Category = category;
    }

    public string Id { get; }
    public string Name { get; }
    public string? Version { get; }
    public AppCategory? Category { get; }

    /// <summary>Category pictogram (purely presentational).</summary>
    public string Glyph => AppsGlyphs.For(Category);

    /// <summary>Already-installed rows are informational only (never selectable / installable).</summary>
    public bool CanSelect => !IsInstalled;

    /// <summary>Localized category label when known, otherwise the package id followed by the
    /// version when one is available.</summary>
    public string Detail => Category is { } c
        ? Loc.Instance["Apps_Cat_" + c.ToString()]
        : string.IsNullOrEmpty(Version) ? Id : $"{Id}  ·  {Version}";

    /// <summary>Accessible identity = display name + package id, matching <see cref="InstalledItem.AutomationName"/>
    /// so the Installed / Up-to-date / Suggested lists speak one consistent form to assistive tech.</summary>
    public string AutomationName => $"{Name} ({Id})";

    /// <summary>Re-raises <see cref="Detail"/> after a culture switch rebuilds this list.</summary>
    public void RefreshTexts()
    {
        // Only Detail is localized here; Name, Id, Glyph and AutomationName do not depend on the
        // culture.
        OnPropertyChanged(nameof(Detail));
    }

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Because CanSelect is computed from IsInstalled, the change is raised for both. For example,
    /// setting IsInstalled to true notifies both properties, and CanSelect then reads false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSelect))] private bool _isInstalled;
    [ObservableProperty] private string? _resultText;
    [ObservableProperty] private bool _resultFailed;

    /// <summary>
    /// The generated setter calls this hook only when the value actually changes, so assigning the
    /// same value twice notifies the owner once.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}

/// <summary>A selectable installed-app card (wraps a real winget row).</summary>
public sealed partial class InstalledItem : ObservableObject
{
    /// <summary>
    /// Called on every IsSelected change, so the owner can update its selection state.
    /// </summary>
    private readonly Action _onSelectionChanged;

    public InstalledItem(WingetPackage package, Action onSelectionChanged, bool forUpdate = false)
    {
        _onSelectionChanged = onSelectionChanged;
        Package = package;
        // For example, a protected Id with forUpdate false gives IsProtected true and CanSelect
        // false; the same Id with forUpdate true stays checkable.
        IsProtected = PackageRules.IsProtected(package.Id);
        // Protected drivers are checkable ONLY in the explicit Updates selection (info+check);
        // they can never be bulk-removed.
        CanSelect = forUpdate || !PackageRules.IsProtected(package.Id);
    }

    public WingetPackage Package { get; }
    /// <summary>
    /// Falls back to the package id when the package name is null or empty.
    /// </summary>
    public string Name => !string.IsNullOrEmpty(Package.Name) ? Package.Name : Package.Id;
    public string Id => Package.Id;
    /// <summary>
    /// A null or empty Available version means no update is offered.
    /// </summary>
    public bool HasUpdate => !string.IsNullOrEmpty(Package.Available);
    /// <summary>True for allow-listed drivers/firmware — checkable only in the Updates selection
    /// (never bulk-checked, never removed).</summary>
    public bool IsProtected { get; }
    /// <summary>
    /// Fixed at construction and raises no change notification.
    /// </summary>
    public bool CanSelect { get; }

    /// <summary>
    /// When an update exists, the text combines the installed and the available version; Available
    /// is non-empty there because HasUpdate has already checked it.
    /// </summary>
    public string VersionText => HasUpdate
        ? Loc.Instance.Format("Apps_VersionUpdate", Package.Version, Package.Available!)
        : Package.Version;

    /// <summary>Accessible identity = display name + package id, so screen readers announce what the
    /// checkbox/row is, not just a bare identifier.</summary>
    public string AutomationName => $"{Name} ({Id})";

    /// <summary>Re-raises version text after a culture switch rebuilds this list.</summary>
    public void RefreshTexts() => OnPropertyChanged(nameof(VersionText));

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string? _resultText;
    [ObservableProperty] private bool _resultFailed;

    /// <summary>
    /// Same owner callback as on suggested cards, raised only on real value changes.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}

/// <summary>One optional runtime component, with its install command.</summary>
public sealed class ComponentItem
{
    /// <summary>
    /// The owner supplies the install command, so this item only exposes it and runs no install
    /// logic itself.
    /// </summary>
    public ComponentItem(RuntimeComponent component, ICommand install)
    {
        Component = component;
        InstallCommand = install;
    }

    /// <summary>
    /// Not observable: Name, Installed and StatusText read Component whenever a binding reads them,
    /// and no change is ever raised.
    /// </summary>
    public RuntimeComponent Component { get; }
    public string Name => Component.Name;
    public bool Installed => Component.Installed;
    /// <summary>
    /// An installed component with no known version shows "?" in place of the version.
    /// </summary>
    public string StatusText => Installed
        ? Loc.Instance.Format("Apps_Comp_Installed", Component.Version ?? "?")
        : Loc.Instance["Apps_Comp_Missing"];

    /// <summary>Presentational status marker.</summary>
    public string Glyph => Installed ? "\uE73E" : "\uE7BA";

    public ICommand InstallCommand { get; }
}
