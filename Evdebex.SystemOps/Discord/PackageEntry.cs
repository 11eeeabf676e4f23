using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Discord;

/// <summary>One file inside the GoodbyeDPI release archive.</summary>
public sealed record PackageEntry(string ZipPath, long Size, string Sha256)
{
    /// <summary>Path of the file relative to the install folder.</summary>
    public string InstalledPath => ZipPath.StartsWith("x86_64/", StringComparison.Ordinal)
        ? ZipPath["x86_64/".Length..]
        : ZipPath.Replace('/', Path.DirectorySeparatorChar);
}
