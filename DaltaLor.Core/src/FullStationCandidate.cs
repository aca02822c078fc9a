/*
 * Holds a proposed complete Station text together with the fingerprint of the source it was
 * derived from, tagged with a fixed contract version. Create is the only way to build one: it
 * checks the fingerprint format and the text length, runs the parser once on the text, and stores
 * the fingerprint in lowercase so it compares directly with the lowercase hex from
 * ComputeSourceSha256.
 */
using System.Security.Cryptography;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Reiner, serialisierbarer Vorschlag für die vollständige Station. Er importiert
/// nichts und verändert keine Grasshopper-Dokumente.
/// </summary>
public sealed record FullStationCandidate
{
    public const string CurrentContractVersion = "daltalor-full-station-candidate/v1";
    /// <summary>
    /// The limit counts UTF-16 characters of the string, not UTF-8 bytes, so text with many
    /// non-ASCII characters can exceed this many bytes.
    /// </summary>
    public const int MaximumMarkdownCharacters = 4000000;

    public string ContractVersion { get; }
    public string ExpectedSourceSha256 { get; }
    public string StationMarkdown { get; }

    private FullStationCandidate(
        string contractVersion,
        string expectedSourceSha256,
        string stationMarkdown)
    {
        ContractVersion = contractVersion;
        ExpectedSourceSha256 = expectedSourceSha256;
        StationMarkdown = stationMarkdown;
    }

    public static FullStationCandidate Create(
        string expectedSourceSha256,
        string stationMarkdown)
    {
        if (!StationFileFingerprint.IsValidSha256(expectedSourceSha256))
        {
            throw new ArgumentException(
                "Expected source fingerprint must be a lowercase or uppercase SHA-256 value.",
                nameof(expectedSourceSha256));
        }

        ArgumentNullException.ThrowIfNull(stationMarkdown);
        if (stationMarkdown.Length == 0
            || stationMarkdown.Length > MaximumMarkdownCharacters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(stationMarkdown),
                $"Complete Station candidate must contain 1 to {MaximumMarkdownCharacters} characters.");
        }

        // Eine struktural ungültige Vollkopie darf hier nicht eingefroren werden.
        StationParser.Parse(stationMarkdown);
        // The fingerprint is lowercased, so an uppercase input is stored in the same form that
        // ComputeSourceSha256 returns and the two compare equal ordinally.
        return new FullStationCandidate(
            CurrentContractVersion,
            expectedSourceSha256.ToLowerInvariant(),
            stationMarkdown);
    }

    public ParsedStation Parse() => StationParser.Parse(StationMarkdown);

    /// <summary>
    /// SHA-256-Fingerabdruck über den UTF-8-Text ohne führendes BOM und mit
    /// vereinheitlichten Zeilenenden.
    /// </summary>
    public static string ComputeSourceSha256(string stationMarkdown)
    {
        ArgumentNullException.ThrowIfNull(stationMarkdown);
        // TrimStart removes every leading U+FEFF, not just one, and only CRLF pairs become LF; a
        // lone CR stays, so "a\r\nb" and "a\nb" hash alike but "a\rb" does not.
        var normalized = stationMarkdown
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal);
        return Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
    }
}
