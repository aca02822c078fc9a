using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// A Station is still its pristine first definition while it equals the default template for
/// its own Station ID in everything but the readable nickname.
/// </summary>
public static class StationFirstDefinitionPolicy
{
    public static bool IsPristineTemplate(ParsedStation station)
    {
        ArgumentNullException.ThrowIfNull(station);
        if (!Guid.TryParse(station.Definition.StationId, out var stationId))
            return false;
        var template = StationParser.Parse(StationTemplate.CreateDefault(stationId));
        return string.Equals(station.Code.Trim(), template.Code.Trim(), StringComparison.Ordinal)
            && WithoutNickname(station.Definition) == WithoutNickname(template.Definition);
    }

    private static string WithoutNickname(StationDefinition definition)
    {
        var node = JsonSerializer.SerializeToNode(definition)!.AsObject();
        node.Remove("nickname");
        node["stationId"] = Guid.Parse(definition.StationId).ToString("D");
        return node.ToJsonString();
    }
}
