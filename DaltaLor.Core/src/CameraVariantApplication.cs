/*
 * Declares an exception for variant definition errors, optionally wrapping an inner cause, and an
 * immutable record reporting an applied variant's identity, source file, update counts and
 * selected entries.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public sealed class VariantDefinitionException : Exception
{
    public VariantDefinitionException(string message)
        : base(message)
    {
    }

    public VariantDefinitionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed record VariantApplicationResult(
    string VariantId,
    string VariantName,
    string VariantFilePath,
    int UpdatedStationCount,
    int UpdatedParameterCount,
    IReadOnlyList<VariantParameterEntry> SelectedEntries);
