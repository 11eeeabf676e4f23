/*
 * Startup entries: the StartupApproved bytes that tell enabled from disabled, and the executable
 * read out of a Run command line. Registry values: the registry handler's state comparison and text.
 */
using System.Globalization;
using Evdebex.SystemOps.RegistryValues;
using Evdebex.SystemOps.Startup;

namespace Evdebex.Tests.SystemOps;

/// <summary>
/// Most tests call StartupScanner's static members, and each registry test builds its own
/// RegistryValueHandler, so no state carries over between cases.
/// </summary>
public sealed class StartupAndRegistryTests
{
    [Fact]
    public void IsEnabled_ReadsEnabledAndDisabledStates()
    {
        // Round trip: the hex Data that EnabledState and DisabledState produce must read back as
        // enabled and disabled. DisabledState is given the current UTC time.
        Assert.True(StartupScanner.IsEnabled(Convert.FromHexString(StartupScanner.EnabledState().Data!)));
        Assert.False(StartupScanner.IsEnabled(Convert.FromHexString(StartupScanner.DisabledState(DateTime.UtcNow).Data!)));
    }

    /// <summary>
    /// Null or empty data counts as enabled, so an entry with no approval bytes is treated as on.
    /// Of the four-byte values, one starting 06 reads enabled and one starting 07 reads disabled.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("", true)]
    [InlineData("06000000", true)]
    [InlineData("07000000", false)]
    public void IsEnabled_ReadsRawBytes(string? hex, bool expected) =>
        Assert.Equal(expected, StartupScanner.IsEnabled(hex is null ? null : Convert.FromHexString(hex)));

    /// <summary>
    /// A quoted path yields what is inside the quotes. An unquoted path containing spaces still
    /// yields the whole path up to app.exe, not the text before the first space. A bare name is cut
    /// at the first space. An unclosed quote or a blank line gives null.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files\App\app.exe"" /min", @"C:\Program Files\App\app.exe")]
    [InlineData(@"C:\Program Files\App\app.exe /min", @"C:\Program Files\App\app.exe")]
    [InlineData(@"rundll32 shell32.dll,Control_RunDLL", "rundll32")]
    [InlineData(@"""C:\unclosed\app.exe", null)]
    [InlineData("   ", null)]
    public void ExtractExecutable_ReadsCommandLine(string command, string? expected) =>
        Assert.Equal(expected, StartupScanner.ExtractExecutable(command));

    /// <summary>
    /// Serialised state of an absent value, used as the baseline in both tables.
    /// </summary>
    private static string Missing => new RegistryValueState { Exists = false }.ToJson();

    /// <summary>
    /// Absent values are equal whatever Kind and Data they carry. The kind must match, so DWord 0
    /// differs from Text "0". Text is compared case-sensitively, while Binary hex data is compared
    /// ignoring case ("0a" equals "0A").
    /// </summary>
    public static TheoryData<string, string, bool> EqualCases => new()
    {
        { Missing, @"{""Exists"":false,""Kind"":""DWord"",""Data"":""1""}", true },
        { Missing, RegistryValueState.DWord(0).ToJson(), false },
        { RegistryValueState.DWord(0).ToJson(), RegistryValueState.DWord(0).ToJson(), true },
        { RegistryValueState.DWord(0).ToJson(), RegistryValueState.DWord(1).ToJson(), false },
        { RegistryValueState.DWord(0).ToJson(), RegistryValueState.Text("0").ToJson(), false },
        { RegistryValueState.Text("a").ToJson(), RegistryValueState.Text("A").ToJson(), false },
        { @"{""Exists"":true,""Kind"":""Binary"",""Data"":""0a""}", @"{""Exists"":true,""Kind"":""Binary"",""Data"":""0A""}", true },
    };

    [Theory]
    [MemberData(nameof(EqualCases))]
    public void StatesEqual_ComparesValues(string a, string b, bool expected) =>
        Assert.Equal(expected, new RegistryValueHandler().StatesEqual(a, b));

    /// <summary>
    /// An absent value reads "Not set", a DWORD shows its type and number, and text is shown in
    /// quotes.
    /// </summary>
    public static TheoryData<string, string> DescribeCases => new()
    {
        { Missing, "Not set" },
        { RegistryValueState.DWord(0).ToJson(), "DWORD 0" },
        { RegistryValueState.Text("100").ToJson(), "\"100\"" },
    };

    [Theory]
    [MemberData(nameof(DescribeCases))]
    public void Describe_ShowsValue(string state, string expected)
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, new RegistryValueHandler().Describe(state));
    }
}
