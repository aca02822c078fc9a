namespace DaltaLor;

/// <summary>
/// Normalized live Grasshopper contract for the Core-pure snapshot boundary.
/// This is evidence and preview data, not an approval to mutate a host.
/// </summary>
internal sealed record GrasshopperFullStationHostCapture(
    DaltaLor.Core.FullStationHostSnapshot Snapshot,
    IReadOnlyDictionary<string, byte[]> RollbackParameterPayloads)
{
    /// <summary>
    /// Written as the first line of the preview so the text format can be recognised.
    /// </summary>
    public const string CurrentContractVersion = "daltalor-grasshopper-host-capture/v1";

    public string FormatPreview()
    {
        // Counts wire endpoints across all parameters; duplicates per parameter were already
        // removed during capture.
        var captured = Snapshot.Parameters.Sum(parameter => parameter.WireEndpointIds.Count);
        return string.Join(
            Environment.NewLine,
            CurrentContractVersion,
            "Source SHA-256: " + Snapshot.SourceFingerprint,
            $"Captured Station parameters: {Snapshot.Parameters.Count}",
            $"Captured wire endpoints: {captured}",
            $"Serialized rollback payloads: {RollbackParameterPayloads.Count}",
            "Host mutation performed: no");
    }
}
