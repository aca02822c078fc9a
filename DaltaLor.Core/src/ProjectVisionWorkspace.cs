/*
 * Immutable records describe a project vision workspace's file locations and contents, the outcome
 * of saving a vision, and each station's summary status, which can format itself as a one-line
 * report.
 */
namespace DaltaLor.Core;

public sealed record ProjectVisionWorkspace(
    string DirectoryPath,
    string VisionFilePath,
    string OverviewFilePath,
    string StationIndexFilePath,
    string AgentContextFilePath,
    string StationsDirectoryPath,
    string HistoryDirectoryPath,
    string Context,
    IReadOnlyList<string> Files,
    IReadOnlyList<ProjectVisionStationSummaryStatus> SummaryStatuses,
    int StationCount);

public sealed record ProjectVisionSaveResult(
    bool Changed,
    string VisionFilePath,
    string HistoryFilePath);

public sealed record ProjectVisionStationSummaryStatus(
    string StationInstanceId,
    string StationName,
    ProjectVisionSummaryState State,
    string SummaryFilePath,
    string StationVisionFilePath,
    string SourceVisionSha256,
    string RecordedVisionSha256,
    string Message)
{
    public string BuildReportLine()
    {
        // A blank or whitespace source hash adds no suffix, so the report omits the key entirely.
        var sourceHashPart = string.IsNullOrWhiteSpace(SourceVisionSha256)
            ? string.Empty
            : " sourceVisionSha256=" + SourceVisionSha256;

        // Only the first eight id characters are shown; Math.Min keeps shorter ids, such as
        // "ab12", whole instead of overrunning the range.
        return $"{StationName} ({StationInstanceId[..Math.Min(8, StationInstanceId.Length)]}): {State} - {Message}{sourceHashPart}";
    }
}
