/*
 * Talks to an Ollama HTTP server through an injected HttpClient: it lists installed models from
 * api/tags and sends one non-streaming chat request to api/chat. Both request methods follow the
 * same path: send the request, pass the response through EnsureSuccessAsync, parse the body with
 * JsonDocument, then read fields with the ReadOptional helpers so that absent fields become null.
 * ChatAsync runs ValidateRequest before any network call, and the public constants limit both the
 * outgoing conversation and the returned text. HttpRequestException, IOException and JsonException
 * are wrapped in OllamaException together with the server address, while cancellations and
 * OllamaException pass through unchanged.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DaltaLor.Core;

public sealed class OllamaClient
{
    /// <summary>
    /// ValidateRequest enforces these limits, except MaxResponseCharacters, which ChatAsync checks
    /// on the reply. MaxPromptCharacters applies to each user message only, and
    /// MaxConversationCharacters caps the sum of all message contents.
    /// </summary>
    public const int MaxPromptCharacters = 100_000;
    public const int MaxResponseCharacters = 200_000;
    public const int MaxMessageCount = 128;
    public const int MaxConversationCharacters = 1_000_000;

    public static readonly Uri DefaultServer = new("http://127.0.0.1:11434/");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The lowercase anonymous
    /// property names in the chat payload are unaffected, and dictionary keys such as top_p are not
    /// renamed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Overwrites the BaseAddress of the supplied client, so any other user of the same HttpClient
    /// sees the new address. The server argument wins, then any BaseAddress already on the client,
    /// then DefaultServer, and the chosen address is validated and given a trailing slash.
    /// </summary>
    public OllamaClient(HttpClient httpClient, Uri? server = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
        _httpClient.BaseAddress = EnsureTrailingSlash(server ?? httpClient.BaseAddress ?? DefaultServer);
    }

    /// <summary>
    /// Returns the installed models, deduplicated and sorted by name. Entries without a usable name
    /// are dropped instead of failing the whole list.
    /// </summary>
    public async Task<IReadOnlyList<OllamaModelInfo>> ListModelsAsync(
        CancellationToken cancellationToken = default)
    {
        // TaskCanceledException, which HttpClient raises on timeout, derives from
        // OperationCanceledException, so timeouts also pass through unwrapped. Exceptions other
        // than the three wrapped types propagate as they are.
        try
        {
            using var response = await _httpClient
                .GetAsync("api/tags", cancellationToken)
                .ConfigureAwait(false);

            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                    stream,
                    default,
                    cancellationToken)
                .ConfigureAwait(false);

            var root = document.RootElement;
            // A body without a models array counts as a protocol error, unlike a malformed
            // individual entry, which is skipped or defaulted below.
            if (!root.TryGetProperty("models", out var modelsValue) ||
                modelsValue.ValueKind != JsonValueKind.Array)
            {
                throw new OllamaException("Ollama returned no model catalog.");
            }

            var models = new List<OllamaModelInfo>();
            foreach (var item in modelsValue.EnumerateArray())
            {
                // Falls back to the model field when name is missing or is not a JSON string, and
                // a blank result skips the entry.
                var name = ReadOptionalString(item, "name") ?? ReadOptionalString(item, "model");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Size defaults to 0 when it is absent or cannot be represented as Int64, and a
                // negative value such as -5 is clamped to 0. Modified stays null when modified_at
                // is missing or cannot be parsed.
                var size = item.TryGetProperty("size", out var sizeValue) &&
                    sizeValue.TryGetInt64(out var parsedSize)
                        ? Math.Max(0, parsedSize)
                        : 0;
                DateTimeOffset? modified = null;
                if (DateTimeOffset.TryParse(
                        ReadOptionalString(item, "modified_at"),
                        out var parsedModified))
                {
                    modified = parsedModified;
                }

                models.Add(new OllamaModelInfo(
                    name.Trim(),
                    size,
                    ReadOptionalString(item, "digest") ?? string.Empty,
                    modified));
            }

            // Duplicates are matched case-insensitively on the trimmed name, and the first
            // occurrence in server order wins: for Llama3 followed by llama3, only Llama3 is kept.
            // The result is then sorted with the same comparer.
            return models
                .GroupBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (OllamaException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or JsonException)
        {
            throw new OllamaException(
                $"Cannot read the local Ollama model catalog at {_httpClient.BaseAddress}: {exception.Message}",
                exception: exception);
        }
    }

    /// <summary>
    /// Passes null generation options, so think and options are serialized as JSON null in the
    /// request.
    /// </summary>
    public Task<OllamaChatResult> ChatAsync(
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        return ChatAsync(model, messages, generationOptions: null, cancellationToken);
    }

    /// <summary>
    /// Validation runs outside the try block, so bad input fails with an unwrapped
    /// ArgumentException before any network traffic.
    /// </summary>
    public async Task<OllamaChatResult> ChatAsync(
        string model,
        IReadOnlyList<OllamaChatMessage> messages,
        OllamaGenerationOptions? generationOptions,
        CancellationToken cancellationToken = default)
    {
        ValidateRequest(model, messages);

        // Roles are normalised the same way ValidateRequest checks them, so " User " is sent as
        // user, while content is sent exactly as given.
        var payloadMessages = messages
            .Select(message => new
            {
                role = message.Role.Trim().ToLowerInvariant(),
                content = message.Content,
            })
            .ToArray();

        try
        {
            // Builds the options map only when options are supplied, putting the four values under
            // the server's option names as doubles.
            var options = generationOptions is null
                ? null
                : new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["temperature"] = generationOptions.Temperature,
                    ["top_p"] = generationOptions.TopP,
                    ["repeat_penalty"] = generationOptions.RepeatPenalty,
                    ["num_predict"] = generationOptions.NumPredict,
                };

            // stream = false asks for a single JSON object, and the one-document parse below
            // depends on that.
            using var response = await _httpClient.PostAsJsonAsync(
                    "api/chat",
                    new
                    {
                        model = model.Trim(),
                        messages = payloadMessages,
                        stream = false,
                        think = generationOptions?.Think,
                        options,
                    },
                    JsonOptions,
                    cancellationToken)
                .ConfigureAwait(false);

            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                    stream,
                    default,
                    cancellationToken)
                .ConfigureAwait(false);

            var root = document.RootElement;
            // Both message and message.content must be present, but a null content value becomes
            // an empty string instead of an error.
            if (!root.TryGetProperty("message", out var messageValue) ||
                !messageValue.TryGetProperty("content", out var contentValue))
            {
                throw new OllamaException("Ollama returned no assistant message.");
            }

            var content = contentValue.GetString() ?? string.Empty;
            // The limit is checked only after the whole body has been read and parsed, so it
            // bounds what reaches callers, not what is downloaded.
            if (content.Length > MaxResponseCharacters)
            {
                throw new OllamaException(
                    $"Ollama returned {content.Length:N0} characters; configured limit is {MaxResponseCharacters:N0}.");
            }

            // Falls back to the trimmed request model when the reply names none. Token counts and
            // durations are null when they are absent or outside their integer range.
            return new OllamaChatResult(
                content,
                ReadOptionalString(root, "model") ?? model.Trim(),
                ReadOptionalString(root, "done_reason"),
                ReadOptionalInt32(root, "prompt_eval_count"),
                ReadOptionalInt32(root, "eval_count"),
                ReadOptionalInt64(root, "total_duration"),
                ReadOptionalInt64(root, "load_duration"),
                ReadOptionalInt64(root, "prompt_eval_duration"),
                ReadOptionalInt64(root, "eval_duration"));
        }
        catch (OllamaException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or JsonException)
        {
            throw new OllamaException(
                $"Ollama request failed at {_httpClient.BaseAddress}: {exception.Message}",
                exception: exception);
        }
    }

    /// <summary>
    /// Public so that callers can check input before sending. The checks run in a fixed order and
    /// the first failure throws, so an empty model name is reported even when messages is also
    /// null.
    /// </summary>
    public static void ValidateRequest(
        string model,
        IReadOnlyList<OllamaChatMessage> messages)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("Select an installed Ollama model first.", nameof(model));
        }

        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0)
        {
            throw new ArgumentException("At least one chat message is required.", nameof(messages));
        }

        if (messages.Count > MaxMessageCount)
        {
            throw new ArgumentException(
                $"A request may contain at most {MaxMessageCount} messages.",
                nameof(messages));
        }

        // The sum is kept in a long, so adding up to 128 string lengths cannot overflow.
        long totalCharacters = 0;
        foreach (var message in messages)
        {
            if (message is null)
            {
                throw new ArgumentException("Chat messages cannot be null.", nameof(messages));
            }

            var role = message.Role.Trim().ToLowerInvariant();
            if (role is not ("user" or "assistant" or "system"))
            {
                throw new ArgumentException(
                    $"Unsupported Ollama chat role '{message.Role}'.",
                    nameof(messages));
            }

            if (string.IsNullOrWhiteSpace(message.Content))
            {
                throw new ArgumentException("Chat messages cannot be empty.", nameof(messages));
            }

            // Only user messages have a per-message cap, so assistant and system content is
            // bounded only by the conversation total.
            if (role == "user" && message.Content.Length > MaxPromptCharacters)
            {
                throw new ArgumentException(
                    $"A single prompt may contain at most {MaxPromptCharacters:N0} characters.",
                    nameof(messages));
            }

            totalCharacters += message.Content.Length;
        }

        // The comparison is strict: ten user messages of exactly 100,000 characters total
        // 1,000,000 and pass.
        if (totalCharacters > MaxConversationCharacters)
        {
            throw new ArgumentException(
                $"The complete conversation may contain at most {MaxConversationCharacters:N0} characters. Clear the chat or shorten its messages.",
                nameof(messages));
        }
    }

    /// <summary>
    /// Throws an OllamaException carrying the status code for any non-success response. On success
    /// it returns without reading the body, which the caller then reads.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        string? detail = null;

        // An empty or non-JSON body makes Parse throw JsonException, which leaves detail null, so
        // the message falls back to the raw body.
        try
        {
            using var document = JsonDocument.Parse(body);
            detail = ReadOptionalString(document.RootElement, "error");
        }
        catch (JsonException)
        {
            // Non-JSON proxy errors still include the raw body.
        }

        // The JSON error text comes first, then the reason phrase when the body is blank, then the
        // body cut to its first 1000 characters; a 5000-character HTML error page contributes only
        // characters 0 to 999.
        var message = !string.IsNullOrWhiteSpace(detail)
            ? detail
            : string.IsNullOrWhiteSpace(body)
                ? response.ReasonPhrase
                : body.Length <= 1000
                    ? body
                    : body[..1000];

        throw new OllamaException(
            $"Ollama returned {(int)response.StatusCode} {response.StatusCode}: {message}",
            response.StatusCode);
    }

    private static Uri EnsureTrailingSlash(Uri server)
    {
        if (!server.IsAbsoluteUri)
        {
            throw new ArgumentException("The Ollama server address must be absolute.", nameof(server));
        }

        if (server.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException(
                "The Ollama server address must use HTTP or HTTPS.",
                nameof(server));
        }

        return server.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? server
            : new Uri($"{server.AbsoluteUri}/");
    }

    /// <summary>
    /// Returns null when the property is missing or holds anything but a JSON string, including
    /// JSON null.
    /// </summary>
    private static string? ReadOptionalString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>
    /// Returns null when the property is missing or its number does not fit the type, for example
    /// 3000000000 for Int32 or a fractional value.
    /// </summary>
    private static int? ReadOptionalInt32(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
            value.TryGetInt32(out var parsed)
                ? parsed
                : null;
    }

    private static long? ReadOptionalInt64(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
            value.TryGetInt64(out var parsed)
                ? parsed
                : null;
    }
}
