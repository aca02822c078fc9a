/*
 * Writes generated guidance text to a requested path without replacing content that matches
 * neither the current text nor a known generated version. Ensure normalizes the input and then
 * takes one of four paths. It creates the missing file, reports an identical file as current,
 * backs up and replaces a recognized older generated version (matched by text or SHA-256), or
 * leaves an edited file alone and sends the content to a companion file. Guidance content is
 * written through WriteAtomically, and backups are named by a content digest, so repeated runs
 * reuse one backup per version.
 */
using System.Security.Cryptography;
using System.Text;

namespace DaltaLor.Core;

/// <summary>Creates agent guidance while preserving user-edited guidance.</summary>
public static class GeneratedGuidanceDocumentStore
{
    /// <summary>
    /// Requires non-blank paths and non-null content. The result carries the requested path, the
    /// path that now holds the current content, the outcome state, an optional backup path and an
    /// optional user message.
    /// </summary>
    public static GeneratedGuidanceResolution Ensure(
        string requestedPath,
        string currentContent,
        IReadOnlyCollection<string> knownGeneratedVersions,
        string companionPath,
        string migrationBackupDirectory,
        IReadOnlyCollection<string>? knownGeneratedSha256 = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestedPath);
        ArgumentNullException.ThrowIfNull(currentContent);
        ArgumentException.ThrowIfNullOrWhiteSpace(companionPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(migrationBackupDirectory);
        var requested = Path.GetFullPath(requestedPath);
        var companion = Path.GetFullPath(companionPath);
        var current = Normalize(currentContent);
        // Known versions are normalized like the file on disk, so a BOM, CRLF line endings or
        // trailing whitespace do not stop a match; a null collection counts as empty.
        var known = (knownGeneratedVersions ?? Array.Empty<string>()).Select(Normalize).Distinct(StringComparer.Ordinal).ToArray();
        // Hash entries are trimmed and uppercased, and any entry that is not exactly 64 hex
        // characters is silently dropped; ComputeSha256 produces uppercase hex, so the lookup
        // matches.
        var knownHashes = (knownGeneratedSha256 ?? Array.Empty<string>())
            .Select(value => value.Trim().ToUpperInvariant())
            .Where(value => value.Length == 64 && value.All(Uri.IsHexDigit))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(requested))
        {
            // With overwrite false, a file that appears between the existence check and the move
            // makes the move throw instead of being replaced.
            WriteAtomically(requested, current, overwrite: false);
            return new GeneratedGuidanceResolution(
                requested,
                requested,
                GeneratedGuidanceResolutionState.Created,
                null,
                null);
        }
        // A file that differs from the current text only in BOM, line endings or trailing
        // whitespace counts as Current and is not rewritten.
        var existing = Normalize(File.ReadAllText(requested));
        if (existing.Equals(current, StringComparison.Ordinal))
        {
            return new GeneratedGuidanceResolution(
                requested,
                requested,
                GeneratedGuidanceResolutionState.Current,
                null,
                null);
        }
        if (known.Contains(existing, StringComparer.Ordinal)
            || knownHashes.Contains(ComputeSha256(existing)))
        {
            // The backup is copied from disk before the overwrite, so the old generated version
            // survives even if the write then fails.
            var backup = BackupKnownGeneratedVersion(requested, existing, migrationBackupDirectory);
            WriteAtomically(requested, current, overwrite: true);
            return new GeneratedGuidanceResolution(
                requested,
                requested,
                GeneratedGuidanceResolutionState.MigratedKnownGeneratedVersion,
                backup,
                null);
        }
        // Reaching here means the file was edited, so it stays untouched and the current text goes
        // to the companion path instead.
        var effective = EnsureCompanion(companion, current, known, migrationBackupDirectory);
        // The message uses a forward-slash path relative to the requested file's folder; for
        // example, /w/g.md with companion /w/sub/g.md gives "sub/g.md".
        var relative = Path.GetRelativePath(Path.GetDirectoryName(requested) ?? Path.GetPathRoot(requested) ?? string.Empty, effective)
            .Replace('\\', '/');
        return new GeneratedGuidanceResolution(
            requested,
            effective,
            GeneratedGuidanceResolutionState.PreservedEditedFileWithCompanion,
            null,
            $"DaltaLor preserved edited guidance at '{requested}' and wrote the current generated guidance to '{relative}'.");
    }

    /// <summary>
    /// Strips leading BOMs and turns CRLF and then any lone CR into LF. It then trims trailing
    /// whitespace and appends exactly one newline. For example, "a\r\nb \r\n\r\n" becomes "a\nb\n",
    /// and an empty string becomes "\n". CRLF is replaced first; otherwise each CRLF would become
    /// two newlines.
    /// </summary>
    public static string Normalize(string value)
    {
        return value.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').TrimEnd()
            + "\n";
    }

    /// <summary>
    /// Returns whichever path ends up holding the current content. Known versions are recognized
    /// here by text only, not by hash.
    /// </summary>
    private static string EnsureCompanion(
        string preferredPath,
        string normalizedCurrent,
        IReadOnlyCollection<string> known,
        string migrationBackupDirectory)
    {
        if (!File.Exists(preferredPath))
        {
            WriteAtomically(preferredPath, normalizedCurrent, overwrite: false);
            return preferredPath;
        }
        var existing = Normalize(File.ReadAllText(preferredPath));
        if (existing.Equals(normalizedCurrent, StringComparison.Ordinal))
        {
            return preferredPath;
        }
        if (known.Contains(existing, StringComparer.Ordinal))
        {
            BackupKnownGeneratedVersion(preferredPath, existing, migrationBackupDirectory);
            WriteAtomically(preferredPath, normalizedCurrent, overwrite: true);
            return preferredPath;
        }
        // The fallback name inserts ".generated-" and the first 12 lowercase hex digits of the
        // content's SHA-256 before the extension. For example, /w/g.md becomes /w/g.generated-<12
        // hex>.md, so the same content always maps to the same candidate. With no extension the
        // stem is the whole path.
        var extension = Path.GetExtension(preferredPath);
        var stem = preferredPath[..^extension.Length];
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedCurrent)))
            .ToLowerInvariant()[..12];
        var candidate = stem + ".generated-" + hash + extension;
        if (File.Exists(candidate))
        {
            // An existing candidate with other content is never replaced; the call fails instead.
            if (!Normalize(File.ReadAllText(candidate)).Equals(normalizedCurrent, StringComparison.Ordinal))
            {
                throw new IOException(
                    "Generated companion path '" + candidate
                    + "' already contains different content; no file was overwritten.");
            }
            return candidate;
        }
        WriteAtomically(candidate, normalizedCurrent, overwrite: false);
        return candidate;
    }

    /// <summary>
    /// The backup is named "&lt;name&gt;.before-&lt;12 hex of the normalized content's
    /// SHA-256&gt;&lt;ext&gt;" inside the backup directory, but it holds the source file's raw
    /// bytes.
    /// </summary>
    private static string BackupKnownGeneratedVersion(
        string sourcePath,
        string normalizedContent,
        string migrationBackupDirectory)
    {
        var directory = Path.GetFullPath(migrationBackupDirectory);
        Directory.CreateDirectory(directory);
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedContent)))
            .ToLowerInvariant()[..12];
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        var target = Path.Combine(directory, name + ".before-" + digest + extension);
        // A backup with the same digest is taken as already holding this version; skipping the
        // copy also avoids File.Copy throwing on an existing target.
        if (!File.Exists(target))
        {
            File.Copy(sourcePath, target);
        }
        return target;
    }

    private static void WriteAtomically(string path, string normalizedContent, bool overwrite)
    {
        var directory = Path.GetDirectoryName(path);
        if (directory is null)
        {
            throw new InvalidOperationException("Path '" + path + "' has no parent directory.");
        }
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's own directory with a dot prefix and a GUID, so
        // the move is a rename within one directory and parallel writers do not collide.
        var temporary = Path.Combine(
            directory,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Content is written as UTF-8 without a BOM.
            File.WriteAllText(temporary, normalizedContent, new UTF8Encoding(false));
            File.Move(temporary, path, overwrite);
        }
        finally
        {
            // The temporary file remains only if the write or the move failed; after a successful
            // move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static string ComputeSha256(string normalizedContent)
    {
        // Uppercase hex, matching the uppercased entries in knownHashes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedContent)));
    }
}
