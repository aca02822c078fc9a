/*
 * Declares the records passed through slider family synchronization: a per-control entry holding a
 * JSON value and an update time, and result records that carry documents with counts of changed
 * documents and entries.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record SliderFamilyEntry(
    string ControlId,
    string ControlName,
    string ControlType,
    JsonElement Value,
    string UpdatedAtUtc);

public sealed record SliderFamilySynchronizationResult(
    IReadOnlyList<SliderFamilyDocument> Documents,
    int ChangedDocumentCount,
    int ChangedEntryCount);

public sealed record SliderFamilyFileSynchronizationResult(
    IReadOnlyList<string> Paths,
    IReadOnlyList<SliderFamilyDocument> Documents,
    int ChangedDocumentCount,
    int ChangedEntryCount);

public class SliderFamilyException(string message) : Exception(message);

/// <summary>
/// Derives from SliderFamilyException, so a handler that catches the base type also catches
/// conflicts.
/// </summary>
public sealed class SliderFamilyConflictException(string message) : SliderFamilyException(message);
