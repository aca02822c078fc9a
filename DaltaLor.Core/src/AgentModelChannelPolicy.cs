/*
 * Checks a requested agent model channel and model against a per-host availability list, then
 * freezes the approved prompt into readable preview text. Channel strings pass through ParseExact
 * wherever they are compared, so casing and surrounding spaces never change which channel is
 * meant, and an unknown value throws instead of choosing another. BuildCurrentHostAvailability
 * yields the list that ResolveExact consumes, and ResolveExact returns the selection that
 * BuildVisibleTurnPreview re-checks before building the preview. Model names and context labels
 * are trimmed and bounded by the two private validators.
 */
using System.Security.Cryptography;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// End-to-end foundation for the two physically separated agent model channels.
/// The UI may display exactly these channels; it must never substitute another channel or model after failure.
/// </summary>
public static class AgentModelChannel
{
    /// <summary>
    /// Both constants must stay lowercase and unpadded, because ParseExact trims and lowercases its
    /// input before matching against them.
    /// </summary>
    public const string OllamaLocal = "ollama_local";
    public const string OpenAiOAuthHermes = "openai_oauth_hermes";

    public static string ParseExact(string value)
    {
        // A null becomes empty and matches neither arm, so it throws. For example, " Ollama_Local
        // " matches OllamaLocal, while the error message quotes the caller's original,
        // unnormalized value.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            OllamaLocal => OllamaLocal,
            OpenAiOAuthHermes => OpenAiOAuthHermes,
            _ => throw new AgentMailboxException(
                $"Unsupported agent model channel '{value}'. Choose {OllamaLocal} or {OpenAiOAuthHermes}. No fallback was selected."),
        };
    }

    /// <summary>
    /// ParseExact runs first, so any casing is accepted and unknown input throws
    /// AgentMailboxException. The default arm cannot be reached because ParseExact returns only the
    /// two constants.
    /// </summary>
    public static string DisplayName(string channel) => ParseExact(channel) switch
    {
        OllamaLocal => "Ollama Local",
        OpenAiOAuthHermes => "OpenAI OAuth (Hermes)",
        _ => throw new InvalidOperationException(),
    };
}

/// <summary>
/// ResolveExact refuses a channel whose ProductiveEnabled is false and puts the trimmed Status into
/// the refusal message.
/// </summary>
public sealed record AgentModelChannelAvailability(
    string Channel,
    IReadOnlyList<string> AvailableModels,
    bool ProductiveEnabled,
    string Status);

/// <summary>
/// RequiresExternalEgressPreview is true only for the OAuth channel. BuildVisibleTurnPreview
/// rejects a selection whose display name or flag disagrees with its channel.
/// </summary>
public sealed record AgentModelSelection(
    string Channel,
    string Model,
    string DisplayChannel,
    bool RequiresExternalEgressPreview);

public sealed record AgentModelTurnPreview(
    AgentModelSelection Selection,
    string EffectivePrompt,
    IReadOnlyList<string> SelectedProjectContexts,
    bool ExternalEgress,
    string VisibleText);

/// <summary>
/// Deterministic, side-effect-free validation of an exact user selected model.
/// No environment variables, CLI guesses, scoring, cascade, or alternate endpoint paths are used.
/// </summary>
public static class AgentModelChannelPolicy
{
    /// <summary>
    /// This host contract has no verified OpenAI OAuth/Hermes productive egress. The channel remains explicit
    /// and visibly disabled until a later adapter family has passed the required contract and safety tests.
    /// </summary>
    public static IReadOnlyList<AgentModelChannelAvailability> BuildCurrentHostAvailability(
        IEnumerable<string> localOllamaModels)
    {
        ArgumentNullException.ThrowIfNull(localOllamaModels);
        // Blank entries are dropped and the rest are trimmed. A case-insensitive Distinct keeps
        // the first spelling, and the result is sorted without regard to case. For example, ["
        // llama3 ", "LLAMA3", ""] becomes ["llama3"].
        var ollamaModels = localOllamaModels
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Select(model => model.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(model => model, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Ollama is enabled only when at least one model survives filtering. The OAuth entry is
        // always disabled and has no models.
        return
        [
            new AgentModelChannelAvailability(
                AgentModelChannel.OllamaLocal,
                ollamaModels,
                ollamaModels.Length > 0,
                ollamaModels.Length > 0
                    ? "Local Ollama catalog verified for this host session."
                    : "No exact local Ollama model is currently available."),
            new AgentModelChannelAvailability(
                AgentModelChannel.OpenAiOAuthHermes,
                [],
                false,
                "The OAuth channel is intentionally unavailable until the separate positive and negative safety gates in SECURITY_REQUIREMENTS section 22 pass."),
        ];
    }

    public static AgentModelSelection ResolveExact(
        string requestedChannel,
        string requestedModel,
        IReadOnlyList<AgentModelChannelAvailability> availability)
    {
        ArgumentNullException.ThrowIfNull(availability);
        var canonicalChannel = AgentModelChannel.ParseExact(requestedChannel);
        // Each entry's channel is parsed as well, so an availability entry with an unrecognized
        // channel string throws here rather than being skipped.
        var matchingChannels = availability
            .Where(item => AgentModelChannel.ParseExact(item.Channel).Equals(canonicalChannel, StringComparison.Ordinal))
            .ToArray();
        // A missing channel and a duplicated channel are both refused, so the first of several
        // entries is never picked silently.
        if (matchingChannels.Length != 1)
        {
            throw new AgentMailboxException(matchingChannels.Length == 0
                ? $"Selected model channel '{AgentModelChannel.DisplayName(canonicalChannel)}' is not configured. No fallback was selected."
                : $"Selected model channel '{AgentModelChannel.DisplayName(canonicalChannel)}' is configured more than once.");
        }

        var channel = matchingChannels[0];
        if (!channel.ProductiveEnabled)
        {
            // A blank Status is replaced with a generic message so the error still explains the
            // refusal.
            var status = string.IsNullOrWhiteSpace(channel.Status)
                ? "The selected channel has not passed its productive safety gates."
                : channel.Status.Trim();
            throw new AgentMailboxException(
                $"{AgentModelChannel.DisplayName(canonicalChannel)} is unavailable: {status} No fallback was selected.");
        }

        var model = ValidateModel(requestedModel);
        // Deduplicating case-insensitively before SingleOrDefault leaves at most one match, so
        // "Llama3" and "llama3" in the catalog cannot make it throw. The catalog's spelling is
        // returned: a request for "LLAMA3" against "llama3" yields "llama3".
        var exactModel = channel.AvailableModels
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Select(candidate => candidate.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
            .SingleOrDefault(candidate => candidate.Equals(model, StringComparison.OrdinalIgnoreCase));
        if (exactModel is null)
        {
            throw new AgentMailboxException(
                $"Model '{model}' is not explicitly available in {AgentModelChannel.DisplayName(canonicalChannel)}. No fallback was selected.");
        }

        // Egress is derived from the canonical channel alone, not from anything in the
        // availability entry.
        var externalEgress = canonicalChannel.Equals(
            AgentModelChannel.OpenAiOAuthHermes,
            StringComparison.Ordinal);
        return new AgentModelSelection(
            canonicalChannel,
            exactModel,
            AgentModelChannel.DisplayName(canonicalChannel),
            externalEgress);
    }

    /// <summary>
    /// Freezes the exact visible text and any explicitly selected, server-validated project-context labels.
    /// This method never reads or uploads local files; it only produces the complete text for an upcoming, separate,
    /// explicitly authorized model call.
    /// </summary>
    public static AgentModelTurnPreview BuildVisibleTurnPreview(
        AgentModelSelection selection,
        string effectivePrompt,
        IReadOnlyList<string>? selectedProjectContexts = null)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var canonicalChannel = AgentModelChannel.ParseExact(selection.Channel);
        var expectedDisplay = AgentModelChannel.DisplayName(canonicalChannel);
        // The model is validated again because a selection can be built directly without going
        // through ResolveExact. The rebuilt selection carries the trimmed name.
        var model = ValidateModel(selection.Model);
        var externalEgress = canonicalChannel.Equals(
            AgentModelChannel.OpenAiOAuthHermes,
            StringComparison.Ordinal);
        // Ordinal comparison means a display name that differs only in case is still rejected.
        if (!string.Equals(selection.DisplayChannel, expectedDisplay, StringComparison.Ordinal)
            || selection.RequiresExternalEgressPreview != externalEgress)
        {
            throw new AgentMailboxException(
                "The model selection does not match its canonical channel and egress policy. No model turn was authorized.");
        }

        var canonicalSelection = new AgentModelSelection(
            canonicalChannel,
            model,
            expectedDisplay,
            externalEgress);
        // The prompt is not trimmed, so whitespace-only text passes. The limit counts UTF-16
        // characters.
        effectivePrompt ??= string.Empty;
        if (effectivePrompt.Length == 0 || effectivePrompt.Length > 192_000)
        {
            throw new AgentMailboxException(
                $"Effective model prompt must contain 1 to {192_000:N0} characters.");
        }

        // Each label is normalized first, so "src\a.cs" and "src/a.cs" collapse into one entry,
        // and first-seen order is kept. A single invalid label fails the whole preview.
        var contexts = (selectedProjectContexts ?? [])
            .Select(NormalizeContextLabel)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var visible = new StringBuilder();
        // The hash covers the UTF-8 bytes of the exact prompt and is written as 64 uppercase hex
        // characters, so a reader can compare it with the text that is later sent.
        var promptHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(effectivePrompt)));
        visible.AppendLine("# AGENT MODEL TURN PREVIEW");
        visible.Append("Channel: ").AppendLine(expectedDisplay);
        visible.Append("Model: ").AppendLine(model);
        visible.Append("External egress: ").AppendLine(
            externalEgress ? "yes - explicit OAuth send only" : "no - local loopback only");
        visible.AppendLine("Fallback policy: none - fail closed and wait for a new human choice");
        visible.AppendLine("Authorization: preview only - one explicit Send action is still required");
        visible.Append("Prompt characters: ").AppendLine(effectivePrompt.Length.ToString());
        visible.Append("Prompt SHA-256: ").AppendLine(promptHash);
        visible.AppendLine("Selected project contexts:");
        // An empty list prints "- none" so the absence of context is stated explicitly.
        if (contexts.Length == 0)
        {
            visible.AppendLine("- none");
        }
        else
        {
            foreach (var context in contexts)
            {
                visible.Append("- ").AppendLine(context);
            }
        }

        visible.AppendLine();
        visible.AppendLine("Exact effective prompt:");
        // Append rather than AppendLine makes the preview end with the prompt's own final
        // character and adds no trailing newline.
        visible.Append(effectivePrompt);
        return new AgentModelTurnPreview(
            canonicalSelection,
            effectivePrompt,
            contexts,
            externalEgress,
            visible.ToString());
    }

    private static string ValidateModel(string value)
    {
        var model = (value ?? string.Empty).Trim();
        // The length and control-character checks run after trimming. Interior tabs or newlines
        // are rejected, while leading or trailing ones are stripped first.
        if (model.Length == 0 || model.Length > 200 || model.Any(char.IsControl))
        {
            throw new AgentMailboxException(
                "An exact visible model name between 1 and 200 printable characters is required.");
        }

        return model;
    }

    private static string NormalizeContextLabel(string value)
    {
        // Backslashes become forward slashes before validation. The 500-character limit is
        // measured after trimming.
        var label = (value ?? string.Empty).Trim().Replace('\\', '/');
        if (label.Length == 0 || label.Length > 500 || label.Any(char.IsControl))
        {
            throw new AgentMailboxException("Selected project context labels must be visible printable text.");
        }

        return label;
    }
}
