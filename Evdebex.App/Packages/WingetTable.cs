/*
 * Reads the fixed-width tables that winget prints for search, list and upgrade into package
 * rows. Winget localizes the column titles, so columns are found by position: each title in the
 * line above the dash line starts a column, and the order is always name, id, version, then
 * either the available version and the source (five columns), search's match and source columns,
 * or the source alone. Spinner text that winget writes with carriage returns before the table is
 * dropped, as a console would overwrite it.
 */
namespace Evdebex.Packages;

/// <summary>Winget tablosunun bir satırı.</summary>
public sealed record WingetPackage(string Id, string Name, string Version, string? Available);

public static class WingetTable
{
    /// <summary>Name, Id, Version, Available, Source: the upgrade table and a list with updates.</summary>
    private const int ColumnsWithAvailable = 5;

    /// <summary>Çıktıdaki her tablonun satırlarını okur; tablo yoksa boş liste.</summary>
    public static IReadOnlyList<WingetPackage> Parse(string output)
    {
        // Only what follows the last carriage return of a line stays on a console.
        var lines = output.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Select(l => l[(l.LastIndexOf('\r') + 1)..])
            .ToList();

        var packages = new List<WingetPackage>();
        int[]? starts = null;
        for (var i = 1; i < lines.Count; i++)
        {
            var line = lines[i];
            if (IsRule(line))
            {
                starts = ColumnStarts(lines[i - 1]);
                // A table needs at least name, id and version.
                if (starts.Length < 3) starts = null;
                continue;
            }

            if (starts is null) continue;
            if (line.Trim().Length == 0 || !FitsColumns(line, starts))
            {
                // A blank line or the footer ("3 upgrades available.") ends the table.
                starts = null;
                continue;
            }

            var id = Cell(line, starts, 1);
            if (id.Length == 0 || id.Contains(' ')) continue;
            // Search's match column ("Tag: code") stands there too, and always holds a space.
            var available = starts.Length >= ColumnsWithAvailable ? Cell(line, starts, 3) : string.Empty;
            packages.Add(new WingetPackage(id, Cell(line, starts, 0), Cell(line, starts, 2),
                available.Length == 0 || available.Contains(' ') ? null : available));
        }

        return packages;
    }

    /// <summary>The dash line under the titles.</summary>
    private static bool IsRule(string line)
    {
        var trimmed = line.Trim();
        return trimmed.Length >= 3 && trimmed.All(c => c == '-');
    }

    /// <summary>Every title start: a non-space character after a space or at the line start.</summary>
    private static int[] ColumnStarts(string header) =>
        Enumerable.Range(0, header.Length)
            .Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' '))
            .ToArray();

    /// <summary>A row has a space before every column start that it reaches.</summary>
    private static bool FitsColumns(string line, int[] starts) =>
        starts.Skip(1).All(s => s > line.Length || line[s - 1] == ' ');

    private static string Cell(string line, int[] starts, int column)
    {
        if (column >= starts.Length || starts[column] >= line.Length) return string.Empty;
        var end = column + 1 < starts.Length ? Math.Min(starts[column + 1], line.Length) : line.Length;
        return line[starts[column]..end].Trim();
    }
}
