/*
 * Holds one station's file and reload state and derives a short label and a report line from it.
 */
namespace DaltaLor;

internal sealed record DaltaLorStationStatus(
  Guid InstanceId,
  string Name,
  string StationFilePath,
  DaltaLor.Core.ProjectStationFileState FileState,
  bool HasActiveVersion,
  string FileMessage,
  string? ReloadError)
{
  public string ShortInstanceId => DaltaLor.Core.ProjectLayout.GetShortInstanceId(InstanceId);
  /// <summary>
  /// A reload is needed when the file state is not Ok or a reload error was recorded.
  /// </summary>
  public bool RequiresReload => FileState != DaltaLor.Core.ProjectStationFileState.Ok || ReloadError is not null;
  /// <summary>
  /// A recorded reload error overrides the file state in the label.
  /// </summary>
  public string StateLabel => ReloadError is null
    ? FileState switch
    {
      DaltaLor.Core.ProjectStationFileState.Ok => "current",
      DaltaLor.Core.ProjectStationFileState.ReloadPending => "reload pending",
      DaltaLor.Core.ProjectStationFileState.Missing => "station.md missing",
      DaltaLor.Core.ProjectStationFileState.Unavailable => "not loaded",
      DaltaLor.Core.ProjectStationFileState.Unreadable => "station.md unreadable",
      _ => "unknown"
    }
    : HasActiveVersion ? "reload failed; last good active" : "reload failed";

  public string BuildReportLine()
  {
    // The reload error, when present, is shown instead of the file message.
    var detail = ReloadError ?? FileMessage;
    return $"{ShortInstanceId} | {Name} | {StateLabel} | {detail}";
  }
}
