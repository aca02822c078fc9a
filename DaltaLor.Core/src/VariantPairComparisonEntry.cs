/*
 * Describes one parameter compared between a baseline and a selected variant, and renders it as a
 * pipe-separated report line tagged with its state.
 */
namespace DaltaLor.Core;

public sealed record VariantPairComparisonEntry(
    string InstanceId,
    string StationName,
    string ParameterId,
    string ParameterName,
    VariantPairComparisonState State,
    string? BaselineValue,
    string? SelectedValue)
{
    /// <summary>
    /// Each missing state prints InstanceId and only the side that has a value. Same prints just
    /// SelectedValue, Changed prints baseline then selected, and any other state prints UNKNOWN.
    /// </summary>
    public string BuildReportLine() => State switch
    {
        VariantPairComparisonState.Same => $"SAME | {StationName} | {ParameterName} [{ParameterId}] = {SelectedValue}",
        VariantPairComparisonState.Changed => $"CHANGED | {StationName} | {ParameterName} [{ParameterId}] | baseline: {BaselineValue} -> selected: {SelectedValue}",
        VariantPairComparisonState.MissingInBaseline => $"MISSING IN BASELINE | {StationName} [{InstanceId}] | {ParameterName} [{ParameterId}] | selected: {SelectedValue}",
        VariantPairComparisonState.MissingInSelected => $"MISSING IN SELECTED | {StationName} [{InstanceId}] | {ParameterName} [{ParameterId}] | baseline: {BaselineValue}",
        _ => $"UNKNOWN | {StationName} | {ParameterName} [{ParameterId}]"
    };
}
