/*
 * Screens a user script before host compilation and returns a verdict value instead of throwing.
 * Validate first maps the language alias and bounds the length. For Python it then strips the two
 * permitted Rhino.Geometry import lines. Finally it lowercases the text and rejects any occurrence
 * of a listed fragment, or of the words unsafe or dynamic. Matching is substring search over the
 * whole text, including comments and string literals. The acceptance message itself states that
 * this gate is not a sandbox.
 */
namespace DaltaLor.Core;

public sealed record ScriptNodeLabValidationResult(
    bool IsAllowed,
    string Language,
    string Message);

public static class ScriptNodeLabPolicy
{
    /// <summary>
    /// Compared against string.Length, so the limit counts UTF-16 code units.
    /// </summary>
    public const int MaximumCharacters = 20_000;

    // Static policy only. It deliberately does not replace the process sandbox.
    private static readonly string[] ForbiddenFragments =
    [
        "system.", "microsoft.", "using ", "namespace ", "extern ",
        "#r", "#load", "environment.", "appdomain", "assembly.load",
        "typeof(", ".gettype(", "activator.createinstance", "dllimport",
        "marshal.", "process.", "file.", "directory.", "path.",
        "http", "socket", "webclient", "requests.", "urllib", "subprocess",
        "os.", "sys.", "shutil", "pathlib", "importlib", "import ", "from ",
        "__import__", "__builtins__", "eval(", "exec(", "compile(",
        "open(", "globals(", "locals(", "getattr(", "setattr(", "delattr(",
        "breakpoint(", "input(", "rhinoapp", "rhinodoc", "activedoc",
        "rhino.fileio", "rhino.runtime", "rhino.applicationsettings", "rhino.ui",
        "rhino.plugins", "rhino.docobjects", "runscript", "scriptcontext.doc",
        "rhinoscriptsyntax"
    ];

    public static ScriptNodeLabValidationResult Validate(string? language, string? code)
    {
        // Case and surrounding whitespace are ignored, so " C# " becomes "csharp". Null and
        // unknown names map to empty and are rejected next.
        var normalizedLanguage = (language ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "c#" or "cs" or "csharp" => "csharp",
            "python" or "py" => "python",
            _ => string.Empty
        };
        if (normalizedLanguage.Length == 0)
        {
            return new ScriptNodeLabValidationResult(false, string.Empty,
                "set_script_code language must be csharp or python.");
        }
        // The length is checked on the raw code before import stripping. Whitespace-only code and
        // 20,001 characters are both rejected.
        if (string.IsNullOrWhiteSpace(code) || code.Length > MaximumCharacters)
        {
            return new ScriptNodeLabValidationResult(false, normalizedLanguage,
                $"set_script_code needs 1 to {MaximumCharacters:N0} characters.");
        }

        string? invalidImport = null;
        // Only Python goes through import stripping. C# is checked whole, where any "using "
        // directive hits the fragment list.
        var effectiveCode = normalizedLanguage == "python"
            ? RemoveAllowedPythonGeometryImports(code!, out invalidImport)
            : code!;
        // A non-null invalidImport holds the first import line that is not one of the two
        // permitted forms.
        if (invalidImport is not null)
        {
            return new ScriptNodeLabValidationResult(false, normalizedLanguage,
                $"SCRIPT_LAB_CAPABILITY_BLOCKED: only the exact Rhino.Geometry import is allowed, not '{invalidImport}'.");
        }

        // Every fragment is lowercase, so lowercasing the code makes matching case-insensitive.
        // For example, "System.IO" becomes "system.io" and hits "system.".
        var normalized = effectiveCode.ToLowerInvariant();
        // The first match in array order is reported, which is not necessarily the earliest
        // occurrence in the code.
        var forbidden = ForbiddenFragments.FirstOrDefault(normalized.Contains);
        if (forbidden is not null)
        {
            return new ScriptNodeLabValidationResult(false, normalizedLanguage,
                $"SCRIPT_LAB_CAPABILITY_BLOCKED: code contains forbidden external-capability fragment '{forbidden}'.");
        }
        // These two words are checked only after the fragment list, so a script holding both kinds
        // of text reports the fragment.
        if (normalized.Contains("unsafe", StringComparison.Ordinal) ||
            normalized.Contains("dynamic", StringComparison.Ordinal))
        {
            return new ScriptNodeLabValidationResult(false, normalizedLanguage,
                "SCRIPT_LAB_CAPABILITY_BLOCKED: unsafe and dynamic code are not allowed.");
        }

        return new ScriptNodeLabValidationResult(true, normalizedLanguage,
            "Geometry-only Script Node Lab candidate accepted for host-specific compilation; this static gate is not a sandbox.");
    }

    /// <summary>
    /// Normalizes CRLF to LF, splits into lines and keeps verbatim every line whose trimmed text
    /// does not start with "import " or "from ". Exact permitted imports are dropped so the later
    /// "import " fragment check never sees them. Any other import line, such as "from Rhino import
    /// Geometry" or one with doubled spaces, is returned through invalidImport with an empty
    /// result.
    /// </summary>
    private static string RemoveAllowedPythonGeometryImports(string code, out string? invalidImport)
    {
        invalidImport = null;
        var lines = new List<string>();
        foreach (var line in code.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("import ", StringComparison.Ordinal) &&
                !trimmed.StartsWith("from ", StringComparison.Ordinal))
            {
                lines.Add(line);
                continue;
            }
            if (trimmed is not ("import Rhino.Geometry as rg" or "import Rhino.Geometry"))
            {
                invalidImport = trimmed;
                return string.Empty;
            }
        }
        return string.Join("\n", lines);
    }
}
