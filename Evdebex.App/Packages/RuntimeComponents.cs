/*
 * Checks the runtimes that the catalogue's apps need: the Visual C++ 2015-2022 redistributables,
 * the .NET desktop runtimes and the WebView2 runtime. Each is read from the registry keys its
 * installer writes, and carries the winget id that installs it when it is missing.
 */
using Microsoft.Win32;

namespace Evdebex.Packages;

/// <summary>Bir çalışma zamanı bileşeni: kurulu mu, sürümü, onu kuran winget kimliği.</summary>
public sealed record RuntimeComponent(string Name, bool Installed, string? Version, string WingetId);

public static class RuntimeComponents
{
    /// <summary>The WebView2 runtime's client key under EdgeUpdate.</summary>
    private const string WebView2Client = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>Bileşenlerin durumunu kayıt defterinden okur.</summary>
    public static IReadOnlyList<RuntimeComponent> Check() =>
    [
        VcRedist("x64", RegistryView.Registry64),
        VcRedist("x86", RegistryView.Registry32),
        DesktopRuntime(8),
        DesktopRuntime(10),
        WebView2(),
    ];

    /// <summary>The redistributable writes Installed = 1 and a "v14.x" Version under its architecture.</summary>
    private static RuntimeComponent VcRedist(string arch, RegistryView view)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch);
        var installed = key?.GetValue("Installed") is int flag && flag == 1;
        var version = (key?.GetValue("Version") as string)?.TrimStart('v');
        return new RuntimeComponent($"Microsoft Visual C++ 2015-2022 ({arch})", installed, installed ? version : null,
            "Microsoft.VCRedist.2015+." + arch);
    }

    /// <summary>
    /// The .NET installer lists each desktop runtime version as a value name in the 32-bit view;
    /// the highest of the given major version is shown.
    /// </summary>
    private static RuntimeComponent DesktopRuntime(int major)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = hklm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
        var version = (key?.GetValueNames() ?? [])
            .Where(v => v.StartsWith(major + ".", StringComparison.Ordinal))
            .Select(v => (Text: v, Parsed: System.Version.TryParse(v.Split('-')[0], out var p) ? p : null))
            .Where(v => v.Parsed is not null)
            .OrderByDescending(v => v.Parsed)
            .Select(v => v.Text)
            .FirstOrDefault();
        return new RuntimeComponent($".NET Desktop Runtime {major} (x64)", version is not null, version,
            "Microsoft.DotNet.DesktopRuntime." + major);
    }

    /// <summary>A machine-wide install writes "pv" in the 32-bit view, a per-user one under HKCU.</summary>
    private static RuntimeComponent WebView2()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var machine = hklm.OpenSubKey(WebView2Client);
        using var user = Registry.CurrentUser.OpenSubKey(WebView2Client);
        var version = new[] { machine, user }
            .Select(k => k?.GetValue("pv") as string)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v) && v != "0.0.0.0");
        return new RuntimeComponent("Microsoft Edge WebView2", version is not null, version, "Microsoft.EdgeWebView2Runtime");
    }
}
