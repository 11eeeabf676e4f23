/*
 * Takes a snapshot of the machine: GPU hardware-scheduling support, the installed power schemes,
 * and which catalogue services exist. A probe that fails leaves its default in place (false, an
 * empty list, or the service left out) and adds its message to a problem list. All problems are
 * logged in one warning before the profile is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdebex.Core.Changes;
using Evdebex.Core.Diagnostics;
using Evdebex.Hardware;
using Evdebex.SystemOps;
using Evdebex.SystemOps.Power;
using Evdebex.SystemOps.Services;

namespace Evdebex.Optimization.Catalog;

public static class SystemProfileFactory
{
    /// <summary>Bir yetenek okunamıyorsa o değer varsayılan karardan gider; sebebi kaydedilir.</summary>
    public static SystemProfile Create()
    {
        var problems = new List<string>();
        bool hardwareScheduling = false;
        // If this throws, the value stays false, so the HardwareScheduling action is not
        // applicable.
        try { hardwareScheduling = GraphicsCapabilities.HardwareSchedulingSupported(); }
        catch (Exception ex) { problems.Add("GPU zamanlama yeteneği: " + ex.Message); }

        IReadOnlyList<Guid> schemes = [];
        // Only ChangeException is caught here; any other exception escapes Create.
        try { schemes = PowerSchemeHandler.ListSchemes(); }
        catch (ChangeException ex) { problems.Add(ex.Message); }

        var services = new List<string>();
        var serviceHandler = ChangeHandlers.Get("service");
        // Names come from every ServiceStartupAction in the catalogue. Distinct means a service
        // used by two actions is captured only once.
        foreach (var name in PerformanceCatalog.All.OfType<ServiceStartupAction>()
                                             .SelectMany(a => a.Services).Distinct())
        {
            try
            {
                // Only services whose captured state reports Exists are listed; a failed capture
                // also leaves the service out.
                if (ServiceStartState.Parse(serviceHandler.Capture(name)).Exists)
                {
                    services.Add(name);
                }
            }
            catch (ChangeException ex) { problems.Add(ex.Message); }
        }

        if (problems.Count > 0)
        {
            AppLog.Warn("Sistem profili kısmen okunamadı: " + string.Join(" | ", problems));
        }

        // The build number comes from the running OS version; the HardwareScheduling check
        // compares it with 19041.
        return new SystemProfile(Environment.OSVersion.Version.Build)
        {
            HardwareSchedulingSupported = hardwareScheduling,
            PowerSchemes = schemes,
            InstalledServices = services,
        };
    }
}
