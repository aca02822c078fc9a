/*
 * Turns an AgentTaskCapsuleRequest into a bounded plain-text capsule. Build checks and normalizes
 * the fields in a fixed order through the private helpers and throws AgentMailboxException at the
 * first invalid one. It then writes a header, the goal, numbered paths, criteria and a boundary
 * line, and rejects a result over 80,000 characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace DaltaLor.Core;public sealed record AgentTaskCapsuleRequest(string SourceComponent,string Action,string Goal,string ExpectedResponseType,string StationId,string SourceFingerprint,IReadOnlyList<string> RelevantProjectPaths,IReadOnlyList<string> SuccessCriteria,string KnowledgeRoute="custom",int MaximumReferencedContextCharacters=24000);
public static class AgentTaskCapsuleBuilder
{
    /// <summary>
    /// Schema equals the header literal Build writes. The path limit is checked after duplicates
    /// are removed.
    /// </summary>
    public const string Schema="daltalor-task-capsule/v2"; public const int MaximumCharacters=80000; public const int MaximumProjectPaths=8;
    public static string Build(AgentTaskCapsuleRequest request){
        ArgumentNullException.ThrowIfNull(request);
        // Source and action allow up to 200 characters on one line; the goal may span lines and
        // hold up to 64,000.
        string source=OneLine(request.SourceComponent,"Source component",200), action=OneLine(request.Action,"Action",200), goal=VisibleBlock(request.Goal,"Goal",64000);
        // The response type is trimmed and lower-cased before validation, so " Text " is checked
        // as "text"; the error message quotes the raw value.
        string response=(request.ExpectedResponseType??string.Empty).Trim().ToLowerInvariant(); if(!AgentMailboxExpectedResponseType.IsValid(response))throw new AgentMailboxException("Unsupported Task Capsule response type '"+request.ExpectedResponseType+"'.");
        // A blank station ID becomes none. Any format Guid.TryParse accepts, such as braces, is
        // rewritten in the hyphenated "D" form.
        string station=string.IsNullOrWhiteSpace(request.StationId)?"none":Guid.TryParse(request.StationId.Trim(),out Guid id)?id.ToString("D"):throw new AgentMailboxException("Task Capsule Station ID must be empty or a GUID.");
        string fingerprint=NormalizeFingerprint(request.SourceFingerprint); string route=OneLine(request.KnowledgeRoute,"Knowledge route",100);
        // The budget, 4,000 to 64,000 inclusive, is only written into the header; Build measures
        // no content against it.
        if(request.MaximumReferencedContextCharacters is<4000 or>64000)throw new AgentMailboxException("Task Capsule referenced-context budget must be between 4,000 and 64,000 characters.");
        // A null list counts as empty. Paths are normalized before deduplication, so "a\b" and
        // "A/b" collapse into one, keeping the first occurrence's spelling and position. Nine
        // inputs containing one duplicate therefore still pass the limit of eight.
        string[] paths=(request.RelevantProjectPaths??Array.Empty<string>()).Select(NormalizeRelativePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if(paths.Length>MaximumProjectPaths)throw new AgentMailboxException($"Task Capsule may reference at most {MaximumProjectPaths} project-relative paths.");
        // Criteria are deduplicated case-sensitively, and 1 to 12 must remain; a null list yields
        // zero and throws.
        string[] criteria=(request.SuccessCriteria??Array.Empty<string>()).Select(value=>OneLine(value,"Success criterion",500)).Distinct(StringComparer.Ordinal).ToArray(); if(criteria.Length is<1 or>12)throw new AgentMailboxException("Task Capsule requires 1 to 12 visible success criteria.");
        StringBuilder text=new();
        text.AppendLine("TASK CAPSULE daltalor-task-capsule/v2");
        text.Append("Source component: ").AppendLine(source);
        text.Append("Action: ").AppendLine(action);
        text.Append("Expected response: ").AppendLine(response);
        text.Append("Station ID: ").AppendLine(station);
        text.Append("Source fingerprint: ").AppendLine(fingerprint);
        text.Append("Knowledge route: ").AppendLine(route);
        text.Append("Maximum referenced context: ").Append(request.MaximumReferencedContextCharacters).AppendLine(" characters");
        text.AppendLine();
        text.AppendLine("Goal:");
        text.AppendLine(goal);
        text.AppendLine();
        text.AppendLine("Ordered project paths (routing hints only; do not preload):");
        // Paths are numbered from 1 in their deduplicated order.
        if(paths.Length==0)text.AppendLine("- none"); else for(int i=0;i<paths.Length;i++)text.Append(i+1).Append(". ").AppendLine(paths[i]);
        text.AppendLine("Stop rule: read in this order and stop as soon as the task can be completed reliably.");
        text.AppendLine("Observable success criteria:");
        foreach(string criterion in criteria)text.Append("- ").AppendLine(criterion);
        text.AppendLine("Boundary: this capsule grants no filesystem, process, network, model or activation capability.");
        // TrimEnd drops the final newline before the length check.
        string result=text.ToString().TrimEnd(); if(result.Length>MaximumCharacters)throw new AgentMailboxException($"Task Capsule exceeds {MaximumCharacters:N0} characters."); return result;
    }
    /// <summary>
    /// Converts backslashes to slashes, then rejects rooted paths and any whole .. segment. For
    /// example, "a..b" passes and "a/../b" throws.
    /// </summary>
    private static string NormalizeRelativePath(string value){string s=OneLine(value,"Relevant project path",500).Replace('\\','/');if(Path.IsPathRooted(s)||s.Equals("..",StringComparison.Ordinal)||s.StartsWith("../",StringComparison.Ordinal)||s.Contains("/../",StringComparison.Ordinal)||s.EndsWith("/..",StringComparison.Ordinal))throw new AgentMailboxException("Task Capsule paths must stay project-relative.");return s.TrimStart('/');}
    /// <summary>
    /// A blank value returns none; otherwise exactly 64 hex digits are required and returned in
    /// upper case.
    /// </summary>
    private static string NormalizeFingerprint(string value){string s=(value??string.Empty).Trim();if(s.Length==0)return"none";if(s.Length!=64||s.Any(character=>!Uri.IsHexDigit(character)))throw new AgentMailboxException("Task Capsule source fingerprint must be empty or a SHA-256 value.");return s.ToUpperInvariant();}
    /// <summary>
    /// Trims, then rejects empty or overlong input and any control character, tabs and line breaks
    /// included. Length counts UTF-16 units after trimming.
    /// </summary>
    private static string OneLine(string value,string label,int maximum){string s=(value??string.Empty).Trim();if(s.Length==0||s.Length>maximum||s.Any(char.IsControl))throw new AgentMailboxException($"{label} must contain 1 to {maximum:N0} visible characters on one line.");return s;}
    /// <summary>
    /// Strips a leading byte-order mark and maps CRLF, then any lone CR, to LF. CRLF must be
    /// handled first, or each one would become two line breaks. Line feed and tab are the only
    /// control characters allowed.
    /// </summary>
    private static string VisibleBlock(string value,string label,int maximum){string s=(value??string.Empty).TrimStart('\uFEFF').Replace("\r\n","\n",StringComparison.Ordinal).Replace('\r','\n').Trim();if(s.Length==0||s.Length>maximum||s.Any(character=>char.IsControl(character)&&character!='\n'&&character!='\t'))throw new AgentMailboxException($"{label} must contain 1 to {maximum:N0} visible characters.");return s;}
}
