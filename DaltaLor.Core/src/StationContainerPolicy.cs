/*
 * Helpers for station container layout and marking: they classify parameter types, choose wire
 * visibility, space rows and build a text tag for ports.
 */
namespace DaltaLor.Core;

public static class StationContainerPolicy
{
    public const string Marker = "DaltaLor station-container:";
    public const bool DefaultEnabled = true;

    /// <summary>
    /// Case-sensitive, unlike IsGeometry, which lowercases first.
    /// </summary>
    public static bool IsNumeric(string type)
    {
        return type is "number" or "integer";
    }

    public static bool IsGeometry(string type)
    {
        return type.ToLowerInvariant() switch
        {
            "point" or "plane" or "curve" or "vector" or "surface" or "brep" or
            "mesh" or "geometry" => true,
            _ => false,
        };
    }

    public static string WireDisplay(string type)
    {
        return IsGeometry(type) ? "faint" : "hidden";
    }

    public static bool NeedsInput(StationParameterDefinition input, int sourceCount)
    {
        return input.ProjectSource == null && sourceCount > 0;
    }

    public static float RowGap(int count)
    {
        return count switch
        {
            <= 0 => 0f,
            <= 4 => 62f,
            <= 8 => 48f,
            <= 16 => 34f,
            _ => 26f,
        };
    }

    /// <summary>
    /// Rows are centered on center. Example: with count 4 the gap is 62, so index 0 sits at center
    /// - 93 and index 3 at center + 93.
    /// </summary>
    public static float RowY(float center, int count, int index)
    {
        return center + ((index - ((count - 1) / 2f)) * RowGap(count));
    }

    /// <summary>
    /// Joins the marker, the GUID in hyphenated "D" form, the side and the port id, with colons
    /// between the last three.
    /// </summary>
    public static string Description(Guid station, string side, string portId)
    {
        return $"{Marker}{station:D}:{side}:{portId}";
    }
}
