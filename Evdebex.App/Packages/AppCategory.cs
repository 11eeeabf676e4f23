/*
 * Names the categories of the apps page's catalogue. Every member gets a chip and an
 * "Apps_Cat_" key built from its name.
 */
namespace Evdebex.Packages;

public enum AppCategory
{
    BrowserPrivacy,
    Communication,
    Media,
    Gaming,
    Development,
    Utilities,
    Office
}
