/*
 * Pushes the user's appearance settings into the application resources that views read as dynamic
 * resources. Apply swaps the theme dictionary only when the theme mode changed, then always
 * rebuilds the accent brushes and font sizes, stores the animation flag and raises ThemeChanged so
 * code-driven visuals can redraw. Palette maps an accent preset to one base colour, and the
 * private helpers derive translucent, darkened and contrasting colours from it. Every brush is
 * frozen before it is stored.
 */
using System.Windows;
using System.Windows.Media;
using Evdebex.Core.Settings;
using ThemeMode = Evdebex.Core.Settings.ThemeMode;

namespace Evdebex.App.Services;

/// <summary>
/// Applies palette, theme, font scale and animation settings to the running application.
/// Settings, not hardcoded values: every view reacts to these dynamic resources.
/// </summary>
internal static class ThemeService
{
    private static readonly Uri DarkUri = new("pack://application:,,,/SynoNo;component/Themes/Dark.xaml");
    private static readonly Uri LightUri = new("pack://application:,,,/SynoNo;component/Themes/Light.xaml");
    /// <summary>
    /// Null until the first Apply, so the first call always loads a theme dictionary.
    /// </summary>
    private static ThemeMode? _appliedTheme;

    public static event EventHandler? ThemeChanged;

    public static bool AnimationsEnabled { get; private set; } = true;

    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// Any preset not listed here falls back to the last colour.
    /// </summary>
    public static Color Palette(AccentPreset preset) => preset switch
    {
        AccentPreset.Blue => Rgb(59, 130, 246),
        AccentPreset.Violet => Rgb(139, 108, 255),
        AccentPreset.Green => Rgb(34, 197, 139),
        _ => Rgb(34, 199, 232),
    };

    public static void Apply(AppSettings settings)
    {
        var res = Application.Current.Resources;

        if (_appliedTheme != settings.Theme)
        {
            // Slot 0 must already exist and hold the theme dictionary. Replacing it in place,
            // rather than adding a dictionary, leaves the other merged dictionaries and their
            // order untouched.
            res.MergedDictionaries[0] = new ResourceDictionary
            {
                Source = settings.Theme == ThemeMode.Light ? LightUri : DarkUri,
            };
            _appliedTheme = settings.Theme;
        }

        IsDark = settings.Theme == ThemeMode.Dark;

        var palette = Palette(settings.Accent);
        res["AccentBrush"] = Frozen(new SolidColorBrush(palette));
        // Alpha 48 of 255 (about 19% opacity) turns the accent into a soft tint.
        res["AccentSoftBrush"] = Frozen(new SolidColorBrush(Color.FromArgb(48, palette.R, palette.G, palette.B)));
        // Worked example: the default colour (34,199,232) has luminance 0.65, so it gets the
        // near-black text; Blue (59,130,246) has 0.48, so it gets white.
        res["TextOnAccentBrush"] = Frozen(new SolidColorBrush(Luminance(palette) > 0.5 ? Rgb(4, 18, 28) : Colors.White));
        ApplyBrandBrushes(res, palette, IsDark);

        var scale = settings.FontScale;
        // Sizes are stored as doubles for FontSize. For example, scale 1.25 gives body 17.5 and
        // title 30.
        res["FontSizeSmall"] = Math.Round(12 * scale, 1);
        res["FontSizeBody"] = Math.Round(14 * scale, 1);
        res["FontSizeSubtitle"] = Math.Round(17 * scale, 1);
        res["FontSizeTitle"] = Math.Round(24 * scale, 1);

        AnimationsEnabled = settings.AnimationsEnabled;
        // Raised only after every resource is in place. The sender is null because the class is
        // static.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    // These brushes belong here rather than in the two XAML dictionaries because the accent
    // arrives at runtime: the sidebar's active row follows the user's accent preset, which no
    // static dictionary can know. On the light theme the accent text is darkened to stay readable.
    private static void ApplyBrandBrushes(ResourceDictionary res, Color accent, bool dark)
    {
        res["NavSelectedBrush"] = Frozen(new SolidColorBrush(WithAlpha(accent, dark ? (byte)30 : (byte)26)));
        res["AccentTextBrush"] = Frozen(new SolidColorBrush(dark ? accent : Darken(accent, 0.55)));
    }

    /// <summary>
    /// Each channel is multiplied and truncated, and the result is opaque. For example, 0.55 turns
    /// (34,199,232) into (18,109,127).
    /// </summary>
    private static Color Darken(Color c, double factor) => Color.FromRgb(
        (byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor));

    private static Color WithAlpha(Color c, byte a)
    {
        return Color.FromArgb(a, c.R, c.G, c.B);
    }

    private static Color Rgb(byte r, byte g, byte b)
    {
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// A weighted sum of the raw channels using the Rec. 709 coefficients, without gamma
    /// linearisation. The result runs from 0 for black to 1 for white.
    /// </summary>
    private static double Luminance(Color c)
    {
        return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
    }

    private static T Frozen<T>(T freezable)
        where T : Freezable
    {
        // Once frozen, a brush or pen can no longer be modified, so one stored instance can be
        // shared by every view that uses the resource.
        freezable.Freeze();

        return freezable;
    }
}
