/*
 * Bakes Grasshopper geometry into the active Rhino document as one undo record, but only on a
 * rising edge of the Bake Now input. SolveInstance reads the inputs, normalizes layer, material
 * and colour through RhinoBakeContract, and writes a texture request when a prompt is given. On an
 * edge it calls Bake, which converts the geometry, ensures a marked layer and material, deletes
 * this instance's earlier objects if asked, adds the new objects tagged with component and batch
 * ids, and writes a receipt. Companion panels and toggles are created after the component joins a
 * document, and they are found again later by a per-instance marker in their description. After an
 * edge, a scheduled solution resets the marked Bake Now toggle and clears _previousBake, so the
 * next true value counts as a new edge.
 */
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using GrasshopperGeometry = Grasshopper.Kernel.Types.IGH_GeometricGoo;

namespace DaltaLor;

// 🦞🧩 Bake to Rhino: the agent may wire and arm this visible component, but Rhino writes happen only here.
public sealed class DaltaLorBakeToRhinoComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Companion descriptions are this prefix, the instance GUID, a colon and the input index.
    /// RemovedFromDocument and ResetAttachedBakeToggle find companions by this text.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor bake-ui:";
    /// <summary>
    /// A layer carrying this user string with value "1" counts as owned. EnsureLayer throws for an
    /// existing layer that lacks it.
    /// </summary>
    private const string LayerMarker = "DaltaLorBakeLayer";
    /// <summary>
    /// Same ownership rule as the layer marker, applied by EnsureMaterial to an existing material
    /// with the same name.
    /// </summary>
    private const string MaterialMarker = "DaltaLorBakeMaterial";
    /// <summary>
    /// Each baked object stores the instance GUID under this key. Replace Previous deletes by
    /// matching it, so other components' objects are never touched.
    /// </summary>
    private const string ObjectComponentMarker = "DaltaLorBakeComponentId";
    /// <summary>
    /// Groups all objects added by one Bake call under one fresh GUID.
    /// </summary>
    private const string ObjectBatchMarker = "DaltaLorBakeBatchId";
    /// <summary>
    /// Last Bake Now value seen, used only for rising-edge detection.
    /// </summary>
    private bool _previousBake;
    /// <summary>
    /// Prevents queuing a second toggle reset while one is still pending.
    /// </summary>
    private bool _resetScheduled;
    /// <summary>
    /// Persisted through Write and Read. It is true for a new instance but false after loading a
    /// file that lacks the key.
    /// </summary>
    private bool _centerNewInputs = true;
    private string _receiptPath = string.Empty;
    private string _textureRequestPath = string.Empty;
    private string _status = "Configure layer and material, then trigger Bake Now once.";
    /// <summary>
    /// Ids from the most recent bake. The list is cleared at the start of every solve, so the
    /// Object IDs output is empty unless that same solve baked.
    /// </summary>
    private readonly List<Guid> _lastObjectIds = new();

    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => _centerNewInputs;
    /// <summary>
    /// Companions sit 130 units from the inputs when centred and 70 units when not.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => _centerNewInputs ? 130f : 70f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => false;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => false;

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetBoolean("CenteredBakeInputs", _centerNewInputs);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // A missing key reads as false rather than the field's default of true.
        _centerNewInputs = reader.ItemExists("CenteredBakeInputs") && reader.GetBoolean("CenteredBakeInputs");
        return base.Read(reader);
    }

    public DaltaLorBakeToRhinoComponent()
        : base("Bake to Rhino", "Bake to Rhino",
            "Bake connected Grasshopper geometry into controlled DaltaLor Rhino layers with an optional validated local texture.",
            "DaltaLor", "2 Project")
    {
    }

    public override Guid ComponentGuid => new("69AB7872-E4B1-4282-8515-2A4FD4F8C231");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.Bake;
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Companion creation waits for a scheduled solution 1 ms later, when the component is
        // already part of the document.
        document.ScheduleSolution(1, scheduled =>
        {
            EnsureCompanions(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 5, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        // The prefix has no index, so it matches the companion for every input of this instance
        // and no other instance.
        var prefix = MarkerPrefix + InstanceGuid.ToString("D") + ":";
        // ToArray copies the matches first, so removing objects does not change the sequence being
        // enumerated.
        foreach (var item in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray())
        {
            document.RemoveObject(item, false);
        }
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGeometryParameter("Geometry", "Geometry", "Geometry to bake. Lists and data-tree branches are flattened into one Rhino bake batch.", GH_ParamAccess.list);
        p.AddTextParameter("Layer Path", "Layer Path", "Rhino layer/sub-layer path. DaltaLor is always enforced as the root.", GH_ParamAccess.item, "Landscape");
        p.AddTextParameter("Material Name", "Material Name", "Project material name.", GH_ParamAccess.item, "Natural Material");
        p.AddTextParameter("Material Color", "Color", "Fallback material color as #RRGGBB.", GH_ParamAccess.item, "#B8B8B8");
        p.AddTextParameter("Texture Image", "Texture Image", "Optional validated PNG/JPEG already inside this project's rendering/results or rendering/textures folder.", GH_ParamAccess.item, string.Empty);
        p.AddTextParameter("Texture Prompt", "Texture Prompt", "Optional request description. Creates a local request file but never sends an image without separate explicit approval.", GH_ParamAccess.item, string.Empty);
        p.AddBooleanParameter("Replace Previous", "Replace Previous", "Replace only Rhino objects previously baked by this exact component.", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Bake Now", "Bake Now", "Rising edge performs one undoable Rhino bake batch, then the attached toggle resets.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Success", "Success", "True after a completed bake batch.", GH_ParamAccess.item);
        p.AddTextParameter("Baked Object IDs", "Object IDs", "Rhino object GUIDs from the latest batch.", GH_ParamAccess.list);
        p.AddTextParameter("Layer Path", "Layer Path", "Resolved DaltaLor Rhino layer path.", GH_ParamAccess.item);
        p.AddTextParameter("Material", "Material", "Resolved Rhino material name.", GH_ParamAccess.item);
        p.AddTextParameter("Bake Receipt", "Bake Receipt", "Project-local JSON proof of the latest bake.", GH_ParamAccess.item);
        p.AddTextParameter("Explanation & Status", "Guide", "Safe bake workflow, texture request and current state.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These defaults match the registered input defaults and remain in place when GetData
        // finds no value.
        var geometry = new List<GrasshopperGeometry>();
        var layer = "Landscape";
        var materialName = "Natural Material";
        var color = "#B8B8B8";
        var texture = string.Empty;
        var textureRequest = string.Empty;
        var replace = true;
        var bakeNow = false;
        da.GetDataList(0, geometry); da.GetData(1, ref layer); da.GetData(2, ref materialName); da.GetData(3, ref color);
        da.GetData(4, ref texture); da.GetData(5, ref textureRequest); da.GetData(6, ref replace); da.GetData(7, ref bakeNow);
        string resolvedLayer;
        string resolvedMaterial;
        try
        {
            // If any normalization throws, resolvedLayer stays empty. That later stops Bake from
            // being called, while the texture request still runs with an empty material name.
            resolvedLayer = RhinoBakeContract.NormalizeLayerPath(layer);
            resolvedMaterial = RhinoBakeContract.NormalizeMaterialName(materialName);
            color = RhinoBakeContract.NormalizeHexColor(color);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            resolvedLayer = string.Empty;
            resolvedMaterial = string.Empty;
            _status = $"Bake configuration rejected: {ex.Message}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
        }
        // This is true only on a false-to-true change. Holding Bake Now true does not bake again
        // until the input is seen false or the reset clears _previousBake.
        var edge = bakeNow && !_previousBake;
        _previousBake = bakeNow;
        var written = false;
        _lastObjectIds.Clear();
        // Without a document and a project layout derived from it, nothing is written, including
        // the texture request.
        if (OnPingDocument() is not { } document || !SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            _status = "Save the Grasshopper document before baking.";
        }
        else
        {
            // A request file is prepared on every solve that has a non-empty prompt, not only on a
            // bake edge.
            if (!string.IsNullOrWhiteSpace(textureRequest))
            {
                try { _textureRequestPath = RhinoBakeContract.CreateTextureRequest(layout, resolvedMaterial, textureRequest); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    _status = $"Texture request could not be prepared: {ex.Message}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status);
                }
            }
            if (edge)
            {
                // An empty resolvedLayer gives written = false without calling Bake. The toggle is
                // still reset, so one press is consumed either way.
                try { written = resolvedLayer.Length > 0 && Bake(layout, geometry, resolvedLayer, resolvedMaterial, color, texture, replace); }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    _status = $"Bake rejected: {ex.Message}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _status);
                }
                finally { ResetAttachedBakeToggle(document); }
            }
        }
        da.SetData(0, written);
        da.SetDataList(1, _lastObjectIds.Select(id => id.ToString("D")));
        da.SetData(2, resolvedLayer);
        da.SetData(3, resolvedMaterial);
        // The receipt path persists across solves and still shows the last successful bake after a
        // failed or idle solve.
        da.SetData(4, _receiptPath);
        da.SetData(5, BuildGuide());
        // Message shows the object count only when this solve actually baked.
        Message = written ? $"Baked {_lastObjectIds.Count}" : "Bake ready";
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private bool Bake(ProjectLayout layout, IReadOnlyList<GrasshopperGeometry> sourceGeometry, string layerPath, string materialName, string colorHtml, string textureRequested, bool replacePrevious)
    {
        // All validation happens before the undo record opens, so a rejection here leaves the
        // Rhino document unchanged.
        if (sourceGeometry.Count == 0) throw new InvalidDataException("No geometry is connected.");
        // ConvertGeometry throws InvalidDataException for unsupported types, which aborts the
        // whole batch.
        var geometry = sourceGeometry.Select(ConvertGeometry).ToArray();
        if (geometry.Any(item => item is null || !item.IsValid)) throw new InvalidDataException("Every bake item must be valid Rhino geometry.");
        var texture = RhinoBakeContract.PrepareTexture(layout, textureRequested);
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document is available.");
        var color = System.Drawing.ColorTranslator.FromHtml(colorHtml);
        var batchId = Guid.NewGuid();
        // The code treats a serial of 0 as having no open record, both in catch and in finally.
        var undo = doc.BeginUndoRecord("DaltaLor Bake to Rhino");
        var changed = false;
        try
        {
            // The layer and material are ensured first, then linked, so new objects that take
            // their material from the layer get the intended material.
            var layerIndex = EnsureLayer(doc, layerPath, color);
            var materialIndex = EnsureMaterial(doc, materialName, color, texture);
            AssignLayerMaterial(doc, layerIndex, materialIndex);
            if (replacePrevious)
            {
                var componentKey = InstanceGuid.ToString("D");
                // The search covers every object in the document, on any layer, and compares the
                // stored instance GUID without regard to case.
                var existing = doc.Objects.Where(item => item.Attributes.GetUserString(ObjectComponentMarker)?.Equals(componentKey, StringComparison.OrdinalIgnoreCase) == true).Select(item => item.Id).ToArray();
                if (existing.Length > 0) { doc.Objects.Delete(existing, true); changed = true; }
            }
            foreach (var item in geometry)
            {
                // Objects carry no material of their own. They use the material assigned to the
                // layer by AssignLayerMaterial.
                var attributes = new ObjectAttributes
                {
                    LayerIndex = layerIndex,
                    MaterialSource = ObjectMaterialSource.MaterialFromLayer,
                    Name = "DaltaLor " + materialName,
                };
                attributes.SetUserString(ObjectComponentMarker, InstanceGuid.ToString("D"));
                attributes.SetUserString(ObjectBatchMarker, batchId.ToString("D"));
                var id = doc.Objects.Add(item, attributes);
                // Guid.Empty means Rhino refused the item. Throwing sends control to catch, which
                // undoes every object already added in this batch.
                if (id == Guid.Empty) throw new InvalidOperationException("Rhino refused one geometry item.");
                changed = true;
                _lastObjectIds.Add(id);
            }
            doc.Views.Redraw();
            // The receipt is written last. If it fails, the catch block also rolls back the
            // objects that were just added.
            _receiptPath = RhinoBakeContract.WriteReceipt(layout, InstanceGuid, batchId, layerPath, materialName, texture, _lastObjectIds);
            _status = $"Baked {_lastObjectIds.Count} object(s) to {layerPath} with material {materialName}.";
            return true;
        }
        catch
        {
            // The record must be closed before Undo can revert it. Setting undo to 0 stops finally
            // from closing it a second time. When nothing was changed, there is nothing to undo.
            if (undo != 0)
            {
                doc.EndUndoRecord(undo);
                undo = 0;
                if (changed && !doc.Undo()) throw new InvalidOperationException("Bake failed and Rhino could not roll back the partial undo record.");
            }
            // The original exception is rethrown so SolveInstance reports it. If rollback fails, a
            // different InvalidOperationException replaces it.
            throw;
        }
        finally { if (undo != 0) doc.EndUndoRecord(undo); }
    }

    private static GeometryBase ConvertGeometry(GrasshopperGeometry source)
    {
        // Loads any referenced geometry from the active document first. The duplicate keeps the
        // Rhino object separate from the instance Grasshopper holds.
        source.LoadGeometry(RhinoDoc.ActiveDoc);
        var value = source.DuplicateGeometry().ScriptVariable();
        // A Point3d has no GeometryBase form, so it is wrapped in a Point object. Any other value,
        // including null, is rejected.
        return value is GeometryBase geometry ? geometry :
            value is Point3d point ? new Point(point) :
            throw new InvalidDataException($"Unsupported bake geometry type '{value?.GetType().FullName ?? "null"}'.");
    }

    private static int EnsureLayer(RhinoDoc doc, string layerPath, System.Drawing.Color color)
    {
        // -1 is the not-found result. Only that case leads to creating the path with the requested
        // colour.
        var index = doc.Layers.FindByFullPath(layerPath, -1);
        var created = index < 0;
        if (index < 0) index = doc.Layers.AddPath(layerPath, color);
        if (index < 0) throw new InvalidOperationException($"Rhino could not create layer path '{layerPath}'.");
        var layer = doc.Layers[index];
        // A layer created just now is accepted and marked. A pre-existing layer must already carry
        // the marker.
        if (!created && !string.Equals(layer.GetUserString(LayerMarker), "1", StringComparison.Ordinal))
            throw new InvalidOperationException($"Layer '{layerPath}' already exists but is not owned by DaltaLor.");
        // The colour and marker are rewritten on every bake, so a changed Color input also
        // recolours an existing owned layer.
        layer.Color = color;
        layer.SetUserString(LayerMarker, "1");
        if (!doc.Layers.Modify(layer, index, true)) throw new InvalidOperationException($"Rhino could not update layer '{layerPath}'.");
        return index;
    }

    private static int EnsureMaterial(RhinoDoc doc, string materialName, System.Drawing.Color color, RhinoBakePreparedTexture? texture)
    {
        // A found index means the material already exists and must pass the ownership check. A
        // negative index means a new material is added below.
        var index = doc.Materials.Find(materialName, true);
        Material material;
        if (index >= 0)
        {
            material = doc.Materials[index];
            if (!string.Equals(material.GetUserString(MaterialMarker), "1", StringComparison.Ordinal))
                throw new InvalidOperationException($"Material '{materialName}' already exists but is not owned by DaltaLor.");
            // Without a texture the owned material is rebuilt, so no bitmap from an earlier bake
            // stays on it.
            if (texture is null) material = new Material { Name = materialName };
        }
        else
        {
            material = new Material { Name = materialName };
        }
        material.DiffuseColor = color;
        material.SetUserString(MaterialMarker, "1");
        // The hash is cleared to an empty string when no texture is used, so stored state matches
        // the rebuilt material.
        material.SetUserString("DaltaLorTextureSha256", texture?.Sha256 ?? string.Empty);
        if (texture is not null && !material.SetBitmapTexture(texture.TexturePath))
            throw new InvalidOperationException("Rhino rejected the validated bitmap texture.");
        // A new material is added. An existing one is replaced in place at the same index, so
        // layers that already point to it keep that index.
        if (index < 0)
        {
            index = doc.Materials.Add(material);
            if (index < 0) throw new InvalidOperationException($"Rhino could not create material '{materialName}'.");
        }
        else if (!doc.Materials.Modify(material, index, true))
        {
            throw new InvalidOperationException($"Rhino could not update material '{materialName}'.");
        }
        return index;
    }

    private static void AssignLayerMaterial(RhinoDoc doc, int layerIndex, int materialIndex)
    {
        var layer = doc.Layers[layerIndex];
        // This overwrites any material already assigned to the layer with the ensured one.
        layer.RenderMaterialIndex = materialIndex;
        if (!doc.Layers.Modify(layer, layerIndex, true))
            throw new InvalidOperationException("Rhino could not assign the material to the DaltaLor layer.");
    }

    /// <summary>
    /// Input 0, Geometry, gets no companion. Indexes 1 to 7 get defaults equal to their registered
    /// defaults.
    /// </summary>
    private void EnsureCompanions(GH_Document document)
    {
        EnsurePanel(document, 1, "Layer Path", "Landscape");
        EnsurePanel(document, 2, "Material Name", "Natural Material");
        EnsurePanel(document, 3, "Material Color", "#B8B8B8");
        EnsurePanel(document, 4, "Texture Image", string.Empty);
        EnsurePanel(document, 5, "Texture Prompt", string.Empty);
        EnsureToggle(document, 6, "Replace Previous", true);
        EnsureToggle(document, 7, "Bake Now", false);
    }

    private void EnsurePanel(GH_Document document, int inputIndex, string name, string value)
    {
        // Inputs that are already wired, for example in a reloaded document, are left as they are.
        if (Params.Input[inputIndex].SourceCount > 0) return;
        var panel = new GH_Panel { Name = name, NickName = name, Description = Marker(inputIndex) };
        panel.SetUserText(value);
        AddCompanion(document, inputIndex, panel);
    }

    private void EnsureToggle(GH_Document document, int inputIndex, string name, bool value)
    {
        if (Params.Input[inputIndex].SourceCount > 0) return;
        var toggle = new GH_BooleanToggle { Name = name, NickName = name, Description = Marker(inputIndex), Value = value };
        AddCompanion(document, inputIndex, toggle);
    }

    private void AddCompanion(GH_Document document, int inputIndex, IGH_Param source)
    {
        source.CreateAttributes();
        // The companion is added to the document before it is wired, so AddSource connects an
        // object that is already on the canvas.
        document.AddObject(source, false, int.MaxValue);
        Params.Input[inputIndex].AddSource(source);
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void ResetAttachedBakeToggle(GH_Document document)
    {
        if (_resetScheduled) return;
        // Only the toggle marked for input 7 of this instance is reset. A toggle wired in by hand
        // stays true, and a new bake then needs it switched off and on again.
        var toggle = Params.Input[7].Sources.OfType<GH_BooleanToggle>().FirstOrDefault(source => source.Description == Marker(7));
        if (toggle is null) return;
        _resetScheduled = true;
        // The change runs in a later scheduled solution rather than during this solve. Clearing
        // _previousBake there means the next true value always counts as an edge.
        document.ScheduleSolution(1, _ =>
        {
            toggle.Value = false;
            toggle.ExpireSolution(false);
            _previousBake = false;
            _resetScheduled = false;
        });
    }

    /// <summary>
    /// For example, index 7 gives "DaltaLor bake-ui:" followed by the GUID in D format and ":7".
    /// </summary>
    private string Marker(int index) => MarkerPrefix + InstanceGuid.ToString("D") + ":" + index;

    private string BuildGuide()
    {
        // The request path remains from the last prompt that succeeded, even after the prompt is
        // cleared.
        var texture = string.IsNullOrWhiteSpace(_textureRequestPath) ? "No pending AI texture request." : "Optional texture request: " + _textureRequestPath;
        // Passes a German and an English introduction, then appends the current status and the
        // texture line to the returned text.
        return DaltaLorGuidance.Text(
            "Verbinde Geometrie, wähle Layer und Material und löse Bake Now einmal aus. Danach liegen echte Rhino-Objekte auf dem gewählten Layer. Für mehrere benannte Materialien verwende Scene Layers mit Structured Bake to Rhino. ",
            "Connect geometry, choose layer/material, then trigger Bake Now once to create Rhino objects. For multiple named materials use Scene Layers with Structured Bake to Rhino. ")
            + _status + " " + texture + " Bake is a trusted DaltaLor boundary: the agent may configure and connect this component, but it never receives unrestricted Rhino API access. Every batch is one Rhino Undo record and writes a project-local receipt. AI textures require one separate explicit image approval per asset, the fixed openai-codex OAuth provider and the validated local import path; API keys and fallbacks remain prohibited.";
    }
}
