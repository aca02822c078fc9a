/*
 * Names the string states a queued job can be in and classifies them as finished or retryable;
 * comparisons are exact and case-sensitive.
 */
namespace DaltaLor.Core;

/// <summary>Queue lifecycle vocabulary of the assistant execution contract.</summary>
public static class ExecutionJobState
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string TimedOut = "timed_out";

    public static bool IsTerminal(string state) =>
        state == Succeeded || state == Failed || state == Cancelled || state == TimedOut;

    /// <summary>
    /// Every terminal state except succeeded allows a manual retry.
    /// </summary>
    public static bool SupportsManualRetry(string state) =>
        state == Failed || state == Cancelled || state == TimedOut;
}
