/*
 * Picks an installed Ollama model name for conversation or coding by walking a fixed preference
 * list, falling back to the smallest installed model when no preferred name is present. Both
 * public methods share one Choose routine and differ only in the list they pass.
 */
namespace DaltaLor;

using DaltaLor.Core;

internal static class DaltaLorOllamaModelSelection
{
    private static readonly string[] ConversationPreference =
    [
        "gemma3:27b",
        "qwen3:32b",
        "qwen3:14b",
        "qwen3:8b",
    ];

    private static readonly string[] CodingPreference =
    [
        "qwen3-coder:30b",
        "qwen2.5-coder:32b",
        "deepseek-coder:33b",
        "deepseek-coder-v2:16b",
        "gemma3:27b",
        "qwen3:32b",
        "qwen3:8b",
    ];

    public static string ChooseConversationModel(IReadOnlyList<OllamaModelInfo> models)
    {
        return Choose(models, ConversationPreference);
    }

    public static string ChooseCodingModel(IReadOnlyList<OllamaModelInfo> models)
    {
        return Choose(models, CodingPreference);
    }

    private static string Choose(IReadOnlyList<OllamaModelInfo> models, IReadOnlyList<string> preference)
    {
        ArgumentNullException.ThrowIfNull(models);
        // A null list throws ArgumentNullException and an empty one throws here, so the fallback's
        // First() always has an element.
        if (models.Count == 0)
        {
            throw new ArgumentException("At least one installed Ollama model is required.", nameof(models));
        }

        // Preference order decides, not the order of the installed list; matching ignores case and
        // returns the installed model's own spelling of the name.
        foreach (var preferredName in preference)
        {
            var preferred = models.FirstOrDefault(model =>
                model.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
            if (preferred is not null)
            {
                return preferred.Name;
            }
        }

        // Sizes of zero or less sort as long.MaxValue, so unknown sizes go last: with sizes 0 and
        // 5 GB, the 5 GB model wins; equal sizes are ordered by name, ignoring case.
        return models
            .OrderBy(model => model.SizeBytes > 0 ? model.SizeBytes : long.MaxValue)
            .ThenBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
            .First()
            .Name;
    }
}
