/*
 * Pure presentation rules for stations: where a new row sits vertically, how project-sourced
 * inputs are labelled, and which reference outputs are hidden.
 */
using System.Drawing;

namespace DaltaLor.Core;

public static class StationPresentationPolicy
{
    public const float DefaultRowY = 300;

    public static float NewRowY(float requestedY, IReadOnlyList<RectangleF> existingStations)
    {
        // Zero means no row was requested; any other value, even negative, is returned unchanged.
        if (requestedY != 0f)
        {
            return requestedY;
        }
        var firstExistingStation = existingStations.OrderBy(bounds => bounds.Left).FirstOrDefault();
        // Otherwise the row aligns with the vertical centre of the leftmost station, e.g. Top 200
        // and Height 100 give 250.
        return existingStations.Count == 0 ? DefaultRowY : firstExistingStation.Top + firstExistingStation.Height / 2;
    }

    public static string InputLabel(StationParameterDefinition parameter)
        => parameter.ProjectSource is null ? parameter.Nickname : $"{parameter.Nickname} [P]";

    public static bool HideReferenceOutput(StationParameterDefinition parameter)
        => parameter.Type.ToLowerInvariant() is "point" or "vector" or "plane"
            && parameter.Tags.Contains("reference", StringComparer.OrdinalIgnoreCase);
}
