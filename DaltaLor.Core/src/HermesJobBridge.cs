/*
 * Hands one text job to an external runtime under a fixed root by exchanging files. SubmitAsync
 * checks the text lengths and the install, then writes the job JSON to a .tmp file in
 * exchange/inbox and renames it into place. It then starts the launcher with a fixed argument and
 * polls exchange/results for the matching result file. Every path comes from CombineRoot, which
 * rejects paths outside the root, and reparse-point checks guard the required paths, the exchange
 * directories and the result file. The file also declares a separate result record and an
 * exception type.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Fixed, one-record file bridge to the secure down-and-back Hermes runtime.
/// It believes only files inside that runtime and never shells/reflects arbitrary input.
/// </summary>
public sealed class HermesJobBridge
{
    /// <summary>
    /// Default root; the internal constructor accepts another root, which is made absolute once so
    /// CombineRoot compares against a normalized prefix.
    /// </summary>
    public const string DefaultRoot = @"C:\ProgramData\DaltaLor\Hermes";
    /// <summary>
    /// These limits count string Length (UTF-16 code units), not bytes.
    /// </summary>
    public const int MaximumPromptCharacters = 12000;
    public const int MaximumContextCharacters = 48000;
    public const int MaximumHistoryCharacters = 24000;
    /// <summary>
    /// Web defaults write the anonymous job object with camelCase names (jobId, mode, prompt, and
    /// so on) and read case-insensitively; the result record pins its own snake_case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _root;
    public HermesJobBridge() : this(DefaultRoot) { }
    internal HermesJobBridge(string root) => _root = Path.GetFullPath(root);

    public string SecurityProfile =>
        "Hermes 0.18.2 | local Ollama 127.0.0.1:11434 | qwen3 14B Q4 | " +
        "no API keys/OAuth/web/browser/shell/files/MCP/cron/delegation | OS account + ACL + firewall";

    public bool IsInstalled(out string report)
    {
        var required = new[]
        {
            CombineRoot("runtime", "Scripts", "python.exe"),
            CombineRoot("runner", "hermes_job_runner.py"),
            CombineRoot("data", "config.yaml"),
            CombineRoot("exchange", "inbox"),
            CombineRoot("exchange", "results"),
            CombineRoot("SECURITY_VERIFIED.json"),
            CombineRoot("SMOKE_VERIFIED.json")
        };
        // A path counts as present whether it is a file or a directory, so the presence check does
        // not tell the two apart.
        var missing = required.Where(path => !File.Exists(path) && !Directory.Exists(path)).ToArray();
        if (missing.Length is not 0)
        {
            report = $"Secure Hermes runtime is not installed ({missing.Length} required path(s) missing). " +
                     "Run tools/hermes/Install-HermesSecureRuntime.ps1 once with UAC approval.";
            return false;
        }
        // The reparse check runs only once all seven paths exist; because HasReparsePoint treats
        // access errors as true, an unreadable path is also rejected.
        if (required.Any(HasReparsePoint))
        {
            report = "Secure Hermes runtime rejected: a required path is a reparse point.";
            return false;
        }
        report = "Secure Hermes runtime paths are present.";
        return true;
    }

    public async Task<HermesJobResult> SubmitAsync(
        string prompt,
        string projectContext,
        string history,
        HermesJobMode mode,
        CancellationToken cancellationToken = default)
    {
        // Only the prompt must be non-blank; context and history may be null or empty. All checks
        // run before any file is touched.
        ValidateText(prompt, MaximumPromptCharacters, nameof(prompt), required: true);
        ValidateText(projectContext, MaximumContextCharacters, nameof(projectContext), required: false);
        ValidateText(history, MaximumHistoryCharacters, nameof(history), required: false);
        if (!IsInstalled(out var status)) throw new InvalidOperationException(status);

        // The "N" format gives 32 hex digits without hyphens, so the runner sees names like
        // job-<32 hex>.json and result files named after the same id.
        var jobId = Guid.NewGuid().ToString("N");
        var inbox = CombineRoot("exchange", "inbox");
        var resultPath = CombineRoot("exchange", "results", $"job-{jobId}.result.json");
        var jobPath = Path.Combine(inbox, $"job-{jobId}.json");
        var tempPath = Path.Combine(inbox, $"job-{jobId}.tmp");
        EnsurePlainDirectory(inbox);
        EnsurePlainDirectory(Path.GetDirectoryName(resultPath)!);

        // mode is sent as the enum member name in lower case.
        var wire = new { jobId, mode = mode.ToString().ToLowerInvariant(), prompt, projectContext, history };
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(wire, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(tempPath, jobPath); // atomic one-file handoff from inbox to the runner

        // If the launcher fails, or the wait throws, times out or is cancelled, the queued job
        // file is removed so it is not picked up later, and the original exception is rethrown; if
        // the runner already took the file, nothing is deleted.
        try
        {
            StartFixedLauncher();
            return await WaitForResultAsync(jobId, resultPath, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            TryDeleteOwnTemporaryJob(jobPath);
            throw;
        }
    }

    private async Task<HermesJobResult> WaitForResultAsync(string expectedJobId, string resultPath, CancellationToken cancellationToken)
    {
        // A 20-minute cap is linked with the caller's token, so whichever fires first ends the
        // wait with a cancellation exception.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        while (true)
        {
            linked.Token.ThrowIfCancellationRequested();
            if (File.Exists(resultPath))
            {
                if (HasReparsePoint(resultPath))
                    throw new IOException("Hermes result was rejected because it is a reparse point.");
                var info = new FileInfo(resultPath);
                // Size is checked from file metadata before reading, so a result over 1,000,000
                // bytes is never loaded.
                if (info.Length > 1_000_000)
                    throw new IOException("Hermes result exceeded the 1 MB bridge limit.");
                var wire = JsonSerializer.Deserialize<HermesResultWire>(
                    await File.ReadAllTextAsync(resultPath, linked.Token).ConfigureAwait(false),
                    JsonOptions) ?? throw new InvalidDataException("Hermes result JSON was empty.");
                // Ordinal comparison requires the runner to echo the exact id; a missing job_id
                // likely deserializes as null and fails here too.
                if (!string.Equals(wire.JobId, expectedJobId, StringComparison.Ordinal))
                    throw new InvalidDataException("Hermes result job id did not match the request.");
                // Null answer or diagnostic become empty strings; FinishedUtc may remain null.
                return new HermesJobResult(wire.JobId, wire.Success, wire.ExitCode, wire.Answer ?? string.Empty,
                    wire.Diagnostic ?? string.Empty, wire.FinishedUtc);
            }
            // Polling every 500 ms gives at most about 2400 checks within the 20-minute cap.
            await Task.Delay(500, linked.Token).ConfigureAwait(false);
        }
    }

    private void StartFixedLauncher()
    {
        var launcher = CombineRoot("launcher", "DaltaLor.HermesSecureLauncher.exe");
        if (!File.Exists(launcher))
            throw new FileNotFoundException("The fixed Hermes Secure launcher was not found.", launcher);
        // The launcher gets one constant argument and no user text on its command line; job
        // content travels only through the inbox file.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = launcher,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(launcher)!
            }
        };
        process.StartInfo.ArgumentList.Add("run-one-job");
        process.Start();
        // Do not wait for the Hermes job itself. A short synchronous
        // wait only proves the launcher accepted that fixed handoff.
        if (process.WaitForExit(5000) && process.ExitCode != 0)
            throw new InvalidOperationException($"The fixed Hermes Secure launcher failed before job processing (exit {process.ExitCode}).");
    }

    private string CombineRoot(params string[] parts)
    {
        // Example: with the default root, parts "..", "x" resolve to C:\ProgramData\DaltaLor\x,
        // which lacks the prefix ending in Hermes\ and throws. The added separator stops a sibling
        // such as Hermes2 from matching.
        var candidate = Path.GetFullPath(Path.Combine([_root, .. parts]));
        var rootWithSeparator = _root.EndsWith(Path.DirectorySeparatorChar) ? _root : _root + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Hermes path escaped the fixed security root.");
        return candidate;
    }

    private static void EnsurePlainDirectory(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        if (HasReparsePoint(path)) throw new IOException("Hermes directory is a reparse point: " + path);
    }

    /// <summary>
    /// Any IOException (including a missing path) or access denial counts as a reparse point, so
    /// callers reject rather than proceed.
    /// </summary>
    private static bool HasReparsePoint(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    private static void ValidateText(string? text, int maximum, string name, bool required)
    {
        if (required && string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Write a prompt before sending a Hermes job.", name);
        // null is treated as length 0.
        if ((text?.Length ?? 0) > maximum)
            throw new ArgumentException($"{name} exceeds the {maximum:N0} character safety limit.", name);
    }

    private static void TryDeleteOwnTemporaryJob(string path)
    {
        // Reparse points are left alone, and every error is swallowed so the exception SubmitAsync
        // is rethrowing stays the one the caller sees.
        try { if (File.Exists(path) && !HasReparsePoint(path)) File.Delete(path); } catch { /* cleanup only */ }
    }

    /// <summary>
    /// Maps the runner's snake_case result fields onto the values copied into HermesJobResult.
    /// </summary>
    private sealed record HermesResultWire(
        [property: JsonPropertyName("job_id")] string JobId,
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("exit_code")] int ExitCode,
        [property: JsonPropertyName("answer")] string? Answer,
        [property: JsonPropertyName("diagnostic")] string? Diagnostic,
        [property: JsonPropertyName("finished_utc")] DateTimeOffset? FinishedUtc);
}

public sealed record HermesNormalResult(string RequestId, string Content, DateTimeOffset FinishedUtc);

public sealed class HermesNormalException : Exception
{
    public HermesNormalException(string message) : base(message) { }
    public HermesNormalException(string message, Exception innerException) : base(message, innerException) { }
}
