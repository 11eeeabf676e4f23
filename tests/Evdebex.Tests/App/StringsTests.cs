/*
 * Every key the code uses, written as a literal or built from an enum name or a catalogue entry,
 * must stand in both Strings.resx (Turkish) and Strings.en.resx (English): a missing one shows as
 * [key] on screen.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Evdebex.App.ViewModels;
using Evdebex.Backup;
using Evdebex.Core.Changes;
using Evdebex.Core.Memory;
using Evdebex.Core.Repair;
using Evdebex.Network.Diagnostics;
using Evdebex.Network.Discord;
using Evdebex.Network.Dns;
using Evdebex.Optimization.Catalog;
using Evdebex.Packages;
using Evdebex.SystemOps.Discord;
using Evdebex.SystemOps.Startup;
using Evdebex.Updates;

namespace Evdebex.Tests.App;

/// <summary>
/// Collects every key the code can ask for, from source scans and from enums and catalogues. It
/// then checks each resx file for all of them.
/// </summary>
public class StringsTests
{
    /// <summary>
    /// Root is found once, by walking up from the test binary folder until a folder holds
    /// Evdebex.sln.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string Localization = Path.Combine(Root, "Evdebex.App", "Localization");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Evdebex.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// A resx key is the name attribute of each data element. The translated values are not read.
    /// </summary>
    private static HashSet<string> Keys(string file) =>
        XDocument.Load(Path.Combine(Localization, file)).Root!.Elements("data")
            .Select(d => (string)d.Attribute("name")!).ToHashSet();

    /// <summary>
    /// For example, Names&lt;RiskLevel&gt;("Risk_") yields "Risk_" followed by each member name.
    /// PerformanceTab also uses the suffix, giving "PerfTab_&lt;name&gt;_Hint".
    /// </summary>
    private static IEnumerable<string> Names<T>(string prefix, string suffix = "") where T : struct, Enum =>
        Enum.GetNames<T>().Select(n => prefix + n + suffix);

    private static IEnumerable<string> LiteralKeys()
    {
        // A key literal is a quoted string that starts with an upper-case letter, holds an
        // underscore and ends in a letter or digit. "Foo_Bar" matches. "Settings" does not,
        // because it has no underscore. "A_" does not, because it ends in the underscore.
        var key = new Regex("\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]*[A-Za-z0-9])\"");
        // In XAML, keys are taken from markup of the form {loc:Tr Key}.
        var tr = new Regex(@"\{loc:Tr ([A-Za-z0-9_]+)\}");
        // Any whole literal handed to Loc, with or without an underscore, in every folder.
        var loc = new Regex(@"Loc\.Instance(?:\[|\.Format\()\s*""([^""]+)""\s*[\],)]");
        // The underscore pattern runs only on .cs files in these three project folders. C# in
        // other projects contributes keys only through the Loc pattern.
        var keyFolders = new[] { "Evdebex.App", "Evdebex.Optimization", "Evdebex.Network" };
        foreach (var folder in Directory.EnumerateDirectories(Root, "Evdebex.*").Select(Path.GetFileName))
        {
            // The bin and obj prefixes end in a separator, so build output copies are skipped. A
            // file in a folder whose name merely begins with "bin" is still scanned.
            var output = new[] { "bin", "obj" }.Select(d => Path.Combine(Root, folder!, d) + Path.DirectorySeparatorChar).ToList();
            foreach (var file in Directory.EnumerateFiles(Path.Combine(Root, folder!), "*.*", SearchOption.AllDirectories)
                         .Where(f => !output.Any(o => f.StartsWith(o, StringComparison.Ordinal))))
            {
                var text = File.ReadAllText(file);
                // A .cs file in a key folder uses the key pattern and a .xaml file uses the Loc:Tr
                // pattern. Any other file gets null, so only the Loc pattern below runs on it.
                var found = file.EndsWith(".cs", StringComparison.Ordinal) ? (keyFolders.Contains(folder) ? key.Matches(text) : null)
                    : file.EndsWith(".xaml", StringComparison.Ordinal) ? tr.Matches(text) : null;
                foreach (Match m in found ?? Enumerable.Empty<Match>()) yield return m.Groups[1].Value;
                foreach (Match m in loc.Matches(text)) yield return m.Groups[1].Value;
            }
        }
    }

    private static IEnumerable<string> BuiltKeys()
    {
        var areas = MemoryAreaInfo.ExecutionOrder.Select(a => a.ToString()).ToList();
        // These keys are composed at run time, so no literal scan can find them. Each RepairKind
        // member gives five keys, one per prefix. RepairVerdict gives Rep_V_ keys and also
        // Rep_E_Dism_ and Rep_E_Sfc_ keys.
        return Names<OperationStatus>("Status_")
            .Concat(Names<UpdateFailure>("Upd_Fail_"))
            .Concat(new[] { "Rep_Cmd_", "Rep_Desc_", "Rep_Dur_", "Rep_Info_", "Rep_Name_" }.SelectMany(p => Names<RepairKind>(p)))
            .Concat(Names<RepairVerdict>("Rep_V_"))
            .Concat(new[] { "Dism", "Sfc" }.SelectMany(t => Names<RepairVerdict>($"Rep_E_{t}_")))
            .Concat(new[] { "Rep_E_Failed", "Rep_E_Cancelled", "Rep_V_Failed", "Rep_V_Cancelled", "Upd_Target_version", "MemArea_summary" })
            .Concat(Names<RestorePointOutcome>("Rep_RestorePoint_"))
            .Concat(Names<DiscordCheckStatus>("Dpi_Check_"))
            .Concat(Names<AppCategory>("Apps_Cat_"))
            .Concat(Names<RiskLevel>("Risk_"))
            .Concat(Names<ActionState>("ActionState_"))
            .Concat(Names<StartupLocation>("StartupLoc_"))
            .Concat(Names<PerformanceTab>("PerfTab_", "_Hint"))
            .Concat(Names<DiagnosticStep>("DiagStep_"))
            .Concat(Names<DiagnosticStatus>("DiagStatus_"))
            .Concat(new[] { "Healthy", "Warning", "Unhealthy", "Unknown" }.Select(h => "DiskHealth_" + h))
            .Concat(areas.SelectMany(a => new[] { "MemArea_" + a, "MemAreaDesc_" + a }))
            .Concat(PerformanceCatalog.All.SelectMany(a => new[] { a.TitleKey, a.DescriptionKey, a.SideEffectsKey }))
            .Concat(GoodbyeDpiMethods.All.SelectMany(m => new[] { m.TitleKey, m.TitleKey + "_Short", m.DescriptionKey }))
            .Concat(PackageCatalog.Presets.SelectMany(p => new[] { "Apps_Preset_" + p.Key, "Apps_Preset_" + p.Key + "_Desc" }))
            .Concat(DnsPresets.All.Select(p => p.DescriptionKey));
    }

    [Theory]
    [InlineData("Strings.resx")]
    [InlineData("Strings.en.resx")]
    public void Every_key_the_code_uses_is_in_the_file(string file)
    {
        var keys = Keys(file);
        // The keys are merged, deduplicated and sorted, so a failure lists every missing key at
        // once in order. Each resx file is its own case, so a key missing from one language fails
        // only that file.
        var missing = LiteralKeys().Concat(BuiltKeys()).Distinct().Where(k => !keys.Contains(k)).Order().ToList();
        Assert.Empty(missing);
    }
}
