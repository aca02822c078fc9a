/*
 * A Grasshopper component that gathers geometry from a variable number of optional tree inputs,
 * each treated as one named channel, and outputs a scene package plus a bilingual guide text.
 * SolveInstance walks the inputs in order, keeps only valid geometry, resolves each input's
 * display style, and falls back to a palette colour chosen by input position. Inputs are added or
 * removed either by the user through the variable-parameter interface or in code through
 * ConfigureChannels, and both paths end in VariableParameterMaintenance. Read marks the instance
 * as loaded from a file, so AddedToDocument creates the guidance panel only for newly placed
 * components.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using GH_IO.Serialization;

namespace DaltaLor;

public sealed class DaltaLorSceneLayersComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorSceneLayersConfigurable, IDaltaLorDeferredCanvasPlacement, IDaltaLorPlanCompanionOwner
{
    /// <summary>
    /// Set in Read before base.Read runs, so AddedToDocument can tell a deserialized component from
    /// a freshly placed one.
    /// </summary>
    bool _restoredFromFile;

    public override bool Read(GH_IReader reader) { _restoredFromFile = true; return base.Read(reader); }

    public DaltaLorSceneLayersComponent() : base("Scene Layers", "Scene Layers", "Collect geometry into dynamically many semantic material/layer channels for one structured Bake.", "DaltaLor", "2 Project") { }
    public override Guid ComponentGuid => new("ACBC2903-9F65-4E0C-9865-0F5E09194AFB");
    protected override Bitmap Icon => DaltaLorIcons.ProjectParameters;
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    public override bool IsPreviewCapable => false;
    public override void DrawViewportMeshes(IGH_PreviewArgs args) { }
    public override void DrawViewportWires(IGH_PreviewArgs args) { }

    void IDaltaLorDeferredCanvasPlacement.ActivateDeferredCanvasPlacement(GH_Document document)
        => DaltaLorCanvasLayout.LayoutAttachedOutputPanels(this, DaltaLorCanvasLayout.CollectOwnedOutputPanels(this));

    /// <summary>
    /// Companions are matched by Description: guidance objects whose description starts with this
    /// instance's GUID, one exact scene-package-output match, and scene inputs whose description
    /// has the GUID followed by a colon.
    /// </summary>
    IEnumerable<IGH_DocumentObject> IDaltaLorPlanCompanionOwner.PlanCompanions(GH_Document document)
        => document.Objects.Where(item => item.Description.StartsWith($"DaltaLor guidance-ui:{InstanceGuid:D}", StringComparison.Ordinal)
            || item.Description == $"DaltaLor scene-package-output:{InstanceGuid:D}"
            || item.Description.StartsWith($"DaltaLor scene-input:{InstanceGuid:D}:", StringComparison.Ordinal));

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        if (_restoredFromFile) return;
        // While a plan mutation is running, the panel is created at once; otherwise creation is
        // deferred to a scheduled solution.
        if (GrasshopperCanvasPlanExecutor.IsPlanMutationActive(document))
        {
            DaltaLorGuidance.EnsurePanel(this, document, 1,
                "DaltaLor Erklärung & Status", 0, 1, 360, 160);
            return;
        }
        document.ScheduleSolution(1, current =>
        {
            // The delayed callback runs only if the component still belongs to the same document,
            // so a component removed in the meantime gets no panel.
            if (!ReferenceEquals(OnPingDocument(), current)) return;
            DaltaLorGuidance.EnsurePanel(this, current, 1,
                "DaltaLor Erklärung & Status", 0, 1, 360, 160);
        });
    }

    protected override void RegisterInputParams(GH_InputParamManager p) => p.AddParameter(CreateGeometryInput(0));
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("Scene", "Scene", "Structured scene package for Structured Bake to Rhino.", GH_ParamAccess.item);
        p.AddTextParameter("Guide", "Guide", "How dynamic inputs map to Rhino layers and materials.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var channels = new List<DaltaLorSceneLayerChannel>();
        for (var i = 0; i < Params.Input.Count; i++)
        {
            var parameter = Params.Input[i];
            // Each valid item is duplicated, so the package holds its own geometry instances
            // rather than the upstream ones.
            var geometry = parameter.VolatileData.AllData(true).OfType<IGH_GeometricGoo>().Where(item => item.IsValid).Select(item => item.DuplicateGeometry()).ToArray();
            // An empty input produces no channel, but i still advances, so default names and
            // palette colours stay tied to input position.
            if (geometry.Length == 0) continue;
            // For example, an input at index 2 with a blank nickname becomes "Geometry 3".
            var name = string.IsNullOrWhiteSpace(parameter.NickName) ? $"Geometry {i + 1}" : parameter.NickName.Trim();
            StationDisplayStyle? display;
            try { display = StationCadPreview.Resolve(parameter); }
            catch (InvalidDataException error) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message); return; }
            channels.Add(new DaltaLorSceneLayerChannel(
                parameter.InstanceGuid,
                name,
                display?.Color ?? Palette[i % Palette.Length],
                geometry,
                display));
        }

        // The package is still emitted, with an empty channel list, so downstream consumers
        // receive a value.
        if (channels.Count == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Connect geometry to at least one scene input.");
        da.SetData(0, new GH_ObjectWrapper(new DaltaLorSceneLayerPackage(InstanceGuid, channels)));
        da.SetData(1, DaltaLorGuidance.Text(
            "Scene Layers sortiert Geometrie für das Baken: pro Eingang eine benannte Material-/Rhino-Layer-Gruppe, z.B. Glas, Beton oder Holz. Eingänge per Rechtsklick benennen und beim Hineinzoomen mit + / − ergänzen. Scene mit Structured Bake to Rhino verbinden und dort Bake Now drücken. Scene Layers allein erzeugt noch keine Rhino-Objekte.",
            "Each input is one named material/layer channel, e.g. Glass, Concrete or Timber. Rename inputs and zoom in for + / −. Connect Scene to Structured Bake to Rhino and press Bake Now there. Scene Layers alone does not create Rhino objects."));
        Message = channels.Count == 1 ? "1 scene layer" : $"{channels.Count} scene layers";
        DaltaLorCanvasLayout.ApplyFaintWireDisplay(this);
    }

    bool IGH_VariableParameterComponent.CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
    /// <summary>
    /// Removal is refused when only one input remains, so the component always keeps at least one
    /// channel.
    /// </summary>
    bool IGH_VariableParameterComponent.CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input && Params.Input.Count > 1;
    IGH_Param? IGH_VariableParameterComponent.CreateParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input ? CreateGeometryInput(index) : null;
    bool IGH_VariableParameterComponent.DestroyParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input && Params.Input.Count > 1;
    /// <summary>
    /// Reapplies the channel settings to every input after inputs change, filling a blank Name with
    /// the positional default and a blank NickName from the Name.
    /// </summary>
    public void VariableParameterMaintenance()
    {
        for (var i = 0; i < Params.Input.Count; i++)
        {
            var parameter = Params.Input[i];
            parameter.Access = GH_ParamAccess.tree;
            parameter.Optional = true;
            parameter.MutableNickName = true;
            parameter.WireDisplay = GH_ParamWireDisplay.faint;
            if (string.IsNullOrWhiteSpace(parameter.Name)) parameter.Name = $"Geometry {i + 1}";
            if (string.IsNullOrWhiteSpace(parameter.NickName)) parameter.NickName = parameter.Name;
            parameter.Description = "One geometry/material channel. Rename this input to its desired Rhino sublayer and material name.";
        }
        foreach (var output in Params.Output) output.WireDisplay = GH_ParamWireDisplay.faint;
    }

    internal void ConfigureChannels(IReadOnlyList<string> channelNames)
    {
        ArgumentNullException.ThrowIfNull(channelNames);
        var names = channelNames.Select(name => name.Trim()).ToArray();
        // Names are trimmed first, so "Glass" and " glass " count as duplicates under the
        // case-insensitive check and cause a throw.
        if (names.Length is < 1 or > 32 || names.Any(string.IsNullOrWhiteSpace)
            || names.Any(name => name.Length > 80)
            || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new InvalidDataException("Scene Layers needs 1 to 32 unique non-empty channel names up to 80 characters.");
        // Reconfiguration is refused if any input has a wire, because removing or renaming inputs
        // would disturb existing connections.
        if (Params.Input.Any(input => input.SourceCount > 0))
            throw new InvalidOperationException("A connected Scene Layers component cannot be reconfigured automatically.");
        // Growth appends at the end and shrinking removes the last input, so the first inputs keep
        // their identity and only their names are overwritten.
        while (Params.Input.Count < names.Length)
        {
            var input = CreateGeometryInput(Params.Input.Count);
            if (!Params.RegisterInputParam(input, Params.Input.Count)) throw new InvalidOperationException("Grasshopper refused to add a Scene Layers input.");
        }
        while (Params.Input.Count > names.Length)
            if (!Params.UnregisterInputParameter(Params.Input[^1], true)) throw new InvalidOperationException("Grasshopper refused to remove a Scene Layers input.");
        for (var i = 0; i < names.Length; i++)
        {
            Params.Input[i].Name = names[i];
            Params.Input[i].NickName = names[i];
        }
        VariableParameterMaintenance();
        // The parameter change is announced before the solution is expired, so the canvas layout
        // matches the new inputs when the component recomputes.
        Params.OnParametersChanged();
        ExpireSolution(false);
    }
    void IDaltaLorSceneLayersConfigurable.ConfigureChannels(IReadOnlyList<string> channelNames) => ConfigureChannels(channelNames);

    static Param_Geometry CreateGeometryInput(int index) => new()
    {
        Name = $"Geometry {index + 1}",
        NickName = $"Geometry {index + 1}",
        Description = "One geometry/material channel. Rename this input to its desired Rhino sublayer and material name.",
        Access = GH_ParamAccess.tree,
        Optional = true,
        MutableNickName = true,
        WireDisplay = GH_ParamWireDisplay.faint
    };

    /// <summary>
    /// Fallback material colours as hex strings, cycled by input index once there are more than
    /// eight inputs.
    /// </summary>
    static readonly string[] Palette = ["#8FB9D4", "#B58A62", "#7FA66B", "#B8B8B8", "#C49A6C", "#6F8A91", "#D2B48C", "#A58CB3"];
}

/// <summary>
/// ChannelId is the source input parameter's InstanceGuid, and Display is null when no display
/// style was resolved for that input.
/// </summary>
internal sealed record DaltaLorSceneLayerChannel(Guid ChannelId, string Name, string MaterialColor, IReadOnlyList<IGH_GeometricGoo> Geometry, StationDisplayStyle? Display = null);

/// <summary>
/// CollectorId is the producing component's InstanceGuid, and Channels lists only the inputs that
/// held valid geometry, in input order.
/// </summary>
internal sealed record DaltaLorSceneLayerPackage(
    Guid CollectorId,
    IReadOnlyList<DaltaLorSceneLayerChannel> Channels);
