/*
 * Produces a fixed, ordered reading list for an AI Station task. ForAiStation normalizes the
 * Station path and the optional vision path and puts them first. It then appends the knowledge
 * files for the task kind, removes duplicates, and pairs the list with a character budget and a
 * stop rule.
 */
namespace DaltaLor.Core;

/// <summary>
/// Deterministic AI Station knowledge route. The visible Station and the
/// matching Grasshopper view are always the first ground truth. Generated
/// guidance, selected project contracts and compact API chunks are fixed
/// optional stages rather than discretionary whole-folder context.
/// </summary>
public sealed record AgentKnowledgeRoutePlan(
    string RouteId,
    IReadOnlyList<string> OrderedProjectPaths,
    int MaximumReferencedContextCharacters,
    string StopRule);

public static class AgentKnowledgeRouter
{
    public const int DefaultMaximumReferencedContextCharacters = 24_000;

    public static AgentKnowledgeRoutePlan ForAiStation(
        AgentKnowledgeTaskKind task,
        string stationPath,
        string includedVisionPath)
    {
        // The Station path is required, because a blank value fails normalization. A blank vision
        // path is simply left out.
        string station = NormalizeRelativePath(stationPath);
        string? vision = string.IsNullOrWhiteSpace(includedVisionPath)
            ? null
            : NormalizeRelativePath(includedVisionPath);

        List<string> paths = [station];
        if (vision is not null)
        {
            paths.Add(vision);
        }

        string routeId;

        switch (task)
        {
            case AgentKnowledgeTaskKind.Vision:
                routeId = "ai_station_vision";
                paths.Add("agent/knowledge/STATION_MD_CONTRACT.md");
                paths.Add("agent/knowledge/DALTALOR_WORKFLOW.md");
                break;
            case AgentKnowledgeTaskKind.Code:
                routeId = "ai_station_code";
                AddCodeKnowledge(paths);
                break;
            // Debug reads the same files as Code; only the route ID differs.
            case AgentKnowledgeTaskKind.Debug:
                routeId = "ai_station_debug";
                AddCodeKnowledge(paths);
                break;
            default:
                throw new AgentMailboxException(
                    $"Unsupported AI Station knowledge task '{task}'.");
        }

        return new AgentKnowledgeRoutePlan(
            routeId,
            paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            DefaultMaximumReferencedContextCharacters,
            "Read in the listed order and stop as soon as the task can be completed reliably. Do not preload unlisted Stations, histories, backups or API chunks.");
    }

    private static void AddCodeKnowledge(ICollection<string> paths)
    {
        paths.Add("agent/knowledge/STATION_EDIT_WORKFLOW.md");
        paths.Add("agent/knowledge/STATION_CONTEXT_API.md");
        paths.Add("agent/knowledge/RHINOCOMMON_GEOMETRY_RECIPES.md");
        paths.Add("agent/knowledge/STATION_MD_CONTRACT.md");
        paths.Add("agent/knowledge/rhinocommon-api/CURRENT.md");
    }

    private static string NormalizeRelativePath(string value)
    {
        // A null value is treated as empty and rejected below. Backslashes become slashes so the
        // traversal checks only see one separator.
        string normalized = (value ?? string.Empty).Trim().Replace('\\', '/');
        // '..' is rejected only as a whole segment. For example, 'a/../b' and '../x' fail, while
        // '..notes.md' and 'a/./b' pass.
        if (normalized.Length == 0 ||
            normalized.Length > 500 ||
            normalized.Any(char.IsControl) ||
            Path.IsPathRooted(normalized) ||
            normalized.Equals("..", StringComparison.Ordinal) ||
            normalized.StartsWith("../", StringComparison.Ordinal) ||
            normalized.Contains("/../", StringComparison.Ordinal) ||
            normalized.EndsWith("/..", StringComparison.Ordinal))
        {
            throw new AgentMailboxException("Knowledge route paths must be visible project-relative paths.");
        }

        return normalized.TrimStart('/');
    }
}
