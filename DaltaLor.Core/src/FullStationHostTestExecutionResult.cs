/*
 * Carries the outcome of a full-Station host test execution, along with the preflight result it
 * ran under, and renders it as a plain-text preview. The preview lists the contract version, the
 * state, three yes/no flags and one dash-prefixed line per message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaltaLor.Core;

public sealed record FullStationHostTestExecutionResult(
    string ContractVersion,
    FullStationHostTestExecutionState State,
    bool ProductionStructuralApplyEnabled,
    bool AdapterMutationAttempted,
    bool RollbackVerified,
    FullStationHostPreflightResult Preflight,
    IReadOnlyList<string> Messages)
{
    public const string CurrentContractVersion =
        "daltalor-full-station-host-test-executor/v1";

    public string FormatPreview()
    {
        var builder = new StringBuilder();
        builder.AppendLine(ContractVersion);
        builder.Append("State: ").AppendLine(State.ToString());
        builder.Append("Production structural apply enabled: ")
            .AppendLine(ProductionStructuralApplyEnabled ? "yes" : "no");
        builder.Append("Adapter mutation attempted: ")
            .AppendLine(AdapterMutationAttempted ? "yes" : "no");
        builder.Append("Rollback verified: ")
            .AppendLine(RollbackVerified ? "yes" : "no");
        foreach (string message in Messages)
        {
            builder.Append("- ").AppendLine(message);
        }

        // TrimEnd drops the newline left by the last AppendLine, so with no messages the preview
        // ends at the rollback line.
        return builder.ToString().TrimEnd();
    }
}
