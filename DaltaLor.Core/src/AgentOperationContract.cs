/*
 * Validates agent operation plans written as JSON into typed operations, and stores one receipt
 * per plan on disk. Ensure lays out the operations folders under the project root. WriteReceipt
 * keeps a current receipt named after the plan ID plus a timestamped history copy, and skips both
 * writes when the stored receipt already carries the same plan hash. Parse walks the JSON tree
 * through the Require and Optional helpers, and each of them throws AgentOperationPlanException.
 * RequireOnly is applied at every object level, so unknown properties are rejected rather than
 * ignored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public static class AgentOperationContract
{
    public const string PlanSchema = "daltalor-agent-operation-plan/v1";
    public const string ReceiptSchema = "daltalor-agent-operation-receipt/v1";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options serve both
    /// serializing and reading receipts, so a receipt written here deserializes back with matching
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for existing
    /// folders, so calling this repeatedly is harmless and returns the same four paths.
    /// </summary>
    public static AgentOperationWorkspace Ensure(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var root = Path.Combine(layout.RootDirectory, "operations");
        var pendingRequests = Path.Combine(root, "requests", "pending");
        var currentReceipts = Path.Combine(root, "receipts", "current");
        var receiptHistory = Path.Combine(root, "receipts", "history");
        Directory.CreateDirectory(pendingRequests);
        Directory.CreateDirectory(currentReceipts);
        Directory.CreateDirectory(receiptHistory);
        return new AgentOperationWorkspace(root, pendingRequests, currentReceipts, receiptHistory);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hex characters; WriteReceipt compares hashes
    /// case-insensitively, so lowercase stored values still match.
    /// </summary>
    public static string ComputeSha256(string content)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The trailing newline makes the file end with a line break after the indented JSON.
    /// </summary>
    public static string SerializeReceipt(AgentOperationReceipt receipt)
        => JsonSerializer.Serialize(receipt, JsonOptions) + Environment.NewLine;

    /// <summary>
    /// Idempotent per plan hash: if the current receipt for this PlanId already has the same
    /// PlanSha256, nothing is written and the existing path is returned. A missing, unreadable or
    /// mismatching current receipt leads to overwriting it and adding a new history entry.
    /// </summary>
    public static string WriteReceipt(AgentOperationWorkspace workspace, AgentOperationReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(receipt);

        var destination = Path.Combine(workspace.CurrentReceiptsDirectory, receipt.PlanId.ToString("D") + ".json");
        var existing = TryReadCurrentReceipt(workspace, receipt.PlanId);
        if (existing is not null
            && existing.PlanSha256.Equals(receipt.PlanSha256, StringComparison.OrdinalIgnoreCase))
            return destination;

        var content = SerializeReceipt(receipt);
        // The UTC timestamp prefix makes history names sort by write time; the "N" format gives
        // the plan ID as 32 hex digits without dashes.
        var historyName = DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmssfff") + "_" + receipt.PlanId.ToString("N") + ".json";
        var history = Path.Combine(workspace.ReceiptHistoryDirectory, historyName);
        // The current receipt is replaced before the history copy is added, and each goes through
        // a temporary file and a move.
        WriteAtomic(destination, content);
        WriteAtomic(history, content);
        return destination;
    }

    /// <summary>
    /// Returns null when the file is absent, the JSON is malformed, the schema differs, or the
    /// stored PlanId disagrees with the requested one. Only JsonException is caught, so I/O errors
    /// still reach the caller.
    /// </summary>
    public static AgentOperationReceipt? TryReadCurrentReceipt(AgentOperationWorkspace workspace, Guid planId)
    {
        var destination = Path.Combine(workspace.CurrentReceiptsDirectory, planId.ToString("D") + ".json");
        if (!File.Exists(destination))
            return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<AgentOperationReceipt>(File.ReadAllText(destination), JsonOptions);
            return receipt?.Schema == ReceiptSchema && receipt.PlanId == planId ? receipt : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one strict plan: exactly schema, planId, sourceGraphSha256 and 1..16 operations.
    /// Every failure, including malformed JSON, is an AgentOperationPlanException.
    /// </summary>
    public static AgentOperationPlan Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument document;
        // Malformed JSON is converted here so that callers only need to handle
        // AgentOperationPlanException.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException exception) { throw new AgentOperationPlanException("Plan is not valid JSON: " + exception.Message); }
        // Disposing the document invalidates every JsonElement taken from it, so all parsing has
        // to finish inside this block.
        using (document)
        {
            var root = RequireObject(document.RootElement, "plan");
            RequireOnly(root, "schema", "planId", "sourceGraphSha256", "operations");
            // RequireString trims the value, so a schema with surrounding whitespace still
            // matches.
            if (RequireString(root, "schema", 80) != PlanSchema)
                throw new AgentOperationPlanException($"schema must be '{PlanSchema}'.");
            var planId = RequireGuid(root, "planId");
            var sourceGraphSha256 = RequireString(root, "sourceGraphSha256", 64);
            if (!StationFileFingerprint.IsValidSha256(sourceGraphSha256))
                throw new AgentOperationPlanException("sourceGraphSha256 must be 64 hexadecimal characters.");
            var operations = RequireProperty(root, "operations");
            // GetArrayLength throws on non-arrays; the short-circuit on ValueKind keeps it from
            // running in that case.
            if (operations.ValueKind != JsonValueKind.Array || operations.GetArrayLength() is < 1 or > 16)
                throw new AgentOperationPlanException("operations must be an array of 1 to 16 operations.");
            // ToArray forces ParseOperation to run now, before the using block disposes the
            // document.
            return new AgentOperationPlan(PlanSchema, planId, sourceGraphSha256, operations.EnumerateArray().Select(ParseOperation).ToArray());
        }
    }

    /// <summary>
    /// The kind is matched exactly and case-sensitively after trimming. Each branch calls
    /// RequireOnly with "kind" in its allowed list.
    /// </summary>
    private static AgentOperation ParseOperation(JsonElement element)
    {
        var operation = RequireObject(element, "operation");
        var kind = RequireString(operation, "kind", 40);
        return kind switch
        {
            "bake_scene" => ParseBake(operation),
            "capture_viewport" => ParseCapture(operation),
            "save_camera" => ParseCamera(operation, save: true),
            "restore_camera" => ParseCamera(operation, save: false),
            _ => throw new AgentOperationPlanException(
                $"Unsupported operation '{kind}'. Only bake_scene, capture_viewport, save_camera and restore_camera are allowed.")
        };
    }

    private static AgentBakeSceneOperation ParseBake(JsonElement operation)
    {
        RequireOnly(operation, "kind", "channels");
        var channelsValue = RequireProperty(operation, "channels");
        if (channelsValue.ValueKind != JsonValueKind.Array)
            throw new AgentOperationPlanException("bake_scene.channels must be an array.");

        // Fields are checked in this order, so the first error reported follows it: outputId,
        // layerPath, materialName, materialColor, textureFileName, then the GUIDs and the flag.
        var channels = channelsValue.EnumerateArray().Select(channelElement =>
        {
            var channel = RequireObject(channelElement, "bake channel");
            RequireOnly(channel, "channelId", "stationId", "outputId", "layerPath", "materialName", "materialColor", "textureFileName", "replacePrevious");
            var outputId = RequireStableId(channel, "outputId");
            var rawLayerPath = RequireString(channel, "layerPath", 180);
            var normalizedLayerPath = RhinoBakeContract.NormalizeLayerPath(rawLayerPath);
            var rawMaterialName = RequireString(channel, "materialName", 120);
            var normalizedMaterialName = RhinoBakeContract.NormalizeMaterialName(rawMaterialName);
            var rawMaterialColor = RequireString(channel, "materialColor", 7);
            var normalizedMaterialColor = RhinoBakeContract.NormalizeHexColor(rawMaterialColor);
            var textureFileName = OptionalTextureFileName(channel);
            var channelId = RequireGuid(channel, "channelId");
            var stationId = RequireGuid(channel, "stationId");
            var replacePrevious = RequireBoolean(channel, "replacePrevious");
            return new AgentBakeChannel(channelId, stationId, outputId, normalizedLayerPath, normalizedMaterialName, normalizedMaterialColor, textureFileName, replacePrevious);
        }).ToArray();
        // The count is checked only after every channel has parsed, so a malformed channel in a
        // 40-item array reports its own error first; an empty array reports this range error.
        if (channels.Length is < 1 or > 32)
            throw new AgentOperationPlanException("bake_scene must contain between 1 and 32 channels.");
        // Uniqueness is compared by GUID value, so two channels with equal channelId strings fail
        // even if the rest of their fields differ.
        if (channels.Select(channel => channel.ChannelId).Distinct().Count() != channels.Length)
            throw new AgentOperationPlanException("Every bake channelId must be unique.");
        return new AgentBakeSceneOperation(channels);
    }

    private static AgentCaptureViewportOperation ParseCapture(JsonElement operation)
    {
        RequireOnly(
            operation,
            "kind",
            "fileName",
            "width",
            "height",
            "hideGrasshopperPreview",
            "autoOpenResult",
            "openCaptureFolder",
            "openCapturedImage");
        var fileName = RequireString(operation, "fileName", 80);
        // For example, "Front View 2" passes, while "a/b" or "view.png" fails because of the slash
        // or the period.
        var safeCharacters = fileName.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '_');
        if (!safeCharacters)
            throw new AgentOperationPlanException("fileName may contain only ASCII letters, digits, spaces, underscore and hyphen.");
        // Only the identifier derived from the checked name is passed on; the file name text
        // itself is not stored in the operation.
        var viewportId = MachineIdentifier.FromDisplayName(fileName, "viewport", 96);
        var width = RequireInteger(operation, "width");
        var height = RequireInteger(operation, "height");
        // For example, 1920×1080 passes, but 300×1080 fails because the width is below 320.
        if (width is < 320 or > 8192 || height is < 240 or > 8192)
            throw new AgentOperationPlanException("Viewport dimensions must be within 320..8192 by 240..8192 pixels.");
        var hideGrasshopperPreview = RequireBoolean(operation, "hideGrasshopperPreview");
        var autoOpenResult = RequireBoolean(operation, "autoOpenResult");
        // Unlike the two required flags above, these two may be omitted and then default to false.
        var openCaptureFolder = OptionalBoolean(operation, "openCaptureFolder", defaultValue: false);
        var openCapturedImage = OptionalBoolean(operation, "openCapturedImage", defaultValue: false);
        return new AgentCaptureViewportOperation(viewportId, width, height, hideGrasshopperPreview, autoOpenResult, openCaptureFolder, openCapturedImage);
    }

    /// <summary>
    /// Save and restore share the same shape and slot range, and differ only in the record
    /// returned.
    /// </summary>
    private static AgentOperation ParseCamera(JsonElement operation, bool save)
    {
        RequireOnly(operation, "kind", "slot");
        var slot = RequireInteger(operation, "slot");
        if (slot is < 1 or > 5)
            throw new AgentOperationPlanException("Camera slot must be an integer from 1 to 5.");
        return save ? new AgentSaveCameraOperation(slot) : new AgentRestoreCameraOperation(slot);
    }
    /// <summary>
    /// An absent or whitespace-only value yields an empty string, which stands for no texture. A
    /// JSON null is rejected because it is not a string.
    /// </summary>
    private static string OptionalTextureFileName(JsonElement element)
    {
        if (!element.TryGetProperty("textureFileName", out var property))
            return string.Empty;
        if (property.ValueKind != JsonValueKind.String)
            throw new AgentOperationPlanException("'textureFileName' must be a string.");
        var value = property.GetString()?.Trim() ?? string.Empty;
        if (value.Length == 0)
            return string.Empty;
        // The Path.GetFileName comparison rejects any directory part. Combined with the character
        // set, "wood grain.png" passes and "tex/wood.png" fails.
        if (value.Length > 120 || Path.GetFileName(value) != value
            || !value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '-' or '_' or '.'))
            throw new AgentOperationPlanException(
                "textureFileName must be one project-local file name with ASCII letters, digits, spaces, underscore, hyphen or period.");
        // The extension check ignores case, so "wood.PNG" is accepted and "wood.gif" is not.
        if (!new[] { ".png", ".jpg", ".jpeg" }.Contains(
            Path.GetExtension(value),
            StringComparer.OrdinalIgnoreCase))
            throw new AgentOperationPlanException("textureFileName must use PNG or JPEG.");
        return value;
    }

    private static JsonElement RequireObject(JsonElement element, string label)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new AgentOperationPlanException($"{label} must be a JSON object.");
        return element;
    }

    private static JsonElement RequireProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property))
            throw new AgentOperationPlanException($"Missing required property '{name}'.");
        return property;
    }

    /// <summary>
    /// The length limit applies to the trimmed value, so "   " fails as length 0. GetString returns
    /// null only for JSON null, which the kind check already excludes.
    /// </summary>
    private static string RequireString(JsonElement element, string name, int maximumLength)
    {
        var property = RequireProperty(element, name);
        if (property.ValueKind != JsonValueKind.String)
            throw new AgentOperationPlanException($"'{name}' must be a string.");
        var value = property.GetString()?.Trim() ?? string.Empty;
        if (value.Length is < 1 || value.Length > maximumLength)
            throw new AgentOperationPlanException($"'{name}' must contain 1..{maximumLength} characters.");
        return value;
    }

    private static Guid RequireGuid(JsonElement element, string name)
    {
        var value = RequireString(element, name, 36);
        // Format "D" accepts only the 36-character hyphenated form; braced or unhyphenated GUIDs
        // and Guid.Empty are rejected.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty)
            throw new AgentOperationPlanException($"'{name}' must be a non-empty dashed GUID.");
        return guid;
    }

    private static bool RequireBoolean(JsonElement element, string name)
    {
        var property = RequireProperty(element, name);
        if (property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new AgentOperationPlanException($"'{name}' must be true or false.");
        return property.GetBoolean();
    }

    private static bool OptionalBoolean(JsonElement element, string name, bool defaultValue)
    {
        if (!element.TryGetProperty(name, out var property))
            return defaultValue;
        if (property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new AgentOperationPlanException($"'{name}' must be true or false.");
        return property.GetBoolean();
    }

    private static int RequireInteger(JsonElement element, string name)
    {
        var property = RequireProperty(element, name);
        // TryGetInt32 fails for fractions such as 2.5 and for numbers outside the Int32 range, so
        // these get the same message as a non-number.
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt32(out var value))
            throw new AgentOperationPlanException($"'{name}' must be an integer.");
        return value;
    }

    private static string RequireStableId(JsonElement element, string name)
    {
        var value = RequireString(element, name, 80);
        // Spaces and periods are not allowed here, unlike in fileName and textureFileName.
        var valid = value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
        if (!valid)
            throw new AgentOperationPlanException($"'{name}' must be an ASCII stable ID.");
        return value;
    }

    private static void RequireOnly(JsonElement element, params string[] names)
    {
        // Matching is ordinal and case-sensitive, so "Kind" counts as unknown. Only the first
        // unknown name in document order is reported.
        var allowed = names.ToHashSet(StringComparer.Ordinal);
        var unknown = element.EnumerateObject().Select(property => property.Name)
            .FirstOrDefault(name => !allowed.Contains(name));
        if (unknown is not null)
            throw new AgentOperationPlanException($"Unknown property '{unknown}' is not allowed.");
    }

    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move stays in one directory. A reader
        // of the path sees either the previous file or the complete new content, not a partial
        // write.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
