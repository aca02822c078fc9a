using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>One allowlisted, non-destructive Rhino view action and the fixed script it runs.</summary>
public sealed record RhinoActionDefinition(string Id, string DisplayName, string Script);

/// <summary>
/// The fixed Rhino view actions; no action text ever reaches Rhino, only the script of a resolved
/// definition. Receipts go to rhino/actions/latest.json and rhino/actions/history/.
/// </summary>
public static class RhinoActionContract
{
    public const string ReceiptSchema = "daltalor-rhino-action-receipt/v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static IReadOnlyList<RhinoActionDefinition> Definitions { get; } =
    [
        new("redraw", "Redraw", "_Redraw"),
        new("zoom_extents", "Zoom Extents", "_Zoom _Extents"),
        new("zoom_extents_all", "Zoom Extents All Views", "_Zoom _All _Extents"),
        new("view_perspective", "View Perspective", "_-SetView _World _Perspective"),
        new("view_top", "View Top", "_-SetView _World _Top"),
        new("view_front", "View Front", "_-SetView _World _Front"),
        new("view_right", "View Right", "_-SetView _World _Right"),
    ];

    /// <summary>Matches an action ID or display name, ignoring case; anything else is refused.</summary>
    public static RhinoActionDefinition Resolve(string action)
    {
        string text = (action ?? string.Empty).Trim();
        return Definitions.FirstOrDefault(item => item.Id.Equals(text, StringComparison.OrdinalIgnoreCase) || item.DisplayName.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Rhino Action '{text}' is not allowed. Allowed actions: {BuildAllowlistSummary()}.");
    }

    public static string BuildAllowlistSummary() => string.Join(", ", Definitions.Select(item => item.Id));

    /// <summary>Writes latest.json and an immutable history copy; returns the history path.</summary>
    public static string WriteReceipt(ProjectLayout layout, Guid componentId, RhinoActionDefinition definition, bool success, string message)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(definition);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string directory = Path.Combine(layout.RootDirectory, "rhino", "actions");
        string json = JsonSerializer.Serialize(new
        {
            schema = ReceiptSchema,
            actionId = definition.Id,
            displayName = definition.DisplayName,
            status = success ? "Executed" : "Failed",
            message,
            componentId = componentId.ToString("D"),
            completedAtUtc = now.UtcDateTime.ToString("O"),
        }, JsonOptions) + Environment.NewLine;
        string history = Path.Combine(directory, "history", $"{now.UtcDateTime:yyyyMMdd_HHmmssfff}_{definition.Id}_{Guid.NewGuid().ToString("N")[..8]}.json");
        StationDocumentStore.WriteAtomically(history, json);
        StationDocumentStore.WriteAtomically(Path.Combine(directory, "latest.json"), json);
        return history;
    }
}
