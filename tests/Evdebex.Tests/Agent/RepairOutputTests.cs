/*
 * The repair runner's reading of tool output: the percentage on DISM's and SFC's progress lines,
 * DISM's final verdict, state, code and message, and the SFC summary from a CBS log excerpt.
 */
using Evdebex.Agent;
using Evdebex.Core.Repair;

namespace Evdebex.Tests.Agent;

/// <summary>
/// The runner's parsing methods are static, so these tests call them on literal tool output without
/// starting DISM or SFC.
/// </summary>
public sealed class RepairOutputTests
{
    /// <summary>
    /// DISM's bracketed bar, SFC's "N% complete" line and the Turkish form with the percent sign
    /// before the number all yield the number. The image version line has digits but no percent
    /// sign, so it must give null rather than a progress value.
    /// </summary>
    [Theory]
    [InlineData("[=====                      10.0%                          ]", 10.0)]
    [InlineData("[==========================100.0%==========================] ", 100.0)]
    [InlineData("Verification 45% complete.", 45.0)]
    [InlineData("Doğrulama %37 tamamlandı.", 37.0)]
    [InlineData("Image Version: 10.0.22631.2861", null)]
    public void Percent_is_read_from_progress_lines(string line, double? percent) =>
        Assert.Equal(percent, RepairRunner.ReadPercent(line));

    /// <summary>
    /// The verdict comes from the health sentence in the output, and it differs by kind for the
    /// same exit code 0. In the failure case, -2146498529 is 0x800f081f as a signed int. The
    /// message is the sentence after the "Error:" line, not the log-path line that ends the output.
    /// </summary>
    [Theory]
    [InlineData(RepairKind.DismCheckHealth, 0, "No component store corruption detected.|The operation completed successfully.",
        RepairState.Finished, RepairVerdict.Healthy, "The operation completed successfully.")]
    [InlineData(RepairKind.DismScanHealth, 0, "[===100.0%===]|The component store is repairable.|The operation completed successfully.",
        RepairState.Finished, RepairVerdict.CorruptionFound, "The operation completed successfully.")]
    [InlineData(RepairKind.DismRestoreHealth, 0, "The restore operation completed successfully.|The component store corruption was repaired.|The operation completed successfully.",
        RepairState.Finished, RepairVerdict.Repaired, "The operation completed successfully.")]
    [InlineData(RepairKind.DismRestoreHealth, -2146498529, "Error: 0x800f081f|The source files could not be found.|The DISM log file can be found at C:\\Windows\\Logs\\DISM\\dism.log",
        RepairState.Failed, RepairVerdict.Unknown, "The source files could not be found.")]
    public void Dism_output_gives_the_final_status(RepairKind kind, int exitCode, string output,
        RepairState state, RepairVerdict verdict, string message)
    {
        // The percent starts at 40 so the test can see whether Finish overwrote it.
        var running = new RepairStatus { Kind = kind, State = RepairState.Running, Percent = 40 };
        // Splitting on '|' turns each case into the list of output lines. DISM runs carry no SFC
        // summary, hence null.
        var status = RepairRunner.Finish(running, exitCode, output.Split('|'), null);
        Assert.Equal((state, verdict, exitCode, message), (status.State, status.Verdict, status.Code, status.WindowsMessage));
        // A finished run is forced to 100, while a failed one keeps the 40 it had reached.
        Assert.Equal(state == RepairState.Finished ? 100 : 40, status.Percent);
        // None of these DISM outputs asks for a restart.
        Assert.False(status.RebootRequired);
    }

    [Fact]
    public void Sfc_summary_is_read_from_the_cbs_log_of_the_run()
    {
        // The run starts at 10:00:00.400. The expected 7 lines are the seven [SR] lines stamped
        // 10:00:00 or later: the earlier cannot-repair line and the CBS session line are not
        // counted, and the two lines stamped within the start's own second are counted.
        string[] log =
        [
            "2025-03-01 09:59:58, Info                  CSI    00000001 [SR] Cannot repair member file [l:9]\"old.dll\" of x, hash mismatch",
            "2025-03-01 10:00:00, Info                  CSI    00000002 [SR] Verifying 100 components",
            "2025-03-01 10:00:00, Info                  CSI    00000003 [SR] Beginning Verify and Repair transaction",
            "2025-03-01 10:00:01, Info                  CBS    Session: 31000000_1 initialized",
            "2025-03-01 10:00:05, Info                  CSI    00000004 [SR] Repairing corrupted file [ml:520{260},l:36{18}]\"\\??\\C:\\Windows\\System32\"\\[l:20{10}]\"oleaut32.dll\" from store",
            "2025-03-01 10:00:06, Info                  CSI    00000005 [SR] Cannot repair member file [l:34{17}]\"Amd64\\CNBJ2530.DPB\" of prncacla.inf, hash mismatch",
            "2025-03-01 10:00:07, Info                  CSI    00000006 [SR] Something new happened",
            "2025-03-01 10:00:09, Info                  CSI    00000007 [SR] Verify complete",
            "2025-03-01 10:00:09, Info                  CSI    00000008 [SR] Repair complete",
        ];
        var summary = RepairRunner.ReadSfcLog(log, new DateTime(2025, 3, 1, 10, 0, 0, 400));

        // The expected counts are: two violations (one repaired, one not repairable), one
        // cannot-repair line, and one unrecognized line, "Something new happened". "Verify
        // complete" sets VerifyCompleted.
        Assert.Equal((7, 2, 1, 1, true), (summary.Lines, summary.Violations, summary.CannotRepair,
            summary.Unrecognized, summary.VerifyCompleted));
        // Only the last quoted fragment of each path is kept, so oleaut32.dll loses its folder.
        // Amd64\CNBJ2530.DPB keeps its inner backslash. old.dll, logged before the start, is
        // absent.
        Assert.Equal(["oleaut32.dll", @"Amd64\CNBJ2530.DPB"], summary.Files);

        var running = new RepairStatus { Kind = RepairKind.SfcScanNow, State = RepairState.Running };
        // The output says corrupt files were found, but the summary holds an unrepairable file, so
        // the verdict is NotRepairable. The summary is attached to the status as given.
        var status = RepairRunner.Finish(running, 0, ["Windows Resource Protection found corrupt files."], summary);
        Assert.Equal((RepairState.Finished, RepairVerdict.NotRepairable, summary), (status.State, status.Verdict, status.Sfc));
    }
}
