/*
 * A small text log shared by the app and the helper. Each line carries the time, the level and
 * the process id; the file is dated, under the logs folder of the data root. Writing never throws:
 * a log that can't be written must not break the work that wanted to log.
 */
using System.Globalization;

namespace Evdebex.Core.Diagnostics;

/// <summary>Günlük dosyasına satır yazar; iş parçacıklarından ve ajan sürecinden çağrılabilir.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Today's log file.</summary>
    public static string CurrentFile => Path.Combine(
        EvdebexPaths.DataRoot, "logs",
        "evdebex-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        string line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.ProcessId}) {message}");
        if (exception is not null)
        {
            line += Environment.NewLine + "    " + exception;
        }

        try
        {
            lock (Gate)
            {
                string file = CurrentFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Shared access lets the app and the helper append to the same day's file.
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(line);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The log is best effort.
        }
    }
}
