namespace DaltaLor.Core;

/// <summary>Paths of the history, latest and current-status files written for a reload receipt.</summary>
public sealed record StationReloadReceiptSaveResult(string HistoryFilePath, string LatestFilePath, string CurrentStatusFilePath);
