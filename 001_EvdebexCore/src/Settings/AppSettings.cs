/*
 * Theme, language and accent choices, where each enum's first member is its default.
 */
namespace Evdebex.Core.Settings;

public enum ThemeMode
{
    Dark,
    Light,
}

public enum AppLanguage
{
    Turkish,
    English,
}

public enum AccentPreset
{
    Turquoise,
    Blue,
    Violet,
    Green,
}
