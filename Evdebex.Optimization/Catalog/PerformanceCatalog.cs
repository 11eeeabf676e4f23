/*
 * Defines the fixed catalogue of tuning actions as one ordered list, and lets callers look an
 * action up by its Id. Most entries go through Tweak, which tags each registry value with user
 * privilege. Steps that need something else are built directly: the HKLM graphics value at admin
 * privilege, the power-plan switch and the service start-mode changes. Each applicability
 * predicate receives a SystemProfile, and SystemProfileFactory reads the service names from this
 * list to build that profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdebex.Core.Changes;
using Evdebex.SystemOps.Power;
using Evdebex.SystemOps.RegistryValues;
using Evdebex.SystemOps.Services;

namespace Evdebex.Optimization.Catalog;

public static class PerformanceCatalog
{
    /// <summary>
    /// Locations are written as "key path|value name", and this prefix already ends in the pipe, so
    /// ExplorerAdvanced + "TaskbarAnimations" gives "...\Explorer\Advanced|TaskbarAnimations".
    /// </summary>
    private const string ExplorerAdvanced =
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced|";
    /// <summary>
    /// Shared prefix for the ContentDeliveryManager values and joined the same way, so Cdm +
    /// "SoftLandingEnabled" names the SoftLandingEnabled value under that key.
    /// </summary>
    private const string Cdm =
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager|";
    /// <summary>
    /// Short alias that Tweak attaches to every value it builds, which is why only HKCU locations
    /// go through Tweak.
    /// </summary>
    private const PrivilegeLevel User = PrivilegeLevel.User;

    /// <summary>
    /// Built once, when the type is first used, and kept in this order. Control Panel values such
    /// as MinAnimate and MenuShowDelay are written as text ("0", "100"), while the others are
    /// DWords. Ids should stay unique, because Find returns the first match.
    /// </summary>
    public static IReadOnlyList<CatalogAction> All { get; } =
    [
        // ===== Performans =====
        Tweak("StartupDelay", OptimizationCategory.Quick, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize|StartupDelayInMSec",
                RegistryValueState.DWord(0))),

        Tweak("Transparency", OptimizationCategory.Quick, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize|EnableTransparency",
                RegistryValueState.DWord(0))),

        Tweak("Animations", OptimizationCategory.Quick, RiskLevel.Low, false, null,
            (@"HKCU\Control Panel\Desktop\WindowMetrics|MinAnimate", RegistryValueState.Text("0")),
            (ExplorerAdvanced + "TaskbarAnimations", RegistryValueState.DWord(0))),

        Tweak("MenuDelay", OptimizationCategory.Quick, RiskLevel.Low, false, null,
            (@"HKCU\Control Panel\Desktop|MenuShowDelay", RegistryValueState.Text("100"))),

        Tweak("BackgroundApps", OptimizationCategory.Quick, RiskLevel.Low, false,
            p => !p.IsWindows11,
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications|GlobalUserDisabled",
                RegistryValueState.DWord(1)),
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search|BackgroundAppGlobalToggle",
                RegistryValueState.DWord(0))),

        // ===== Game mode =====
        Tweak("GameMode", OptimizationCategory.Gaming, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\GameBar|AutoGameModeEnabled", RegistryValueState.DWord(1)),
            (@"HKCU\Software\Microsoft\GameBar|AllowAutoGameMode", RegistryValueState.DWord(1))),

        Tweak("GameDvr", OptimizationCategory.Gaming, RiskLevel.Low, false, null,
            (@"HKCU\System\GameConfigStore|GameDVR_Enabled", RegistryValueState.DWord(0)),
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR|AppCaptureEnabled",
                RegistryValueState.DWord(0))),

        Tweak("MouseAccel", OptimizationCategory.Gaming, RiskLevel.Low, false, null,
            (@"HKCU\Control Panel\Mouse|MouseSpeed", RegistryValueState.Text("0")),
            (@"HKCU\Control Panel\Mouse|MouseThreshold1", RegistryValueState.Text("0")),
            (@"HKCU\Control Panel\Mouse|MouseThreshold2", RegistryValueState.Text("0"))),

        new PowerPlanAction("HighPerformancePlan", OptimizationCategory.Gaming,
            PowerSchemeHandler.HighPerformance),

        new RegistryTweakAction("HardwareScheduling", OptimizationCategory.Gaming,
            RiskLevel.Medium, true,
            p => p.HardwareSchedulingSupported && p.WindowsBuild >= 19041,
            (@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers|HwSchMode",
                RegistryValueState.DWord(2), PrivilegeLevel.Administrator)),

        // ===== Privacy =====
        Tweak("AdvertisingId", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo|Enabled",
                RegistryValueState.DWord(0))),

        Tweak("StartSuggestions", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (Cdm + "SystemPaneSuggestionsEnabled", RegistryValueState.DWord(0)),
            (Cdm + "SubscribedContent-338388Enabled", RegistryValueState.DWord(0))),

        Tweak("LockScreenTips", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (Cdm + "RotatingLockScreenOverlayEnabled", RegistryValueState.DWord(0)),
            (Cdm + "SubscribedContent-338387Enabled", RegistryValueState.DWord(0))),

        Tweak("SettingsSuggestions", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (Cdm + "SubscribedContent-338393Enabled", RegistryValueState.DWord(0)),
            (Cdm + "SubscribedContent-353694Enabled", RegistryValueState.DWord(0)),
            (Cdm + "SubscribedContent-353696Enabled", RegistryValueState.DWord(0))),

        Tweak("TipsNotifications", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (Cdm + "SubscribedContent-338389Enabled", RegistryValueState.DWord(0)),
            (Cdm + "SubscribedContent-310093Enabled", RegistryValueState.DWord(0)),
            (Cdm + "SoftLandingEnabled", RegistryValueState.DWord(0))),

        Tweak("SilentAppInstall", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (Cdm + "SilentInstalledAppsEnabled", RegistryValueState.DWord(0))),

        Tweak("ExplorerAds", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (ExplorerAdvanced + "ShowSyncProviderNotifications", RegistryValueState.DWord(0))),

        Tweak("TailoredExperiences", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy|TailoredExperiencesWithDiagnosticDataEnabled",
                RegistryValueState.DWord(0))),

        Tweak("FeedbackPrompts", OptimizationCategory.Advanced, RiskLevel.Low, false, null,
            (@"HKCU\Software\Microsoft\Siuf\Rules|NumberOfSIUFInPeriod", RegistryValueState.DWord(0))),

        new ServiceStartupAction("TelemetryServices", OptimizationCategory.Advanced,
            RiskLevel.Medium, new[]
            {
                ("DiagTrack", ServiceStartMode.Disabled),
                ("dmwappushservice", ServiceStartMode.Disabled),
            }),

        new ServiceStartupAction("MapsBroker", OptimizationCategory.Advanced, RiskLevel.Low,
            new[] { ("MapsBroker", ServiceStartMode.Manual) }),
    ];

    /// <summary>
    /// Linear scan over All that returns null when no action has this Id; if two share an Id, only
    /// the earlier one is ever found.
    /// </summary>
    public static CatalogAction? Find(string id) =>
        All.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Turns each (Location, State) pair into a triple with User privilege. An entry that needs
    /// another privilege, like HardwareScheduling at Admin, must construct RegistryTweakAction
    /// itself.
    /// </summary>
    private static RegistryTweakAction Tweak(
        string name,
        OptimizationCategory category,
        RiskLevel risk,
        bool restart,
        Func<SystemProfile, bool>? applicable,
        params (string Location, RegistryValueState State)[] values) =>
            new(name, category, risk, restart, applicable,
                values.Select(v => (v.Location, v.State, User)).ToArray());
}
