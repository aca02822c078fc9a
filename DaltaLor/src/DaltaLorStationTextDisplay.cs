/*
 * Turns stored Markdown or plain text into display-only C#. The first csharp/cs code fence is
 * pulled out, then Roslyn reparses it and normalizes whitespace. FormatReadingCode can also put
 * reading-aid comments above loops and local functions, add a banner, and add the wrapped
 * "description" from a leading ---json header. Failures in the parse, rewrite or JSON steps fall
 * back to less formatting: FormatReadingCode drops to FormatCode, and FormatCode returns the
 * unparsed extracted code.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DaltaLor;

/// <summary>Darstellungshilfen im DaltaLor-Stationsfenster; der gespeicherte Code bleibt unverändert.</summary>
public static class DaltaLorStationTextDisplay
{
    /// <summary>
    /// The fence tag is matched case-insensitively and the closing fence must start a new line. The
    /// lazy group stops at the first closing fence, and matching is limited to a 100 ms timeout.
    /// </summary>
    private static readonly Regex CodeFence = new(@"```(?:csharp|cs)\s*(?:\r?\n)(?<code>[\s\S]*?)(?:\r?\n)```", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));

    /// <summary>Liefert den Inhalt des ersten C#-Code-Blocks oder sonst den ganzen Text.</summary>
    public static string ExtractCode(string? markdown)
    {
        var completed = CodeFence.Match(markdown ?? string.Empty);
        // With no fence, the whole input is returned unchanged, and null becomes an empty string.
        return completed.Success ? completed.Groups["code"].Value : markdown ?? string.Empty;
    }

    /// <summary>Formatiert C#-Zeilenenden/Einrückung deterministisch; bei Fehlern bleibt der Klartext.</summary>
    public static string FormatCode(string? markdown)
    {
        var code = ExtractCode(markdown);
        // Texts over 200000 characters skip parsing and are shown exactly as extracted.
        if (code.Length > 200000) return code;

        // Uses a four-space indent and "\n" line ends, so the output does not depend on the
        // source's own layout.
        try { return CSharpSyntaxTree.ParseText(code).GetRoot().NormalizeWhitespace("    ", "\n").ToFullString(); }
        catch { return code; }
    }

    /// <summary>Ergänzt nur die Anzeige: neue Zeilen, Leerzeilen und Lesehilfen; der eigentliche Code bleibt unverändert.</summary>
    public static string FormatReadingCode(string? markdown, bool enabled)
    {
        if (!enabled) return FormatCode(markdown);
        var code = ExtractCode(markdown);
        if (code.Length > 200000) return FormatCode(markdown);
        try
        {
            var root = CSharpSyntaxTree.ParseText(code).GetRoot();
            // Only the first 24 matching nodes in document order get a reading aid. Nested loops
            // are all in this set, so ReplaceNodes hands each parent its already-rewritten
            // children.
            var blocks = root.DescendantNodes().Where(node => node is LocalFunctionStatementSyntax or ForStatementSyntax or ForEachStatementSyntax).Take(24).ToArray();
            root = root.ReplaceNodes(blocks, (original, rewritten) =>
            {
                // A node that already has a line or block comment in front is kept as rewritten,
                // with no extra aid line.
                if (original.GetLeadingTrivia().Any(trivia => trivia.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineCommentTrivia))) return rewritten;
                string reading = original is LocalFunctionStatementSyntax function
                    ? "Hilfsfunktion: " + function.Identifier.ValueText
                    : "Schleife: den folgenden Block fuer mehrere Elemente wiederholen.";
                // The aid comment and a newline go before the node's existing leading trivia, so
                // indentation and blank lines are kept.
                return rewritten.WithLeadingTrivia(SyntaxFactory.TriviaList(SyntaxFactory.Comment("// [Lesehilfe] " + reading), SyntaxFactory.EndOfLine("\n")).AddRange(rewritten.GetLeadingTrivia()));
            });
            var formatted = new StringBuilder("// [Lesehilfe: nur Anzeige, ausgefuehrter Code unveraendert]\n");
            var metadataEnd = markdown.IndexOf("\n---", StringComparison.Ordinal);
            // The header must start with "---json" (7 characters) and close with a "\n---" line
            // before offset 100000. The JSON is the text between those two markers.
            if (markdown.StartsWith("---json", StringComparison.Ordinal) && metadataEnd > 7 && metadataEnd < 100000)
            {
                using var metadata = System.Text.Json.JsonDocument.Parse(markdown.Substring(7, metadataEnd - 7));
                if (metadata.RootElement.TryGetProperty("description", out var description))
                {
                    var words = (description.GetString() ?? "").Replace("\r", " ").Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var reading = "// ";
                    int used = 0;
                    foreach (var word in words)
                    {
                        // Stops once the word characters, not counting spaces, would pass 1200.
                        if (used + word.Length > 1200) break;
                        // Starts a new "// " line when the next word would push it past 100
                        // characters. A line holding only "// " is never emitted.
                        if (reading.Length + word.Length > 100) { formatted.AppendLine(reading); reading = "// "; }
                        reading += word + " ";
                        used += word.Length;
                    }
                    if (reading.Length > 3) formatted.AppendLine(reading);
                }
            }
            return formatted + "\n" + root.NormalizeWhitespace("    ", "\n").ToFullString();
        }
        catch { return FormatCode(markdown); }
    }

    /// <summary>
    /// A heading either starts with '#' after leading whitespace, or ends with ':' and is under 60
    /// characters including any surrounding whitespace.
    /// </summary>
    public static bool IsGuideHeading(string value) => value.TrimStart().StartsWith('#') || (value.TrimEnd().EndsWith(':') && value.Length < 60);
}
