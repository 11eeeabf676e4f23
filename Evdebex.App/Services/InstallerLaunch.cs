/*
 * Lists the possible outcomes of launching an installer: a started process, denied elevation,
 * failed verification, or other failure.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Evdebex.App.ViewModels;
using Evdebex.Core.Diagnostics;

namespace Evdebex.App.Services;

public enum InstallerLaunch
{
    /// Proceso iniciado: no prueba que el instalador funcionara después.
    Started,
    /// El usuario negó la elevación.
    ElevationDenied,
    VerificationFailed,
    Failed,
}
