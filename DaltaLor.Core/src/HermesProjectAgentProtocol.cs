using System.Text.Json;

namespace DaltaLor.Core;

public sealed record HermesProjectAgentUpdate(
    string RequestId,
    string? Answer,
    HermesProjectPendingAction? PendingAction,
    int Steps,
    int Writes,
    IReadOnlyList<string> Trace,
    DateTimeOffset UpdatedUtc);

public sealed class HermesProjectAgentException(string message) : Exception(message);

/// <summary>Outcome of one model question: Answer holds the error text when Success is false.</summary>
public sealed record HermesProjectModelOutcome(bool Success, string Answer);

public sealed record HermesStationReloadResult(
    bool ReceiptFound,
    string Status,
    string StationId,
    string StationFilePath,
    string CandidateSha256,
    bool? ParserPassed,
    bool? InterfacePassed,
    bool? CompilerPassed,
    bool? ReloadActivated,
    string Diagnostic,
    string NextAction,
    double WaitMilliseconds,
    string ReasonCode,
    string ActiveSourceSha256,
    string OutputSummary);

public sealed record ProjectImageResult(string Path, string Sha256, int Width, int Height, string MimeType, string Data);

/// <summary>Reads the one JSON action object that the Hermes Secure system prompt asks the model for.</summary>
public static class HermesProjectAgentProtocol
{
    public static bool TryParseAction(string text, out HermesProjectAgentAction? action)
    {
        action = null;
        var trimmed = (text ?? string.Empty).Trim();
        // A model may still wrap the object in a Markdown fence; only the object itself counts.
        int start = trimmed.IndexOf('{'), end = trimmed.LastIndexOf('}');
        if (start < 0 || end <= start)
            return false;
        try
        {
            using var document = JsonDocument.Parse(trimmed[start..(end + 1)]);
            var root = document.RootElement;
            string? Read(string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var verb = Read("action");
            if (string.IsNullOrWhiteSpace(verb))
                return false;
            action = new HermesProjectAgentAction(verb, Read("path"), Read("query"), Read("content"), Read("expectedSha256"), Read("message") ?? string.Empty);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string WithHuman(string answer) =>
        string.IsNullOrWhiteSpace(answer) ? "Hermes Secure returned no answer." : answer;
}
