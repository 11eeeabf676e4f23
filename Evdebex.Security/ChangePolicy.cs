/*
 * Decides whether a requested change may be applied: Validate dispatches on the target's kind and
 * returns null to allow it, or a Turkish message explaining the refusal. Registry targets are
 * first normalized to a short-root "key|value" form. They are then checked against the deny list,
 * and only after that against the privilege rule, so a denied entry wins even inside an allowed
 * key. A service is refused when its name appears as a key under the services root in the deny
 * list; otherwise it must be on a short allow list and come from the administrator helper. All
 * list lookups ignore case.
 */
using System;
using System.Linq;
using Evdebex.Core.Changes;

namespace Evdebex.Security;

/// <summary>
/// Tüm değiştirici işlemlerin geçmesi gereken son kapı. Katmanlar çalışma zamanında
/// eklenmez; bu dosyanın tamamı denetlenir.
/// </summary>
public static class ChangePolicy
{
    /// <summary>
    /// Prefix that IsProtectedService strips from deny-list entries to get bare service names;
    /// because it ends in a backslash, what remains is only the service key name.
    /// </summary>
    private const string ServicesRoot = @"HKLM\SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Entries without '|' block a whole key and all its subkeys, while entries with '|' block one
    /// value only, as Matches tells them apart; the entries under ServicesRoot also serve as the
    /// protected-service list.
    /// </summary>
    private static readonly string[] DeniedRegistry =
    [
        @"HKLM\SOFTWARE\Microsoft\Windows Defender",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection",
        @"HKLM\SOFTWARE\Microsoft\Windows Security Health",
        @"HKCU\Software\Policies\Microsoft\Windows Defender",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
        @"HKLM\SOFTWARE\Microsoft\WindowsUpdate",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
        @"HKLM\SYSTEM\CurrentControlSet\Control\SecurityProviders",
        @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard",
        @"HKLM\SOFTWARE\Policies\Microsoft\FVE",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System|EnableSmartScreen",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer|SmartScreenEnabled",
        @"HKLM\SOFTWARE\Policies\Microsoft\WindowsFirewall",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run|SecurityHealth",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run|SecurityHealth",

        @"HKLM\SYSTEM\CurrentControlSet\Services\WinDefend",
        @"HKLM\SYSTEM\CurrentControlSet\Services\WdNisSvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\WdFilter",
        @"HKLM\SYSTEM\CurrentControlSet\Services\SecurityHealthService",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Sense",
        @"HKLM\SYSTEM\CurrentControlSet\Services\mpssvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\BFE",
        @"HKLM\SYSTEM\CurrentControlSet\Services\wuauserv",
        @"HKLM\SYSTEM\CurrentControlSet\Services\UsoSvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\WaaSMedicSvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\BITS",
        @"HKLM\SYSTEM\CurrentControlSet\Services\TrustedInstaller",
        @"HKLM\SYSTEM\CurrentControlSet\Services\CryptSvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\RpcSs",
        @"HKLM\SYSTEM\CurrentControlSet\Services\RpcEptMapper",
        @"HKLM\SYSTEM\CurrentControlSet\Services\DcomLaunch",
        @"HKLM\SYSTEM\CurrentControlSet\Services\EventLog",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Winmgmt",
        @"HKLM\SYSTEM\CurrentControlSet\Services\wscsvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\AppIDSvc",
        @"HKLM\SYSTEM\CurrentControlSet\Services\VSS",
        @"HKLM\SYSTEM\CurrentControlSet\Services\swprv",
        @"HKLM\SYSTEM\CurrentControlSet\Services\SamSs",
        @"HKLM\SYSTEM\CurrentControlSet\Services\LSM"
    ];

    /// <summary>
    /// Administrator registry writes must match one of these, under the same key-or-value rule as
    /// the deny list; because the deny list is checked first,
    /// HKLM\...\StartupApproved\Run|SecurityHealth stays refused although its key is listed here.
    /// </summary>
    private static readonly string[] AllowedElevatedRegistry =
    [
        @"HKLM\SOFTWARE\EVDEBEX",
        @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers|HwSchMode",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"
    ];

    /// <summary>
    /// Services whose settings may be changed; names are compared ignoring case, and only after the
    /// protected-service check has passed.
    /// </summary>
    private static readonly string[] AllowedServices =
    [
        "DiagTrack",
        "dmwappushservice",
        "MapsBroker"
    ];

    /// <summary>
    /// Separate list for the "service-run" kind, which runs no protected-service check of its own.
    /// </summary>
    private static readonly string[] AllowedRuntimeServices = ["GoodbyeDPI"];

    /// <summary>
    /// Returns null when the change is allowed and a message otherwise; an unknown kind is refused,
    /// so a new kind needs its own arm here before anything of that kind can pass.
    /// </summary>
    public static string? Validate(ChangeTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Power schemes are accepted only as the user-level target "active", and the dpi kind only
        // for the exact path EvdebexGoodbyeDPI at administrator level; both are exact,
        // case-sensitive comparisons.
        return target.Kind switch
        {
            "registry" => ValidateRegistry(target),
            "service" => ValidateService(target),
            "powerscheme" => target.Privilege == PrivilegeLevel.User && target.Path == "active"
                ? null : "Geçersiz güç planı hedefi.",
            "dns" => ValidateDns(target),
            "dpi" => target.Path == "EvdebexGoodbyeDPI"
                && target.Privilege == PrivilegeLevel.Administrator
                ? null : "Geçersiz GoodbyeDPI hedefi.",
            "service-run" => ValidateServiceRuntime(target),
            _ => "Desteklenmeyen değişiklik türü: " + target.Kind
        };
    }

    private static string? ValidateServiceRuntime(ChangeTarget target)
    {
        // Case-insensitive, so "goodbyedpi" passes as well as "GoodbyeDPI".
        if (!AllowedRuntimeServices.Contains(target.Path,
            System.StringComparer.OrdinalIgnoreCase))
        {
            return "Bu hizmet izin listesinde değil: " + target.Path;
        }
        if (target.Privilege != PrivilegeLevel.Administrator)
        {
            return "Hizmet ayarları yalnızca yönetici yardımcısı üzerinden değiştirilebilir.";
        }
        return null;
    }

    /// <summary>
    /// Defender/Update/Firewall/BITS/RPC/WMI gibi güvenlik, sürüm bütünlüğü
    /// veya sistem kararlılığı için gerekli hizmetlerin daima reddedilmesini
    /// sağlar.
    /// </summary>
    public static bool IsProtectedService(string name) => DeniedRegistry
        .Any(rule => rule.StartsWith(ServicesRoot, StringComparison.OrdinalIgnoreCase)
            && string.Equals(rule.Substring(ServicesRoot.Length), name,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Expects "{guid}|v4" or "{guid}|v6": the part before the last '|' must parse in the braced
    /// "B" format and must not be the empty GUID, and the suffix must match exactly, so "V4" or a
    /// GUID without braces is refused.
    /// </summary>
    private static string? ValidateDns(ChangeTarget target)
    {
        // A null path becomes empty, which has no '|' and so fails the first test.
        var path = target.Path ?? string.Empty;
        var separator = path.LastIndexOf('|');
        if (separator < 0 || !Guid.TryParseExact(path[..separator], "B", out var guid)
            || guid == Guid.Empty
            || (path[(separator + 1)..] is not ("v4" or "v6")))
        {
            return "Geçersiz DNS hedefi.";
        }
        if (target.Privilege != PrivilegeLevel.Administrator)
        {
            return "DNS ayarları yalnızca yönetici yardımcısı üzerinden değiştirilebilir.";
        }
        return null;
    }

    private static string? ValidateService(ChangeTarget target)
    {
        var name = target.Path;
        // Only ASCII letters, digits, '-', '.' and '_' are allowed, so a name with a backslash, a
        // space or '|' is refused before any list lookup.
        if (string.IsNullOrEmpty(name)
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            return "Geçersiz hizmet adı.";
        }
        // Checked before privilege and the allow list so that protected names always get the
        // security message; "WinDefend", for example, is refused even at administrator level.
        if (IsProtectedService(name))
        {
            return "Bu hizmet güvenlik nedeniyle OxPerf tarafından değiştirilemez: " + name;
        }
        if (target.Privilege != PrivilegeLevel.Administrator)
        {
            return "Hizmet ayarları yalnızca yönetici yardımcısı üzerinden değiştirilebilir.";
        }
        // Last step: a well-formed, unprotected, elevated request still fails unless its name is
        // listed.
        return AllowedServices.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? null
            : "Bu hizmet izin listesinde değil: " + name;
    }

    private static string? ValidateRegistry(ChangeTarget target)
    {
        // Normalizing first makes every list comparison see one spelling:
        // "HKEY_LOCAL_MACHINE\SOFTWARE\EVDEBEX\|x" becomes "HKLM\SOFTWARE\EVDEBEX|x" and then
        // matches the allow rule.
        var path = NormalizeRegistry(target.Path);
        if (path is null)
        {
            return "Geçersiz registry yolu.";
        }
        // The deny check runs before privilege is considered, so no privilege level can reach a
        // denied key or value.
        if (DeniedRegistry.Any(rule => Matches(path, rule)))
        {
            return "Bu ayar güvenlik nedeniyle OxPerf tarafından değiştirilemez: " + path;
        }
        // User-level writes are limited to HKCU, and administrator writes to the elevated allow
        // list.
        return target.Privilege switch
        {
            PrivilegeLevel.User when !path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase) =>
                "Kullanıcı düzeyindeki işlemler yalnızca HKCU altında çalışabilir.",
            PrivilegeLevel.Administrator when !AllowedElevatedRegistry.Any(rule => Matches(path, rule)) =>
                "Bu yönetici hedefi izin listesinde değil: " + path,
            _ => null
        };
    }

    /// <summary>
    /// Yolu normalize eder: kök anahtarı kısa adına (HKCU/HKLM) indirger ve sondaki
    /// '\' işaretlerini temizler. Boş, '.' ya da '..' parçası içeren ya da kökü
    /// tanınmayan yollar reddedilir.
    /// </summary>
    public static string? NormalizeRegistry(string? path)
    {
        // A value separator is required, so a bare key path is refused.
        if (string.IsNullOrWhiteSpace(path) || !path.Contains('|', StringComparison.Ordinal))
        {
            return null;
        }
        // Splitting at the last '|' keeps the value name after it exactly as given, without
        // trimming, while the key part is trimmed and loses its trailing backslashes.
        var separator = path.LastIndexOf('|');
        var keyPath = path[..separator].Trim().TrimEnd('\\');
        var name = path[(separator + 1)..];
        var parts = keyPath.Split('\\');
        // A root alone such as "HKCU" gives one part and is refused; an empty part from a doubled
        // backslash, or a "." or ".." part, is refused too.
        if (parts.Length < 2 || parts.Any(p => p.Length == 0 || p is "." or ".."))
        {
            return null;
        }
        // Any other root, such as HKCR or HKU, maps to empty, which makes the result null.
        parts[0] = parts[0].ToUpperInvariant() switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => "HKCU",
            "HKLM" or "HKEY_LOCAL_MACHINE" => "HKLM",
            _ => string.Empty
        };
        return parts[0].Length == 0 ? null : string.Join('\\', parts) + "|" + name;
    }

    /// <summary>
    /// A rule without '|' covers its key's own values and every subkey, but not siblings that share
    /// a prefix: rule HKLM\SOFTWARE\EVDEBEX matches "HKLM\SOFTWARE\EVDEBEX|x" and
    /// "HKLM\SOFTWARE\EVDEBEX\Sub|x" but not "HKLM\SOFTWARE\EVDEBEXX|x", because "\\" or "|" is
    /// appended before the prefix test.
    /// </summary>
    private static bool Matches(string normalizedPath, string rule)
    {
        if (rule.Contains('|', StringComparison.Ordinal))
        {
            // Belirli bir değer: yalnızca o değer.
            return string.Equals(normalizedPath, rule, StringComparison.OrdinalIgnoreCase);
        }
        return normalizedPath.StartsWith(rule + "\\", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(rule + "|", StringComparison.OrdinalIgnoreCase);
    }
}
