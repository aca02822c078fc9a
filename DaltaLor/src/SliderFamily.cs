/*
 * Keeps linked twin copies of native Grasshopper sliders, toggles and single-selection value lists
 * in step with their source control. A twin is made by copying the source's serialized payload
 * into a hidden subclass that also carries a binding holding the source guid, the Station guid and
 * a baseline value text. Reconcile groups twins by source and checks ownership, ranges and options
 * for every group before it resolves one value per group. Values are written only after every
 * group has passed. LinkedControlRangeEdit changes a slider's range and value across its whole
 * family, trying the change on probe copies first and restoring snapshots if a live edit throws.
 */
using Grasshopper.Kernel;
using GH_IO.Serialization;
using DaltaLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel.Special;
using System.Drawing;

namespace DaltaLor;

/// <summary>Canonical text identity for Canvas group colour.</summary>
internal static class GroupColourIdentity
{
    /// <summary>
    /// Packs the colour into eight uppercase hex digits, alpha first, so opaque red becomes
    /// "#FFFF0000".
    /// </summary>
    internal static string Canonical(Color colour) => $"#{colour.ToArgb():X8}";
}

/// <summary>Transactional range operation for the Canvas slider family.</summary>
internal static class LinkedControlRangeEdit
{
    /// <summary>Read all payloads, validate limits/patch, then range-and-value commit as one outer unit.</summary>
    internal static bool Apply(IReadOnlyList<IGH_DocumentObject> objects, IGH_DocumentObject target,
        System.Text.Json.JsonElement value, double? minimum, double? maximum, int? decimalPlaces)
    {
        // A twin target is redirected to its source, so a range edit always starts from the
        // canonical slider.
        var link = target as ILinkedControlView;
        // SingleOrDefault throws if two objects share the source guid, and yields null if none
        // does.
        var source = link == null ? target : objects.SingleOrDefault(o => o.InstanceGuid == link.Link.Source);
        // A null source fails the type pattern here, so a missing source gets the same error as a
        // twin or a locked slider.
        if (source is not GH_NumberSlider slider || source is ILinkedControlView || slider.Locked)
            throw new InvalidOperationException("TWIN_SOURCE: unlocked canonical number slider required.");
        // Throws before anything changes if any twin group in the image is already inconsistent.
        LinkedControlViews.Reconcile(objects, validateOnly: true);
        var siblings = objects.OfType<ILinkedControlView>().Where(v => v.Link.Source == slider.InstanceGuid).ToArray();
        // The source comes first and its siblings follow; the snapshots and the rollback loop rely
        // on this index order.
        var mutated = siblings.Cast<IGH_DocumentObject>().Prepend(slider).ToArray();
        var snapshots = mutated.Select(Snapshot).ToArray();
        var baselines = siblings.Select(v => v.Link.Baseline).ToArray();
        foreach (var item in snapshots)
        {
            // Each snapshot is loaded into a detached probe slider, so a rejected limit or value
            // throws before any live object is touched.
            var probe = new GH_NumberSlider();
            probe.CreateAttributes();
            if (!probe.Read(item)) throw new InvalidOperationException("TWIN_SNAPSHOT: range preflight unavailable.");
            var editor = SliderFamilyCanvasControl.FromObject(probe);
            editor.ConfigureNumberSlider(minimum, maximum, decimalPlaces);
            if (!editor.CanApply(editor.ToEntry("", value), out var message))
                throw new InvalidOperationException("TWIN_VALUE: " + message);
        }
        // Records whether any live object reported a change; it is returned to the caller on
        // success.
        var mutationsStarted = false;
        try
        {
            foreach (var item in mutated)
            {
                var editor = SliderFamilyCanvasControl.FromObject(item);
                // The compound |= always evaluates its right side, so every member is configured
                // and applied even after one reports a change.
                mutationsStarted |= editor.ConfigureNumberSlider(minimum, maximum, decimalPlaces);
                mutationsStarted |= editor.Apply(value, false);
            }
            // Baselines take the value read back from the source after applying, not the requested
            // value.
            var settled = SliderFamilyCanvasControl.FromObject(slider).ReadValue().GetRawText();
            foreach (var view in siblings) view.Link.Baseline = settled;
            return mutationsStarted;
        }
        catch
        {
            // Each member is restored from its own pre-edit snapshot; if a read fails, a new
            // exception replaces the original one.
            for (var i = 0; i < mutated.Length; i++)
                if (!mutated[i].Read(snapshots[i])) throw new InvalidOperationException("TWIN_ROLLBACK: outer Canvas rollback required.");
            // Baselines are restored too, so the next reconcile sees the family as it was before
            // the edit.
            for (var i = 0; i < siblings.Length; i++) siblings[i].Link.Baseline = baselines[i];
            throw;
        }
    }
    /// <summary>
    /// Serializes the whole control into a loose chunk named "Control"; Read on the same object
    /// later restores it.
    /// </summary>
    private static GH_LooseChunk Snapshot(IGH_DocumentObject item)
    {
        var chunk = new GH_LooseChunk("Control");
        if (!item.Write(chunk)) throw new InvalidOperationException("TWIN_SNAPSHOT: cannot preserve control.");
        return chunk;
    }
}

/// <summary>
/// Link state stored by each twin: its source control, the Station that owns it, and the source
/// value last agreed on.
/// </summary>
internal sealed class LinkedControlBinding
{
    internal Guid Source { get; set; }
    internal Guid Station { get; set; }
    /// <summary>Source-change evidence; a pasted loose front control is not an undeclared source edit.</summary>
    internal string Baseline { get; set; } = "null";
    internal bool Write(GH_IO.Serialization.GH_IWriter writer)
    { writer.SetGuid("LinkedSource", Source); writer.SetGuid("LinkedStation", Station); writer.SetString("LinkedBaseline", Baseline); return true; }
    internal bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // A chunk without link items leaves the binding untouched; this is the case for a native
        // control's payload in CreateView.
        if (!reader.ItemExists("LinkedSource")) return true;
        var source = reader.GetGuid("LinkedSource");
        // The stored baseline is taken only when the binding is new or points to a different
        // source; rereading a chunk for the same source keeps the baseline held in memory.
        if (Source == Guid.Empty || Source != source) Baseline = reader.GetString("LinkedBaseline");
        Source = source; Station = reader.GetGuid("LinkedStation"); return true;
    }
    internal void Menu(System.Windows.Forms.ToolStripDropDown menu, IGH_DocumentObject view)
    {
        menu.Items.Add("Select linked Station", null, (_, _) =>
        {
            // Returns silently when the Station is gone or has no attributes; otherwise it selects
            // only the Station, then focuses and redraws the canvas.
            var document = view.OnPingDocument(); var target = document?.FindObject(Station, false);
            if (target?.Attributes == null) return; document.DeselectAll();
            target.Attributes.Selected = true; Grasshopper.Instances.ActiveCanvas?.Viewport.Focus(target.Attributes); Grasshopper.Instances.ActiveCanvas?.Refresh();
        });
    }
}

/// <summary>
/// Hidden slider twin. Write and Read chain the base payload and the binding with &amp;&amp;, so
/// the binding is skipped when the base fails. The toggle and value-list twins below follow the
/// same pattern.
/// </summary>
public sealed class DaltaLorLinkedSlider : GH_NumberSlider, ILinkedControlView
{
    private readonly LinkedControlBinding _link = new();
    LinkedControlBinding ILinkedControlView.Link => _link;
    public override Guid ComponentGuid => new("3ab20375-9c51-48d7-9652-e070a9de6401");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Write(GH_IO.Serialization.GH_IWriter writer) => base.Write(writer) && _link.Write(writer);
    public override bool Read(GH_IO.Serialization.GH_IReader reader) => base.Read(reader) && _link.Read(reader);
    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    { base.AppendAdditionalMenuItems(menu); _link.Menu(menu, this); }
}

public sealed class DaltaLorLinkedToggle : GH_BooleanToggle, ILinkedControlView
{
    private readonly LinkedControlBinding _link = new();
    LinkedControlBinding ILinkedControlView.Link => _link;
    public override Guid ComponentGuid => new("3ab20375-9c51-48d7-9652-e070a9de6402");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Write(GH_IO.Serialization.GH_IWriter writer) => base.Write(writer) && _link.Write(writer);
    public override bool Read(GH_IO.Serialization.GH_IReader reader) => base.Read(reader) && _link.Read(reader);
    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    { base.AppendAdditionalMenuItems(menu); _link.Menu(menu, this); }
}

public sealed class DaltaLorLinkedValueList : GH_ValueList, ILinkedControlView
{
    private readonly LinkedControlBinding _link = new();
    LinkedControlBinding ILinkedControlView.Link => _link;
    public override Guid ComponentGuid => new("3ab20375-9c51-48d7-9652-e070a9de6403");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Write(GH_IO.Serialization.GH_IWriter writer) => base.Write(writer) && _link.Write(writer);
    public override bool Read(GH_IO.Serialization.GH_IReader reader) => base.Read(reader) && _link.Read(reader);
    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    { base.AppendAdditionalMenuItems(menu); _link.Menu(menu, this); }
}

/// <summary>Linked views of native Canvas controls, each owned by a Station.</summary>
internal static class LinkedControlViews
{
    /// <summary>
    /// Prefix of the description written on each new twin.
    /// </summary>
    internal const string Marker = "DaltaLor linked-control:";
    internal const string FrontGroupMarker = "DaltaLor front-controls:";
    /// <summary>
    /// Twins are excluded, so a twin can never become the source of another twin.
    /// </summary>
    internal static bool Supported(IGH_DocumentObject control) =>
        control is not ILinkedControlView && (control is GH_NumberSlider or GH_BooleanToggle || control is GH_ValueList list && SingleList(list));
    /// <summary>
    /// Needs exactly one selected item and all expressions distinct under ordinal comparison; two
    /// items with expression "1" fail.
    /// </summary>
    private static bool SingleList(GH_ValueList list) =>
        list.ListItems.Count(i => i.Selected) == 1 && list.ListItems.Select(i => i.Expression).Distinct(StringComparer.Ordinal).Count() == list.ListItems.Count;
    /// <summary>Add an independently tracked front twin and retain its native source.</summary>
    internal static IGH_DocumentObject Create(GH_Document document, IGH_DocumentObject source, System.Guid station, bool front = true)
    {
        // The source must already belong to this document, not only be a supported type.
        if (!Supported(source) || !document.Objects.Contains(source)) throw new InvalidOperationException("TWIN_SOURCE: only an existing native control in this document.");
        var view = CreateView(source, station, front);
        if (!document.AddObject(view, false, int.MaxValue)) throw new InvalidOperationException("TWIN_ADD: failed to add control view.");
        return view;
    }
    /// <summary>Create a linked Canvas twin copied from a native control.</summary>
    /// <param name="source">Existing native slider, toggle or single-selection value list.</param>
    /// <param name="station">Station component receiving the value.</param>
    /// <param name="front">Foreground ownership; false marks an artifact-local control.</param>
    internal static IGH_DocumentObject CreateView(IGH_DocumentObject source, System.Guid station, bool front = true)
    {
        if (!Supported(source)) throw new InvalidOperationException("TWIN_SOURCE: native control required.");
        // The twin type mirrors the source type; Supported has already limited the source to these
        // three.
        IGH_DocumentObject view = source switch { GH_NumberSlider => new DaltaLorLinkedSlider(), GH_BooleanToggle => new DaltaLorLinkedToggle(), GH_ValueList => new DaltaLorLinkedValueList(), _ => throw new InvalidOperationException("TWIN_TYPE") };
        var chunk = new GH_LooseChunk("Control");
        // The native chunk has no link items, so the twin's binding stays empty until it is set
        // below.
        if (!source.Write(chunk) || !view.Read(chunk)) throw new InvalidOperationException("TWIN_COPY: native payload unavailable.");
        // A fresh instance guid keeps the twin apart from the source. The description records the
        // Station, front or local ownership, and the source guid.
        view.NewInstanceGuid(Guid.NewGuid()); view.Description = Marker + station.ToString("D") + (front ? ":front:" : ":local:") + source.InstanceGuid.ToString("D");
        var binding = ((ILinkedControlView)view).Link; binding.Source = source.InstanceGuid; binding.Station = station;
        // The baseline starts as the source's current value in raw JSON text.
        binding.Baseline = SliderFamilyCanvasControl.FromObject(source).ReadValue().GetRawText();
        view.CreateAttributes(); return view;
    }
    /// <summary>Synchronise recognised twins, or restore one source from its settled pending extraction.</summary>
    internal static void Reconcile(GH_Document document, bool sourceWins = false, IReadOnlyDictionary<string, SliderFamilyEntry>? pending = null, bool validateOnly = false) =>
        Reconcile(document.Objects.ToArray(), sourceWins, pending, validateOnly);
    /// <summary>Validate/synchronise one immutable object image; no unrelated live-document discovery.</summary>
    internal static void Reconcile(IReadOnlyList<IGH_DocumentObject> objects, bool sourceWins = false, IReadOnlyDictionary<string, SliderFamilyEntry>? pending = null, bool validateOnly = false)
    {
        var views = objects.OfType<ILinkedControlView>().ToArray();
        if (views.Length == 0) return;
        // Resource bound before JSON patching.
        if (views.Length > 1024) throw new SliderFamilyException("TWIN_LIMIT: more than 1024 views.");
        // ToDictionary throws on duplicate instance guids, which stops reconciliation of an
        // ambiguous image.
        var byId = objects.ToDictionary(o => o.InstanceGuid);
        var prepared = new List<(SliderFamilyCanvasControl Source, SliderFamilyCanvasControl[] Siblings, ILinkedControlView[] ViewObjects, System.Text.Json.JsonElement Value)>();
        foreach (var group in views.GroupBy(view => view.Link.Source))
        {
            // A missing source leaves sourceItem null; Supported(null) is false, so the check
            // below throws.
            byId.TryGetValue(group.Key, out var sourceItem);
            if (sourceItem is IGH_ActiveObject { Locked: true } || !Supported(sourceItem))
                throw new SliderFamilyException("TWIN_SOURCE: missing/locked source; restore it or remove its linked views.");
            var source = SliderFamilyCanvasControl.FromObject(sourceItem);
            var siblings = group.ToArray();
            foreach (var sibling in siblings.Cast<IGH_DocumentObject>())
            {
                // Each twin must be an unlocked parameter with no wires, and its Station must
                // resolve to a GH_Component in the same image.
                if (sibling is not IGH_Param { Locked: false } view || view.SourceCount != 0 || view.Recipients.Count != 0 ||
                    !byId.TryGetValue(((ILinkedControlView)sibling).Link.Station, out var station) || station is not GH_Component)
                    throw new SliderFamilyException("TWIN_OWNERSHIP: linked view is locked, wired or has no Station; inspect before synchronization.");
                // Slider limits, precision and type are compared for exact equality.
                if (sourceItem is GH_NumberSlider sourceSlider && sibling is GH_NumberSlider twinSlider &&
                    (sourceSlider.Slider.Minimum != twinSlider.Slider.Minimum || sourceSlider.Slider.Maximum != twinSlider.Slider.Maximum ||
                     sourceSlider.Slider.DecimalPlaces != twinSlider.Slider.DecimalPlaces || sourceSlider.Slider.Type != twinSlider.Slider.Type))
                    throw new SliderFamilyException("TWIN_RANGE: source and twin limits/precision differ; align them before synchronizing.");
                // Lists must have the same ordered (Name, Expression) pairs, and both must have a
                // single selection.
                if (sourceItem is GH_ValueList sourceList && sibling is GH_ValueList twinList &&
                    (!sourceList.ListItems.Select(i => (i.Name, i.Expression)).SequenceEqual(twinList.ListItems.Select(i => (i.Name, i.Expression))) || !SingleList(sourceList) || !SingleList(twinList)))
                    throw new SliderFamilyException("TWIN_OPTIONS: matching single-selection lists required.");
            }
            var paired = siblings.Select(sibling => SliderFamilyCanvasControl.FromObject((IGH_DocumentObject)sibling)).ToArray();
            var sourceValue = source.ReadValue().GetRawText();
            // With sourceWins, the value is the pending entry keyed by the source Id if there is
            // one, else the source's current value. Otherwise LinkedControlPolicy.Resolve gets the
            // source value and each twin's current value with its baseline.
            using var resolved = JsonDocument.Parse(sourceWins ? pending != null && pending.TryGetValue(source.Id, out var settled) ? settled.Value.GetRawText() : sourceValue :
                LinkedControlPolicy.Resolve(sourceValue, paired.Select((p, i) => (p.ReadValue().GetRawText(), siblings[i].Link.Baseline)).ToArray()));
            // Cloned so the element outlives the JsonDocument that the using statement disposes.
            var value = resolved.RootElement.Clone();
            // The value must be acceptable to every twin and to the source before the group is
            // queued.
            foreach (var transfer in paired.Append(source))
                if (!transfer.CanApply(transfer.ToEntry(DateTimeOffset.UtcNow.ToString("O"), value), out var message))
                    throw new SliderFamilyException("TWIN_VALUE: " + message);
            prepared.Add((source, paired, siblings, value));
        }
        // Validate-only callers stop here, after every group has been checked and nothing has been
        // written.
        if (validateOnly) return;
        // Resolve every group first; a rejected source must not leave the document half synchronized.
        foreach (var (source, paired, siblings, value) in prepared)
        {
            source.Apply(value, false);
            foreach (var twin in paired) twin.Apply(value, false);
            // The baseline records the value just written to the family.
            foreach (var twinView in siblings) twinView.Link.Baseline = value.GetRawText();
        }
    }
}
