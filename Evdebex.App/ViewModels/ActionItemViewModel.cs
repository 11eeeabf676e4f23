/*
 * Wraps optimization actions and logon entries as bindable cards for the UI. An action card
 * receives an ActionPreview from outside through Update, or an error message through SetReadError.
 * From either it derives the target rows and the ActionState that drives the state text and
 * whether Apply is offered. Texts are resolved from Loc.Instance on every read, and they are
 * raised again only by RefreshTexts. A startup card exposes its StartupEntry as display strings
 * and flags. It keeps only a revert id of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Evdebex.App.Localization;
using Evdebex.Core.Changes;
using Evdebex.Optimization.Pipeline;
using Evdebex.SystemOps.Startup;

namespace Evdebex.App.ViewModels;

/// <summary>One row of the diff table.</summary>
public sealed record TargetRowViewModel(
    string Path,
    string CurrentText,
    string DesiredText,
    bool AlreadyApplied,
    bool IsAdministrator);

/// <summary>
/// One catalog action or planned change shown as a card. Holds the localized texts plus the preview it
/// receives from the runner; never executes anything itself.
/// </summary>
public sealed partial class ActionItemViewModel : ObservableObject
{
    /// <summary>
    /// Because StateText and CanApply are computed from State, a change to State also raises both
    /// of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(CanApply))]
    private ActionState _state;

    /// <summary>
    /// Null means the last read succeeded, because Update clears this value.
    /// </summary>
    [ObservableProperty]
    private string? _readError;

    [ObservableProperty]
    private IReadOnlyList<TargetRowViewModel> _targets = Array.Empty<TargetRowViewModel>();

    [ObservableProperty]
    private long? _revertOperationId;

    /// <summary>The target list stays collapsed until the user asks for it.</summary>
    [ObservableProperty]
    private bool _isExpanded;

    public ActionItemViewModel(IOptimizationAction action)
    {
        Action = action;
    }

    public IOptimizationAction Action { get; }

    public string Title => Loc.Instance[Action.TitleKey];

    public string Description => Loc.Instance[Action.DescriptionKey];

    public string SideEffects => Loc.Instance[Action.SideEffectsKey];

    /// <summary>
    /// The key is built from the enum name, so Risk Low looks up "Risk_Low".
    /// </summary>
    public string RiskText => Loc.Instance["Risk_" + Action.Risk];

    /// <summary>Whether the risk badge is shown; nothing is flagged for a safe action.</summary>
    public bool IsRisky => Action.Risk != RiskLevel.Low;

    /// <summary>True when at least one target is machine-wide.</summary>
    public bool NeedsAdministrator => Action.PlanChanges().Any(c => c.Target.Privilege == PrivilegeLevel.Administrator);

    public bool RequiresRestart => Action.RequiresRestart;

    /// <summary>
    /// The key is built the same way, so NotApplied reads "ActionState_NotApplied".
    /// </summary>
    public string StateText => Loc.Instance["ActionState_" + State];

    /// <summary>
    /// Applied and Unknown both leave Apply disabled, and so does any state after a read error.
    /// </summary>
    public bool CanApply => State is ActionState.NotApplied or ActionState.Partial;

    /// <summary>Receives a preview computed off the UI thread.</summary>
    public void Update(ActionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ReadError = null;

        // Each change becomes one row, and a row is marked as needing admin only when its own
        // target is machine-wide.
        Targets = preview.Changes
            .Select(c => new TargetRowViewModel(
                TargetLabels.For(c.Target),
                c.CurrentText,
                c.DesiredText,
                c.AlreadyApplied,
                c.Target.Privilege == PrivilegeLevel.Administrator))
            .ToList();
        // A preview that is fully applied gives Applied. Otherwise a single applied change is
        // enough for Partial. For example, with three changes and one applied, the state is
        // Partial. With none applied, or no changes at all, the state is NotApplied.
        State = preview.IsFullyApplied
            ? ActionState.Applied
            : preview.Changes.Any(c => c.AlreadyApplied) ? ActionState.Partial : ActionState.NotApplied;
    }

    /// <summary>
    /// Clearing the rows and setting Unknown removes the stale preview and disables Apply until the
    /// next successful Update.
    /// </summary>
    public void SetReadError(string message)
    {
        ReadError = message;
        Targets = Array.Empty<TargetRowViewModel>();
        State = ActionState.Unknown;
    }

    /// <summary>
    /// ReadError is not included here, so a message that was already shown stays in the language it
    /// was set in.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(SideEffects));
        OnPropertyChanged(nameof(RiskText));
        OnPropertyChanged(nameof(StateText));
    }

    /// <summary>
    /// Bindings are told to re-read "CanRevert" whenever the revert id is set or cleared.
    /// </summary>
    partial void OnRevertOperationIdChanged(long? value) => OnPropertyChanged("CanRevert");

    /// <summary>True while the journal holds an operation of this action that can be reverted.</summary>
    public bool CanRevert => RevertOperationId is not null;
}

/// <summary>
/// One logon program shown in the Startup page, with its origin, publisher and status.
/// </summary>
public sealed partial class StartupItemViewModel : ObservableObject
{
    public StartupItemViewModel(StartupEntry entry)
    {
        Entry = entry;
    }

    public StartupEntry Entry { get; }

    public string Name => Entry.Name;

    /// <summary>
    /// The display name falls back to Name when Description is null, empty or whitespace.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Entry.Description) ? Entry.Name : Entry.Description!;

    /// <summary>The toggle button's accessible name, including the program it acts on.</summary>
    public string ToggleAutomationName => $"{ToggleText}: {DisplayName}";

    public string Command => Entry.Command;

    public bool IsEnabled => Entry.Enabled;

    public bool IsProtected => Entry.IsProtected;

    /// <summary>True for machine-wide entries.</summary>
    public bool NeedsAdministrator => Entry.Privilege == PrivilegeLevel.Administrator;

    public bool FileMissing => !Entry.FileExists;

    /// <summary>
    /// The status reflects the entry as it was captured, and it changes only when a new entry is
    /// wrapped.
    /// </summary>
    public string StatusText => Loc.Instance[Entry.Enabled ? "Startup_Enabled" : "Startup_Disabled"];

    /// <summary>
    /// The location enum name forms the key, following the same pattern as RiskText.
    /// </summary>
    public string LocationText => Loc.Instance["StartupLoc_" + Entry.Location];

    /// <summary>Who signed the commanded file, or why the origin counts as unverified.</summary>
    public string PublisherText => Entry.Signature switch
    {
        SignatureStatus.Verified => Loc.Instance.Format("Startup_SignedBy", Entry.Publisher ?? "?"),
        SignatureStatus.Invalid => Loc.Instance.Format("Startup_SignatureInvalid", Entry.Publisher ?? "?"),
        SignatureStatus.NoEmbeddedSignature => Entry.Publisher is null
            ? Loc.Instance["Startup_NoSignature"]
            : Loc.Instance.Format("Startup_Unverified", Entry.Publisher),
        _ => Loc.Instance["Startup_NotChecked"],
    };

    /// <summary>
    /// Only Verified counts as verified, so NoEmbeddedSignature and the unchecked states do not.
    /// </summary>
    public bool IsVerified => Entry.Signature == SignatureStatus.Verified;

    /// <summary>
    /// Only Invalid is flagged, so a missing signature is not treated as a problem here.
    /// </summary>
    public bool HasSignatureProblem => Entry.Signature == SignatureStatus.Invalid;

    /// <summary>The state after the toggle, which is the verb the button announces.</summary>
    public string ToggleText => Loc.Instance[Entry.Enabled ? "Startup_Disable" : "Startup_Enable"];

    /// <summary>Protected entries cannot be toggled.</summary>
    public bool CanToggle => !Entry.IsProtected;

    [ObservableProperty]
    private long? _revertOperationId;

    /// <summary>
    /// This mirrors the action card, and raises "CanRevert" whenever the revert id changes.
    /// </summary>
    partial void OnRevertOperationIdChanged(long? value) => OnPropertyChanged("CanRevert");

    /// <summary>True while the journal holds a revertible toggle of this entry.</summary>
    public bool CanRevert => RevertOperationId is not null;
}
