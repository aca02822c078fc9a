/*
 * Holds counts from a station input sync, whose total updates or a changed source catalog signal
 * that the parameter file needs refreshing.
 */
namespace DaltaLor;

internal sealed record DaltaLorStationInputSyncSummary(
    int AutoUiUpdatedCount,
    int ManualLiveUpdatedCount,
    int ManualLiveSkippedCount,
    int TrackedParameterCount,
    bool SourceCatalogChanged)
{
    public int UpdatedCount => AutoUiUpdatedCount + ManualLiveUpdatedCount;
    public bool RequiresParameterFileRefresh => UpdatedCount > 0 || SourceCatalogChanged;
    public static DaltaLorStationInputSyncSummary Empty { get; } = new(0, 0, 0, 0, false);
}
