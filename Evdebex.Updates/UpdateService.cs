/*
 * Checks for and downloads updates. CheckAsync fetches the manifest up to a byte cap, passes it to
 * the verifier and classifies the result. DownloadAsync evaluates a manifest again, streams the
 * installer into a .partial file while hashing it, then renames the file and checks its version
 * resource. Failures become either an UpdateCheckResult or an UpdateException carrying an
 * UpdateFailure code, and the partial file is deleted on every failure path.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Reflection;

namespace Evdebex.Updates;

public sealed record UpdateCheckResult(
    UpdateStatus Status,
    UpdateManifest? Manifest = null,
    UpdateFailure Failure = UpdateFailure.None,
    string? Detail = null);

public sealed class UpdateService : IDisposable
{
    public const string ManifestUrlMetadataKey = "OxPerfUpdateManifestUrl";

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built its own client. A caller-supplied HttpClient is left
    /// for the caller to dispose.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly UpdateVerifier? _verifier;

    public UpdateService(Uri? manifestUrl, UpdateVerifier? verifier,
        Version currentVersion, HttpClient? http = null)
    {
        ManifestUrl = manifestUrl;
        _verifier = verifier;
        CurrentVersion = currentVersion;
        _ownsHttp = http is null;
        _http = http ?? CreateHttpClient();
    }

    public Uri? ManifestUrl { get; }
    public Version CurrentVersion { get; }
    /// <summary>
    /// Both the address and the verifier must be present; CheckAsync and DownloadAsync refuse to
    /// run otherwise.
    /// </summary>
    public bool IsConfigured => ManifestUrl is not null && _verifier is not null;

    public static UpdateService ForAssembly(Assembly appAssembly)
    {
        ArgumentNullException.ThrowIfNull(appAssembly);
        // The manifest address comes from the metadata of the updater's own assembly; appAssembly
        // supplies only the current version. A missing, unparsable or disallowed address leaves
        // ManifestUrl null, which makes the service unconfigured instead of throwing.
        var embedded = typeof(UpdateService).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == ManifestUrlMetadataKey)?.Value;
        Uri? address = null;
        if (!string.IsNullOrWhiteSpace(embedded)
            && Uri.TryCreate(embedded, UriKind.Absolute, out var parsed)
            && UpdateRules.IsAllowedAddress(parsed))
        {
            address = parsed;
        }
        return new UpdateService(address, UpdateVerifier.FromEmbeddedKey(),
            UpdateRules.CurrentVersion(appAssembly));
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        if (!IsConfigured) return new UpdateCheckResult(UpdateStatus.NotConfigured,
            Failure: UpdateFailure.NotConfigured);
        try
        {
            // The manifest is held to MaxManifestBytes before the verifier ever sees it.
            var bytes = await GetLimitedAsync(ManifestUrl!, UpdateRules.MaxManifestBytes,
                ct).ConfigureAwait(false);
            var manifest = _verifier!.VerifySignature(bytes);
            // A null from Evaluate, given the manifest, the installed version and the Windows
            // build, is reported as UpToDate; any other result is reported as Available.
            return UpdateVerifier.Evaluate(manifest, CurrentVersion,
                Environment.OSVersion.Version.Build) is null
                ? new UpdateCheckResult(UpdateStatus.UpToDate, manifest)
                : new UpdateCheckResult(UpdateStatus.Available, manifest);
        }
        catch (UpdateException ex)
        {
            return new UpdateCheckResult(UpdateStatus.Failed, Failure: ex.Failure,
                Detail: ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct counts as Cancelled. A client timeout also
            // surfaces as TaskCanceledException, but it fails this filter and lands in the Network
            // case below.
            return new UpdateCheckResult(UpdateStatus.Failed,
                Failure: UpdateFailure.Cancelled);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException)
        {
            return new UpdateCheckResult(UpdateStatus.Failed, Failure: UpdateFailure.Network,
                Detail: ex.Message);
        }
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, string directory,
        IProgress<double>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!IsConfigured)
            throw new UpdateException(UpdateFailure.NotConfigured, "Güncelleme yapılandırılmadı.");
        // The evaluation is repeated so that a manifest which does not apply is refused before any
        // file is touched. Every null result is reported as Downgrade.
        if (UpdateVerifier.Evaluate(manifest, CurrentVersion,
            Environment.OSVersion.Version.Build) is null)
        {
            throw new UpdateException(UpdateFailure.Downgrade,
                "Bildirimdeki sürüm kurulu sürümden yeni değil.");
        }
        Directory.CreateDirectory(directory);
        // The file name embeds the manifest version, so an earlier download of the same version
        // can be found and reused.
        var target = Path.Combine(directory, "OxPerf-Setup-" + manifest.Version + ".exe");
        // An existing file is reused only if its size, SHA-256 and file version all match.
        // Otherwise it is downloaded again, and the rename below overwrites it.
        if (File.Exists(target) && VerifyDownloaded(target, manifest))
        {
            progress?.Report(1);
            return target;
        }
        // Bytes go to a separate .partial file, so the target name appears only after the size and
        // hash checks have passed.
        var partial = target + ".partial";
        try
        {
            // ResponseHeadersRead returns once the headers arrive, which lets Content-Length be
            // checked before the body is streamed.
            using (var response = await _http.GetAsync(new Uri(manifest.SetupUrl),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A Content-Length that differs from SetupSize fails at once. A missing header is
                // allowed, and the running count below enforces the size instead.
                if (response.Content.Headers.ContentLength is { } advertised
                    && advertised != manifest.SetupSize)
                {
                    throw new UpdateException(UpdateFailure.SizeMismatch,
                        "Sunucudaki paket boyutu bildirimle uyuşmuyor.");
                }
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(ct)
                    .ConfigureAwait(false);
                await using (var file = new FileStream(partial, FileMode.Create,
                    FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
                {
                    var buffer = new byte[80 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // Stops as soon as the running total passes SetupSize, so an oversized
                        // body is never fully written.
                        if (total > manifest.SetupSize)
                            throw new UpdateException(UpdateFailure.SizeMismatch,
                                "İndirilen paket bildirilen boyuttan büyük.");
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        // Reports the fraction of SetupSize received; for example, 40 MiB of 80
                        // MiB reports 0.5.
                        progress?.Report(total / (double)manifest.SetupSize);
                    }
                    // Catches a body that ends short of SetupSize.
                    if (total != manifest.SetupSize)
                        throw new UpdateException(UpdateFailure.SizeMismatch,
                            "İndirilen paketin boyutu bildirimle uyuşmuyor.");
                }
                // The hash covers exactly the bytes that were written, so the file is not read
                // back before the comparison.
                var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
                if (!string.Equals(actual, manifest.SetupSha256, StringComparison.Ordinal))
                {
                    throw new UpdateException(UpdateFailure.HashMismatch,
                        "İndirilen paketin SHA-256 özeti bildirimle uyuşmuyor.");
                }
            }
            // The write stream was closed when its block ended, which allows the rename. Overwrite
            // replaces a stale target that failed verification.
            File.Move(partial, target, overwrite: true);
            // This check needs the final file. On a mismatch the renamed file is deleted here,
            // because the catch blocks below remove only the .partial path.
            if (!SetupVersionMatches(target, manifest.Version))
            {
                File.Delete(target);
                throw new UpdateException(UpdateFailure.SetupVersionMismatch,
                    "Kurulum paketinin sürüm bilgisi bildirimle uyuşmuyor.");
            }
            return target;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(partial);
            throw new UpdateException(UpdateFailure.Cancelled, "İndirme iptal edildi.");
        }
        catch (UpdateException)
        {
            // UpdateExceptions from the checks above keep their own failure code; only the partial
            // file is cleaned up.
            TryDelete(partial);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or TaskCanceledException)
        {
            // Transport and file errors, including a TaskCanceledException from the client
            // timeout, become Network failures and keep the original as the inner exception.
            TryDelete(partial);
            throw new UpdateException(UpdateFailure.Network,
                "Paket indirilemedi: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Length is checked first, so a file of the wrong size is rejected without hashing it. Any IO
    /// or access error counts as not verified.
    /// </summary>
    public static bool VerifyDownloaded(string path, UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != manifest.SetupSize) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            return string.Equals(hash, manifest.SetupSha256, StringComparison.Ordinal)
                && SetupVersionMatches(path, manifest.Version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares only the major, minor and build parts of the file's version resource. A manifest
    /// version that fails to parse never matches.
    /// </summary>
    private static bool SetupVersionMatches(string path, string version)
    {
        var information = FileVersionInfo.GetVersionInfo(path);
        return UpdateRules.TryParseVersion(version, out var expected)
            && information.FileMajorPart == expected.Major
            && information.FileMinorPart == expected.Minor
            && information.FileBuildPart == expected.Build;
    }

    /// <summary>
    /// A declared Content-Length over the limit fails before any reading, and a body without one
    /// fails as soon as the next chunk would pass the limit. For example, with a limit of 65536, a
    /// buffer holding 60000 bytes plus an 8192-byte chunk throws.
    /// </summary>
    private async Task<byte[]> GetLimitedAsync(Uri url, int limit, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit)
            throw new UpdateException(UpdateFailure.ManifestTooLarge,
                "Güncelleme bildirimi beklenenden büyük.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct)
            .ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > limit)
                throw new UpdateException(UpdateFailure.ManifestTooLarge,
                    "Güncelleme bildirimi beklenenden büyük.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are followed, up to five of them per request.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("OxPerf-Updater", "1"));
        return client;
    }

    /// <summary>
    /// Removes a file on failure paths without letting an IO or access error replace the exception
    /// being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The verifier is always disposed, while the HttpClient is disposed only when this service
    /// created it.
    /// </summary>
    public void Dispose()
    {
        _verifier?.Dispose();
        if (_ownsHttp) _http.Dispose();
    }
}
