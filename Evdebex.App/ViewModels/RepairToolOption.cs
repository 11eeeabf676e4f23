/*
 * Describes one tool row, looking up its texts from localization keys built from the kind's name.
 * The row shares the owner page's run command, so the busy state that disables that command
 * applies to every row at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evdebex.App.Localization;
using Evdebex.Core.Repair;

namespace Evdebex.App.ViewModels;

/// <summary>One row of the repair tools list, prepared for display. Kept beside <see cref="ToolsViewModel"/>.</summary>
public sealed class RepairToolOption : ObservableObject
{
    private readonly ToolsViewModel _owner;

    public RepairToolOption(RepairKind kind, ToolsViewModel owner)
    {
        _owner = owner;
        Kind = kind;
    }

    public RepairKind Kind { get; }

    public string Title => RepairTexts.Name(Kind);

    /// <summary>The command this row runs, as shown to the user.</summary>
    public string Command => Loc.Instance["Rep_Cmd_" + Kind];

    public string Description => Loc.Instance["Rep_Desc_" + Kind];

    /// <summary>Roughly how long it takes, in a sentence.</summary>
    public string DurationText => Loc.Instance["Rep_Dur_" + Kind];

    public bool ModifiesSystem => RepairKindInfo.ModifiesSystem(Kind);
    /// <summary>
    /// The inverse of ModifiesSystem, exposed separately for binding.
    /// </summary>
    public bool ReadOnly => !ModifiesSystem;

    public bool UsesInternet => Kind == RepairKind.DismRestoreHealth;

    public IRelayCommand RunCommand => _owner.RunCommand;

    /// <summary>
    /// Called by the owner page on a language change; only these four properties are localized.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Command));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(DurationText));
    }
}
