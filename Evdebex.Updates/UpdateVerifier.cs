/*
 * Checks a signed update manifest against a P-256 public key, then judges whether its offer should
 * be installed on this machine; it can also produce such signed manifests. A caller builds an
 * UpdateVerifier from a PEM key or from the embedded resource. It passes the received JSON
 * envelope to VerifySignature, then hands the returned manifest to Evaluate with the running
 * version and Windows build. Every rejection surfaces as an UpdateException carrying an
 * UpdateFailure reason. UpdateSigner writes the same base64 and IEEE P1363 form that the verifier
 * reads, so the two must change together.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evdebex.Updates;

/// <summary>
/// Verifies a manifest's signature and decides whether its offer applies.
/// </summary>
public sealed class UpdateVerifier : IDisposable
{
    public const string EmbeddedKeyResource = "Evdebex.Updates.update-signing-public.pem";

    private readonly ECDsa _key;

    public UpdateVerifier(string publicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        _key = ECDsa.Create();
        _key.ImportFromPem(publicKeyPem.AsSpan());
        // The imported key is disposed before throwing, so a rejected key doesn't keep holding its
        // resources; only 256-bit keys get past here.
        if (_key.KeySize != 256)
        {
            _key.Dispose();
            throw new CryptographicException("Güncelleme anahtarı P-256 olmalı.");
        }

        KeyId = ComputeKeyId(_key);
    }

    /// <summary>Identity of this key: the first 16 hex characters of the SHA-256 of its SPKI.</summary>
    public string KeyId { get; }

    /// <summary>The public key embedded as a resource, or null when there is none.</summary>
    public static UpdateVerifier? FromEmbeddedKey()
    {
        using var stream = typeof(UpdateVerifier).Assembly.GetManifestResourceStream(EmbeddedKeyResource);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return new UpdateVerifier(reader.ReadToEnd());
    }

    public static string ComputeKeyId(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var spki = key.ExportSubjectPublicKeyInfo();
        // The lowercase hex of the 32-byte hash is 64 characters, and the slice keeps the first
        // 16, which is 8 bytes. The signer calls this on the private key, whose SPKI export is its
        // public part, so both sides derive the same id.
        return Convert.ToHexStringLower(SHA256.HashData(spki))[..16];
    }

    /// <summary>
    /// Verifies the signature over the manifest's payload and returns the verified manifest.
    /// </summary>
    public UpdateManifest VerifySignature(ReadOnlySpan<byte> signedJson)
    {
        // Size is checked before any parsing, so an oversized body is refused without being
        // deserialized.
        if (signedJson.Length > UpdateRules.MaxManifestBytes)
        {
            throw new UpdateException(UpdateFailure.ManifestTooLarge, "Güncelleme bildirimi beklenenden büyük.");
        }

        byte[] payload;
        byte[] signature;
        try
        {
            var envelope = SignedManifest.FromJson(signedJson);
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException)
        {
            throw new UpdateException(UpdateFailure.ManifestInvalid, "Güncelleme bildirimi okunamadı.", ex);
        }

        // The signature is checked over the exact decoded payload bytes, and the manifest below is
        // parsed only from those same bytes, so nothing outside the signed payload reaches the
        // result. An empty payload fails as a bad signature.
        if (payload.Length == 0 || !_key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new UpdateException(UpdateFailure.SignatureInvalid, "Güncelleme bildiriminin imzası geçersiz.");
        }

        try
        {
            return UpdateManifest.FromUtf8Json(payload);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new UpdateException(UpdateFailure.ManifestInvalid, "İmzalı bildirimin içeriği okunamadı.", ex);
        }
    }

    /// <summary>
    /// Decides whether a verified manifest describes an update this host should take.
    /// Returns the advertised version, or null when there is nothing to install.
    /// </summary>
    public static Version? Evaluate(UpdateManifest manifest, Version current, int windowsBuild)
    {
        // Performs no signature check itself, so it relies on being given the manifest that
        // VerifySignature returned.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(current);

        if (manifest.Format != 1)
        {
            throw new UpdateException(UpdateFailure.ManifestInvalid,
                $"Desteklenmeyen bildirim biçimi ({manifest.Format}).");
        }

        if (!string.Equals(manifest.Product, "OxPerf", StringComparison.Ordinal))
        {
            throw new UpdateException(UpdateFailure.WrongProduct, "Bildirim başka bir ürüne ait.");
        }

        if (!UpdateRules.TryParseVersion(manifest.Version, out var advertised))
        {
            throw new UpdateException(UpdateFailure.VersionInvalid, "Bildirimdeki sürüm numarası geçersiz.");
        }

        // A version that isn't newer is not an error. With current 2.1.0 and advertised 2.1.0 this
        // returns null, and the address, size and hash checks below are never reached.
        if (advertised <= current)
        {
            return null;
        }

        if (!Uri.TryCreate(manifest.SetupUrl, UriKind.Absolute, out var setupUri)
            || !UpdateRules.IsAllowedAddress(setupUri))
        {
            throw new UpdateException(UpdateFailure.InsecureAddress, "Kurulum paketinin adresi güvenli (HTTPS) değil.");
        }

        // Sizes of zero or below, or above 314572800, are refused, and so is a malformed hash.
        if (manifest.SetupSize is <= 0 or > UpdateRules.MaxSetupBytes
            || !UpdateRules.IsValidSha256(manifest.SetupSha256))
        {
            throw new UpdateException(UpdateFailure.ManifestInvalid, "Bildirimdeki boyut veya SHA-256 özeti geçersiz.");
        }

        // A minimum build of 22000 on a host reporting 19045 throws UnsupportedWindows rather than
        // returning null.
        if (manifest.MinimumWindowsBuild > windowsBuild)
        {
            throw new UpdateException(UpdateFailure.UnsupportedWindows,
                $"Bu sürüm Windows derleme {manifest.MinimumWindowsBuild} veya sonrasını gerektiriyor " +
                $"(bu bilgisayar: {windowsBuild}).");
        }

        return advertised;
    }

    public void Dispose()
    {
        _key.Dispose();
    }
}

/// <summary>Signs manifests with the P-256 private key.</summary>
public static class UpdateSigner
{
    public static SignedManifest Sign(UpdateManifest manifest, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(privateKey);

        var payload = manifest.ToUtf8Json();
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SignedManifest
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature),
            KeyId = UpdateVerifier.ComputeKeyId(privateKey),
        };
    }
}
