/*
 * Wraps category filters and preset bundles as bindable items for the apps screen, with icon
 * characters per category. Titles and descriptions are looked up in Loc on every read, so the
 * owner calls RefreshTexts after a language change to make bindings fetch them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.Packages;
using System;
using System.Windows.Input;

namespace Evdebex.App.ViewModels
{
    /// <summary>
    /// One category chip.
    /// </summary>
    public sealed partial class CategoryFilter : ObservableObject
    {
        private readonly Action<CategoryFilter> _onSelected;

        public CategoryFilter(AppCategory? category, Action<CategoryFilter> onSelected)
        {
            _onSelected = onSelected;
            Category = category;
        }

        /// <summary>null is the "All" chip.</summary>
        public AppCategory? Category { get; }

        /// <summary>
        /// The key is built from the enum member's name, so Media reads "Apps_Cat_Media".
        /// </summary>
        public string Title => Category.HasValue ? Loc.Instance["Apps_Cat_" + Category.Value] : Loc.Instance["Apps_Cat_All"];

        [ObservableProperty]
        private bool _isSelected;

        partial void OnIsSelectedChanged(bool value)
        {
            // Only a change to selected reports to the owner; deselecting a chip stays silent.
            if (value) _onSelected(this);
        }

        /// <summary>
        /// Only Title depends on the language.
        /// </summary>
        public void RefreshTexts() => OnPropertyChanged(nameof(Title));
    }

    /// <summary>One preset card: title, blurb, glyph, count, and the Apply button.</summary>
    public sealed class PresetItem : ObservableObject
    {
        public PresetItem(CatalogPreset preset, ICommand apply)
        {
            Preset = preset;
            ApplyCommand = apply;
        }

        public CatalogPreset Preset { get; }

        public string Title => Loc.Instance["Apps_Preset_" + Preset.Key];
        public string Description => Loc.Instance["Apps_Preset_" + Preset.Key + "_Desc"];
        /// <summary>
        /// The count comes from the preset's id list, so three ids give the Apps_Preset_Count text
        /// with 3 filled in.
        /// </summary>
        public string CountText => Loc.Instance.Format("Apps_Preset_Count", Preset.Ids.Count);

        /// <summary>
        /// Unknown keys fall back to a shared default glyph; the three known keys reuse the glyphs
        /// of the matching categories in AppsGlyphs.
        /// </summary>
        public string Glyph => Preset.Key switch
        {
            "Gamer" => "\uE7FC",
            "Developer" => "\uE943",
            "Office" => "\uE8A5",
            _ => "\uE734",
        };

        public ICommand ApplyCommand { get; }

        /// <summary>
        /// An empty property name tells bindings that every property changed, so all texts are read
        /// again.
        /// </summary>
        public void RefreshTexts() => OnPropertyChanged(string.Empty);
    }

    /// <summary>Glyphs for the category chips and app rows.</summary>
    internal static class AppsGlyphs
    {
        /// <summary>
        /// Null, the "All" chip, and any category not listed get the default glyph.
        /// </summary>
        public static string For(AppCategory? category) => category switch
        {
            AppCategory.BrowserPrivacy => "\uE774",
            AppCategory.Communication => "\uE8BD",
            AppCategory.Media => "\uE8B2",
            AppCategory.Gaming => "\uE7FC",
            AppCategory.Development => "\uE943",
            AppCategory.Utilities => "\uE90F",
            AppCategory.Office => "\uE8A5",
            _ => "\uE71D",
        };
    }
}
