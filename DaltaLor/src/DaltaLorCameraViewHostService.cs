/*
 * Saves and restores up to five Rhino camera slots per project as named views, and keeps JSON
 * receipts on disk that tie each slot to the project identity. Save and Restore both begin with
 * Prepare, which checks the slot, loads the project manifest, and derives the view name and
 * receipt paths. Save adds a named view from the active viewport inside an undo record and then
 * writes a "Saved" receipt. Restore first checks the current receipt against this project, then
 * applies the named view to the active viewport. Each receipt is written twice, once as the
 * current slot file and once as a timestamped history copy.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.Display;
using DaltaLor.Core;

namespace DaltaLor;

internal static class DaltaLorCameraViewHostService
{
    private const string ReceiptSchema = "daltalor-camera-slot-receipt/v1";
    /// <summary>
    /// Web defaults write camelCase property names and read them back case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static DaltaLorCameraViewHostResult Save(ProjectLayout layout, int slot)
    {
        var state = Prepare(layout, slot);
        var document = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document is available.");
        var view = document.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino viewport is available.");
        // The named-view add is grouped into one undo record; the finally block ends the record
        // only when Rhino returned a nonzero id.
        var undoRecord = document.BeginUndoRecord($"DaltaLor Save Camera Slot {slot}");
        try
        {
            // A negative index means Rhino rejected the view, so the method throws before any
            // receipt is written.
            if (document.NamedViews.Add(state.NamedView, view.ActiveViewportID) < 0)
            {
                throw new InvalidOperationException($"Rhino could not save camera slot {slot}.");
            }

            // The returned result carries the path of the history copy, not the current slot file.
            var receipt = WriteReceipt(state, "Saved", DateTimeOffset.UtcNow);
            return new DaltaLorCameraViewHostResult(slot, state.NamedView, receipt);
        }
        finally
        {
            if (undoRecord != 0)
            {
                document.EndUndoRecord(undoRecord);
            }
        }
    }

    internal static DaltaLorCameraViewHostResult Restore(ProjectLayout layout, int slot)
    {
        var state = Prepare(layout, slot);
        var savedReceipt = ReadSavedReceipt(state);
        // The receipt must come from a save or an earlier restore, and it must name exactly this
        // view and carry this project's id. The id is compared ignoring case because Guid text may
        // differ in case.
        if (savedReceipt.Status is not ("Saved" or "Restored")
            || !savedReceipt.NamedView.Equals(state.NamedView, StringComparison.Ordinal)
            || !savedReceipt.ProjectId.Equals(state.ProjectId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Camera slot {slot} is not owned by this DaltaLor project.");
        }

        var document = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document is available.");
        var view = document.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino viewport is available.");
        // The view is looked up by name in the open document, so a receipt on disk is not enough
        // if the view is absent from this file.
        var index = document.NamedViews.FindByName(state.NamedView);
        if (index < 0)
        {
            throw new InvalidDataException($"Camera slot {slot} is not present in the active Rhino document.");
        }

        document.NamedViews.Restore(index, view.ActiveViewport);
        // Redraw shows the new camera before the "Restored" receipt is recorded.
        view.Redraw();
        var receipt = WriteReceipt(state, "Restored", DateTimeOffset.UtcNow);
        return new DaltaLorCameraViewHostResult(slot, state.NamedView, receipt);
    }

    private static CameraState Prepare(ProjectLayout layout, int slot)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // A slot of 0 or 6 throws before any file or document is touched.
        if (slot is < 1 or > 5)
        {
            throw new InvalidDataException("Camera slot must be from 1 to 5.");
        }

        var manifest = ProjectManifestStore.LoadOrCreate(layout, null);
        // An unparseable or all-zero id is rejected because both the view name and the ownership
        // check depend on it.
        if (!Guid.TryParse(manifest.ProjectId, out var projectId) || projectId == Guid.Empty)
        {
            throw new InvalidDataException("The DaltaLor project identity is invalid.");
        }

        // Only the first 8 hex digits of the "N" form go into the view name, so names stay short,
        // e.g. "DaltaLor Camera 3 [1a2b3c4d]"; restore still compares the full project id from
        // the receipt.
        var token = projectId.ToString("N")[..8];
        var namedView = $"DaltaLor Camera {slot} [{token}]";
        // The current receipt lives at rhino/camera_slots/slot_N.json under the project root, and
        // history copies go in its history subfolder.
        var cameraDirectory = Path.Combine(layout.RootDirectory, "rhino", "camera_slots");
        var currentReceiptPath = Path.Combine(cameraDirectory, $"slot_{slot}.json");
        var historyDirectory = Path.Combine(cameraDirectory, "history");
        return new CameraState(slot, manifest.ProjectId, namedView, currentReceiptPath, historyDirectory);
    }

    private static CameraReceipt ReadSavedReceipt(CameraState state)
    {
        if (!File.Exists(state.CurrentReceiptPath))
        {
            throw new InvalidDataException($"Camera slot {state.Slot} has not been saved by this project.");
        }

        try
        {
            var receipt = JsonSerializer.Deserialize<CameraReceipt>(File.ReadAllText(state.CurrentReceiptPath), JsonOptions);
            // The schema must match exactly, so a receipt from another schema is refused rather
            // than misread.
            if (receipt is null || !receipt.Schema.Equals(ReceiptSchema, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Camera slot receipt is invalid.");
            }

            return receipt;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Camera slot receipt is invalid JSON.", ex);
        }
    }

    private static string WriteReceipt(CameraState state, string status, DateTimeOffset now)
    {
        Directory.CreateDirectory(state.HistoryDirectory);
        // CreatedUtc uses the round-trip "O" format, and a newline ends the file.
        var json = JsonSerializer.Serialize(new CameraReceipt(ReceiptSchema, status, state.Slot, state.ProjectId, state.NamedView, now.ToString("O")), JsonOptions) + Environment.NewLine;
        WriteAtomic(state.CurrentReceiptPath, json);
        // History names begin with the UTC time down to milliseconds, followed by the slot and the
        // lowercase status, so the files sort chronologically.
        var historyPath = Path.Combine(state.HistoryDirectory, $"{now.UtcDateTime:yyyyMMdd_HHmmssfff}_slot_{state.Slot}_{status.ToLowerInvariant()}.json");
        WriteAtomic(historyPath, json);
        return historyPath;
    }

    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh Guid suffix gives each write its own temporary file.
        var temporaryPath = path + $".tmp-{Guid.NewGuid():N}";
        try
        {
            File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
            // Because the content is written fully to a temp file and then moved over the target,
            // readers see either the old receipt or the complete new one.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The temp file still exists here only if the write or the move failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Per-call values computed by Prepare and shared by the receipt read and write helpers.
    /// </summary>
    private sealed record CameraState(int Slot, string ProjectId, string NamedView, string CurrentReceiptPath, string HistoryDirectory);

    private sealed record CameraReceipt(
        string Schema,
        string Status,
        int Slot,
        string ProjectId,
        string NamedView,
        string CreatedUtc);
}
