/*
 * Tests for the rules around winget runs: which search texts and ids may reach winget, which
 * installed ids are protected, and how winget's return codes are read.
 */
using Evdebex.Packages;

namespace Evdebex.Tests.App.Packages;

public sealed class WingetRulesTests
{
    /// <summary>
    /// Blank and whitespace-only text is rejected, and so are a leading option dash and an embedded
    /// line break. Surrounding spaces around plain words are accepted.
    /// </summary>
    [Theory]
    [InlineData("vlc", true)]
    [InlineData("  visual studio code ", true)]
    [InlineData("", false)]
    [InlineData("   ", false)]
    [InlineData("--source msstore", false)]
    [InlineData("vlc\r\nexit", false)]
    public void IsValidQuery_accepts_plain_text_only(string text, bool valid) =>
        Assert.Equal(valid, PackageRules.IsValidQuery(text));

    /// <summary>
    /// The protected ids are a display driver's ARP entry, a VC++ redistributable, App Installer
    /// and an MSIX control panel package. An ordinary application id stays unprotected.
    /// </summary>
    [Theory]
    [InlineData(@"ARP\Machine\X64\{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}_Display.Driver", true)]
    [InlineData("Microsoft.VCRedist.2015+.x64", true)]
    [InlineData("Microsoft.AppInstaller", true)]
    [InlineData(@"MSIX\NVIDIACorp.NVIDIAControlPanel_8.1.966.0_x64__56jybvy8sckqj", true)]
    [InlineData("Mozilla.Firefox", false)]
    public void IsProtected_keeps_drivers_frameworks_and_winget(string id, bool isProtected) =>
        Assert.Equal(isProtected, PackageRules.IsProtected(id));

    /// <summary>
    /// The codes are written as unsigned hex and cast to int, because winget's return codes are
    /// negative as signed ints. Two different codes map to the same already-installed key.
    /// 0x80070005 and 1 fall outside winget's own codes and get no key.
    /// </summary>
    [Theory]
    [InlineData(0x8A15002Bu, true, "Apps_Err_UpToDate")]
    [InlineData(0x8A150061u, true, "Apps_Err_AlreadyInstalled")]
    [InlineData(0x8A15010Du, true, "Apps_Err_AlreadyInstalled")]
    [InlineData(0x8A150014u, false, "Apps_Err_NotFound")]
    [InlineData(0x8A150101u, false, "Apps_Err_InUse")]
    [InlineData(0x8A150109u, false, "Apps_Err_Reboot")]
    [InlineData(0x80070005u, false, null)]
    [InlineData(1u, false, null)]
    public void WingetErrors_read_the_return_code(uint code, bool alreadyDone, string? key)
    {
        Assert.Equal(alreadyDone, WingetErrors.IsAlreadyDone(unchecked((int)code)));
        Assert.Equal(key, WingetErrors.DescribeKey(unchecked((int)code)));
    }

    [Theory]
    [InlineData("Mozilla Firefox")]
    [InlineData("--force")]
    [InlineData("-h")]
    [InlineData("Git.Git --force")]
    [InlineData("Microsoft.VisualStudioCode.Insid…")]
    [InlineData("")]
    public void Every_factory_refuses_an_id_that_is_not_a_winget_id(string id)
    {
        // Spaces, option-like dashes, an id with an appended option, an ellipsis-truncated name
        // and the empty string must all be refused by every id-taking factory.
        Assert.Throws<ArgumentException>(() => WingetCommand.Install(id));
        Assert.Throws<ArgumentException>(() => WingetCommand.Uninstall(id));
        Assert.Throws<ArgumentException>(() => WingetCommand.Upgrade(id));
        // Search takes free text, so an id may still be a valid query. Only a text that
        // IsValidQuery rejects must make Search throw.
        if (!PackageRules.IsValidQuery(id)) Assert.Throws<ArgumentException>(() => WingetCommand.Search(id));
    }
}
