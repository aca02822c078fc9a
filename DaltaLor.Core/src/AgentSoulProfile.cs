/*
 * Holds an agent's persona settings as an immutable record, defaulting to a German-language
 * specialist profile with no architect or art-style influence.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

public sealed record AgentSoulProfile
{
    public string SchemaVersion { get; init; } = "daltalor-agent-soul/v2";
    public long Revision { get; init; } = 1;
    public string ProfileId { get; init; } = "efficient_specialist";
    public string ProfileName { get; init; } = "Efficient Specialist";
    public string LanguageId { get; init; } = "de";
    public string LanguageName { get; init; } = "Deutsch";
    public string ArchitectId { get; init; } = "none";
    public string ArchitectName { get; init; } = "No architect influence";
    /// <summary>
    /// Influence weights default to zero, matching the "none" IDs.
    /// </summary>
    public double ArchitectInfluence { get; init; }
    public string ArtStyleId { get; init; } = "none";
    public string ArtStyleName { get; init; } = "No style influence";
    public double ArtStyleInfluence { get; init; }
    /// <summary>
    /// Set when each instance is constructed, in round-trip ISO 8601 format, unless an initializer
    /// overrides it.
    /// </summary>
    public string UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O");
    /// <summary>
    /// Taken from the store's default preset at construction.
    /// </summary>
    public AgentSoulTraits Traits { get; init; } = AgentSoulProfileStore.DefaultPreset.Traits;

    public AgentSoulProfile() { }
}
