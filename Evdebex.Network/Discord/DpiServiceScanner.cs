/*
 * Finds the DPI-bypass services installed on this machine. Scan walks the services registry for
 * entries whose image is goodbyedpi.exe, splits the image path into executable and arguments,
 * reads the start type, asks the service manager whether it runs and reads the DNS redirection
 * (--dns-addr, --dns-port) from the arguments. IsOtherDpiToolRunning looks for the process of
 * another bypass tool that runs without a service of this kind.
 */
using System.Diagnostics;
using System.ServiceProcess;

using Microsoft.Win32;

namespace Evdebex.Network.Discord;

/// <summary>Kurulu DPI atlatma hizmetlerini tarar.</summary>
public static class DpiServiceScanner
{
    /// <summary>Hizmet olarak kurulan DPI atlatma programları.</summary>
    private static readonly string[] ServiceExecutables = ["goodbyedpi.exe"];

    /// <summary>Hizmetsiz çalışan diğer araçların süreç adları (zapret).</summary>
    private static readonly string[] OtherToolProcesses = ["winws"];

    public static IReadOnlyList<DpiServiceInfo> Scan()
    {
        var found = new List<DpiServiceInfo>();
        using RegistryKey? services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services is null) return found;

        foreach (string name in services.GetSubKeyNames())
        {
            using RegistryKey? key = services.OpenSubKey(name);
            if (key?.GetValue("ImagePath") is not string imagePath) continue;

            (string executable, string? arguments) = SplitCommand(Environment.ExpandEnvironmentVariables(imagePath));
            if (!ServiceExecutables.Contains(Path.GetFileName(executable), StringComparer.OrdinalIgnoreCase)) continue;

            found.Add(new DpiServiceInfo(name, executable, arguments,
                key.GetValue("Start") is int start ? start : 3, IsRunning(name), DnsRedirectOf(arguments)));
        }

        return found;
    }

    public static bool IsOtherDpiToolRunning() =>
        OtherToolProcesses.Any(n =>
        {
            Process[] processes = Process.GetProcessesByName(n);
            foreach (Process p in processes) p.Dispose();
            return processes.Length > 0;
        });

    /// <summary>A service still starting counts as running.</summary>
    private static bool IsRunning(string name)
    {
        try
        {
            using var controller = new ServiceController(name);
            return controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
        }
        catch (InvalidOperationException)
        {
            // Silinmek üzere işaretlenmiş ya da sorgulanamayan hizmet.
            return false;
        }
    }

    /// <summary>
    /// A quoted image path ends at its closing quote; an unquoted one ends after ".exe".
    /// </summary>
    private static (string Executable, string? Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        int end = command.StartsWith('"')
            ? command.IndexOf('"', 1) + 1
            : command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is >= 0 and var exe ? exe + 4 : command.Length;
        if (end <= 0) end = command.Length;
        string arguments = command[end..].Trim();
        return (command[..end].Trim('"'), arguments.Length > 0 ? arguments : null);
    }

    /// <summary>"adres:port" from --dns-addr and --dns-port; null when DNS is not redirected.</summary>
    private static string? DnsRedirectOf(string? arguments)
    {
        string[] words = (arguments ?? string.Empty).Split([' ', '='], StringSplitOptions.RemoveEmptyEntries);
        string? ValueOf(string option) =>
            Array.IndexOf(words, option) is >= 0 and var i && i + 1 < words.Length ? words[i + 1] : null;

        string? address = ValueOf("--dns-addr");
        string? port = ValueOf("--dns-port");
        return address is null ? null : port is null ? address : address + ":" + port;
    }
}
