/*
 * Builds the argument lists of the winget runs the apps page makes: search, the installed list,
 * the upgradable list, and install, uninstall or upgrade of one exact id. Each argument is passed
 * on its own, never as one command line, and an id or query that could read as a switch or as
 * several words is refused before it gets here.
 */
using System.Text.RegularExpressions;

namespace Evdebex.Packages;

/// <summary>Tek bir winget çağrısının argümanları.</summary>
public sealed partial class WingetCommand
{
    /// <summary>
    /// Flags every run gets, so winget never stops to ask for a source agreement or any other
    /// answer the page cannot give.
    /// </summary>
    private static readonly string[] NonInteractive = ["--accept-source-agreements", "--disable-interactivity"];

    private WingetCommand(params string[] arguments) => Arguments = [.. arguments, .. NonInteractive];

    /// <summary>Sırasıyla winget'e verilecek argümanlar.</summary>
    public IReadOnlyList<string> Arguments { get; }

    public static WingetCommand Search(string query) =>
        PackageRules.IsValidQuery(query)
            ? new("search", "--query", query.Trim())
            : throw new ArgumentException($"Geçersiz arama: {query}", nameof(query));

    public static WingetCommand List() => new("list");

    /// <summary>Without an id, "upgrade" lists the packages that have an update.</summary>
    public static WingetCommand ListUpgrades() => new("upgrade");

    public static WingetCommand Install(string id) =>
        new("install", "--id", CheckId(id), "--exact", "--silent", "--accept-package-agreements");

    public static WingetCommand Uninstall(string id) =>
        new("uninstall", "--id", CheckId(id), "--exact", "--silent");

    public static WingetCommand Upgrade(string id) =>
        new("upgrade", "--id", CheckId(id), "--exact", "--silent", "--accept-package-agreements");

    public override string ToString() => "winget " + string.Join(' ', Arguments);

    /// <summary>
    /// A winget id: letters and digits first, then letters, digits and ". _ - +", with the
    /// "\ { }" of the ARP and MSIX ids that the installed list shows. No spaces, no leading dash,
    /// and no truncation mark.
    /// </summary>
    private static string CheckId(string id) =>
        id is not null && IdPattern().IsMatch(id)
            ? id
            : throw new ArgumentException($"Geçersiz paket kimliği: {id}", nameof(id));

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+\-\\{}]{0,254}$")]
    private static partial Regex IdPattern();
}
