/*
 * Writes and checks the host contract JSON file kept at a fixed path under a project root. Save
 * builds the expected text from constant values, serializes it indented, and rewrites the file
 * only when it is missing or its text differs. RequireCompatible reads that file back and accepts
 * it only when schema, pluginVersion and reloadReceipt equal the values Save writes. Both methods
 * use the same constants, so changing Version or Schema affects what is written and what is
 * accepted together.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DaltaLor.Core;

public static class DaltaLorRuntimeContract
{
    public const string Version = "2.40.2";
    public const string RelativePath = "agent/runtime/host_contract.json";
    public const string Schema = "daltalor-host-contract/v1";

    public static void Save(string projectRoot)
    {
        string path = Path.Combine(projectRoot, RelativePath);
        // The serialized string is also the comparison key, so any change to a value, property
        // order or serializer option makes the next Save rewrite the file.
        string expected = JsonSerializer.Serialize(new
        {
            schema = Schema,
            pluginVersion = Version,
            reloadReceipt = "station-reload-receipt/v2",
            stationCandidate = "complete_station_candidate",
            activeStationSchema = "daltalor-active-station/v1",
            workflowSchema = "daltalor-progressive-workflow/v1",
            maxStations = (int?)null,
            startScope = "No fixed Station count cap; agree the current increment, preserve existing Stations, never plan the eventual whole project in advance.",
            demoPromptsPath = $"demo_prompts/",
            demoPromptMaxAttachments = 3,
            repairDiagnostic = "STALE_CANVAS_PLAN consumes no code repair. Preserve task/workflow/index; refresh state. Exhausted real repairs: human Agent Start > Approve one workflow repair. No auto-replay or OutcomeUnknown override.",
            imageAttachments = "geometry_references/user/ and geometry_references/from_chat/; PNG/JPEG: daltalor_read_image; PDF overview/text/page image: daltalor_read_pdf; XLSX/CSV overview/cells/formulas: daltalor_read_table. Read-only; no formula/action execution.",
            firstBuild = "agent/knowledge/FIRST_BUILD.md",
            defaultCreate = "stationDefinition+stationCode or stationMarkdown",
            continueExisting = "create_control_group: new controls only, host-owned placement",
            presentation = new
            {
                schema = "station-presentation/v2",
                guide = "agent/knowledge/STATION_PRESENTATION.md",
                tools = new[] { "set_station_layout", "layout_stations", "set_preview" },
                options = StationPresentationOptions.Default,
                scope = "explicit managed Station IDs, max 32; transaction + Undo"
            },
            engineeringKnowledge = new
            {
                enabled = false,
                index = "agent/knowledge/engineering/INDEX.md",
                inbox = "knowledge/user/inbox",
                automaticActivation = false,
                codeChange = false,
                retirementReview = "2026-09-07"
            },
            defaultLookback = "explicit confirmation; new native node in same atomic bundle only"
        }, new JsonSerializerOptions { WriteIndented = true });
        // The comparison is an exact string match, so a file that differs only in whitespace or
        // line endings is still rewritten.
        if (!File.Exists(path) || File.ReadAllText(path) != expected)
        {
            // The agent/runtime folders may not exist yet; RelativePath always contains folders,
            // so GetDirectoryName is never null here.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            StationDocumentStore.WriteAtomically(path, expected);
        }
    }

    public static void RequireCompatible(string projectRoot)
    {
        string path = Path.Combine(projectRoot, RelativePath);
        // A missing contract is accepted without error; only a file that is present is checked.
        if (!File.Exists(path)) return;
        // Files larger than 8 KiB (8192 bytes) are refused before any parsing.
        if (new FileInfo(path).Length > 8L * 1024)
            throw new InvalidOperationException("HOST_CONTRACT_INVALID: oversized host contract.");
        // Malformed JSON surfaces as a JsonException from Parse, not as HOST_CONTRACT_INVALID.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        // Only these three fields are checked; every other field Save writes is ignored here, and
        // a non-string value makes GetString throw.
        if (!root.TryGetProperty("schema", out var schema) || schema.GetString() != Schema ||
            !root.TryGetProperty("pluginVersion", out var plugin) || plugin.GetString() != Version ||
            !root.TryGetProperty("reloadReceipt", out var receipt) ||
            receipt.GetString() != "station-reload-receipt/v2")
            throw new InvalidOperationException("HOST_BRIDGE_VERSION_MISMATCH: Plugin and DaltaLor file service do not match. Close the host and update both together; do not retry Station writes or change agent settings.");
    }
}
