/*
 * Holds one parameter's comparison result for a single variant and turns it into a pipe-separated
 * report line.
 */
namespace DaltaLor.Core;

public sealed record VariantComparisonEntry(
    string InstanceId,
    string StationName,
    string ParameterId,
    string ParameterName,
    VariantComparisonState State,
    string? ProjectValue,
    string? VariantValue)
{
    /// <summary>
    /// Only Changed prints both values and Current prints just VariantValue. Both missing states
    /// print no value, and only MissingStation adds InstanceId. Any other state falls to UNKNOWN.
    /// </summary>
    public string BuildReportLine() => State switch
    {
        VariantComparisonState.Current => $"CURRENT | {StationName} | {ParameterName} [{ParameterId}] = {VariantValue}",
        VariantComparisonState.Changed => $"CHANGED | {StationName} | {ParameterName} [{ParameterId}] | project: {ProjectValue} -> variant: {VariantValue}",
        VariantComparisonState.MissingStation => $"MISSING STATION | {StationName} [{InstanceId}] | {ParameterName} [{ParameterId}]",
        VariantComparisonState.MissingParameter => $"MISSING PARAMETER | {StationName} | {ParameterName} [{ParameterId}]",
        _ => $"UNKNOWN | {StationName} | {ParameterName} [{ParameterId}]"
    };
}
