/*
 * Tests for WingetTable.Parse on search, list and upgrade output written here the way winget
 * prints it: spinner frames before the table, localized titles, a truncated name, a footer.
 */
using Evdebex.Packages;

namespace Evdebex.Tests.App.Packages;

public sealed class WingetTableTests
{
    /// <summary>Pads each column to its widest cell plus one space, as winget does.</summary>
    private static string Table(string[] titles, params string[][] rows)
    {
        // Each column's width is its longest cell, including the title, plus one. For example, the
        // truncated 37-character name sets the search table's first column to 38.
        var widths = titles.Select((_, c) => rows.Append(titles).Max(r => r[c].Length) + 1).ToArray();
        // Trailing spaces are trimmed. The last column is therefore unpadded, and an empty final
        // cell, such as the driver row's source, disappears from its line.
        string Line(string[] cells) => string.Concat(cells.Select((cell, c) => cell.PadRight(widths[c]))).TrimEnd();
        // The spinner frames end in bare carriage returns, so they share one raw line with the
        // titles. The dash rule is as long as all widths together.
        return "\r   - \r   \\ \r" + Line(titles) + "\r\n" + new string('-', widths.Sum()) + "\r\n"
               + string.Join("\r\n", rows.Select(Line)) + "\r\n";
    }

    [Fact]
    public void Parse_reads_search_list_and_upgrade_tables()
    {
        // These titles are localized, the match column has a filled and an empty cell, and one
        // name ends in an ellipsis. Only id, name and version are kept, and Available stays null.
        var search = Table(["Ad", "Kimlik", "Sürüm", "Eşleşme", "Kaynak"],
            ["Visual Studio Code", "Microsoft.VisualStudioCode", "1.96.0", "Moniker: vscode", "winget"],
            ["Microsoft Visual C++ 2015-2022 Redis…", "Microsoft.VCRedist.2015+.x64", "14.42.34433.0", "", "winget"]);
        Assert.Equal(
            [new WingetPackage("Microsoft.VisualStudioCode", "Visual Studio Code", "1.96.0", null),
             new WingetPackage("Microsoft.VCRedist.2015+.x64", "Microsoft Visual C++ 2015-2022 Redis…", "14.42.34433.0", null)],
            WingetTable.Parse(search));

        // The driver row ends without its source cell after trimming, yet it must still parse with
        // its full ARP id.
        var list = Table(["Name", "Id", "Version", "Source"],
            ["Steam", "Valve.Steam", "2.10.91.91", "winget"],
            ["NVIDIA Graphics Driver 566.36", @"ARP\Machine\X64\{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}_Display.Driver", "566.36", ""]);
        Assert.Equal(["Valve.Steam", @"ARP\Machine\X64\{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}_Display.Driver"],
            WingetTable.Parse(list).Select(p => p.Id));
        Assert.All(WingetTable.Parse(list), p => Assert.Null(p.Available));

        // The footer line after the rows must not be read as a package. The fourth column fills
        // Available.
        var upgrade = Table(["Name", "Id", "Version", "Available", "Source"],
            ["Git", "Git.Git", "2.45.0", "2.47.1", "winget"],
            ["7-Zip 24.08 (x64)", "7zip.7zip", "24.08", "24.09", "winget"]) + "2 upgrades available.\r\n";
        Assert.Equal(
            [new WingetPackage("Git.Git", "Git", "2.45.0", "2.47.1"), new WingetPackage("7zip.7zip", "7-Zip 24.08 (x64)", "24.08", "24.09")],
            WingetTable.Parse(upgrade));

        // Output with spinner frames and a message but no table gives no packages.
        Assert.Empty(WingetTable.Parse("\r   - \rNo package found matching input criteria.\r\n"));
    }
}
