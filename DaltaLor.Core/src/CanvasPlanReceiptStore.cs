/*
 * Receipts for applied canvas plans are written as camel-case JSON to a per-plan current file, a
 * shared latest file and a timestamped history file, each by write-then-rename. A waiter polls the
 * per-plan current receipt until one carries the expected plan hash, touching the pending request
 * file's timestamp at most three times while it waits. The remaining helpers trim native
 * diagnostics, reject workflow bundles whose native components failed, size and place control
 * groups in a two-column zone, and check that bundles group only their own new controls and leave
 * them alone afterwards.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record NativeComponentReceipt(string ObjectId, string ComponentGuid, string Name, bool SolutionCompleted, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, IReadOnlyList<WorkflowOutputReceipt> Outputs);
public sealed record WorkflowOutputReceipt(string Id, string Type, string Access, int Count, int ValidGeometryCount = 0);
public sealed record CanvasPlanTiming(double ReadMilliseconds, double ValidationMilliseconds, double ApplyMilliseconds, double MirrorWriteMilliseconds, double TotalMilliseconds);

public static class CanvasPlanReceiptStore
{
    /// <summary>
    /// Write stamps this value onto every receipt it persists, replacing whatever Schema the caller
    /// set.
    /// </summary>
    public const string Schema = "daltalor-canvas-plan-receipt/v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static CanvasPlanReceipt Write(ProjectLayout layout, CanvasPlanReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(receipt);
        var workspace = CanvasWorkspace.FromLayout(layout);
        workspace.EnsureDirectories();
        // The with-expression produces a new record, so the caller's receipt is left unstamped and
        // the stamped copy is what gets returned.
        var stamped = receipt with { Schema = Schema };
        var json = JsonSerializer.Serialize(stamped, JsonOptions) + Environment.NewLine;
        // The current and latest files are replaced first, so if the history write below throws,
        // those two already hold the new receipt.
        WriteAtomically(Path.Combine(workspace.CurrentReceiptsDirectory, $"{stamped.PlanId}.json"), json);
        WriteAtomically(workspace.LatestReceiptFilePath, json);
        // A CompletedAtUtc that cannot be parsed throws FormatException here, after the two files
        // above were already written.
        var timestamp = DateTimeOffset.Parse(stamped.CompletedAtUtc).UtcDateTime.ToString("yyyyMMdd_HHmmss_fff'Z'");
        // With overwrite off, a second write for the same plan completing in the same millisecond
        // throws IOException instead of replacing history.
        WriteAtomically(Path.Combine(workspace.ReceiptHistoryDirectory, timestamp + "_" + stamped.PlanId + ".json"), json, overwrite: false);
        return stamped;
    }

    /// <summary>
    /// Returns null when the file is missing or its JSON is malformed; other I/O errors propagate.
    /// Case-insensitive names let it read the camel-case JSON that Write produces.
    /// </summary>
    public static CanvasPlanReceipt? TryLoadCurrent(string daltaLorRoot, string planId)
    {
        var path = Path.Combine(daltaLorRoot, "canvas", "receipts", "current", planId + ".json");
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<CanvasPlanReceipt>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { return null; }
    }

    private static void WriteAtomically(string path, string content, bool overwrite = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!overwrite && File.Exists(path)) throw new IOException($"Canvas receipt already exists: {path}");
        // The hidden, uniquely named temporary file sits in the target's directory, so the move is
        // a rename there and readers never see a half-written receipt.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, content, new System.Text.UTF8Encoding(false));
            // With overwrite off the move itself also fails if the target appeared after the
            // existence check above.
            File.Move(temporaryPath, path, overwrite);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
}

public static class CanvasPlanReceiptWaiter
{
    private const int MaximumPendingPlanSignals = 3;
    private static readonly TimeSpan PendingPlanSignalInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The loop body runs at least once, so a positive timeout always gets one read. Hashes match
    /// case-insensitively. With a 2 s timeout, signals go out at roughly 0.5, 1.0 and 1.5 s, and
    /// then no more.
    /// </summary>
    public static CanvasPlanReceipt? Wait(string daltaLorRoot, string planId, string planSha256, TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero) return null;
        var deadline = DateTimeOffset.UtcNow + timeout;
        var nextSignalAt = DateTimeOffset.UtcNow + PendingPlanSignalInterval;
        var remainingSignals = MaximumPendingPlanSignals;
        var pendingPath = Path.Combine(daltaLorRoot, "canvas", "requests", "pending", planId + ".json");
        do
        {
            var received = CanvasPlanReceiptStore.TryLoadCurrent(daltaLorRoot, planId);
            if (received is not null && received.PlanSha256.Equals(planSha256, StringComparison.OrdinalIgnoreCase)) return received;
            if (remainingSignals > 0 && DateTimeOffset.UtcNow >= nextSignalAt)
            {
                TrySignalPendingPlan(pendingPath);
                remainingSignals--;
                nextSignalAt = DateTimeOffset.UtcNow + PendingPlanSignalInterval;
            }
            // Because of this sleep and the read before it, the call can return somewhat after the
            // deadline.
            Thread.Sleep(50);
        }
        while (DateTimeOffset.UtcNow < deadline);
        return null;
    }

    private static void TrySignalPendingPlan(string path)
    {
        try
        {
            // A missing pending file is skipped silently; only its last-write time changes, not
            // its content.
            if (File.Exists(path)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Failure to touch the pending plan's timestamp must not abort the wait.
        }
    }
}

public static class CompactExecutionEvidence
{
    // Detailed native diagnostics can be arbitrarily large; keep only a compact diagnostic sample.
    public static IReadOnlyList<string> Messages(IEnumerable<string> messages)
        => messages.Where(message => !string.IsNullOrWhiteSpace(message)).Take(8)
            .Select(message => new string(message.Take(256).Select(c => char.IsControl(c) ? ' ' : c).ToArray())).ToArray();

    public static void ValidateNativeSolution(CanvasPlan plan, IReadOnlyList<NativeComponentReceipt> evidence)
    {
        // Other schemas, or plans with Recompute off, pass without inspecting evidence.
        if (plan.Schema != "daltalor-workflow-bundle/v1" || !plan.Recompute) return;
        var failed = evidence.Where(item => !item.SolutionCompleted || item.Errors.Count > 0).ToArray();
        if (failed.Length > 0)
            throw new CanvasPlanException("NATIVE_SOLUTION_FAILED: " + string.Join(" | ", failed.Take(8).Select(item => item.Name + ": " + (item.Errors.Count == 0 ? "solution not completed" : string.Join("; ", item.Errors)))));
    }
}

public static class ControlGroupLayoutPlanner
{
    /// <summary>
    /// The second column starts at 530 + 40 = 570 from the zone origin and ends at 1100, which is
    /// the zone width.
    /// </summary>
    public const float ZoneWidth = 1100, ColumnWidth = 530, InnerGap = 12, GroupGap = 40, Padding = 32, MaximumZoneHeight = 6000;

    public static System.Drawing.SizeF Measure(System.Drawing.SizeF title, IReadOnlyList<System.Drawing.SizeF> controls)
    {
        if (controls.Count is < 1 or > 32 || controls.Any(s => !float.IsFinite(s.Width) || !float.IsFinite(s.Height) || s.Width <= 0 || s.Height <= 0) || !float.IsFinite(title.Width) || !float.IsFinite(title.Height) || title.Width <= 0 || title.Height <= 0)
            throw new InvalidOperationException("CONTROL_GROUP_BOUNDS: expected 1..32 measured controls and a title.");
        // Example: a 200×30 title with controls 150×40 and 300×40 gives width 300 + 64 = 364 and
        // height 30 + 80 + 2·12 + 64 = 198.
        return new(Math.Max(title.Width, controls.Max(s => s.Width)) + Padding * 2, title.Height + controls.Sum(s => s.Height) + controls.Count * InnerGap + Padding * 2);
    }

    public static System.Drawing.RectangleF Place(System.Drawing.PointF zoneOrigin, System.Drawing.SizeF size, IReadOnlyList<System.Drawing.RectangleF> occupied)
    {
        if (!float.IsFinite(zoneOrigin.X) || !float.IsFinite(zoneOrigin.Y) || !float.IsFinite(size.Width) || !float.IsFinite(size.Height) || size.Width <= 0 || size.Width > ColumnWidth || size.Height <= 0 || size.Height > MaximumZoneHeight)
            throw new InvalidOperationException("CONTROL_GROUP_SIZE: group exceeds the reserved control zone.");
        // Candidate tops are the zone top plus 40 below each occupied block that ends no more than
        // 40 above the zone top. The sorted set scans them upward and drops duplicates.
        var tops = new SortedSet<float> { zoneOrigin.Y }; foreach (var block in occupied) if (block.Bottom + GroupGap >= zoneOrigin.Y) tops.Add(block.Bottom + GroupGap);
        foreach (var top in tops)
        {
            // Tops are ascending, so once one overflows the 6000-unit zone height, every later one
            // would too.
            if (top + size.Height > zoneOrigin.Y + MaximumZoneHeight) break;
            for (var column = 0; column < 2; column++)
            {
                // The left column is tried before the right at each height, so groups fill rows
                // before moving down.
                var candidate = new System.Drawing.RectangleF(zoneOrigin.X + column * (ColumnWidth + GroupGap), top, size.Width, size.Height);
                if (!occupied.Any(block => Overlaps(candidate, block))) return candidate;
            }
        }
        throw new InvalidOperationException("CONTROL_ZONE_FULL: preserve existing objects; ask for an explicit layout decision.");
    }

    /// <summary>
    /// Both rectangles grow by 20 on every side, so rectangles closer than 40 count as overlapping.
    /// Exactly 40 apart they only touch, which IntersectsWith does not count, matching the GroupGap
    /// offset used by Place.
    /// </summary>
    public static bool Overlaps(System.Drawing.RectangleF first, System.Drawing.RectangleF second) { first.Inflate(20, 20); second.Inflate(20, 20); return first.IntersectsWith(second); }
}

public static class ControlGroupPlanPolicy
{
    public static void Validate(CanvasPlan plan)
    {
        // One pass in plan order: fresh holds native refs created so far, assigned allows each
        // control in one group only, and groupedRefs collects members and group refs.
        var fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var groupedRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var operation in plan.Operations)
        {
            if (operation.Op == "create_native") fresh.Add(operation.Ref);
            if (operation.Op == "create_control_group")
            {
                // Because fresh grows during the pass, a member created after its group, or one
                // already grouped, fails here.
                if (plan.Schema != "daltalor-workflow-bundle/v1" || string.IsNullOrWhiteSpace(operation.NickName) || operation.NickName.Length > 80 || operation.NickName.Any(char.IsControl) || operation.Members is null || operation.Members.Count is < 1 or > 32 || operation.Members.Any(m => !fresh.Contains(m) || !assigned.Add(m))) throw new CanvasPlanException("CONTROL_GROUP_SCOPE: name up to 80 characters and 1..32 unique new native controls created earlier in this bundle only.");
                groupedRefs.UnionWith(operation.Members); groupedRefs.Add(operation.Ref);
            }
            else if ((operation.Target is not null && groupedRefs.Contains(operation.Target)) || (operation.Destination is not null && groupedRefs.Contains(operation.Destination)) || (operation.Members?.Any(groupedRefs.Contains) ?? false)) throw new CanvasPlanException("CONTROL_GROUP_ORDER: finish control values and names before grouping; grouped controls cannot be moved, regrouped or changed later in the plan.");
        }
    }
}
