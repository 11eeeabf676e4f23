/*
 * Runs WMI's SystemRestore.CreateRestorePoint on a thread-pool thread and turns the outcome into a
 * RestorePointResult of Created, Skipped or Failed. Create reads the highest existing sequence
 * number through LatestSequence, invokes the method, and on a zero status reads the highest
 * sequence again, so only a rise counts as a new point. Explain maps non-zero statuses to
 * user-facing messages. WMI, COM and access exceptions become Failed results instead of
 * propagating.
 */
using System.Globalization;
using System.Management;
using Evdebex.Core.Changes;

namespace Evdebex.Agent;

/// <summary>
/// Writes a System Restore point before the real changes run, through WMI's
/// <c>SystemRestore.CreateRestorePoint</c>.
///
/// A non-zero return status is a failure. A zero status that leaves no new point behind is reported as
/// skipped rather than as a failure. <see cref="LatestSequence"/> is read before and after the
/// call to tell the two apart, because Windows limits how often restore points can be made.
/// </summary>
public static class RestorePointCreator
{
    // MODIFY_SETTINGS / BEGIN_SYSTEM_CHANGE, from srclient.h.
    private const uint ModifySettings = 12;
    private const uint BeginSystemChange = 100;

    /// <param name="description">Shown in Windows' own restore list.</param>
    public static Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken)
        => Task.Run(() => Create(description), cancellationToken);

    private static RestorePointResult Create(string description)
    {
        long? before;
        try
        {
            // This read sits inside the try, so a WMI error while listing existing points also
            // becomes a Failed result rather than an exception.
            before = LatestSequence();
            using var root = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var inParameters = root.GetMethodParameters("CreateRestorePoint");
            inParameters["Description"] = description;
            inParameters["RestorePointType"] = ModifySettings;
            inParameters["EventType"] = BeginSystemChange;

            // A zero status does not prove that a point was made; the sequence number is compared
            // afterwards to decide.
            using var result = root.InvokeMethod("CreateRestorePoint", inParameters, null);
            // ReturnValue arrives as a boxed WMI value, and Convert turns it into a uint whatever
            // integral type it is boxed as.
            uint status = System.Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
            if (status != 0)
            {
                return new RestorePointResult(RestorePointOutcome.Failed, null, Explain(status));
            }
            long? after = LatestSequence();
            // Example: before 7 and after 8 gives Created with 8, while before 7 and after 7 falls
            // through to Skipped. With before null, meaning there were no points, any point
            // found afterwards counts as Created.
            if (after is { } created && (before is null || created > before))
            {
                return new RestorePointResult(RestorePointOutcome.Created, created, Message: null);
            }
            // Skipped carries the previous highest sequence, which is null when the machine had
            // no restore points.
            return new RestorePointResult(
                RestorePointOutcome.Skipped,
                before,
                "Windows yeni nokta oluşturmadı. Büyük olasılıkla son 24 saat içinde zaten bir geri yükleme noktası var (Windows sınırı)."            );
        }
        catch (Exception exception) when (
            exception is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // The exception message is appended to the user text. Exception types outside this
            // filter fault the returned task instead.
            return new RestorePointResult(RestorePointOutcome.Failed, null, "Geri yükleme noktası oluşturulamadı: " + exception.Message);
        }
    }

    /// <summary>
    /// The highest restore point sequence number currently on the machine, or <c>null</c> when there
    /// are none.
    ///
    /// Every WMI object is disposed as soon as it has been read.
    /// </summary>
    private static long? LatestSequence()
    {
        using var searcher = new ManagementObjectSearcher(@"\\.\root\default", "SELECT SequenceNumber FROM SystemRestore");
        using var points = searcher.Get();
        long? highest = null;
        foreach (ManagementBaseObject point in points)
        {
            using (point)
            {
                long sequence = System.Convert.ToInt64(point["SequenceNumber"], CultureInfo.InvariantCulture);
                // Keeps the running maximum: sequences 3, 9, 5 move highest from null to 3, then
                // 9, then stay at 9.
                highest = highest is { } current && sequence <= current ? current : sequence;
            }
        }
        return highest;
    }

    /// <summary>
    /// Codes without their own message still show the numeric status in the text.
    /// </summary>
    private static string Explain(uint code) => code switch
    {
        1058 => "Sistem Koruması (Sistem Geri Yükleme) bu bilgisayarda kapalı. OxPerf bunu sizin yerinize açmaz.",
        1460 => "Windows'un geri yükleme noktası zaman aşımına uğradı.",
        _ => $"Windows geri yükleme noktası oluşturmadı (kod {code}).",
    };
}
