/*
 * Holds the parameters of one canvas plan operation as an immutable record, so each instance gets
 * value equality and can be copied with changes through with-expressions.
 */
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Callers must supply the first twelve parameters, through ReplaceExisting; every later one
/// defaults to null. Value stays a raw JsonElement, so it can hold any JSON kind without being
/// converted.
/// </summary>
public sealed record CanvasPlanOperation(
    string Op,
    string Ref,
    string Target,
    string ComponentGuid,
    double? X,
    double? Y,
    string NickName,
    string Source,
    int? SourceOutput,
    string Destination,
    int? DestinationInput,
    bool ReplaceExisting,
    JsonElement? Value = null,
    double? Minimum = null,
    double? Maximum = null,
    int? DecimalPlaces = null,
    IReadOnlyList<string>? Members = null,
    string? Text = null,
    double? FontSize = null,
    IReadOnlyList<string>? ChannelNames = null,
    string? InstanceGuid = null,
    string? StationMarkdown = null,
    string? SourcePortId = null,
    string? DestinationPortId = null,
    string? ScriptLanguage = null,
    string? ScriptCode = null,
    StationDefinition? StationDefinition = null,
    string? StationCode = null,
    StationPresentationOptions? Presentation = null,
    bool? PreviewHidden = null);
