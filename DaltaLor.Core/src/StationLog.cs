/*
 * Writes timestamped one-line entries to a station log file. Append resolves the path, creates its
 * parent folder and gets the text from FormatEntry, which validates the id and message, maps the
 * level to a tag and flattens line breaks. A shared lock serializes the writes made from this
 * process.
 */
namespace DaltaLor.Core;

/// <summary>Parameter-free operational log for one installed station instance.</summary>
public static class StationLog
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Passing false means no byte order mark is written when the file is first created.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8WithoutBom = new(false);

    public static void Append(
        string path,
        StationLogLevel level,
        string shortInstanceId,
        string message,
        DateTimeOffset? timestamp = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(
            Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The station log path has no parent directory.", nameof(path)));

        // Formatting runs before the lock, so an invalid id or message throws without touching the
        // file, and the lock covers only the write.
        var entry = FormatEntry(timestamp ?? DateTimeOffset.Now, level, shortInstanceId, message);
        lock (SyncRoot)
        {
            File.AppendAllText(fullPath, entry + Environment.NewLine, Utf8WithoutBom);
        }
    }

    public static string FormatEntry(
        DateTimeOffset timestamp,
        StationLogLevel level,
        string shortInstanceId,
        string message)
    {
        if (!ParameterIdentity.IsValidId(shortInstanceId))
            throw new ArgumentException("Invalid short instance id.", nameof(shortInstanceId));
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        var levelName = level switch
        {
            StationLogLevel.Information => "INFO",
            StationLogLevel.Warning => "WARN",
            StationLogLevel.Error => "ERROR",
            _ => throw new ArgumentOutOfRangeException(nameof(level))
        };
        // Replacing "\r\n" first turns a Windows line break into one space instead of two, which
        // keeps every entry on a single line.
        var safeMessage = message
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        return FormattableString.Invariant($"{timestamp:yyyy-MM-ddTHH:mm:ss.fffzzz} [{levelName}] [{shortInstanceId}] {safeMessage}");
    }
}
