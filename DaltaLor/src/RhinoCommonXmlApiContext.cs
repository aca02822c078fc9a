/*
 * Builds a size-capped plain-text digest of the RhinoCommon XML documentation for named
 * Rhino.Geometry types, and caches an API reference object for each workspace. The XML file is
 * looked for next to the RhinoCommon assembly and is loaded lazily, once. When it is missing or
 * unreadable, Build returns an empty string. EnsureProjectReference caches by the workspace's full
 * root path, ignoring case, and only stores non-null results, so a failed attempt is tried again
 * on the next call.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DaltaLor.Core;

namespace DaltaLor;

internal static class RhinoCommonXmlApiContext
{
    /// <summary>
    /// The per-type cap applies after ranking. The character cap applies to the whole output across
    /// all types.
    /// </summary>
    private const int MaximumMembersPerType = 14;
    private const int MaximumCharacters = 18_000;
    /// <summary>
    /// Lazy keeps whatever the first load returns, including null, so a documentation file that was
    /// missing at that point is not looked for again.
    /// </summary>
    private static readonly Lazy<XDocument?> Documentation = new(LoadDocumentation);
    private static readonly ConcurrentDictionary<string, RhinoCommonApiReference> ProjectReferences =
        new(StringComparer.OrdinalIgnoreCase);

    public static string Build(IReadOnlyList<string> typeNames)
    {
        ArgumentNullException.ThrowIfNull(typeNames);

        var document = Documentation.Value;
        if (document is null || typeNames.Count == 0)
        {
            return string.Empty;
        }

        var members = document.Root?.Element("members")?.Elements("member").ToArray()
            ?? Array.Empty<XElement>();
        var output = new System.Text.StringBuilder();
        // De-duplicating and sorting ordinally makes the output independent of the order of the
        // input list.
        foreach (var typeName in typeNames.Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal))
        {
            // The dot after the type name in the member prefixes keeps "Curve" from matching
            // members of a type such as "CurveProxy".
            var typePrefix = $"T:Rhino.Geometry.{typeName}";
            var memberPrefixes = new[]
            {
                $"M:Rhino.Geometry.{typeName}.#ctor",
                $"M:Rhino.Geometry.{typeName}.",
                $"P:Rhino.Geometry.{typeName}.",
                $"F:Rhino.Geometry.{typeName}.",
            };
            var selected = members
                .Where(member =>
                {
                    var name = member.Attribute("name")?.Value ?? string.Empty;
                    return name.Equals(typePrefix, StringComparison.Ordinal)
                        || memberPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
                })
                .OrderBy(member => Rank(member.Attribute("name")?.Value ?? string.Empty, typePrefix))
                .ThenBy(member => member.Attribute("name")?.Value, StringComparer.Ordinal)
                .Take(MaximumMembersPerType)
                .ToArray();
            if (selected.Length == 0)
            {
                continue;
            }
            output.AppendLine($"Rhino.Geometry.{typeName}");
            foreach (var member in selected)
            {
                var signature = member.Attribute("name")?.Value ?? string.Empty;
                var summary = Normalize(member.Element("summary")?.Value);
                output.Append("- ").AppendLine(signature);
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    output.Append("  ").AppendLine(summary);
                }
                // The cap is checked after each member, so the output is cut at exactly 18,000
                // characters, possibly in the middle of a line.
                if (output.Length >= MaximumCharacters)
                {
                    return output.ToString(0, MaximumCharacters).TrimEnd();
                }
            }
        }
        return output.ToString().TrimEnd();
    }

    public static RhinoCommonApiReference? EnsureProjectReference(AgentProjectWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The root is turned into a full path, so relative and absolute spellings of the same root
        // share one cache entry.
        var key = Path.GetFullPath(workspace.RootDirectory);
        if (ProjectReferences.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var reference = CreateProjectReference(workspace);
        // GetOrAdd means concurrent callers end up with one stored instance, although
        // CreateProjectReference may run more than once.
        return reference is not null
            ? ProjectReferences.GetOrAdd(key, reference)
            : null;
    }

    private static RhinoCommonApiReference? CreateProjectReference(
        AgentProjectWorkspace workspace)
    {
        try
        {
            var assembly = typeof(Rhino.Geometry.Point3d).Assembly;
            var sourcePath = Path.ChangeExtension(assembly.Location, ".xml");
            return File.Exists(sourcePath)
                ? RhinoCommonApiReferenceStore.Ensure(
                    workspace,
                    assembly.GetName().Version?.ToString() ?? "unknown",
                    sourcePath)
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or InvalidDataException or XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 for the exact type entry, 1 for any name containing ".#ctor", 2 for other "M:"
    /// entries and 3 for the rest.
    /// </summary>
    private static int Rank(string name, string typeName) => name switch
    {
        var value when value.Equals(typeName, StringComparison.Ordinal) => 0,
        var value when value.Contains(".#ctor", StringComparison.Ordinal) => 1,
        var value when value.StartsWith("M:", StringComparison.Ordinal) => 2,
        _ => 3,
    };

    /// <summary>
    /// Collapses every run of whitespace into one space. For example, "Gets  the\n   length."
    /// becomes "Gets the length."
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Any failure while locating or parsing the file returns null, which Build treats as "no
    /// documentation".
    /// </summary>
    private static XDocument? LoadDocumentation()
    {
        try
        {
            var assembly = typeof(Rhino.Geometry.Point3d).Assembly;
            var path = Path.ChangeExtension(assembly.Location, ".xml");
            return File.Exists(path) ? XDocument.Load(path, LoadOptions.None) : null;
        }
        catch
        {
            return null;
        }
    }
}
