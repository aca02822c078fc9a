/*
 * Normalizes bake layer paths, material names and hex colours into one fixed form, and throws
 * InvalidDataException when nothing usable remains. Layer segments and material names both pass
 * through CleanName, which keeps letters, digits, space, hyphen, underscore and period, turns any
 * other character into a space and collapses runs of spaces.
 */
namespace DaltaLor.Core;

/// <summary>
/// Names and colours that a DaltaLor bake may use in Rhino: every layer lives below the
/// controlled <c>DaltaLor::</c> root, material names are plain, colours are #RRGGBB.
/// </summary>
public static partial class RhinoBakeContract
{
    public const string RootLayer = "DaltaLor";

    public static string NormalizeLayerPath(string layerPath)
    {
        // Segments that clean down to nothing are dropped, so "A::!!::B" becomes "DaltaLor::A::B".
        var segments = (layerPath ?? string.Empty)
            .Split("::", StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => CleanName(segment, 60))
            .Where(segment => segment.Length > 0)
            .ToList();
        // A leading root segment is matched case-insensitively and removed, so "daltalor::Walls"
        // and "Walls" both give "DaltaLor::Walls", and the five-level limit counts only the levels
        // below the root.
        if (segments.Count > 0 && string.Equals(segments[0], RootLayer, StringComparison.OrdinalIgnoreCase))
            segments.RemoveAt(0);
        if (segments.Count == 0)
            throw new InvalidDataException("A bake layer path needs at least one name below DaltaLor::.");
        if (segments.Count > 5)
            throw new InvalidDataException("A bake layer path may have at most five levels below DaltaLor::.");
        return RootLayer + "::" + string.Join("::", segments);
    }

    public static string NormalizeMaterialName(string materialName)
    {
        var name = CleanName(materialName ?? string.Empty, 120);
        return name.Length == 0
            ? throw new InvalidDataException("A bake material name must contain letters or digits.")
            : name;
    }

    public static string NormalizeHexColor(string color)
    {
        var value = (color ?? string.Empty).Trim();
        // A missing '#' is added before the length check, so "ff8800" gives "#FF8800", while
        // "#fff" fails with length 4.
        if (!value.StartsWith('#'))
            value = "#" + value;
        if (value.Length != 7 || !value.Skip(1).All(char.IsAsciiHexDigit))
            throw new InvalidDataException("A bake material colour must be #RRGGBB.");
        return value.ToUpperInvariant();
    }

    private static string CleanName(string value, int maxLength)
    {
        var cleaned = new string(value.Trim()
            .Select(character => char.IsLetterOrDigit(character) || character is ' ' or '-' or '_' or '.' ? character : ' ')
            .ToArray());
        cleaned = string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // TrimEnd drops a space left at the cut, so the result can be shorter than maxLength.
        return cleaned.Length > maxLength ? cleaned[..maxLength].TrimEnd() : cleaned;
    }
}
