using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Turns a display name into a file-system and machine safe identifier: ASCII letters and digits
/// kept, umlauts transliterated, every other run of characters folded into one underscore.
/// </summary>
public static class MachineIdentifier
{
    public static string FromDisplayName(string displayName, string fallbackPrefix, int maxLength)
    {
        var builder = new StringBuilder();
        foreach (var character in (displayName ?? string.Empty).Trim())
        {
            var text = character switch
            {
                'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue", 'ß' => "ss",
                _ when char.IsAsciiLetterOrDigit(character) => character.ToString(),
                _ => "_"
            };
            if (text == "_" && (builder.Length == 0 || builder[^1] == '_'))
                continue;
            builder.Append(text);
        }

        var result = builder.ToString().TrimEnd('_');
        if (result.Length > maxLength)
            result = result[..maxLength].TrimEnd('_');
        return result.Length == 0 ? fallbackPrefix : result;
    }
}
