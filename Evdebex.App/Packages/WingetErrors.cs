/*
 * Reads winget's documented return codes that the apps page meets: which of them mean the
 * package is already where the user wanted it, and which localized text explains each of them.
 * Any other code stays null, and the page shows it in hexadecimal with winget's last message.
 */
namespace Evdebex.Packages;

public static class WingetErrors
{
    private const int NoApplicableInstaller = unchecked((int)0x8A150010);
    private const int HashMismatch = unchecked((int)0x8A150011);
    internal const int NoPackageFound = unchecked((int)0x8A150014);
    private const int DownloadFailed = unchecked((int)0x8A150008);
    private const int RequiresAdmin = unchecked((int)0x8A150019);
    private const int UpdateNotApplicable = unchecked((int)0x8A15002B);
    private const int PackageAlreadyInstalled = unchecked((int)0x8A150061);
    private const int PackageInUse = unchecked((int)0x8A150101);
    private const int InstallInProgress = unchecked((int)0x8A150102);
    private const int FileInUse = unchecked((int)0x8A150103);
    private const int DiskFull = unchecked((int)0x8A150105);
    private const int NoNetwork = unchecked((int)0x8A150107);
    private const int RebootToFinish = unchecked((int)0x8A150109);
    private const int RebootToInstall = unchecked((int)0x8A15010A);
    private const int CancelledByUser = unchecked((int)0x8A15010C);
    private const int InstallerAlreadyInstalled = unchecked((int)0x8A15010D);
    private const int BlockedByPolicy = unchecked((int)0x8A15010F);
    private const int InUseByApplication = unchecked((int)0x8A150111);

    /// <summary>
    /// Paket zaten kurulu ya da zaten güncel: istenen sonuç hâlihazırda var, hata sayılmaz.
    /// </summary>
    public static bool IsAlreadyDone(int exitCode) =>
        exitCode is UpdateNotApplicable or PackageAlreadyInstalled or InstallerAlreadyInstalled;

    /// <summary>Bilinen çıkış kodunun metin anahtarı; bilinmeyen kod için null.</summary>
    public static string? DescribeKey(int exitCode) => exitCode switch
    {
        UpdateNotApplicable => "Apps_Err_UpToDate",
        PackageAlreadyInstalled or InstallerAlreadyInstalled => "Apps_Err_AlreadyInstalled",
        NoPackageFound => "Apps_Err_NotFound",
        NoApplicableInstaller => "Apps_Err_NoInstaller",
        HashMismatch => "Apps_Err_HashMismatch",
        DownloadFailed or NoNetwork => "Apps_Err_Network",
        RequiresAdmin => "Apps_Err_NeedsAdmin",
        PackageInUse or FileInUse or InUseByApplication => "Apps_Err_InUse",
        InstallInProgress => "Apps_Err_InstallInProgress",
        DiskFull => "Apps_Err_DiskFull",
        RebootToFinish or RebootToInstall => "Apps_Err_Reboot",
        CancelledByUser => "Apps_Err_Cancelled",
        BlockedByPolicy => "Apps_Err_Blocked",
        _ => null,
    };
}
