/*
 * Data shapes for an Ollama chat exchange: chat messages whose factory methods fix the role
 * string, a result carrying reply text plus optional token counts and nanosecond timings,
 * generation options with defaults, model listing info, and an exception that can carry an HTTP
 * status.
 */
using System.Net;

namespace DaltaLor.Core;

public sealed record OllamaChatMessage(string Role, string Content)
{
    public static OllamaChatMessage System(string content) => new("system", content);

    public static OllamaChatMessage User(string content) => new("user", content);

    public static OllamaChatMessage Assistant(string content) => new("assistant", content);
}

/// <summary>
/// Every count and duration is nullable, so a missing figure stays null rather than zero;
/// TotalDuration truncates in its integer division, e.g. 2,500,000,050 ns gives 25,000,000 ticks,
/// 2.5 s.
/// </summary>
public sealed record OllamaChatResult(
    string Content,
    string Model,
    string? DoneReason,
    int? PromptTokenCount,
    int? ResponseTokenCount,
    long? TotalDurationNanoseconds,
    long? LoadDurationNanoseconds,
    long? PromptEvalDurationNanoseconds,
    long? EvalDurationNanoseconds)
{
    // Ollama reports durations in nanoseconds; one tick is 100 ns.
    public TimeSpan? TotalDuration => TotalDurationNanoseconds is { } ns ? TimeSpan.FromTicks(ns / 100) : null;
}

public sealed record OllamaGenerationOptions(
    bool Think = false,
    int NumPredict = 2048,
    double Temperature = 0.8,
    double TopP = 0.9,
    double RepeatPenalty = 1.1);

public sealed record OllamaModelInfo(string Name, long SizeBytes, string Digest, DateTimeOffset? ModifiedAt);

public sealed class OllamaException : Exception
{
    public OllamaException(string message, HttpStatusCode? statusCode = null, Exception? exception = null)
        : base(message, exception)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}
