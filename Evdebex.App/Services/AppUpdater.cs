/*
 * Drives the app's update cycle through an UpdateService. CheckAsync queries the manifest and
 * stamps the last-check time. DownloadAsync fetches and verifies the package into
 * DownloadDirectory, and LaunchInstaller verifies that file again and starts it silently.
 * RecordVersionChange runs at startup: it compares the running version with the one saved in
 * settings and removes old packages. Settings are read and written only through the injected
 * delegates, and events go to the ChangeServices journal when it is open, while Shutdown or
 * Dispose cancels the shared lifetime token that a pending automatic check waits on.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Evdebex.App.Localization;
using Evdebex.Backup;
using Evdebex.Core;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Lifetime;
using Evdebex.Core.Settings;
using Evdebex.Updates;

namespace Evdebex.App.Services;

/// <summary>
/// Uygulamanın tek güncelleme denetleyicisi: manifest sorgusu, indirme, kurulumu başlatma, sürüm geçmişi
/// ve geçici paketlerin temizliği.
/// </summary>
public sealed class AppUpdater : IShutdownParticipant, IDisposable
{
    /// <summary>Otomatik denetim aralığı (en fazla bir kez/gün).</summary>
    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(24);

    /// <summary>Kullanıcı yönetici izni istemini reddettiğinde Windows'un döndürdüğü hata kodu.</summary>
    private const int NativeErrorElevationDenied = 1223;

    /// <summary>İndirilen kurulum paketlerinin dosya adı öneki.</summary>
    private const string PackagePrefix = "OxPerf-Setup-";

    /// <summary>
    /// Only its Journal is used here, and that may be null, in which case history entries are
    /// dropped.
    /// </summary>
    private readonly ChangeServices _changes;
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Applies a change to the settings; no call in this class uses the returned string.
    /// </summary>
    private readonly Func<Action<AppSettings>, string?> _updateSettings;
    private readonly UpdateService _service;
    /// <summary>
    /// Cancelled by Shutdown and Dispose; AutoCheckIfDueAsync delays and checks on its token, so
    /// closing the app aborts a pending automatic check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public AppUpdater(
        ChangeServices changes,
        Func<AppSettings> settings,
        Func<Action<AppSettings>, string?> updateSettings,
        UpdateService? service = null)
    {
        _changes = changes;
        _settings = settings;
        _updateSettings = updateSettings;
        // Without an injected service, one is built from this assembly, which then also supplies
        // CurrentVersion.
        _service = service ?? UpdateService.ForAssembly(typeof(AppUpdater).Assembly);
    }

    public string Name => "Güncelleme";

    /// <summary>Güncelleme kaynağı yapılandırılmamışsa denetim yapılmaz.</summary>
    public bool IsConfigured => _service.IsConfigured;

    public Version CurrentVersion => _service.CurrentVersion;

    public Uri Source => _service.ManifestUrl;

    /// <summary>İndirilen kurulum paketinin konağı (<c>updates</c> alt klasörü).</summary>
    public static string DownloadDirectory => Path.Combine(EvdebexPaths.DataRoot, "updates");

    public CancellationToken Lifetime => _lifetime.Token;

    /// <summary>
    /// Bir denetim çalıştırır; "Son denetim" zamanını (denetime giren durumlarda) kaydeder. İptal edilen
    /// denetimler geçmişe YAZILMAZ.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        UpdateCheckResult result = await _service.CheckAsync(ct);
        // Any status except NotConfigured stamps the check time, so an error result also pushes
        // the next automatic check a day later.
        if (result.Status != UpdateStatus.NotConfigured)
        {
            _updateSettings(settings => settings.LastUpdateCheckUtc = DateTime.UtcNow);
        }

        AppLog.Info($"Güncelleme denetimi: {result.Status}{(result.Manifest is { } m ? " (" + m.Version + ")" : string.Empty)}"
            + (result.Failure != UpdateFailure.None ? $" – {result.Failure}: {result.Detail}" : string.Empty));

        // Invalid manifests and cancellations are logged above but get no history entry. Before
        // and after are both the running version because nothing was installed.
        if (result.Status == UpdateStatus.Failed
            && result.Failure is not (UpdateFailure.ManifestInvalid or UpdateFailure.Cancelled))
        {
            // The reason text is looked up by the failure's enum name appended to "Upd_Fail_".
            Record(Loc.Instance.Format("Upd_HistoryRejected", Loc.Instance["Upd_Fail_" + result.Failure]),
                CurrentVersion.ToString(3), CurrentVersion.ToString(3), OperationStatus.Failed, result.Detail);
        }

        return result;
    }

    /// <summary>
    /// Paketi indirir ve boyutu + SHA-256 doğruluğunu onaylar. Karıştırılmış paket hiçbir zaman kalmaz ve
    /// KURULMAZ; <paramref name="progress"/> 0..1 aralığında ilerleme verir.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        try
        {
            string path = await _service.DownloadAsync(manifest, DownloadDirectory, progress, ct);
            AppLog.Info($"Güncelleme indirildi ve doğrulandı: {manifest.Version} ({manifest.SetupSize} bayt, SHA-256 {manifest.SetupSha256}).");
            return path;
        }
        catch (UpdateException e) when (e.Failure != UpdateFailure.Cancelled)
        {
            // Cancellation skips this block and propagates untouched. Other update failures are
            // logged, journaled against the target version and rethrown with their original stack.
            // Exceptions of other types pass through without a record.
            AppLog.Error($"Güncelleme indirilemedi/doğrulanamadı: {e.Failure}", e);
            Record(Loc.Instance.Format("Upd_HistoryDownloadFailed", manifest.Version),
                CurrentVersion.ToString(3), manifest.Version, OperationStatus.Failed, Loc.Instance["Upd_Fail_" + e.Failure] + " " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Doğrulanmış paketi OxPerf'i kapatan sessiz kurulumla başlatır (elle başlatılan kurulum sihirbazı
    /// değiştirilmez). Başlatmadan hemen önce dosyanın bütünlüğü TEKRAR denenir (kurulum
    /// kapanma gecikmesiyle geç başlayabilir); uyuşmazlıkta paket silinir ve kurulum başlatılmaz.
    /// </summary>
    public InstallerLaunch LaunchInstaller(string path, UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Checked again because time may pass between download and launch; a mismatched file is
        // deleted so it cannot be started later.
        if (!UpdateService.VerifyDownloaded(path, manifest))
        {
            AppLog.Error("Kurulum paketi başlatmadan önceki doğrulamayı geçemedi; başlatılmadı.", null);
            TryDelete(path);
            Record(Loc.Instance.Format("Upd_HistoryDownloadFailed", manifest.Version), CurrentVersion.ToString(3),
                manifest.Version, OperationStatus.Failed, Loc.Instance["Upd_Fail_HashMismatch"]);
            return InstallerLaunch.VerificationFailed;
        }

        // The installer log sits next to the package, one file per target version, e.g.
        // setup-1.4.0.log.
        string setupLog = Path.Combine(DownloadDirectory, "setup-" + manifest.Version + ".log");
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = true,   // Windows yönetici iznini kabuk üzerinden sorar.
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /OXPERFUPDATE=1 /LOG=\"" + setupLog + "\"",
        };

        try
        {
            // Disposing the returned Process only releases its handle; the installer keeps running
            // after this method returns.
            using var process = Process.Start(info);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == NativeErrorElevationDenied)
        {
            // A declined elevation prompt is treated as a user choice: a warning only, and nothing
            // is written to history.
            AppLog.Warn("Güncelleme: yönetici izni verilmedi; kurulum başlatılmadı.", null);
            return InstallerLaunch.ElevationDenied;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Other start failures are logged as errors; like the denied case, they write no
            // history.
            AppLog.Error("Güncelleme kurulumu başlatılamadı.", e);
            return InstallerLaunch.Failed;
        }

        AppLog.Info("Güncelleme kurulumu başlatıldı: " + CurrentVersion.ToString(3) + " → " + manifest.Version);
        // Recorded as completed once the installer starts, not when it finishes; the next start's
        // RecordVersionChange logs the version actually reached.
        Record(Loc.Instance.Format("Upd_HistoryInstalling", manifest.Version), CurrentVersion.ToString(3),
            manifest.Version, OperationStatus.Completed);
        return InstallerLaunch.Started;
    }

    /// <summary>
    /// Başlangıçta çalışır: sürüm değiştiyse geçmişe yazar ve çalışan sürümden yeni olmayan geçici
    /// paketleri siler.
    /// </summary>
    public void RecordVersionChange()
    {
        string current = CurrentVersion.ToString(3);
        string? lastRun = _settings().LastRunVersion;
        // Same version as the last run: nothing is logged, saved or removed, so old packages are
        // removed only after a version change.
        if (string.Equals(lastRun, current, StringComparison.Ordinal))
        {
            return;
        }

        // Null means no earlier run was saved; the version is then stored without a history entry.
        if (lastRun is not null)
        {
            // Only a parseable, lower previous version counts as an update: 1.2.0 to 1.3.0 is
            // "Updated", while 1.4.0 to 1.3.0 or an unparsable value is "Changed".
            bool isUpdate = UpdateRules.TryParseVersion(lastRun, out Version? previous) && previous < CurrentVersion;
            AppLog.Info("OxPerf sürümü değişti: " + lastRun + " → " + current);
            Record(Loc.Instance.Format(isUpdate ? "Upd_HistoryUpdated" : "Upd_HistoryChanged", lastRun, current),
                lastRun, current, OperationStatus.Completed);
        }

        // Saving the current version makes later starts return early at the equality check above.
        _updateSettings(settings => settings.LastRunVersion = current);
        TryDeleteOldPackages();
    }

    /// <summary>
    /// Otomatik denetim (en fazla bir kez/gün):
    /// özellik kapalıysa, yapılandırılmamışsa veya son denetimden bu yana bir gün geçmemişse HİÇ ağa
    /// gitmez. Uygulama denetimi sırasında kapatılırsa iptal eder.
    /// </summary>
    public async Task<UpdateCheckResult?> AutoCheckIfDueAsync()
    {
        AppSettings settings = _settings();
        // Skipped when the setting is off, no source is configured, or the last check is less than
        // 24 hours in the past: 10 h ago skips, 25 h ago runs. A last-check time in the future
        // fails the final test, so a clock set back cannot suppress checks indefinitely.
        if (!settings.UpdateAutoCheck || !IsConfigured
            || (settings.LastUpdateCheckUtc is { } last
                && DateTime.UtcNow - last < AutoCheckInterval
                && DateTime.UtcNow >= last))
        {
            return null;
        }

        try
        {
            // Shutdown during either the delay or the check ends in OperationCanceledException,
            // which becomes a null result instead of an error.
            await Task.Delay(TimeSpan.FromSeconds(20), _lifetime.Token);   // açılışı denetimle boğma
            return await CheckAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Bir olayı işlem geçmişine yazar; veritabanı yoksa sessizce geçer.</summary>
    private void Record(string title, string before, string after, OperationStatus status, string? error = null)
    {
        OperationJournal? journal = _changes.Journal;
        if (journal is null) return;
        try
        {
            // Each event is stored as one completed operation with a single change target whose
            // before and after values are version strings.
            journal.RecordCompleted("app.update", title,
                [(new ChangeTarget("update", "version", PrivilegeLevel.User), before, after)],
                status, error, DateTime.UtcNow, null);
        }
        catch (Exception e)
        {
            // Journal errors are logged and swallowed so a history problem never interrupts a
            // check, download or launch.
            AppLog.Error("Güncelleme geçmişe yazılamadı.", e);
        }
    }

    /// <summary>Çalışan sürümden yeni olmayan indirilmiş paketleri siler (yalnız <c>updates</c> konağı).</summary>
    private void TryDeleteOldPackages()
    {
        try
        {
            if (!Directory.Exists(DownloadDirectory)) return;
            // A name made of the prefix plus 1.4.0.exe yields version 1.4.0 after the prefix is
            // cut and the name is split at ".exe". The trailing * also matches names with text
            // after ".exe".
            foreach (string package in Directory.EnumerateFiles(DownloadDirectory, PackagePrefix + "*.exe*"))
            {
                string version = Path.GetFileName(package).Substring(PackagePrefix.Length).Split(".exe", StringSplitOptions.None)[0];
                // Packages at or below the running version are deleted; newer ones and unparsable
                // names are kept. An I/O or access error ends the whole loop, and the remaining
                // files wait for a later start.
                if (UpdateRules.TryParseVersion(version, out Version? packaged) && packaged <= CurrentVersion)
                {
                    File.Delete(package);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Eski güncelleme paketleri silinemedi.", e);
        }
    }

    private static void TryDelete(string path)
    {
        // Failures are only logged; the caller's result does not depend on the delete succeeding.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Silinemedi: " + path, e);
        }
    }

    /// <summary>
    /// Only cancels; releasing the token source and service is left to Dispose.
    /// </summary>
    public void Shutdown() => _lifetime.Cancel();

    public void Dispose()
    {
        // Cancelled before disposal, since cancelling an already disposed token source throws.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _service.Dispose();
    }
}
