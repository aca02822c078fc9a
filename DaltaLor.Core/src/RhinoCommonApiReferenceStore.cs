/*
 * Builds and caches a Markdown view of a RhinoCommon XML documentation file inside a project
 * workspace, keyed by version and the SHA-256 of the XML bytes. Ensure hashes the file and names a
 * version directory from the hash. It calls GenerateVersion only when that directory has no
 * INDEX.md, then reads member counts from SOURCE.json and refreshes CURRENT.md. GenerateVersion
 * parses every named member, groups members by their first two namespace segments and splits each
 * group into size-capped chunk files. It writes the chunks, SOURCE.json and INDEX.md into a
 * temporary directory and then moves that directory into place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace DaltaLor.Core;

/// <summary>Exact per-project, offline view of the installed RhinoCommon XML documentation.</summary>
public static class RhinoCommonApiReferenceStore
{
    /// <summary>
    /// A chunk is closed before a member that would push its StringBuilder length past this, but
    /// only if the chunk already holds a member, so one oversized member still lands alone in its
    /// own chunk.
    /// </summary>
    private const int MaximumChunkCharacters = 240_000;

    /// <summary>
    /// Parses the XML only when the version directory lacks INDEX.md. Otherwise it reuses the
    /// cached files and only rewrites CURRENT.md when its text differs.
    /// </summary>
    public static RhinoCommonApiReference Ensure(
        AgentProjectWorkspace workspace,
        string rhinoCommonVersion,
        string xmlDocumentationPath)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentException.ThrowIfNullOrWhiteSpace(rhinoCommonVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(xmlDocumentationPath);
        string xmlPath = Path.GetFullPath(xmlDocumentationPath);
        if (!File.Exists(xmlPath))
        {
            throw new FileNotFoundException(
                "The installed RhinoCommon XML documentation was not found.",
                xmlPath);
        }

        string sourceSha;
        using (FileStream stream = File.OpenRead(xmlPath))
        {
            // The hash covers the whole file content, so any byte change in the XML yields a
            // different version directory.
            sourceSha = Convert.ToHexString(SHA256.HashData(stream));
        }

        string referenceRoot = Path.Combine(workspace.KnowledgeDirectory, "rhinocommon-api");
        Directory.CreateDirectory(referenceRoot);
        // For version "8.1.x" this gives "8-1-x-" followed by the first 12 hex characters of the
        // hash in lower case.
        string versionName = $"{Sanitize(rhinoCommonVersion)}-{sourceSha[..12].ToLowerInvariant()}";
        string versionDirectory = Path.Combine(referenceRoot, versionName);
        string index = Path.Combine(versionDirectory, "INDEX.md");
        string current = Path.Combine(referenceRoot, "CURRENT.md");

        // INDEX.md exists only after GenerateVersion has moved a fully written directory into
        // place, so its presence marks a finished version.
        if (!File.Exists(index))
        {
            GenerateVersion(xmlPath, rhinoCommonVersion, sourceSha, versionDirectory);
        }

        // SOURCE.json supplies the member count, so a cached version needs no reparsing of the
        // XML.
        SourceMetadata source = JsonSerializer.Deserialize<SourceMetadata>(
                File.ReadAllText(Path.Combine(versionDirectory, "SOURCE.json")))
            ?? throw new InvalidDataException("RhinoCommon API source metadata is empty.");
        // CURRENT.md lives in the parent directory, so the result holds only chunk files. Ordering
        // by name keeps parts like 001 and 002 of a group adjacent.
        string[] chunks = Directory.EnumerateFiles(versionDirectory, "*.md")
            .Where(path => !Path.GetFileName(path).Equals("INDEX.md", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // CURRENT.md is the entry point and always points at the version resolved by this call.
        WriteAtomically(
            current,
            $"# Current local RhinoCommon API reference\n\n" +
            $"Version: `{rhinoCommonVersion}`  \nSource XML SHA-256: `{sourceSha}`  \n" +
            $"Index: [`{versionName}/INDEX.md`]({versionName}/INDEX.md)\n\n" +
            "## Fast lookup\n\n" +
            "1. Try [`../RHINOCOMMON_GEOMETRY_RECIPES.md`](../RHINOCOMMON_GEOMETRY_RECIPES.md) first.\n" +
            $"2. If no recipe covers the operation, search only `{versionName}/` for the exact XML member token, for example `M:Rhino.Geometry.Brep.CreateBooleanDifference` or `M:Rhino.Geometry.Box.#ctor`.\n" +
            "3. Read only the returned chunk and nearby overloads. Do not open the full index by default.\n" +
            "4. Use DaltaLor's real compiler as the correctness gate.\n");

        return new RhinoCommonApiReference(
            rhinoCommonVersion,
            sourceSha,
            versionDirectory,
            index,
            current,
            source.MemberCount,
            chunks);
    }

    private static void GenerateVersion(
        string xmlPath,
        string version,
        string sourceSha,
        string destination)
    {
        // This is reached only when INDEX.md is missing, so an existing directory here is treated
        // as a failed earlier run and is neither reused nor overwritten.
        if (Directory.Exists(destination))
        {
            throw new InvalidDataException("Incomplete RhinoCommon reference directory already exists: " + destination);
        }

        // Everything is written to a uniquely named sibling first. After a successful Move the
        // temporary path no longer exists, so the finally block deletes it only on failure.
        string temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        Directory.CreateDirectory(temporary);
        try
        {
            // A missing root or members element gives an empty array. Unnamed members are dropped,
            // and the ordinal sort fixes chunk contents, because GroupBy keeps this order inside
            // each group.
            ApiMember[] members = XDocument.Load(xmlPath, LoadOptions.None).Root
                ?.Element("members")
                ?.Elements("member")
                .Select(element => new ApiMember(
                    Name: element.Attribute("name")?.Value ?? string.Empty,
                    Summary: Normalize(element.Element("summary")?.Value),
                    Returns: Normalize(element.Element("returns")?.Value),
                    Parameters: element.Elements("param")
                        .Select(parameter => parameter.Attribute("name")?.Value + ": " + Normalize(parameter.Value))
                        .Where(value => !value.EndsWith(": ", StringComparison.Ordinal))
                        .ToArray()))
                .Where(member => !string.IsNullOrWhiteSpace(member.Name))
                .OrderBy(member => member.Name, StringComparer.Ordinal)
                .ToArray() ?? [];

            List<ChunkRecord> records = [];
            // Groups are visited in ordinal key order, which is the order their lines appear in
            // INDEX.md.
            foreach (IGrouping<string, ApiMember> group in members
                .GroupBy(member => GroupName(member.Name), StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                int part = 1;
                StringBuilder content = NewChunk(version, sourceSha, group.Key);
                string? first = null;
                string? last = null;
                int memberCount = 0;
                foreach (ApiMember member in group)
                {
                    string formatted = FormatMember(member);
                    // For example, a chunk at 239,000 characters plus a 2,000-character member
                    // exceeds the cap. Part 1 is written and part 2 starts with a fresh header.
                    if (content.Length + formatted.Length > MaximumChunkCharacters && memberCount > 0)
                    {
                        records.Add(WriteChunk(temporary, group.Key, part++, content, first!, last!, memberCount));
                        content = NewChunk(version, sourceSha, group.Key);
                        first = null;
                        memberCount = 0;
                    }

                    // first is set only for the first member of each chunk, while last is
                    // overwritten every time. With the sorted input they give the chunk's name
                    // range.
                    first ??= member.Name;
                    last = member.Name;
                    memberCount++;
                    content.Append(formatted);
                }

                // This flushes the trailing chunk, which the loop itself never writes.
                if (memberCount > 0)
                {
                    records.Add(WriteChunk(temporary, group.Key, part, content, first!, last!, memberCount));
                }
            }

            File.WriteAllText(
                Path.Combine(temporary, "SOURCE.json"),
                JsonSerializer.Serialize(
                    new SourceMetadata(version, sourceSha, members.Length),
                    new JsonSerializerOptions { WriteIndented = true }) + "\n",
                new UTF8Encoding(false));
            File.WriteAllText(
                Path.Combine(temporary, "INDEX.md"),
                BuildIndex(version, sourceSha, members.Length, records),
                new UTF8Encoding(false));
            // If the destination appeared after the earlier check, Directory.Move throws and the
            // finally block removes the temporary tree.
            Directory.Move(temporary, destination);
        }
        finally
        {
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, recursive: true);
            }
        }
    }

    private static StringBuilder NewChunk(string version, string sha, string group)
        => new StringBuilder()
            .AppendLine($"# RhinoCommon {version} - {group}")
            .AppendLine()
            .AppendLine($"> Generated offline from installed RhinoCommon XML `{sha}`. Exact XML member IDs are retained.")
            .AppendLine();

    private static ChunkRecord WriteChunk(
        string directory,
        string group,
        int number,
        StringBuilder content,
        string first,
        string last,
        int count)
    {
        // Group "Rhino.Geometry" part 1 becomes "Rhino-Geometry-001.md".
        string fileName = $"{Sanitize(group)}-{number:000}.md";
        File.WriteAllText(Path.Combine(directory, fileName), content.ToString(), new UTF8Encoding(false));
        return new ChunkRecord(fileName, group, first, last, count);
    }

    private static string BuildIndex(string version, string sha, int memberCount, IReadOnlyList<ChunkRecord> chunks)
    {
        StringBuilder builder = new StringBuilder()
            .AppendLine("# Local RhinoCommon API index")
            .AppendLine()
            .AppendLine($"- RhinoCommon version: `{version}`")
            .AppendLine($"- Installed XML SHA-256: `{sha}`")
            .AppendLine($"- Documented members: `{memberCount}`")
            .AppendLine("- Generation: offline from the RhinoCommon XML installed on this computer")
            .AppendLine()
            .AppendLine("Search the Markdown chunks for exact type or member names. XML member IDs are authoritative grounding; validate generated Station code with DaltaLor's compiler gate.")
            .AppendLine();
        foreach (ChunkRecord chunk in chunks)
        {
            // Each index line lists a chunk's file, group, member count and first-to-last member
            // names.
            builder.AppendLine($"- [`{chunk.FileName}`]({chunk.FileName}) - {chunk.Group}, {chunk.Count} members, `{chunk.First}` through `{chunk.Last}`");
        }
        return builder.ToString();
    }

    private static string FormatMember(ApiMember member)
    {
        StringBuilder builder = new StringBuilder()
            .Append("## `").Append(member.Name).AppendLine("`").AppendLine();
        if (!string.IsNullOrWhiteSpace(member.Summary))
        {
            builder.AppendLine(member.Summary).AppendLine();
        }
        foreach (string parameter in member.Parameters)
        {
            // Turns "radius: The radius." into "- Parameter `radius`: The radius." by closing the
            // backtick at the separator.
            builder.Append("- Parameter `").Append(parameter.Replace(": ", "`: ", StringComparison.Ordinal)).AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(member.Returns))
        {
            builder.Append("- Returns: ").AppendLine(member.Returns);
        }
        return builder.AppendLine().ToString();
    }

    private static string GroupName(string memberName)
    {
        // A "X:" kind prefix is stripped first, so "M:Rhino.Geometry.Brep.CreateBooleanDifference"
        // maps to "Rhino.Geometry" and "T:System" to "System". A name with no non-empty segments
        // maps to "Other".
        string value = memberName.Length > 2 && memberName[1] == ':' ? memberName[2..] : memberName;
        string[] parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : parts.FirstOrDefault() ?? "Other";
    }

    private static string Sanitize(string value)
    {
        StringBuilder result = new(value.Length);
        foreach (char character in value)
        {
            // Every character other than a letter, digit, '-' or '_' becomes '-', and leading and
            // trailing dashes are trimmed, so "8.1" becomes "8-1".
            result.Append(char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-');
        }
        return result.ToString().Trim('-');
    }

    /// <summary>
    /// Collapses every run of whitespace, including the line breaks from XML indentation, into
    /// single spaces. Null or blank input gives an empty string.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static void WriteAtomically(string path, string content)
    {
        // Identical existing content means no write at all, which leaves the file untouched on
        // repeated calls.
        if (string.Equals(File.Exists(path) ? File.ReadAllText(path) : null, content, StringComparison.Ordinal))
        {
            return;
        }
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            // The file is replaced by one move of a completed temporary file rather than by
            // writing into the target. If the write or move fails, the finally block removes the
            // leftover temporary file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Summary and Returns hold normalized text, possibly empty. Parameters holds the "name:
    /// description" strings built during parsing.
    /// </summary>
    private sealed record ApiMember(string Name, string Summary, string Returns, IReadOnlyList<string> Parameters);
    private sealed record ChunkRecord(string FileName, string Group, string First, string Last, int Count);
    /// <summary>
    /// The same record shape is used to write SOURCE.json and to read it back in Ensure.
    /// </summary>
    private sealed record SourceMetadata(string Version, string SourceSha256, int MemberCount);
}

/// <summary>
/// ChunkPaths are full paths to the chunk Markdown files, sorted by path ignoring case. MemberCount
/// is the count of named members recorded when the version was generated.
/// </summary>
public sealed record RhinoCommonApiReference(
    string Version,
    string SourceSha256,
    string VersionDirectory,
    string IndexPath,
    string CurrentPath,
    int MemberCount,
    IReadOnlyList<string> ChunkPaths);
