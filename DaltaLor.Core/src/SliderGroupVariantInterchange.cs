/*
 * Describes a slider group variant through a manifest and an entry that pairs the manifest with a
 * directory path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record SliderGroupVariantManifest
{
    /// <summary>
    /// Properties left unset by an initializer keep these defaults: this schema tag, empty strings,
    /// an empty control-id list and a zero Length.
    /// </summary>
    public string SchemaVersion { get; init; } = "daltalor-slider-group-variant/v1";

    public string VariantId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string GroupName { get; init; } = string.Empty;

    public string CreatedAtUtc { get; init; } = string.Empty;

    public IReadOnlyList<string> ControlIds { get; init; } = [];

    public long Length { get; init; }

    public string Sha256 { get; init; } = string.Empty;
}

public sealed record SliderGroupVariantEntry(
    string DirectoryPath,
    SliderGroupVariantManifest Manifest);
