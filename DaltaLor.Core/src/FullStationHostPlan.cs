/*
 * Renders a station-host plan, which holds yes/no flags, per-parameter actions and blocker
 * messages, as a plain-text preview. FormatPreview writes the contract version, then six yes/no
 * flag lines, then one line per action, then one line per blocker, always in that order.
 */
using System.Collections.Generic;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Transaction-shaped plan for applying a full station-host parameter contract.
/// <para>
/// This object is the mechanical boundary between a frontend/design tool station
/// and the DaltaLor source cell's host. It currently exposes a complete,
/// dry-run preview of parameter rebuild/migration work; writing the actual .gvi
/// structure still requires a rollback transaction implementation.
/// </para>
/// </summary>
public sealed record FullStationHostPlan(
    string ContractVersion,
    bool IsComparable,
    bool IsMechanicallyComplete,
    bool RequiresTransactionalRollback,
    bool HasIntentionalWireRemoval,
    bool HasUnresolvedWireRisk,
    bool StructuralApplyEnabled,
    IReadOnlyList<StationHostParameterAction> Actions,
    IReadOnlyList<string> Blockers)
{
    /// <summary>
    /// FormatPreview prints ContractVersion exactly as passed in and does not compare it with this
    /// constant.
    /// </summary>
    public const string CurrentContractVersion = "daltalor-full-station-host-plan/v1";

    public string FormatPreview()
    {
        StringBuilder sb = new();
        sb.AppendLine(ContractVersion);
        sb.Append("Comparable: ").AppendLine(IsComparable ? "yes" : "no");
        sb.Append("Mechanically complete: ").AppendLine(IsMechanicallyComplete ? "yes" : "no");
        sb.Append("Transactional rollback required: ").AppendLine(RequiresTransactionalRollback ? "yes" : "no");
        sb.Append("Intentional wire removal: ").AppendLine(HasIntentionalWireRemoval ? "yes" : "no");
        sb.Append("Unresolved wire risk: ").AppendLine(HasUnresolvedWireRisk ? "yes" : "no");
        sb.Append("Structural apply enabled: ").AppendLine(StructuralApplyEnabled ? "yes" : "no");

        foreach (StationHostParameterAction action in Actions)
        {
            // Each action becomes "- [Kind] Direction.ParameterId | before -> after |
            // BeforeType/BeforeAccess -> AfterType/AfterAccess | Message", and a null index or a
            // blank type or access prints "-"; for example BeforeIndex 2 with AfterIndex null
            // gives "2 -> -".
            sb.Append("- [")
                .Append(action.Kind)
                .Append("] ")
                .Append(action.Direction)
                .Append('.')
                .Append(action.ParameterId)
                .Append(" | ")
                .Append(action.BeforeIndex?.ToString() ?? "-")
                .Append(" -> ")
                .Append(action.AfterIndex?.ToString() ?? "-")
                .Append(" | ")
                .Append(string.IsNullOrWhiteSpace(action.BeforeType) ? "-" : action.BeforeType)
                .Append('/')
                .Append(string.IsNullOrWhiteSpace(action.BeforeAccess) ? "-" : action.BeforeAccess)
                .Append(" -> ")
                .Append(string.IsNullOrWhiteSpace(action.AfterType) ? "-" : action.AfterType)
                .Append('/')
                .Append(string.IsNullOrWhiteSpace(action.AfterAccess) ? "-" : action.AfterAccess)
                .Append(" | ")
                .AppendLine(action.Message);
        }

        // Blockers come after all actions, so a reader sees the action list before the reasons the
        // plan is blocked.
        foreach (string blocker in Blockers)
        {
            sb.Append("- BLOCKED: ").AppendLine(blocker);
        }

        // TrimEnd drops the newline left by the last AppendLine; with no actions and no blockers
        // the text ends at the structural apply line.
        return sb.ToString().TrimEnd();
    }
}
