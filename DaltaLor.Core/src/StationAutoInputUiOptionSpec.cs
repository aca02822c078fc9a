/*
 * One selectable UI option for an automatic input, holding a JSON value and a selection flag.
 */
namespace DaltaLor.Core;

public sealed record StationAutoInputUiOptionSpec(
    string Id,
    string Label,
    string Expression,
    System.Text.Json.JsonElement Value,
    bool Selected);
