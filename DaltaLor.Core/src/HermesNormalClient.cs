using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.IO;

namespace DaltaLor.Core;

/// <summary>
/// Invokes Hermes 0.18.2 through its fixed Python entrypoint. The installation is verified to be
/// configured for local Ollama, no API keys, no OAuth, and all Hermes tools disabled, and automatic
/// web actions are explicitly disabled.
/// </summary>
public sealed partial class HermesNormalClient : IHermesProjectModelClient
{
    /// <summary>
    /// The upper limit on one Hermes run, applied from the moment stdin is closed.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(20);
    public const int MaximumQueryCharacters = 100_000;
    public const int MaximumResponseCharacters = 500_000;
    private const string ExpectedEntrySha256 = "BA9B258E5417F1E9CF0BB24BEA0319C66D0B189FE30470E9C9A9DB8C1688C58D";
    private const string ExpectedConfigSha256 = "73B9707103BCC1FF36888F3FA61D398F3D8EDB7206528723B1814C349E64C7EB";
    private const string ExpectedLauncherSha256 = "0F2A1DD8DD500AF8DFD445A9230D1D9B57A437E27B99E9A70031A584C6292241";
    private readonly string _root;
    private readonly string _workspace;

    public HermesNormalClient()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaLor", "HermesNormal"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DaltaLor-Hermes-Workspace"))
    {
    }

    internal HermesNormalClient(string root, string workspace)
    {
        _root = Path.GetFullPath(root);
        _workspace = Path.GetFullPath(workspace);
    }

    public string SecurityProfile => "Hermes 0.18.2 | normal Windows user (NOT an OS sandbox) | local Ollama 127.0.0.1:11434 | gemma3:27b | no API keys/OAuth/cloud fallback | Hermes web/browser/shell/file/code/MCP/cron/delegation tools disabled";

    public bool IsInstalled(out string report)
    {
        string python = CombineRoot("runtime", "Scripts", "python.exe");
        string entry = CombineRoot("runner", "hermes_normal_entry.py");
        string config = CombineRoot("data", "config.yaml");
        string startScript = CombineRoot("Start-Hermes-Local.cmd");
        string installationManifest = CombineRoot("INSTALLATION.json");
        string smokeManifest = CombineRoot("SMOKE_VERIFIED.json");
        var required = new[] { python, entry, config, startScript, installationManifest, smokeManifest };
        if (required.Any(path => !File.Exists(path)) || !Directory.Exists(_workspace))
        {
            report = "Hermes Local is not completely installed for this Windows user. Expected the verified normal-user installation under LocalAppData\\DaltaLor\\HermesNormal.";
            return false;
        }
        // A reparse point (symlink or junction) could send a hashed or trusted path somewhere
        // else. Failing to read the attributes counts as a reparse point, so this check fails
        // closed.
        if (required.Any(HasReparsePoint) || HasReparsePoint(_workspace))
        {
            report = "Hermes Local was rejected because a required runtime or workspace path is a reparse point.";
            return false;
        }
        try
        {
            string installationText = ReadSmallText(installationManifest, 50_000);
            string smokeText = ReadSmallText(smokeManifest, 50_000);
            string configText = ReadSmallText(config, MaximumQueryCharacters);
            // Every check has to pass. The installation and smoke markers, the config substrings
            // and the SHA-256 of the entry, config and launcher are all checked again on each
            // call, so edits after install are caught.
            if (!HasApprovedMarkers(installationText, smokeText) ||
                !HasConservativeConfig(configText) ||
                !HasSha256(entry, ExpectedEntrySha256) ||
                !HasSha256(config, ExpectedConfigSha256) ||
                !HasSha256(startScript, ExpectedLauncherSha256))
            {
                report = "Hermes Local configuration or verification markers no longer match the approved local, keyless, no-tools profile.";
                return false;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            report = "Hermes Local verification failed closed: " + exception.Message;
            return false;
        }
        report = "Hermes Local 0.18.2 is ready with gemma3:27b and the keyless no-tools profile. This is not an OS sandbox.";
        return true;
    }

    /// <summary>
    /// Runs the same verification as ChatAsync first, then hands the fixed .cmd launcher to the
    /// shell with the workspace as the working directory.
    /// </summary>
    public void StartInteractive()
    {
        if (!IsInstalled(out string report))
        {
            throw new HermesNormalException(report);
        }
        string script = CombineRoot("Start-Hermes-Local.cmd");
        try
        {
            using Process process = Process.Start(new ProcessStartInfo
            {
                FileName = script,
                WorkingDirectory = _workspace,
                UseShellExecute = true
            }) ?? throw new HermesNormalException("Windows did not start the fixed Hermes Local launcher.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new HermesNormalException("Hermes Local could not be opened: " + exception.Message, exception);
        }
    }

    public async Task<HermesNormalResult> ChatAsync(IReadOnlyList<OllamaChatMessage> messages, CancellationToken cancellationToken = default)
    {
        // The query is built and validated before installation is checked, so bad input fails fast
        // without hashing files.
        string query = BuildQuery(messages);
        if (!IsInstalled(out string report))
        {
            throw new HermesNormalException(report);
        }
        string python = CombineRoot("runtime", "Scripts", "python.exe");
        string entry = CombineRoot("runner", "hermes_normal_entry.py");
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = python,
            WorkingDirectory = _workspace,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
#if NET
            StandardInputEncoding = Encoding.UTF8,
#endif
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        }};
        process.StartInfo.ArgumentList.Add(entry);
        process.StartInfo.ArgumentList.Add("--stdin-query");
        try
        {
            if (!process.Start())
            {
                throw new HermesNormalException("The fixed Hermes Local process did not start.");
            }
            // Both output streams are drained before stdin is written and before waiting for exit,
            // so a child that fills a pipe buffer cannot block the write or the wait. Each read is
            // capped and throws once its cap is passed.
            Task<string> stdoutTask = ReadBoundedAsync(process.StandardOutput, MaximumResponseCharacters, cancellationToken);
            Task<string> stderrTask = ReadBoundedAsync(process.StandardError, MaximumQueryCharacters, cancellationToken);
            // A failed read stops draining its pipe, so the process tree is killed to end the wait.
            _ = stdoutTask.ContinueWith(t => TryKill(process), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            _ = stderrTask.ContinueWith(t => TryKill(process), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            await process.StandardInput.WriteAsync(query.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Closing stdin marks the end of the query for the --stdin-query entrypoint.
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(RequestTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // The 20-minute timeout is linked with the caller's token, and either one cancelling
            // lands in the OperationCanceledException handler, which kills the process tree.
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            string stdout = await stdoutTask.ConfigureAwait(false);
            string stderr = await stderrTask.ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                // Stderr is preferred for the error text, and stdout is used only when stderr is
                // blank.
                string diagnostic = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                throw new HermesNormalException($"Hermes Local exited with code {process.ExitCode}: {LimitDiagnostic(diagnostic)}");
            }
            string answer = ExtractAnswer(stdout);
            if (string.IsNullOrWhiteSpace(answer))
            {
                throw new HermesNormalException(("Hermes Local returned no answer. " + LimitDiagnostic(stderr)).Trim());
            }
            return new HermesNormalResult(Guid.NewGuid().ToString("N"), answer, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
        catch (HermesNormalException)
        {
            TryKill(process);
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            TryKill(process);
            throw new HermesNormalException("Hermes Local request failed: " + exception.Message, exception);
        }
    }

    public async Task<HermesProjectModelOutcome> AskAsync(IReadOnlyList<OllamaChatMessage> messages, bool expectsAction, CancellationToken cancellationToken = default)
    {
        try
        {
            return new HermesProjectModelOutcome(true, (await ChatAsync(messages, cancellationToken).ConfigureAwait(false)).Content);
        }
        catch (HermesNormalException exception)
        {
            return new HermesProjectModelOutcome(false, exception.Message);
        }
    }

    /// <summary>
    /// Produces blocks such as "### USER\nhello", separated by a blank line. Roles are
    /// case-insensitive and trimmed, and content is trimmed. The length limit is checked after each
    /// message is appended, so an oversize request fails as soon as it passes 100,000 characters.
    /// </summary>
    public static string BuildQuery(IReadOnlyList<OllamaChatMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0)
        {
            throw new ArgumentException("At least one local LLM message is required.", nameof(messages));
        }
        var builder = new StringBuilder();
        foreach (OllamaChatMessage message in messages)
        {
            if (message is null || string.IsNullOrWhiteSpace(message.Content))
            {
                throw new ArgumentException("Local LLM messages cannot be empty.", nameof(messages));
            }
            string role = message.Role.Trim().ToLowerInvariant();
            if (role is not ("system" or "user" or "assistant"))
            {
                throw new ArgumentException($"Unsupported local LLM role '{message.Role}'.", nameof(messages));
            }
            if (builder.Length > 0)
            {
                builder.AppendLine().AppendLine();
            }
            builder.Append("### ").AppendLine(role.ToUpperInvariant());
            builder.Append(message.Content.Trim());
            if (builder.Length > MaximumQueryCharacters)
            {
                throw new ArgumentException($"Hermes request exceeds the {MaximumQueryCharacters:N0} character safety limit.", nameof(messages));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Resolves the parts under _root and rejects any result outside it, for example a part
    /// containing "..". A trailing separator is added before the prefix test so that a sibling such
    /// as "HermesNormal2" does not pass as being inside "HermesNormal".
    /// </summary>
    private string CombineRoot(params string[] parts)
    {
        string combined = Path.GetFullPath(parts.Aggregate(_root, Path.Combine));
        string rootWithSeparator = _root.EndsWith(Path.DirectorySeparatorChar)
            ? _root
            : _root + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Hermes path escaped the fixed installation root.");
        }
        return combined;
    }

    /// <summary>
    /// This is a plain ordinal substring test on the raw YAML, not a parse. Each listed line only
    /// has to appear somewhere in the text, and the exact quoting and spacing matter.
    /// </summary>
    private static bool HasConservativeConfig(string value) => new[]
    {
        "default: \"gemma3:27b\"",
        "provider: \"custom\"",
        "base_url: \"http://127.0.0.1:11434/v1\"",
        "fallback_providers: []",
        "enabled: []",
        "cli: [\"no_mcp\"]",
        "- web",
        "- browser",
        "- terminal",
        "- file",
        "- code_execution",
        "- cronjob",
        "- delegation",
        "deny: [\"*\"]"
    }.All(item => value.Contains(item, StringComparison.Ordinal));

    private static bool HasApprovedMarkers(string installationText, string smokeText)
    {
        using JsonDocument installation = JsonDocument.Parse(installationText);
        using JsonDocument smoke = JsonDocument.Parse(smokeText);
        JsonElement i = installation.RootElement;
        JsonElement s = smoke.RootElement;
        return i.GetProperty("version").GetString() == "0.18.2"
            && i.GetProperty("model").GetString() == "gemma3:27b"
            && i.GetProperty("api_keys").ValueKind == JsonValueKind.False
            && i.GetProperty("oauth").ValueKind == JsonValueKind.False
            && i.GetProperty("automatic_web_actions").ValueKind == JsonValueKind.False
            && s.GetProperty("result").GetString() == "HERMES NORMAL LOCAL OK"
            && s.GetProperty("tools").GetString() == "none"
            && s.GetProperty("local_ollama_only").ValueKind == JsonValueKind.True;
    }

    private static bool HasSha256(string path, string expected)
    {
        using FileStream stream = File.OpenRead(path);
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The limit compares the on-disk byte length before reading. For UTF-8 text, the character
    /// count will not exceed the byte count.
    /// </summary>
    private static string ReadSmallText(string path, int maximumBytes)
    {
        var file = new FileInfo(path);
        if (file.Length > maximumBytes)
        {
            throw new IOException($"Verification file is larger than {maximumBytes:N0} bytes: {path}");
        }
        return File.ReadAllText(path);
    }

    private static bool HasReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Reads in 8192-character chunks. It throws as soon as the total would pass the cap, instead
    /// of truncating, so partial output is never returned as an answer.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, int maximumCharacters, CancellationToken cancellationToken)
    {
        var buffer = new char[8192];
        var builder = new StringBuilder();
        while (true)
        {
            int read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return builder.ToString();
            }
            if (builder.Length + read > maximumCharacters)
            {
                throw new HermesNormalException($"Hermes output exceeded the {maximumCharacters:N0} character safety limit.");
            }
            builder.Append(buffer, 0, read);
        }
    }

    /// <summary>
    /// Strips ANSI escapes and normalises CR and CRLF to LF. It then drops trailing blank lines and
    /// trailing "session_id:" lines, so "Hi\nsession_id: x\n" yields "Hi".
    /// </summary>
    private static string ExtractAnswer(string stdout)
    {
        string normalized = AnsiEscapeRegex().Replace(stdout, string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var lines = normalized.Trim().Split('\n').ToList();
        while (lines.Count > 0 && (string.IsNullOrWhiteSpace(lines[^1]) ||
                                  lines[^1].TrimStart().StartsWith("session_id:", StringComparison.OrdinalIgnoreCase)))
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return string.Join("\n", lines).Trim();
    }

    private static string LimitDiagnostic(string value)
    {
        string trimmed = value.Trim();
        // Keeps at most 2000 characters of diagnostic text in exception messages.
        return trimmed.Length <= 2000 ? trimmed : trimmed[..2000] + " [truncated]";
    }

    /// <summary>
    /// Kills the whole process tree. Errors are swallowed because the process may already have
    /// exited, or may never have started.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch
        {
        }
    }

    private static readonly Regex AnsiEscapeRegexInstance = new(@"\x1B(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])");
    private static Regex AnsiEscapeRegex() => AnsiEscapeRegexInstance;
}
