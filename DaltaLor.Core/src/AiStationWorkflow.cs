/*
 * Manages a Station's single vision file and the prompts, checks and splicing around LLM-generated
 * C# for the Station's Markdown. Vision paths resolve to at most one "*.vision.md" or fallback
 * file in the Station directory. SaveVision normalizes and bounds the text, moves any differently
 * named vision onto the name derived from the Station, then writes through a temporary file. The
 * prompt builders normalize and bound their inputs through RequireBoundedText and then share
 * BuildCodeMessages, which embeds the declared interface as JSON and an API context. A reply
 * passes through NormalizeGeneratedCode and ValidateGeneratedCodeAgainstInterface before
 * BuildUnvalidatedStationMarkdownCandidate splices it into the one csharp block; only
 * SaveStationMarkdownAtomically puts that Markdown on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaLor.Core;

/// <summary>Workflow limits, atomic persistence and deterministic compiler-facing prompts.
/// The model is never granted file-system, process or network authority: this workflow
/// performs every write. A complete validated Markdown candidate is produced only in memory.</summary>
public static partial class AiStationWorkflow
{
    /// <summary>Upper safety bound for one voice instruction or Station vision.</summary>
    public const int MaxVisionCharacters = 100_000;
    /// <summary>Upper safety bound for a generated solver implementation.</summary>
    public const int MaxGeneratedCodeCharacters = 200_000;
    /// <summary>
    /// Property names from the anonymous types in BuildCodeMessages are kept exactly as written (no
    /// naming policy), and indentation spreads the interface over several lines in the prompt.
    /// </summary>
    private static readonly JsonSerializerOptions InterfaceJsonOptions = new() { WriteIndented = true };

    /// <summary>Builds the project-visible one-file-per-Station vision path.</summary>
    public static string BuildNamedVisionFilePath(
        ProjectLayout layout,
        string stationName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);

        // A name made only of punctuation or characters invalid in file names sanitizes to an
        // empty stem, which the next check replaces with "AI_Station".
        string stem = SanitizeFileSegment(stationName);
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = "AI_Station";
        }
        // Keep the file name within path-length limits.
        if (stem.Length > 80)
        {
            // The cut can expose a trailing underscore, so the stem may end up shorter than 80
            // characters.
            stem = stem[..80].TrimEnd('_');
        }

        // The ".vision.md" suffix matches the "*.vision.md" pattern that ResolveVisionFilePath
        // enumerates, so a vision saved here is found again on the next read.
        return Path.Combine(layout.StationDirectory, $"{stem}.vision.md");
    }

    /// <summary>Returns the one active vision path, preferring the project-visible file.</summary>
    public static string ResolveVisionFilePath(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The layout's own VisionFilePath is passed as the fallback, so the default "vision.md"
        // name is used only if that property is null.
        return ResolveVisionFilePath(
            layout.StationDirectory,
            layout.VisionFilePath);
    }

    /// <summary>Pure path resolver for a Station directory.</summary>
    public static string ResolveVisionFilePath(
        string stationDirectory,
        string defaultVisionFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationDirectory);
        // Both paths are made absolute so that the Distinct step and SaveVision's comparison with
        // the named target compare like with like.
        string directory = Path.GetFullPath(stationDirectory);
        string fallback = Path.GetFullPath(
            defaultVisionFilePath ?? Path.Combine(directory, "vision.md"));

        // Nothing is created here, so for a missing directory callers get a path that does not
        // exist yet; ReadVision then reports that no vision exists.
        if (!Directory.Exists(directory))
        {
            return fallback;
        }

        // The fallback is added only when it exists, because a plain "vision.md" does not end in
        // ".vision.md" and so is not enumerated. The case-insensitive Distinct keeps a fallback
        // that does match the pattern from being counted twice.
        string[] candidates = Directory
            .EnumerateFiles(directory, "*.vision.md", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFullPath)
            .Concat(File.Exists(fallback)
                ? [fallback]
                : Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Example: "Pump.vision.md" alone gives 1 and is returned. "Pump.vision.md" plus an
        // existing "vision.md" gives 2 and throws. An empty directory gives 0 and returns the
        // fallback path even though no file is there.
        return candidates.Length switch
        {
            0 => fallback,
            1 => candidates[0],
            _ => throw new AiStationWorkflowException(
                $"More than one Station vision exists in '{directory}'. " +
                "Keep exactly one active vision file."),
        };
    }

    /// <summary>Persists a complete Station vision in its named file, moving an existing vision there.</summary>
    public static AiStationVisionSaveResult SaveVision(
        ProjectLayout layout,
        string stationName,
        string vision)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);

        // Limits are checked on the normalized, trimmed text, so a CRLF pair counts as one
        // character and surrounding whitespace does not count.
        string normalized = NormalizeText(vision).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new AiStationWorkflowException(
                "The Station vision cannot be empty.");
        }

        if (normalized.Length > MaxVisionCharacters)
        {
            throw new AiStationWorkflowException(
                $"The Station vision exceeds {MaxVisionCharacters:N0} characters.");
        }

        // Directories are prepared before any path is resolved or moved.
        layout.EnsureDirectories();
        string target = BuildNamedVisionFilePath(layout, stationName);
        string existing = ResolveVisionFilePath(layout);
        bool migrated = false;

        // An existing vision under another path, such as the fallback "vision.md" or a file named
        // after an earlier Station name, is moved onto the new name first. After this step the
        // directory holds a single vision file and later resolution does not throw.
        if (File.Exists(existing) &&
            !existing.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            // An unrelated file at the target name is never overwritten by the move.
            if (File.Exists(target))
            {
                throw new AiStationWorkflowException(
                    "The named Station vision target already exists.");
            }

            File.Move(existing, target);
            migrated = true;
        }

        // WriteAtomically normalizes the content again, so the appended Environment.NewLine is
        // stored as "\n" on every platform.
        WriteAtomically(target, normalized + Environment.NewLine);
        // Migrated is true only when a differently named vision file was moved onto the target.
        return new AiStationVisionSaveResult(target, migrated);
    }

    /// <summary>Reads the single persisted Station vision.</summary>
    public static string ReadVision(ProjectLayout layout)
    {
        // A null layout is rejected by the resolver's own argument check.
        string visionFile = ResolveVisionFilePath(layout);
        if (!File.Exists(visionFile))
        {
            throw new AiStationWorkflowException(
                "No Station vision exists yet. Record or create the vision first.");
        }

        // The same normalization and limits as SaveVision are applied, so a hand-edited file with
        // a BOM or CRLF line endings reads back the same as one this class wrote.
        string vision = NormalizeText(File.ReadAllText(visionFile, Encoding.UTF8)).Trim();
        if (string.IsNullOrWhiteSpace(vision))
        {
            throw new AiStationWorkflowException("The Station vision is empty.");
        }

        if (vision.Length > MaxVisionCharacters)
        {
            throw new AiStationWorkflowException(
                $"The Station vision exceeds {MaxVisionCharacters:N0} characters.");
        }

        return vision;
    }

    /// <summary>Builds the polish prompt for a new vision from a voice transcript.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildPolishVisionMessages(string transcript)
        => BuildPolishVisionMessages(transcript, existingVision: null);

    /// <summary>Builds a polish prompt for a new vision or a bounded revision of an existing one.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildPolishVisionMessages(
        string transcript,
        string existingVision)
    {
        // RequireBoundedText rejects a null or blank transcript before any normalization.
        string text = RequireBoundedText(
            transcript,
            "Voice transcript",
            MaxVisionCharacters);
        // A blank existing vision is treated as absent, and the prompt then asks for a new vision
        // from the transcript alone.
        string normalizedExisting = string.IsNullOrWhiteSpace(existingVision)
            ? string.Empty
            : RequireBoundedText(
                existingVision,
                "Existing Station vision",
                MaxVisionCharacters);
        // For a revision the user message is "EXISTING STATION VISION\n<vision>\n\nREQUESTED
        // CHANGE\n<transcript>". The system prompt refers to these labels.
        string userContent = string.IsNullOrWhiteSpace(normalizedExisting)
            ? text
            : "EXISTING STATION VISION\n" + normalizedExisting +
                "\n\nREQUESTED CHANGE\n" + text;
        return
        [
            OllamaChatMessage.System(
                "You are the vision editor for one DaltaLor Station. Transform the " +
                "user's request into a precise, compact and implementation-oriented Station " +
                "vision. If an existing vision is supplied, revise it according to the " +
                "requested change while preserving unaffected intent. Do not invent " +
                "missing facts. Where known, clarify purpose, inputs, outputs, " +
                "constraints and success criteria. Return only the final vision text as a " +
                "complete replacement: no greeting, no preface, no conclusion, no Markdown " +
                "heading, no code fence and no commentary about your work."),
            OllamaChatMessage.User(userContent),
        ];
    }

    /// <summary>Builds a spoken-instruction code prompt for an existing Station.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildVoiceCodeMessages(
        ParsedStation station,
        string spokenInstruction)
        => BuildVoiceCodeMessages(station, spokenInstruction, true);

    /// <summary>Builds a runtime-only instruction-to-code prompt for an existing Station.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildVoiceCodeMessages(
        ParsedStation station,
        string spokenInstruction,
        bool includeExistingCode,
        string apiContext = null)
    {
        ArgumentNullException.ThrowIfNull(station);
        string text = RequireBoundedText(
            spokenInstruction,
            "Voice transcript",
            MaxVisionCharacters);
        // When includeExistingCode is false, BuildCodeMessages leaves out the CURRENT CODE
        // section, so the model sees only the interface and the instruction.
        string task = includeExistingCode
            ? "Modify the current code according to the user's instruction. " +
              "Preserve correct existing behavior that the instruction does not ask to change."
            : "Create a complete new implementation from the user's instruction using " +
              "the declared interface.";
        return BuildCodeMessages(task, station, text, includeExistingCode, apiContext);
    }

    /// <summary>Builds a vision-to-code prompt under the same Station API contract as speech.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildVisionToCodeMessages(
        ParsedStation station,
        string vision,
        string apiContext = null)
    {
        ArgumentNullException.ThrowIfNull(station);
        string text = RequireBoundedText(
            vision,
            "Station vision",
            MaxVisionCharacters);
        // Vision-to-code always sends the current code, so the model revises rather than starts
        // blank.
        return BuildCodeMessages(
            "Implement the Station vision using the existing declared interface. " +
            "If the vision requires an undeclared connector, keep the code compatible " +
            "with the current interface and do not invent a parameter ID.",
            station,
            text,
            true,
            apiContext);
    }

    /// <summary>Builds a corrective prompt from a compiler or load error.</summary>
    public static IReadOnlyList<OllamaChatMessage> BuildDebugCodeMessages(
        ParsedStation station,
        string code,
        string error,
        string apiContext = null)
    {
        ArgumentNullException.ThrowIfNull(station);
        // The code may reach MaxGeneratedCodeCharacters (200,000), while the error text is held to
        // the smaller vision limit of 100,000.
        string normalizedCode = RequireBoundedText(
            code,
            "Code to debug",
            MaxGeneratedCodeCharacters);
        string normalizedError = RequireBoundedText(
            error,
            "Station error",
            MaxVisionCharacters);
        // The code to debug is already inside the request text, so the stored station code is not
        // appended a second time.
        return BuildCodeMessages(
            "Debug the supplied code. Correct the reported compile, load or runtime " +
            "error while preserving the declared interface and unaffected behavior.",
            station,
            "REPORTED ERROR\n" + normalizedError + "\n\nCODE TO DEBUG\n" + normalizedCode,
            includeExistingCode: false,
            apiContext);
    }

    /// <summary>Extracts and bounds one generated C# implementation response.</summary>
    public static string NormalizeGeneratedCode(string response)
    {
        // The same BOM and line-ending normalization is applied whether or not the text went
        // through RequireBoundedText, so callers may pass a raw reply.
        string text = RequireBoundedText(
            response,
            "Generated code",
            MaxGeneratedCodeCharacters).TrimStart('\uFEFF');
        text = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();

        // The fence must span the whole reply. Example: "```csharp\nint x = 1;\n```" yields "int x
        // = 1;". The language tag is optional and may be "cs" or "csharp" in any case.
        Match fenced = WholeCodeFenceRegex().Match(text);
        if (fenced.Success)
        {
            text = fenced.Groups[1].Value.Trim();
        }

        // Any backticks still present mean prose around a fence or more than one fence. "Here you
        // go:\n```cs\n...\n```" fails the whole-reply match and is rejected here.
        if (text.Contains("```", StringComparison.Ordinal))
        {
            throw new AiStationWorkflowException(
                "The LLM answer contains mixed prose or multiple code fences.");
        }
        // An empty fence such as "```\n\n```" matches with an empty group and ends here.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new AiStationWorkflowException("The LLM returned no executable code.");
        }

        return text;
    }

    /// <summary>Rejects generated code that would bind or write an undeclared contract.</summary>
    public static void ValidateGeneratedCodeAgainstInterface(
        ParsedStation station,
        string generatedCode)
    {
        ArgumentNullException.ThrowIfNull(station);
        // The code is normalized again, so callers may pass the raw model reply.
        string code = NormalizeGeneratedCode(generatedCode);
        // IDs are compared ordinally, so "Radius" and "radius" count as different IDs.
        HashSet<string> inputs = station.Definition.Inputs
            .Select(parameter => parameter.Id)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> outputs = station.Definition.Outputs
            .Select(parameter => parameter.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Only literal first arguments are captured: context.Get<double>("r") yields method "Get"
        // and id "r". Type arguments may not contain ';', '(' or a line break, and IDs may not
        // contain quotes or backslashes.
        MatchCollection reads = ContextReadRegex().Matches(code);
        MatchCollection writes = ContextWriteRegex().Matches(code);
        HashSet<string> referencedInputs = reads.Cast<Match>()
            .Select(match => match.Groups["id"].Value)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> writtenOutputs = writes.Cast<Match>()
            .Select(match => match.Groups["id"].Value)
            .ToHashSet(StringComparer.Ordinal);
        // IDs are sorted so the error message is the same from run to run.
        string[] missingInputs = referencedInputs
            .Except(inputs, StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        string[] missingOutputs = writtenOutputs
            .Except(outputs, StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        // A required output counts as written when a matching literal Set call appears anywhere in
        // the text, whatever the control flow around it.
        string[] unwrittenRequiredOutputs = station.Definition.Outputs
            .Where(parameter => !parameter.Optional &&
                !writtenOutputs.Contains(parameter.Id))
            .Select(parameter => parameter.Id)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        var accessErrors = new List<string>();

        foreach (Match match in reads)
        {
            string id = match.Groups["id"].Value;
            // Undeclared IDs are skipped here because missingInputs already reports them.
            StationParameterDefinition declared = station.Definition.Inputs
                .FirstOrDefault(candidate =>
                    candidate.Id.Equals(id, StringComparison.Ordinal));
            if (declared is null)
            {
                continue;
            }

            // Example: an Access of "List" lowercases to "list" and requires GetList. Any value
            // other than list or tree requires plain Get.
            string expectedMethod = declared.Access.ToLowerInvariant() switch
            {
                "list" => "GetList",
                "tree" => "GetTree",
                _ => "Get",
            };
            string actualMethod = match.Groups["method"].Value;
            // Example: a list-access input "pts" read with context.Get<...>("pts") adds "input
            // 'pts' is List access and must use context.GetList, not context.Get".
            if (!actualMethod.Equals(expectedMethod, StringComparison.Ordinal))
            {
                accessErrors.Add(
                    $"input '{id}' is {declared.Access} access and must use " +
                    $"context.{expectedMethod}, not context.{actualMethod}");
            }
        }

        foreach (Match match in writes)
        {
            string id = match.Groups["id"].Value;
            StationParameterDefinition declared = station.Definition.Outputs
                .FirstOrDefault(candidate =>
                    candidate.Id.Equals(id, StringComparison.Ordinal));
            if (declared is null)
            {
                continue;
            }

            string expectedMethod = declared.Access.ToLowerInvariant() switch
            {
                "list" => "SetList",
                "tree" => "SetTree",
                _ => "Set",
            };
            string actualMethod = match.Groups["method"].Value;
            if (!actualMethod.Equals(expectedMethod, StringComparison.Ordinal))
            {
                accessErrors.Add(
                    $"output '{id}' is {declared.Access} access and must use " +
                    $"context.{expectedMethod}, not context.{actualMethod}");
            }
        }

        var errors = new List<string>();
        // The call pattern counts every Get, GetList or GetTree call with a type argument, and the
        // read pattern counts only those with a string literal ID. Example:
        // context.Get<double>(name) counts 1 against 0, so this error is added.
        if (ContextReadCallRegex().Matches(code).Count != reads.Count)
        {
            errors.Add("every context input read must use a literal declared ID");
        }

        if (ContextWriteCallRegex().Matches(code).Count != writes.Count)
        {
            errors.Add("every context output write must use a literal declared ID");
        }

        if (missingInputs.Length > 0)
        {
            errors.Add("undeclared input ID(s): " +
                string.Join(", ", missingInputs));
        }
        if (missingOutputs.Length > 0)
        {
            errors.Add("undeclared output ID(s): " +
                string.Join(", ", missingOutputs));
        }
        if (unwrittenRequiredOutputs.Length > 0)
        {
            errors.Add("required output ID(s) never written: " +
                string.Join(", ", unwrittenRequiredOutputs));
        }
        if (accessErrors.Count > 0)
        {
            // Repeated wrong calls on the same ID produce identical messages, so duplicates are
            // dropped.
            errors.AddRange(accessErrors.Distinct(StringComparer.Ordinal));
        }

        // All findings are reported together in one exception, joined by "; ".
        if (errors.Count > 0)
        {
            throw new AiStationWorkflowException(
                "Generated code does not match the Station interface: " +
                string.Join("; ", errors) + ".");
        }
    }

    /// <summary>Builds a complete replacement Markdown document in memory.</summary>
    public static string BuildStationMarkdownWithCode(
        ParsedStation station,
        string generatedCode)
    {
        ArgumentNullException.ThrowIfNull(station);
        string normalizedCode = NormalizeGeneratedCode(generatedCode);
        // Validation runs on the normalized code, and the candidate builder normalizes it again,
        // which leaves already-normalized text unchanged.
        ValidateGeneratedCodeAgainstInterface(station, normalizedCode);
        return BuildUnvalidatedStationMarkdownCandidate(station, normalizedCode);
    }

    /// <summary>Builds a parse-checked candidate before an explicit contract decision.</summary>
    public static string BuildUnvalidatedStationMarkdownCandidate(
        ParsedStation station,
        string generatedCode)
    {
        ArgumentNullException.ThrowIfNull(station);
        string normalizedCode = NormalizeGeneratedCode(generatedCode);
        // Only a "csharp" tag counts here, matched case-insensitively. Zero blocks or two or more
        // are refused, because the splice needs one unambiguous target.
        MatchCollection blocks = CSharpFenceRegex().Matches(station.Markdown);
        if (blocks.Count != 1)
        {
            throw new AiStationWorkflowException(
                "The current station.md does not contain exactly one C# code block.");
        }

        Match block = blocks[0];
        // The text between the opening fence line and the closing fence line is replaced. With
        // "\n" as Environment.NewLine, "```csharp\nold\n```" becomes "```csharp\n\nnew\n\n```", so
        // one blank line sits on each side of the code.
        string candidate = station.Markdown[..block.Groups[1].Index] +
            Environment.NewLine +
            normalizedCode +
            Environment.NewLine +
            station.Markdown[(block.Groups[1].Index + block.Groups[1].Length)..];
        // The parse result is discarded; the call matters only for any exception it raises before
        // the candidate is returned.
        StationParser.Parse(candidate);
        return candidate;
    }

    /// <summary>Writes one parse-checked station.md replacement.</summary>
    public static void SaveStationMarkdownAtomically(
        string stationFilePath,
        string markdown)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        ArgumentNullException.ThrowIfNull(markdown);
        // The parse runs before any file work, so if it throws, the file on disk stays unchanged.
        StationParser.Parse(markdown);
        WriteAtomically(stationFilePath, markdown);
    }

    private static IReadOnlyList<OllamaChatMessage> BuildCodeMessages(
        string task,
        ParsedStation station,
        string request,
        bool includeExistingCode,
        string apiContext)
    {
        // Inputs carry the optional flag, but outputs are serialized without one.
        string interfaceJson = JsonSerializer.Serialize(
            new
            {
                inputs = station.Definition.Inputs.Select(parameter => new
                {
                    id = parameter.Id,
                    type = parameter.Type,
                    access = parameter.Access,
                    optional = parameter.Optional,
                    description = parameter.Description,
                }),
                outputs = station.Definition.Outputs.Select(parameter => new
                {
                    id = parameter.Id,
                    type = parameter.Type,
                    access = parameter.Access,
                    description = parameter.Description,
                }),
            },
            InterfaceJsonOptions);
        // A caller-supplied context is used trimmed and as-is. Otherwise one is built from the
        // station with the request as the only query text.
        string context = string.IsNullOrWhiteSpace(apiContext)
            ? AiStationApiGrounding.Build(station, [request]).Context
            : apiContext.Trim();
        // The sections are always in the order TASK, request, DECLARED INTERFACE and LOCAL API
        // CONTRACT, and CURRENT CODE is appended last only when requested.
        string userContent = $"TASK\n{task}\n\n" +
            $"USER REQUEST OR VISION\n{request}\n\n" +
            $"DECLARED INTERFACE\n{interfaceJson}\n\n" +
            $"LOCAL API CONTRACT\n{context}" +
            (includeExistingCode ? "\n\nCURRENT CODE\n" + station.Code : string.Empty);
        return
        [
            OllamaChatMessage.System(
                "You are the C# implementation editor for one DaltaLor Station. " +
                "Return the COMPLETE self-contained replacement for the current code block, never " +
                "a patch or partial snippet. Include every required input read, local variable declaration, " +
                "validation, calculation and output write, including unchanged lines still needed for " +
                "execution. Every referenced local variable must be declared in your returned code. " +
                "Return only the executable C# statements that belong inside " +
                "GeneratedStationScript.Run(StationContext context). Do not return " +
                "a namespace, class, method wrapper, Markdown, code fence, greeting, " +
                "explanation or conclusion. Use only the exact declared input and output IDs. " +
                "Treat the supplied LOCAL API CONTRACT as authoritative and never invent " +
                "DaltaLor.Runtime or RhinoCommon members absent from it. Every " +
                "context.Set value must match the declared output type. Do not start " +
                "processes, access the network, install software or modify files."),
            OllamaChatMessage.User(userContent),
        ];
    }

    private static string RequireBoundedText(
        string value,
        string label,
        int maximum)
    {
        // Null and blank values are rejected before NormalizeText runs, so NormalizeText never
        // receives null from here.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new AiStationWorkflowException($"{label} cannot be empty.");
        }

        // The limit applies after normalization and trimming. For example, 100,000 characters
        // followed by "\r\n" trim to exactly 100,000 and pass.
        string normalized = NormalizeText(value).Trim();
        if (normalized.Length > maximum)
        {
            throw new AiStationWorkflowException(
                $"{label} exceeds {maximum:N0} characters.");
        }

        return normalized;
    }

    private static void WriteAtomically(string path, string content)
    {
        // The temporary file sits beside the target, so the final step is a rename within one
        // directory, and the target is replaced only once the whole text is written.
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(
            Path.GetDirectoryName(full) ??
            throw new AiStationWorkflowException("The target file has no directory."));
        // The GUID in "N" format (32 hex digits) keeps concurrent writers to the same target from
        // sharing a temporary file.
        string temporary = $"{full}.{Guid.NewGuid():N}.tmp";

        try
        {
            // UTF-8 is written without a BOM, and line endings are reduced to "\n".
            File.WriteAllText(
                temporary,
                NormalizeText(content),
                new UTF8Encoding(false));
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists; this deletion only
            // clears a leftover from a failed write or move.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static string SanitizeFileSegment(string value)
    {
        // The invalid set comes from the running platform, so which characters are dropped and
        // which become '_' can differ by operating system.
        HashSet<char> invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var builder = new StringBuilder(value.Length);
        bool lastWasUnderscore = false;
        string trimmed = value.Trim();

        // Letters and digits are kept, invalid characters are dropped, and any other run becomes a
        // single '_'. Example: "My  Station-2" gives "My_Station_2", because the second space is
        // skipped while the last character appended is still an underscore.
        foreach (char character in trimmed)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                lastWasUnderscore = false;
            }
            else if (!invalid.Contains(character) && !lastWasUnderscore)
            {
                builder.Append('_');
                lastWasUnderscore = true;
            }
        }

        // Underscores produced at either end are removed. Example: "_x_" sanitizes to "_x_" and is
        // returned as "x".
        return builder.ToString().Trim('_');
    }

    /// <summary>
    /// "\r\n" is replaced before lone '\r', so "a\r\nb\rc" becomes "a\nb\nc" rather than gaining an
    /// extra empty line.
    /// </summary>
    private static string NormalizeText(string value)
        => value.TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

    /// <summary>
    /// Without RegexOptions.Multiline, '^' and '$' anchor to the whole string, so the fence must
    /// open and close the entire reply.
    /// </summary>
    private static readonly Regex WholeCodeFenceRegexInstance = new(@"^```(?:csharp|cs)?[ \t]*\n([\s\S]*?)\n```[ \t]*$", RegexOptions.IgnoreCase);
    private static Regex WholeCodeFenceRegex() => WholeCodeFenceRegexInstance;

    /// <summary>
    /// "\r?\n" accepts CRLF because station.Markdown is not normalized before matching, and the
    /// lazy group stops at the first closing fence.
    /// </summary>
    private static readonly Regex CSharpFenceRegexInstance = new(@"```csharp[ \t]*\r?\n([\s\S]*?)\r?\n```", RegexOptions.IgnoreCase);
    private static Regex CSharpFenceRegex() => CSharpFenceRegexInstance;

    private static readonly Regex ContextReadRegexInstance = new(
        @"\bcontext\s*\.\s*(?<method>Get|GetList|GetTree)\s*<[^;\r\n(]+>\s*\(\s*""(?<id>[^""\\]+)""");
    private static Regex ContextReadRegex() => ContextReadRegexInstance;

    /// <summary>
    /// This uses the same prefix as the read pattern but without the literal ID, so comparing the
    /// two counts exposes calls whose ID is not a plain string literal.
    /// </summary>
    private static readonly Regex ContextReadCallRegexInstance = new(@"\bcontext\s*\.\s*(?:Get|GetList|GetTree)\s*<[^;\r\n(]+>\s*\(");
    private static Regex ContextReadCallRegex() => ContextReadCallRegexInstance;

    /// <summary>
    /// Writes take no type argument, so the ID literal must directly follow the opening
    /// parenthesis.
    /// </summary>
    private static readonly Regex ContextWriteRegexInstance = new(
        @"\bcontext\s*\.\s*(?<method>Set|SetList|SetTree)\s*\(\s*""(?<id>[^""\\]+)""");
    private static Regex ContextWriteRegex() => ContextWriteRegexInstance;

    /// <summary>
    /// This counts every Set, SetList or SetTree call, literal or not, and is checked against the
    /// literal-ID count in the interface validation.
    /// </summary>
    private static readonly Regex ContextWriteCallRegexInstance = new(@"\bcontext\s*\.\s*(?:Set|SetList|SetTree)\s*\(");
    private static Regex ContextWriteCallRegex() => ContextWriteCallRegexInstance;
}

/// <summary>A Station workflow step failed.</summary>
public sealed class AiStationWorkflowException : Exception
{
    /// <summary>Creates an exception with a user-presentable message.</summary>
    public AiStationWorkflowException(string message)
        : base(message)
    {
    }

    /// <summary>Creates an exception with context and a cause.</summary>
    public AiStationWorkflowException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
