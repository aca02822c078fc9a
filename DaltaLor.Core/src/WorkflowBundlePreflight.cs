/*
 * Validation gates for workflow-bundle canvas plans; any other schema returns at once. Validate
 * parses each create_station operation's Station markdown, checks its code against its interface
 * and passes it to a host compiler, gathering up to eight failures into one CanvasPlanException.
 * ValidateFirstSolution checks the Station receipts after a first solve. It fails when a completed
 * solution was invalidated, when the receipt count or activation is off, or when a workflow step
 * produced no valid geometry.
 */
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

public static class WorkflowBundlePreflight
{
    public static void ValidateFirstSolution(
        CanvasPlan plan,
        IReadOnlyList<WorkflowBundleStationReceipt> evidence)
    {
        if (plan.Schema != "daltalor-workflow-bundle/v1")
            return;

        // A Station counts as invalidated only when it finished its first solution, is Activated,
        // and has a known phase other than Computed. Such a Station would pass the activation
        // check below, so this is the only place that catches it; a null phase is not flagged.
        var invalidated = evidence
            .Where(station => station.FirstSolutionCompleted
                && station.Status == "Activated"
                && station.SolutionPhase is not null
                && station.SolutionPhase != "Computed")
            .ToArray();
        if (invalidated.Length > 0)
            throw new CanvasPlanException(
                "WORKFLOW_SOLUTION_INVALIDATED: the completed Station solution was invalidated before final verification. "
                + "Inspect host wiring/solution order before changing geometry code. "
                + DescribeOutputs(invalidated));

        // The receipt count must equal the number of create_station operations exactly. For
        // example, 3 operations with 2 Activated receipts still fail, and the message lists every
        // receipt's diagnostic.
        var expectedStations = plan.Operations.Count(operation => operation.Op == "create_station");
        if (evidence.Count != expectedStations ||
            evidence.Any(station => station.Status != "Activated" || !station.FirstSolutionCompleted))
        {
            throw new CanvasPlanException(
                "WORKFLOW_BUNDLE_SOLUTION_FAILED: " +
                string.Join(" | ", evidence.Select(station => station.Name + ": " + station.Diagnostic)));
        }

        // Applies only to plans with a WorkflowStep. At least one output across all Stations must
        // have a positive ValidGeometryCount and a type of exactly point, curve, brep, mesh or
        // geometry. The match is case-sensitive, so "Brep" does not count.
        if (plan.WorkflowStep is not null && !evidence.Any(station => station.Outputs is not null && station.Outputs.Any(output =>
                output.ValidGeometryCount > 0
                && output.Type is "point" or "curve" or "brep" or "mesh" or "geometry")))
        {
            throw new CanvasPlanException(
                "WORKFLOW_STEP_NO_GEOMETRY: the step must produce valid non-empty geometry before becoming visible progress. "
                + DescribeOutputs(evidence));
        }
    }

    /// <summary>
    /// Bounds the message: at most 4 Stations with at most 8 outputs each, every text field cut by
    /// Short.
    /// </summary>
    private static string DescribeOutputs(IEnumerable<WorkflowBundleStationReceipt> evidence) => string.Join(" | ",
        evidence.Take(4).Select(station =>
            $"Station {Short(station.StationId)} phase={Short(station.SolutionPhase ?? "unknown")} values={station.OutputValueCount}; " +
            string.Join(", ", (station.Outputs ?? Array.Empty<WorkflowOutputReceipt>()).Take(8)
                .Select(output => $"{Short(output.Id)}:{Short(output.Type)} count={output.Count} valid={output.ValidGeometryCount}"))));

    /// <summary>
    /// Keeps the first 64 characters and turns control characters into spaces, so "a\nb" becomes "a
    /// b" and the error stays on one line.
    /// </summary>
    private static string Short(string text) => new(text.Take(64).Select(character =>
        char.IsControl(character) ? ' ' : character).ToArray());

    /// <summary>
    /// With no compiler, every Station that parses and passes the interface check records "No host
    /// Station compiler is available." as its failure.
    /// </summary>
    public static void Validate(CanvasPlan plan, Action<ParsedStation>? compile)
    {
        if (plan.Schema != "daltalor-workflow-bundle/v1")
            return;

        var failures = new List<string>();
        foreach (var operation in plan.Operations.Where(item => item.Op == "create_station"))
        {
            try
            {
                var station = StationParser.Parse(operation.StationMarkdown);
                AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(station, station.Code);
                if (compile is null)
                    throw new InvalidOperationException("No host Station compiler is available.");
                compile(station);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Messages longer than 2000 characters are cut to their first 2000.
                var message = exception.Message.Length > 2000 ? exception.Message[..2000] : exception.Message;
                failures.Add(operation.Ref + ": " + message);
                // Stops after the eighth failure; later operations are not checked.
                if (failures.Count >= 8)
                    break;
            }
        }
        if (failures.Count > 0)
            throw new CanvasPlanException("WORKFLOW_PREFLIGHT_FAILED: " + string.Join(" | ", failures));
    }
}
