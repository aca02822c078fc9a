/*
 * Holds one chat's completed exchanges in memory, replays them as alternating user and assistant
 * messages ahead of each new prompt, and saves or restores them as a JSON array. BuildMessages
 * does not store the new prompt, so the exchange is recorded with AddSuccessfulTurn only after a
 * reply arrives; recording it first would send the prompt twice. Timestamps are normalised to UTC
 * both when added and when loaded.
 */
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Immutable completed exchange in a local Ollama conversation.
/// </summary>
public sealed record OllamaChatTurn(
    string User,
    string Assistant,
    string Model,
    DateTimeOffset CompletedAtUtc);

/// <summary>
/// Conversation state for a local Ollama chat.  Only successful turns are stored.
/// </summary>
public sealed class OllamaConversation
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly List<OllamaChatTurn> _turns = [];

    public IReadOnlyList<OllamaChatTurn> Turns => _turns;

    /// <summary>
    /// Capacity is two messages per turn plus the new prompt. History is never trimmed here: 64
    /// stored turns give 129 messages, more than OllamaClient.MaxMessageCount, so ValidateRequest
    /// rejects them until Clear is called.
    /// </summary>
    public IReadOnlyList<OllamaChatMessage> BuildMessages(string nextPrompt)
    {
        if (string.IsNullOrWhiteSpace(nextPrompt))
        {
            throw new ArgumentException("Prompt cannot be empty.", nameof(nextPrompt));
        }

        var messages = new List<OllamaChatMessage>(_turns.Count * 2 + 1);
        foreach (var turn in _turns)
        {
            messages.Add(OllamaChatMessage.User(turn.User));
            messages.Add(OllamaChatMessage.Assistant(turn.Assistant));
        }

        messages.Add(OllamaChatMessage.User(nextPrompt));
        return messages;
    }

    public void AddSuccessfulTurn(
        string user,
        string assistant,
        string model,
        DateTimeOffset? completedAtUtc = null)
    {
        if (string.IsNullOrWhiteSpace(user))
        {
            throw new ArgumentException("User message cannot be empty.", nameof(user));
        }

        if (string.IsNullOrWhiteSpace(assistant))
        {
            throw new ArgumentException("Assistant message cannot be empty.", nameof(assistant));
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("Model cannot be empty.", nameof(model));
        }

        // A caller-supplied 10:00 +02:00 is stored as 08:00 +00:00.
        _turns.Add(new OllamaChatTurn(
            user,
            assistant,
            model,
            (completedAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime()));
    }

    public void Clear()
    {
        _turns.Clear();
    }

    public string ToJson()
    {
        // Web defaults write camelCase names such as completedAtUtc, and FromJson reads them back
        // with the same options.
        return JsonSerializer.Serialize(_turns, JsonOptions);
    }

    public static OllamaConversation FromJson(string json)
    {
        var conversation = new OllamaConversation();
        // Blank input yields an empty conversation, and the JSON literal null does too through
        // turns ?? [].
        if (string.IsNullOrWhiteSpace(json))
        {
            return conversation;
        }

        List<OllamaChatTurn>? turns;
        try
        {
            turns = JsonSerializer.Deserialize<List<OllamaChatTurn>>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Saved Ollama chat history is not valid JSON.",
                exception);
        }

        foreach (var turn in turns ?? [])
        {
            // Properties missing from the JSON deserialize as null, so this check catches
            // incomplete entries. One bad turn rejects the whole file instead of loading a partial
            // history.
            if (string.IsNullOrWhiteSpace(turn.User) ||
                string.IsNullOrWhiteSpace(turn.Assistant) ||
                string.IsNullOrWhiteSpace(turn.Model))
            {
                throw new InvalidDataException("Saved Ollama chat history contains an incomplete turn.");
            }

            conversation._turns.Add(turn with { CompletedAtUtc = turn.CompletedAtUtc.ToUniversalTime() });
        }

        return conversation;
    }
}
