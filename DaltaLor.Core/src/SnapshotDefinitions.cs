using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Result of creating a human-classified project snapshot.
/// </summary>
/// <param name="SnapshotDirectory">Directory that contains the snapshot files.</param>
/// <param name="ManifestFilePath">Path to <c>snapshot-definition.json</c>.</param>
/// <param name="Definition">Created definition.</param>
public sealed record SnapshotCreationResult(
    string SnapshotDirectory,
    string ManifestFilePath,
    SnapshotDefinition Definition);

/// <summary>
/// Request for restoring one human-classified snapshot as a new project.
/// </summary>
/// <param name="TargetDirectory">Existing parent directory where a new directory is created.</param>
public sealed record SnapshotRestoreRequest(string TargetDirectory);

/// <summary>
/// Result after restoring a snapshot into a new project directory.
/// </summary>
/// <param name="TargetDirectory">Full restored project directory.</param>
/// <param name="GrasshopperDocumentPath">Path to the restored GhX file.</param>
/// <param name="ProjectRootDirectory">DaltaLor source project root.</param>
/// <param name="ProjectManifestFilePath">Path to the restored <c>project.json</c>.</param>
/// <param name="Definition">Restored snapshot definition.</param>
public sealed record SnapshotRestoreResult(
    string TargetDirectory,
    string GrasshopperDocumentPath,
    string ProjectRootDirectory,
    string ProjectManifestFilePath,
    SnapshotDefinition Definition);

/// <summary>
/// Verification result for a snapshot definition.
/// </summary>
/// <param name="IsValid">Whether the snapshot is structurally valid.</param>
/// <param name="Errors">Validation errors.</param>
/// <param name="Definition">Parsed definition.</param>
public sealed record SnapshotVerificationResult(
    bool IsValid,
    IReadOnlyList<string> Errors,
    SnapshotDefinition Definition);

/// <summary>
/// Canonical handling for human snapshot classifications.
/// </summary>
public static class SnapshotCategoryPolicy
{
    /// <summary>
    /// Parses user-facing category text into a canonical value.
    /// </summary>
    /// <param name="value">Category identifier, label or alias.</param>
    /// <returns>Canonical category.</returns>
    public static SnapshotCategory Parse(string value)
    {
        // Null, empty or whitespace-only input raises ArgumentException here, not
        // SnapshotDefinitionException. Callers that catch only the domain exception will not see
        // these cases.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Lowercasing, decomposing to FormD and dropping non-spacing marks folds accented input,
        // so "Geschützt" becomes "geschutzt". That is why both the "geschutzt" and "geschuetztes"
        // spellings appear as aliases below.
        var normalized = new string(
            value
                .Trim()
                .ToLowerInvariant()
                .Normalize(NormalizationForm.FormD)
                .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                .Select(character =>
                    char.IsLetterOrDigit(character)
                        ? character
                        : '_')
                .ToArray());

        // Every non-letter, non-digit character became '_', so separators can stack up. For
        // example, "Play - Test" becomes "play___test", and this loop reduces it to "play_test".
        while (normalized.Contains("__", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("__", "_", StringComparison.Ordinal);
        }

        // Strips the underscores left by leading or trailing punctuation or spaces, so "_final_"
        // matches "final".
        normalized = normalized.Trim('_');

        // Matching is exact on the normalized form, so "Play Test", "play-test" and "PLAY_TEST"
        // all resolve to PlayTest. Text that normalizes to no alias raises the domain exception,
        // which quotes the caller's original input rather than the normalized string.
        return normalized switch
        {
            "play_test" or "play" or "test" or "spiel_test" or "spiel" => SnapshotCategory.PlayTest,
            "working_backup" or "arbeits_backup" or "working" or "arbeitsbackup" => SnapshotCategory.WorkingBackup,
            "milestone" or "meilenstein" or "important_milestone" => SnapshotCategory.Milestone,
            "final" => SnapshotCategory.Final,
            "production" or "produktion" or "production_file" or "produktionsdatei" => SnapshotCategory.Production,
            "archive" or "geschuetztes_archiv" or "protected_archive" or "geschutztes_archiv" or
                "besonders_geschutztes_archiv" or "besonders_geschuetztes_archiv" => SnapshotCategory.ProtectedArchive,
            _ => throw new SnapshotDefinitionException(
                $"Unknown snapshot category '{value}'. Use play_test, working_backup, milestone, final, production or protected_archive.")
        };
    }

    /// <summary>
    /// Gets the stable technical identifier.
    /// </summary>
    public static string GetId(SnapshotCategory category) =>
        category switch
        {
            SnapshotCategory.PlayTest => "play_test",
            SnapshotCategory.WorkingBackup => "working_backup",
            SnapshotCategory.Milestone => "milestone",
            SnapshotCategory.Final => "final",
            SnapshotCategory.Production => "production",
            SnapshotCategory.ProtectedArchive => "protected_archive",
            _ => throw new ArgumentOutOfRangeException(nameof(category))
        };

    /// <summary>
    /// Gets the German display name.
    /// </summary>
    public static string GetDisplayName(SnapshotCategory category) =>
        category switch
        {
            SnapshotCategory.PlayTest => "Spiel/Test",
            SnapshotCategory.WorkingBackup => "Arbeits-Backup",
            SnapshotCategory.Milestone => "Meilenstein",
            SnapshotCategory.Final => "Final",
            SnapshotCategory.Production => "Produktionsdatei",
            SnapshotCategory.ProtectedArchive => "Besonders geschuetztes Archiv",
            _ => throw new ArgumentOutOfRangeException(nameof(category))
        };

    /// <summary>
    /// Gets the metadata protection level.
    /// </summary>
    public static string GetProtectionLevel(SnapshotCategory category) =>
        category switch
        {
            SnapshotCategory.PlayTest => "standard",
            SnapshotCategory.WorkingBackup => "standard",
            SnapshotCategory.Milestone => "guarded",
            SnapshotCategory.Final => "release",
            SnapshotCategory.Production => "production",
            SnapshotCategory.ProtectedArchive => "protected_archive",
            _ => throw new ArgumentOutOfRangeException(nameof(category))
        };

    /// <summary>
    /// Validates the request-specific quality expectations.
    /// </summary>
    public static void Validate(SnapshotCreationRequest request)
    {
        // Both null checks run before any rule, so a missing checklist raises
        // ArgumentNullException instead of being reported as a validation error.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Checklist);

        // Failures are collected rather than thrown one at a time, so the caller sees every unmet
        // requirement in a single message.
        var errors = new List<string>();

        // The plugin version is required for every category, including the least strict ones.
        if (string.IsNullOrWhiteSpace(request.PluginVersion))
        {
            errors.Add("pluginVersion is required.");
        }

        // These comparisons treat the enum's declaration order as ascending strictness, so each
        // check covers its category and every stricter one. Reordering or inserting enum members
        // silently changes which requirements apply.
        if (request.Category >= SnapshotCategory.Milestone &&
            string.IsNullOrWhiteSpace(request.Description))
        {
            // The message uses the stable identifier from GetId rather than the German display
            // name.
            errors.Add($"A description is required for category '{GetId(request.Category)}'.");
        }

        if (request.Category >= SnapshotCategory.Final &&
            !request.Checklist.GeometryChecked)
        {
            errors.Add("Geometry must be checked for final, production and protected archive snapshots.");
        }

        if (request.Category >= SnapshotCategory.Final &&
            !request.Checklist.InputsValidated)
        {
            errors.Add("Inputs must be validated for final, production and protected archive snapshots.");
        }

        // Production and stricter categories must also pass the geometry and input checks above,
        // because those apply from Final upward.
        if (request.Category >= SnapshotCategory.Production &&
            !request.Checklist.FabricationParametersChecked)
        {
            errors.Add("Fabrication parameters must be checked for production and protected archive snapshots.");
        }

        // No exception means the request met all rules for its category. Messages are joined with
        // Environment.NewLine, so the separator depends on the platform.
        if (errors.Count > 0)
        {
            throw new SnapshotDefinitionException(string.Join(Environment.NewLine, errors));
        }
    }
}

/// <summary>
/// Business/domain exception for invalid or corrupt snapshot definitions.
/// </summary>
public sealed class SnapshotDefinitionException : Exception
{
    /// <summary>
    /// Creates the exception.
    /// </summary>
    public SnapshotDefinitionException(string message) : base(message)
    {
    }

    /// <summary>
    /// Creates the exception with an inner exception.
    /// </summary>
    public SnapshotDefinitionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
