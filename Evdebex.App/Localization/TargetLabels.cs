/*
 * Puts into words the target that a completed change touched, chosen by its Kind string. Some
 * labels stand alone, some insert the raw path, and the memory, update and repair labels build
 * their resource key from the path. Any kind not listed, or a DNS path that does not parse, falls
 * back to the raw path text.
 */
using Evdebex.Core.Changes;
using Evdebex.Network.Adapters;
using Evdebex.Network.Dns;

namespace Evdebex.App.Localization;

/// <summary>
/// Turns what a completed step actually changed into words.
/// </summary>
public static class TargetLabels
{
    /// <summary>Names "which setting" as a person would, given one target kind.</summary>
    /// <remarks>
    /// Kinds the catalogue does not know keep their raw <see cref="ChangeTarget.Path"/>: the
    /// journal stores targets as plain text and a newer build may write a kind this build has
    /// never heard of, and "something was changed" is still more honest than nothing.
    /// </remarks>
    public static string For(ChangeTarget target)
    {
        // Throws for a null target before Kind or Path is read.
        ArgumentNullException.ThrowIfNull(target);

        // Kinds are matched exactly and case-sensitively, so "Service" would not match "service".
        return target.Kind switch
        {
            "powerscheme" => Loc.Instance["Target_PowerScheme"],

            "service" => Loc.Instance.Format("Target_Service", target.Path),

            "dns" when DnsTargets.TryParse(target.Path, out var nic, out var family)
                => Loc.Instance.Format(
                    "Target_Dns",
                    family == DnsFamily.IPv4 ? "IPv4" : "IPv6",
                    NetworkAdapters.NameOf(nic)),

            "dpi" => Loc.Instance["Target_Dpi"],

            "service-run" => Loc.Instance.Format("Target_ServiceRun", target.Path),

            // A memory step's target path is the area it worked on: the label reuses the
            // area's own name so the two never drift apart.
            "memory" => Loc.Instance["MemArea_" + target.Path],

            // The path names what the update step changed; each has its own label.
            "update" => Loc.Instance["Upd_Target_" + target.Path],

            // The path names the check that ran.
            "repair" => Loc.Instance["Rep_Name_" + target.Path],

            _ => target.Path,
        };
    }
}
