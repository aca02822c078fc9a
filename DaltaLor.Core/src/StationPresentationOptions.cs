/*
 * Holds the station layout profile and converts it to and from JSON. Parse reads the text twice:
 * once as a document to learn which top-level keys appear, and once into the record. It then
 * replaces several absent fields with fallbacks that differ from the constructor defaults, and
 * finally runs Validate. Serialize writes every field, so its output parses back with no fallbacks
 * applied.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>Complete canonical station profile. The caller can always override every field.</summary>
public sealed record StationPresentationOptions(
    StationControlLayoutMode Controls = StationControlLayoutMode.MainAndStation,
    StationPanelPosition Panels = StationPanelPosition.Below,
    bool Guide = true, bool Code = true, bool Containers = true, bool Waypoints = false,
    StationFlowLayout Flow = StationFlowLayout.Straight, int PanelHeight = 640,
    bool RichPanels = true, bool StationTitle = true, bool CodeComments = true,
    bool HideLocalValueWires = false)
{
    /// <summary>
    /// Repeats the constructor defaults argument for argument.
    /// </summary>
    public static StationPresentationOptions Default => new(
        StationControlLayoutMode.MainAndStation, StationPanelPosition.Below,
        true, true, true, false, StationFlowLayout.Straight, 640, true, true, true, false);

    /// <summary>
    /// Panels go right, Code is off, the panel height is the lowest value Validate accepts, and
    /// local value wires are hidden.
    /// </summary>
    public static StationPresentationOptions Legacy(
        bool containers, StationControlLayoutMode controls) =>
        new(controls, StationPanelPosition.Right, true, false, containers, false,
            StationFlowLayout.Straight, 160, false, false, false, true);

    /// <summary>Rejects every invalid presentation value before it can reach layout or lowering.</summary>
    public void Validate()
    {
        // Both bounds are inclusive, so 160 and 2000 pass while 159 and 2001 fail. IsDefined also
        // rejects integers cast to an enum that have no named member.
        bool invalid = !Enum.IsDefined(Controls) || !Enum.IsDefined(Panels) ||
            !Enum.IsDefined(Flow) || PanelHeight is < 160 or > 2000;
        if (invalid)
        {
            throw new CanvasPlanException("LAYOUT_OPTIONS: unknown mode or panelHeight outside 160..2000.");
        }
        if (Waypoints && !Containers)
        {
            throw new CanvasPlanException("LAYOUT_OPTIONS: geometry waypoints require named endpoint containers.");
        }
    }

    /// <summary>Write the complete profile.</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Reject unknown keys. Missing keys take fixed fallback values.</summary>
    public static StationPresentationOptions Parse(string json)
    {
        // Used only to record which keys the JSON contains.
        using var document = JsonDocument.Parse(json);
        // A key with no matching property makes the serializer throw, and the literal "null"
        // becomes a CanvasPlanException.
        var profile = JsonSerializer.Deserialize<StationPresentationOptions>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new CanvasPlanException("LAYOUT_OPTIONS: missing profile.");
        // Matching ignores case, as the deserializer does, so "flow" counts as Flow.
        var present = document.RootElement.EnumerateObject().Select(property => property.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Panels, Guide, Code, Containers and PanelHeight are absent from these checks and keep
        // the constructor defaults.
        if (!present.Contains("Controls"))
        {
            profile = profile with { Controls = StationControlLayoutMode.AboveStation };
        }

        if (!present.Contains("RichPanels"))
        {
            profile = profile with { RichPanels = false };
        }

        if (!present.Contains("StationTitle"))
        {
            profile = profile with { StationTitle = false };
        }

        if (!present.Contains("CodeComments"))
        {
            profile = profile with { CodeComments = false };
        }

        if (!present.Contains("HideLocalValueWires"))
        {
            profile = profile with { HideLocalValueWires = true };
        }

        // With Waypoints forced true, {"Containers": false} fails Validate.
        if (!present.Contains("Waypoints"))
        {
            profile = profile with { Waypoints = true };
        }

        if (!present.Contains("Flow"))
        {
            profile = profile with { Flow = StationFlowLayout.Stepped };
        }
        // Runs after the fallbacks, so the merged profile is what gets checked.
        profile.Validate();
        return profile;
    }
}
