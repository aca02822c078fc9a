/*
 * Immutable record of one file read: path, content, hash, truncation flag, and three optional
 * attachments that default to null.
 */
namespace DaltaLor.Core;

public sealed record HermesProjectReadResult(
    string RelativePath,
    string Content,
    string Sha256,
    bool IsTruncated,
    HermesStationEditCapsule? StationEditCapsule = null,
    HermesProjectTaskCapsule? ProjectTaskCapsule = null,
    WorkflowJournalSummary? WorkflowSummary = null);
