/*
 * Runs winget without a window and collects its output. TryCreate only looks for the executable
 * (the app execution alias under the user's WindowsApps folder, then the PATH), so building the
 * page stays cheap and a machine without winget gets null. RunAsync keeps the raw output for
 * WingetTable, and hands each line winget prints, spinner frames left out, to the progress
 * callback as it arrives.
 */
using System.Diagnostics;
using System.Text;

namespace Evdebex.Packages;

/// <summary>Bir winget çalıştırmasının sonucu.</summary>
/// <remarks><see cref="LastMessage"/> is winget's last printed line, empty when it printed none.</remarks>
public sealed record WingetResult(int ExitCode, string Output, string LastMessage)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>Winget'i çalıştırır.</summary>
public sealed class WingetRunner
{
    private readonly string _path;

    private WingetRunner(string path) => _path = path;

    /// <summary>Winget bulunamazsa null.</summary>
    public static WingetRunner? TryCreate()
    {
        var folders = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps"),
        };
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        foreach (var folder in folders)
        {
            try
            {
                var candidate = Path.Combine(folder, "winget.exe");
                if (File.Exists(candidate)) return new WingetRunner(candidate);
            }
            catch (ArgumentException)
            {
                // A PATH entry with characters a path cannot hold is skipped.
            }
        }

        return null;
    }

    /// <summary>
    /// Komutu çalıştırır; her çıktı satırı <paramref name="progress"/>'e gider. Başlatılamazsa
    /// Win32Exception ya da InvalidOperationException.
    /// </summary>
    public async Task<WingetResult> RunAsync(WingetCommand command, IProgress<string>? progress = null)
    {
        var psi = new ProcessStartInfo(_path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in command.Arguments) psi.ArgumentList.Add(argument);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("winget başlatılamadı.");
        // Nothing is ever typed in; a prompt that slips through reads end of input.
        process.StandardInput.Close();

        var output = new StringBuilder();
        var line = new StringBuilder();
        var last = string.Empty;
        var buffer = new char[4096];
        int read;
        while ((read = await process.StandardOutput.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            output.Append(buffer, 0, read);
            for (var i = 0; i < read; i++)
            {
                // Winget redraws its spinner and progress bar with carriage returns, so both
                // line ends close a line.
                if (buffer[i] is '\r' or '\n') EndLine();
                else if (!char.IsControl(buffer[i])) line.Append(buffer[i]);
            }
        }

        EndLine();
        await process.WaitForExitAsync().ConfigureAwait(false);
        return new WingetResult(process.ExitCode, output.ToString(), last);

        void EndLine()
        {
            var text = line.ToString().Trim();
            line.Clear();
            if (text.Length == 0 || text.All(c => c is '-' or '\\' or '|' or '/')) return;
            last = text;
            progress?.Report(text);
        }
    }
}
