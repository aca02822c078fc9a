/*
 * The three enums carrying JsonStringEnumConverter serialize as member names, so renaming them
 * changes stored JSON while reordering does not.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Without that attribute, System.Text.Json writes these as numbers in declaration order unless
/// options add a converter.
/// </summary>
public enum StationFileBootstrapAction
{
    UsedExisting,
    AdoptedAlternative,
    CreatedDefault
}

public enum StationLogLevel
{
    Information,
    Warning,
    Error
}

[JsonConverter(typeof(JsonStringEnumConverter<StationPanelPosition>))]
public enum StationPanelPosition
{
    Below,
    Right
}

[JsonConverter(typeof(JsonStringEnumConverter<StationFlowLayout>))]
public enum StationFlowLayout
{
    Straight,
    Stepped,
    Offset
}

[JsonConverter(typeof(JsonStringEnumConverter<StationControlLayoutMode>))]
public enum StationControlLayoutMode
{
    BelowStation,
    FileStart,
    AboveStation,
    MainAndStation
}
