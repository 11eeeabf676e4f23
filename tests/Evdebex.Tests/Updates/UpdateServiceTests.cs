/*
 * UpdateService against an HTTP listener on 127.0.0.1 that serves a signed manifest and an
 * installer, with a P-256 key pair made here. The installer is the Evdebex.Updates assembly,
 * whose file version 1.0.0 the manifests announce; they ask for this machine's build as minimum.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Evdebex.Updates;

namespace Evdebex.Tests.Updates;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own listener, port, key pair,
/// temporary folder and service, and Dispose tears them all down.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// The installer payload served at /setup.exe; its length and hash are what the manifests
    /// declare.
    /// </summary>
    private static readonly byte[] Setup = File.ReadAllBytes(typeof(UpdateService).Assembly.Location);

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Maps a request's absolute path to the body served for it. The constructor and Publish write
    /// to it, and the Serve task reads it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("evdebex-update-");
    private readonly string _root;
    private readonly UpdateService _service;

    public UpdateServiceTests()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped so that
        // HttpListener can then claim that same port under the chosen prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // The task is discarded on purpose; it ends when Dispose closes the listener.
        _ = Task.Run(Serve);
        _files["/setup.exe"] = Setup;
        // The current version 0.9.0 is below the manifest's 1.0.0, which is what lets CheckAsync
        // report Available.
        _service = new UpdateService(new Uri(_root + "manifest.json"),
            new UpdateVerifier(_key.ExportSubjectPublicKeyInfoPem()), new Version(0, 9, 0));
    }

    private UpdateManifest Manifest(string sha256) => new()
    {
        Version = "1.0.0",
        SetupUrl = _root + "setup.exe",
        SetupSize = Setup.Length,
        SetupSha256 = sha256,
        MinimumWindowsBuild = Environment.OSVersion.Version.Build,
    };

    /// <summary>
    /// Lowercase hex of the payload's SHA-256, always 64 characters.
    /// </summary>
    private static readonly string RightHash = Convert.ToHexStringLower(SHA256.HashData(Setup));

    /// <summary>
    /// Signing with _key gives a manifest the verifier accepts; signing with any other key should
    /// fail verification.
    /// </summary>
    private void Publish(UpdateManifest manifest, ECDsa key) =>
        _files["/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(UpdateSigner.Sign(manifest, key).ToJson());

    [Fact]
    public async Task Check_answers_Available_and_download_gives_a_verified_file()
    {
        Publish(Manifest(RightHash), _key);

        var check = await _service.CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateStatus.Available, check.Status);

        // VerifyDownloaded checks the saved file against the manifest again, independently of the
        // check made during the download.
        var path = await _service.DownloadAsync(check.Manifest!, _dir.FullName, null, CancellationToken.None);
        Assert.True(UpdateService.VerifyDownloaded(path, check.Manifest!));
    }

    [Fact]
    public async Task Manifest_signed_by_another_key_is_refused()
    {
        // The verifier holds only _key's public key, so this key's signature cannot match it.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(Manifest(RightHash), other);

        var check = await _service.CheckAsync(CancellationToken.None);
        Assert.Equal((UpdateStatus.Failed, UpdateFailure.SignatureInvalid), (check.Status, check.Failure));
    }

    [Fact]
    public async Task File_with_the_wrong_hash_is_refused_and_removed()
    {
        // Sixty-four zeros has the right shape for a SHA-256 hex string but is not the payload's
        // hash. The manifest is never published, so only the download's hash check can reject it.
        var manifest = Manifest(new string('0', 64));

        var ex = await Assert.ThrowsAsync<UpdateException>(() =>
            _service.DownloadAsync(manifest, _dir.FullName, null, CancellationToken.None));
        Assert.Equal(UpdateFailure.HashMismatch, ex.Failure);
        // A rejected download must leave no file behind in the target folder.
        Assert.Empty(_dir.GetFiles());
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending GetContextAsync throw one of these
            // exceptions, which ends the loop and the task.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            if (!_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                // Disposing the response at the end of the iteration sends the 404 with an empty
                // body.
                response.StatusCode = 404;
                continue;
            }
            // The length is set before writing so that the response goes out with a fixed
            // Content-Length.
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose()
    {
        // The service is disposed first and the listener is closed next, which stops Serve. The
        // key and the folder holding any downloads are released last.
        _service.Dispose();
        _listener.Close();
        _key.Dispose();
        _dir.Delete(recursive: true);
    }
}
