/*
 * Applies one parsed Canvas plan operation at a time to a live Grasshopper document, and checks
 * workflow-bundle plans before any change is made. ApplyOperation dispatches on the operation name
 * and threads shared state through every call: aliases maps plan refs to the objects they created,
 * reservations lists the occupied Canvas bounds used for collision-free placement, and
 * deferredPlacement holds grouped creations until their group operation places them. Results that
 * later steps need, such as new native components, workflow Stations, control groups and
 * reposition counts, are collected in effects. Because of this, the operations that create and
 * place objects must run before the ones that group, script or wire them.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using DaltaLor.Core;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

internal static partial class GrasshopperCanvasPlanExecutor
{
    /// <summary>
    /// Runs a single plan operation against the document and throws InvalidOperationException for
    /// any scope or refusal. Creation steps register their ref in aliases, which later operations
    /// in the same plan can then resolve. A ref listed in groupedCreationRefs is left unplaced in
    /// deferredPlacement until a group operation consumes it; any other new object is moved clear
    /// of reservations right away and reserved.
    /// </summary>
    private static void ApplyOperation(
        GH_Document document,
        CanvasPlanOperation operation,
        Dictionary<string, IGH_DocumentObject> aliases,
        List<CanvasObjectReservation> reservations,
        ISet<string> groupedCreationRefs,
        HashSet<IGH_DocumentObject> deferredPlacement,
        CanvasExecutionEffects effects,
        Func<IGH_DocumentObject, JsonElement, double?, double?, int?, bool>? setControlValue)
    {
        // Op is compared as an exact string, and any name not handled below reaches the default
        // branch and throws.
        switch (operation.Op) {
            case "set_station_layout": {
                // Only an existing Agent Start V3 can take station layout defaults. Any other
                // resolved type becomes null through the as cast and is rejected.
                DaltaLorAgentStartV3Component? agent = Resolve(document, aliases, operation.Target) as DaltaLorAgentStartV3Component;
                if (agent is null) throw new InvalidOperationException("LAYOUT_SCOPE: defaults target the existing Agent Start only.");
                if (agent.Locked) throw new InvalidOperationException("LAYOUT_SCOPE: Agent Start is locked.");
                agent.SetPresentation(operation.Presentation);
                effects.PresentationChanged = true;
                break;
            }
            case "layout_stations": {
                // Every member is resolved before any layout is done, so one non-Station ref
                // throws before the document is touched.
                DaltaLorStationComponent[] stations = operation.Members.Select(id => Resolve(document, aliases, id) as DaltaLorStationComponent ?? throw new InvalidOperationException("LAYOUT_SCOPE: members must be existing Stations.")).ToArray();
                foreach (DaltaLorStationComponent station in stations) {
                    // A Station that is still solving or that reported an error is rejected. Its
                    // output shape is recorded before layout, and TryAdd keeps the first shape
                    // when a Station is laid out more than once.
                    if (station.Phase != GH_SolutionPhase.Computed || station.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error) throw new InvalidOperationException("LAYOUT_OUTPUT_NOT_READY: use a successfully computed Station, not a pending/failed solve.");
                    effects.RelayoutStations.TryAdd(station, OutputShape(station));
                }
                // When the operation carries no presentation, the document's current layout
                // options are used instead.
                StationModuleLayout.Apply(document, stations, operation.Presentation ?? StationModuleLayout.DocumentOptions(document), false);
                effects.PresentationChanged = true;
                break;
            }
            case "set_preview": {
                IGH_DocumentObject target = Resolve(document, aliases, operation.Target);
                RequireMutableTarget(target);
                if (target is IGH_ActiveObject active && active.Locked) throw new InvalidOperationException("PREVIEW_SCOPE: target is locked.");
                // Containers and Scene Layers components are refused even if they can preview, so
                // their hidden state is never changed here.
                if (target is not IGH_PreviewObject preview || !preview.IsPreviewCapable || StationContainerLayout.IsContainer(target) || target is DaltaLorSceneLayersComponent)
                    throw new InvalidOperationException("PREVIEW_SCOPE: target must be a preview-capable component; hidden references/collectors remain protected.");
                // PreviewHidden is assumed to be set for this op; a null value throws at the Value
                // access.
                preview.Hidden = operation.PreviewHidden!.Value;
                effects.PresentationChanged = true;
                break;
            }
            case "create":
            case "create_native": {
                Guid instanceGuid = Guid.Parse(operation.ComponentGuid!);
                // No form of Agent Start bridge can be created from a plan, neither the original
                // nor the V2 or V3 component.
                if (instanceGuid == AgentStartComponentGuid || instanceGuid == AgentStartV2ComponentGuid || instanceGuid == AgentStartV3ComponentGuid) {
                    throw new InvalidOperationException("Canvas plans may not create another Agent Start bridge.");
                }
                IGH_DocumentObject instance = Instances.ComponentServer.EmitObject(instanceGuid) ?? throw new InvalidOperationException($"Installed Grasshopper component '{instanceGuid:D}' could not be created.");
                // In a progressive step only project controls are allowed, and the check runs
                // before the object is added to the document.
                if (effects.Progressive && !IsSupportedProjectControl(instance)) {
                    throw new InvalidOperationException("WORKFLOW_STEP_SCOPE: native objects in a progressive step must be sliders, toggles, value lists or panels. Other native graphs use the separate atomic path.");
                }
                // When the parser gives an explicit instance ID, it must not already be on the
                // Canvas. Otherwise the emitted object keeps its own new ID.
                Guid? newInstanceId = CanvasPlanParser.ResolveNewNativeInstanceId(operation);
                if (newInstanceId is not null) {
                    if (document.FindObject(newInstanceId.Value, false) is not null)
                        throw new InvalidOperationException($"create_native ref '{operation.Ref}' is already an object on the Canvas.");
                    instance.NewInstanceGuid(newInstanceId.Value);
                }
                instance.CreateAttributes();
                // X and Y must be set for creation ops; a null value throws when the cast unboxes
                // it.
                instance.Attributes.Pivot = new PointF((float)operation.X!, (float)operation.Y!);
                if (!string.IsNullOrWhiteSpace(operation.NickName)) instance.NickName = operation.NickName;
                if (!document.AddObject(instance, false, int.MaxValue)) throw new InvalidOperationException($"Grasshopper refused to add '{instance.Name}'.");
                if (instance is IDaltaLorDeferredCanvasPlacement deferred) effects.DeferredStations.Add(deferred);
                // The |= keeps the flag true once any earlier operation has set it.
                effects.ProjectControlsChanged |= IsSupportedProjectControl(instance);
                // Dictionary.Add throws if the ref was already used earlier in the plan, so
                // creation refs must be unique.
                aliases.Add(operation.Ref, instance);
                if (operation.Op == "create_native" && instance is IGH_Component nativeComponent) {
                    effects.NativeComponents.Add(nativeComponent);
                }
                if (groupedCreationRefs.Contains(operation.Ref)) {
                    deferredPlacement.Add(instance);
                } else if (instance is IDaltaLorPlanCompanionOwner owner) {
                    // Companion owners are placed as one bundle with their companions, and
                    // Distinct drops a companion that is the instance itself. When the bundle is
                    // moved, every member counts as a reposition, so a three-object bundle adds 3.
                    IGH_DocumentObject[] bundle = owner.PlanCompanions(document).Prepend(instance).Distinct().ToArray();
                    if (PlaceBundleWithoutCollision(bundle, reservations, measuredCompanions: true)) effects.AutomaticRepositionCount += bundle.Length;
                    reservations.AddRange(bundle.Select(BuildReservation));
                } else {
                    if (PlaceWithoutCollision(instance, reservations)) effects.AutomaticRepositionCount++;
                    reservations.Add(BuildReservation(instance));
                }
                break;
            }
            case "create_station": {
                // The row Y is worked out from the requested Y together with the bounds of every
                // standard Station already in the document.
                float y = StationPresentationPolicy.NewRowY(
                    (float)operation.Y!,
                    document.Objects
                        .Where(item => item.ComponentGuid == StandardStationComponentGuid)
                        .Select(item => item.Attributes.Bounds)
                        .ToArray());
                IGH_DocumentObject station = Instances.ComponentServer.EmitObject(StandardStationComponentGuid)
                    ?? throw new InvalidOperationException("The installed Geometry Station component could not be created.");
                // Parse throws on a missing or malformed InstanceGuid. The duplicate check runs
                // after the ID is assigned but before the Station is added.
                station.NewInstanceGuid(Guid.Parse(operation.InstanceGuid!));
                if (document.FindObject(station.InstanceGuid, false) is not null) {
                    throw new InvalidOperationException($"Canvas object '{station.InstanceGuid:D}' already exists.");
                }
                station.CreateAttributes();
                station.Attributes.Pivot = new PointF((float)operation.X!, y);
                // With no nickname given, the Station takes the nickname from its parsed Markdown
                // definition.
                station.NickName = string.IsNullOrWhiteSpace(operation.NickName)
                    ? StationParser.Parse(operation.StationMarkdown!).Definition.Nickname
                    : operation.NickName!;
                if (!document.AddObject(station, false, int.MaxValue)) {
                    throw new InvalidOperationException("Grasshopper refused to add the prepared Geometry Station.");
                }
                // When a control zone is active, the Station's left edge is pushed right to at
                // least origin.X + 1334 (1100 + 74 + 160). For example, with origin.X = 0 and a
                // measured left edge of 900, the pivot moves right by 434 and layout is redone.
                if (effects.ControlZoneOrigin is { } origin) {
                    const float sliderInputWidth = 1100f;
                    float minimumMainX = origin.X + sliderInputWidth + 74f + 160f;
                    RectangleF actual = BuildReservation(station).Bounds;
                    if (actual.Left < minimumMainX) {
                        station.Attributes.Pivot = new PointF(
                            station.Attributes.Pivot.X + minimumMainX - actual.Left,
                            station.Attributes.Pivot.Y);
                        station.Attributes.PerformLayout();
                    }
                }
                // Collision placement runs after the control-zone shift, so the final spot
                // respects both rules.
                if (PlaceWithoutCollision(station, reservations)) effects.AutomaticRepositionCount++;
                // The bundle-capability check comes after the Station has been added and placed,
                // so a failure here leaves it on the Canvas.
                if (station is not IDaltaLorWorkflowBundleStation bundleStation) {
                    throw new InvalidOperationException("The installed Geometry Station does not support workflow bundles.");
                }
                effects.WorkflowStations.Add(bundleStation);
                bundleStation.InitializeFromWorkflowBundle(document, operation.StationMarkdown!);
                effects.WorkflowStationObjects.Add(station);
                aliases.Add(operation.Ref, station);
                reservations.Add(BuildReservation(station));
                break;
            }
            case "create_control_group": {
                // Every member must still be waiting in deferredPlacement, which means it was
                // created earlier in this plan with a grouped ref. Existing objects and objects
                // already placed are rejected.
                IGH_DocumentObject[] members = operation.Members.Select(reference => Resolve(document, aliases, reference)).ToArray();
                if (members.Any(member => !deferredPlacement.Contains(member) || !IsSupportedProjectControl(member)))
                    throw new InvalidOperationException("CONTROL_GROUP_SCOPE: only fresh sliders, toggles, value lists or panels can be grouped.");
                effects.ControlGroups.Add((operation, members));
                // Members leave deferredPlacement without a reservation being added here; they are
                // recorded for the control-group step in effects.ControlGroups.
                foreach (IGH_DocumentObject member in members) deferredPlacement.Remove(member);
                break;
            }
            case "create_group": {
                IGH_DocumentObject[] members = operation.Members.Select(reference => Resolve(document, aliases, reference)).ToArray();
                foreach (IGH_DocumentObject member in members) RequireMutableTarget(member);
                // With no nickname the group is named "DaltaLor Group", and its fill is
                // near-opaque white (alpha 235).
                GH_Group group = new GH_Group() {
                    NickName = string.IsNullOrWhiteSpace(operation.NickName) ? "DaltaLor Group" : operation.NickName!,
                    Colour = Color.FromArgb(235, 255, 255, 255)
                };
                // Only members still waiting in deferredPlacement are arranged left to right and
                // moved clear of reservations. Members that were already placed keep their
                // position.
                IGH_DocumentObject[] unplacedMembers = members.Where(deferredPlacement.Contains).ToArray();
                if (unplacedMembers.Length > 0) {
                    effects.AutomaticRepositionCount += ArrangeGroupedDaltaLorMembersLeftToRight(unplacedMembers);
                    // When every member is fresh, they are placed as one bundle; a mix of fresh
                    // and placed members is placed member by member instead.
                    if (unplacedMembers.Length == members.Length ? PlaceBundleWithoutCollision(unplacedMembers, reservations, measuredCompanions: false) : PlaceMembersWithoutCollision(unplacedMembers, reservations))
                        effects.AutomaticRepositionCount += unplacedMembers.Length;
                    foreach (IGH_DocumentObject member in unplacedMembers) {
                        reservations.Add(BuildReservation(member));
                        deferredPlacement.Remove(member);
                    }
                }
                // Membership is stored by instance GUID, so each member must already be in the
                // document.
                foreach (IGH_DocumentObject member in members) group.AddObject(member.InstanceGuid);
                group.CreateAttributes();
                if (!document.AddObject(group, false, int.MaxValue)) throw new InvalidOperationException("Grasshopper refused to add the requested group.");
                aliases.Add(operation.Ref, group);
                break;
            }
            case "create_scribble": {
                // FontSize defaults to 24 when absent. The same normalized text also serves as the
                // nickname when none is given.
                GH_Scribble scribble = new GH_Scribble() {
                    Text = NormalizeScribbleText(operation.Text),
                    Font = new Font(FontFamily.GenericSansSerif, (float)(operation.FontSize ?? 24), FontStyle.Regular)
                };
                scribble.NickName = string.IsNullOrWhiteSpace(operation.NickName)
                    ? NormalizeScribbleText(operation.Text)
                    : operation.NickName!;
                scribble.CreateAttributes();
                scribble.Attributes.Pivot = new PointF((float)operation.X!, (float)operation.Y!);
                if (!document.AddObject(scribble, false, int.MaxValue))
                    throw new InvalidOperationException("Grasshopper refused to add the requested Scribble.");
                aliases.Add(operation.Ref, scribble);
                // A grouped scribble waits for its group like other grouped creations. Otherwise
                // it is placed and reserved at once.
                if (groupedCreationRefs.Contains(operation.Ref)) {
                    deferredPlacement.Add(scribble);
                } else {
                    if (PlaceWithoutCollision(scribble, reservations)) effects.AutomaticRepositionCount++;
                    reservations.Add(BuildReservation(scribble));
                }
                break;
            }
            case "move":
                // A single move is wrapped as a one-item bundle and uses the same path as bundled
                // moves.
                ApplyMoveBundle(document, new[] { operation }, aliases, reservations, effects);
                break;
            case "nickname": {
                IGH_DocumentObject target = Resolve(document, aliases, operation.Target);
                RequireMutableTarget(target);
                target.NickName = operation.NickName!;
                effects.ProjectControlsChanged |= IsSupportedProjectControl(target);
                // Renaming can change an object's size, so its reservation is rebuilt, unless the
                // object is still awaiting grouped placement.
                if (!deferredPlacement.Contains(target)) RefreshReservation(target, reservations);
                break;
            }
            case "set_control_value": {
                IGH_DocumentObject target = Resolve(document, aliases, operation.Target);
                RequireMutableTarget(target);
                // Slider-family values are set only through the host callback, and the plan fails
                // if the host supplied none. The callback's return value feeds the
                // project-controls flag.
                effects.ProjectControlsChanged |= (setControlValue ?? throw new InvalidOperationException("set_control_value is unavailable without the Slider Family host callback."))(target, operation.Value!.Value, operation.Minimum, operation.Maximum, operation.DecimalPlaces);
                break;
            }
            case "set_script_code": {
                // Only aliases are searched here, never the document. The target must be a
                // component recorded in NativeComponents, meaning a create_native step in this
                // plan produced it.
                if (!aliases.TryGetValue(operation.Target, out IGH_DocumentObject? script) || script is not IGH_Component nativeScript || !effects.NativeComponents.Contains(nativeScript))
                    throw new InvalidOperationException("SCRIPT_LAB_SCOPE: script code may target only a native node created earlier in this plan.");
                RequireMutableTarget(script);
                ApplyScriptNodeLabCode(script, operation.ScriptLanguage!, operation.ScriptCode!);
                break;
            }
            case "configure_scene_layers": {
                // The target must be a plan ref that supports channel configuration. Its
                // reservation is refreshed afterwards because the channel count can change its
                // bounds.
                if (string.IsNullOrWhiteSpace(operation.Target) || !aliases.TryGetValue(operation.Target, out IGH_DocumentObject? layers) || layers is not IDaltaLorSceneLayersConfigurable configurable)
                    throw new InvalidOperationException("configure_scene_layers may target only a new Scene Layers ref created earlier in the same plan.");
                configurable.ConfigureChannels(operation.ChannelNames);
                RefreshReservation(layers, reservations);
                break;
            }
            case "connect": {
                IGH_DocumentObject sourceObject = Resolve(document, aliases, operation.Source);
                IGH_DocumentObject targetObject = Resolve(document, aliases, operation.Destination);
                RequireMutableTarget(sourceObject);
                RequireMutableTarget(targetObject);
                // A Station's internal output is replaced by its public container output, so the
                // wire attaches where the Station exposes it.
                IGH_Param source = ResolveOutput(sourceObject, operation);
                source = StationContainerLayout.PublicOutput(document, sourceObject, source, false);
                IGH_Param target = ResolveInput(targetObject, operation);
                // Before wiring, a Station created in this plan drops its own untouched default
                // control on that input.
                RemoveFreshOwnedAutoUiSource(document, targetObject, target, reservations, effects);
                // Existing wires are cleared only when ReplaceExisting is explicitly true. A
                // source already wired is not added a second time.
                if (operation.ReplaceExisting == true) target.RemoveAllSources();
                if (!target.Sources.Contains(source)) target.AddSource(source);
                target.WireDisplay = GH_ParamWireDisplay.faint;
                break;
            }
            case "disconnect": {
                IGH_DocumentObject sourceObject = Resolve(document, aliases, operation.Source);
                IGH_DocumentObject targetObject = Resolve(document, aliases, operation.Destination);
                RequireMutableTarget(sourceObject);
                RequireMutableTarget(targetObject);
                IGH_Param source = ResolveOutput(sourceObject, operation);
                IGH_Param target = ResolveInput(targetObject, operation);
                // A wire that connect moved onto the Station's public output container is the
                // requested wire too; a direct wire from the output itself is taken first.
                if (!target.Sources.Contains(source)) source = StationContainerLayout.PublicOutput(document, sourceObject, source, false);
                // Throws when neither the direct output nor its public container feeds the input.
                if (!target.Sources.Contains(source)) throw new InvalidOperationException("Requested Canvas wire does not exist.");
                target.RemoveSource(source);
                break;
            }
            case "delete": {
                IGH_DocumentObject target = Resolve(document, aliases, operation.Target);
                RequireMutableTarget(target);
                // The flag is recorded before removal. The reservation is dropped after removal so
                // later placements can reuse the space.
                effects.ProjectControlsChanged |= IsSupportedProjectControl(target);
                if (!document.RemoveObject(target, false)) throw new InvalidOperationException($"Grasshopper refused to delete '{target.NickName}'.");
                reservations.RemoveAll(reservation => ReferenceEquals(reservation.Object, target));
                break;
            }
            default:
                throw new InvalidOperationException($"Unsupported Canvas operation '{operation.Op}'.");
        }
    }

    /// <summary>
    /// Does nothing for any schema other than the workflow-bundle v1 string. For bundles it checks
    /// control groups, then every create_station candidate, then the host preflight, all before any
    /// Canvas change.
    /// </summary>
    private static void ValidateWorkflowBundleCandidates(
        GH_Document document, CanvasPlan plan,
        Action<ParsedStation>? preflightWorkflowStation)
    {
        if (!plan.Schema.Equals("daltalor-workflow-bundle/v1", StringComparison.Ordinal)) return;
        ControlGroupPlanPolicy.Validate(plan);
        CanvasPlanOperation[] stations = plan.Operations
            .Where(operation => operation.Op == "create_station")
            .ToArray();
        // A bundle that creates Stations needs the host's compiler callback; a bundle without
        // Stations can go ahead with none.
        if (stations.Length > 0 && preflightWorkflowStation is null) {
            throw new InvalidOperationException(
                "The active host provides no workflow-bundle Station compiler.");
        }
        // Station IDs are compared ignoring case, so "A1" and "a1" count as the same ID.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (CanvasPlanOperation operation in stations) {
            ParsedStation parsed = StationParser.Parse(operation.StationMarkdown!);
            if (!ids.Add(parsed.Definition.StationId)) {
                throw new InvalidOperationException(
                    $"Workflow bundle repeats Station ID '{parsed.Definition.StationId}'.");
            }
            // The save check sits inside the loop, so an unsaved document blocks only bundles that
            // contain Stations.
            if (!document.IsFilePathDefined ||
                string.IsNullOrWhiteSpace(document.FilePath)) {
                throw new InvalidOperationException("A workflow bundle requires a saved Grasshopper document.");
            }
            // A candidate fails when its project folder, derived from the document path and
            // Station ID, already has an owned directory.
            ProjectLayout layout = ProjectLayout.FromDocument(
                document.FilePath, Guid.Parse(parsed.Definition.StationId), null);
            if (StationFolderLifecycle.HasOwnedDirectory(layout)) {
                throw new InvalidOperationException(
                    "Prepared Station ID already owns a project folder. No Canvas mutation was started.");
            }
        }
        WorkflowBundlePreflight.Validate(plan, preflightWorkflowStation);
    }

    /// <summary>
    /// A stable port ID takes priority over the positional index; the index must be present when no
    /// ID is given.
    /// </summary>
    private static IGH_Param ResolveOutput(IGH_DocumentObject sourceObject, CanvasPlanOperation operation)
    {
        if (!string.IsNullOrWhiteSpace(operation.SourcePortId)) return ResolvePortById(sourceObject, operation.SourcePortId!, false);
        return GrasshopperCanvasMirrorCapture.ResolveOutput(sourceObject, operation.SourceOutput!.Value);
    }

    private static IGH_Param ResolveInput(IGH_DocumentObject targetObject, CanvasPlanOperation operation)
    {
        if (!string.IsNullOrWhiteSpace(operation.DestinationPortId)) return ResolvePortById(targetObject, operation.DestinationPortId!, true);
        return GrasshopperCanvasMirrorCapture.ResolveInput(targetObject, operation.DestinationInput!.Value);
    }

    /// <summary>
    /// Matches by stable connection ID over the chosen side's parameters, and only on GH_Component
    /// objects. Zero matches and more than one match both throw, and the message reports how many
    /// were found.
    /// </summary>
    private static IGH_Param ResolvePortById(IGH_DocumentObject documentObject, string parameterId, bool input)
    {
        if (documentObject is not GH_Component component) {
            throw new InvalidOperationException("Stable port IDs are supported only on components.");
        }

        IGH_Param[] matches = (input ? component.Params.Input : component.Params.Output)
            .Where(parameter => ParameterIdentity.MatchesConnectionId(parameter.Description, parameter.InstanceGuid, parameterId))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException(
                $"Component '{documentObject.NickName}' has {matches.Length} {(input ? "input" : "output")} ports with stable ID '{parameterId}'.");
        }
        return matches[0];
    }

    /// <summary>
    /// A Station's one-launch default control is replaceable on a fresh newcomer input.
    /// </summary>
    private static void RemoveFreshOwnedAutoUiSource(
        GH_Document document,
        IGH_DocumentObject targetObject,
        IGH_Param target,
        List<CanvasObjectReservation> reservations,
        CanvasExecutionEffects effects)
    {
        // Applies only to Stations created in this plan, and only when the input has exactly one
        // source.
        if (!effects.WorkflowStationObjects.Contains(targetObject) || target.Sources.Count != 1) return;
        IGH_Param source = target.Sources[0];
        // The source counts as the Station's own default control only if its description begins
        // with the auto-ui prefix for this Station's GUID, it has no inputs of its own, and this
        // input is its only recipient.
        string prefix = $"DaltaLor auto-ui:{targetObject.InstanceGuid:D}:";
        if (!(source.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal) ||
            source.Sources.Count != 0 || source.Recipients.Count != 1) return;
        // The wire and reservation are removed before the object is deleted, so a failed delete
        // still throws with the wire already gone.
        target.RemoveSource(source);
        reservations.RemoveAll(reservation => ReferenceEquals(reservation.Object, source));
        if (!document.RemoveObject(source, false)) {
            throw new InvalidOperationException("Could not remove the fresh Station's replaced default control.");
        }
    }

    /// <summary>
    /// Validates the language and code against policy first, then writes the code into the target
    /// through reflection. C# goes through ScriptSource.ScriptCode, and Python goes through Code.
    /// </summary>
    private static void ApplyScriptNodeLabCode(IGH_DocumentObject target, string language, string code)
    {
        ScriptNodeLabValidationResult validation = ScriptNodeLabPolicy.Validate(language, code);
        if (!validation.IsAllowed) throw new InvalidOperationException(validation.Message);
        // The validated language is checked, not the raw argument; any result other than "csharp"
        // takes the Python branch.
        if (validation.Language == "csharp") {
            if (target.ComponentGuid != CSharpScriptComponentGuid) {
                throw new InvalidOperationException("C# Script Node Lab targets only Rhino 8's built-in C# Script component.");
            }
            PropertyInfo property = target.GetType().GetProperty("ScriptSource")
                ?? throw new InvalidOperationException("The installed C# Script component exposes no ScriptSource contract.");
            // When ScriptSource is null, a new instance of the property's type is created, filled
            // with the code and assigned back.
            object source = property.GetValue(target) ?? Activator.CreateInstance(property.PropertyType)
                ?? throw new InvalidOperationException("The installed C# Script source could not be created.");
            PropertyInfo codeProperty = source.GetType().GetProperty("ScriptCode")
                ?? throw new InvalidOperationException("The installed C# Script source exposes no ScriptCode contract.");
            codeProperty.SetValue(source, code);
            property.SetValue(target, source);
        } else {
            if (target.ComponentGuid != GhPythonScriptComponentGuid) {
                throw new InvalidOperationException("Python Script Node Lab targets only Rhino 8's GhPython Script component.");
            }
            PropertyInfo property = target.GetType().GetProperty("Code")
                ?? throw new InvalidOperationException("The installed GhPython component exposes no Code contract.");
            property.SetValue(target, code);
        }
        // The component is marked expired without recomputing immediately, so the new code runs on
        // a later solve.
        target.ExpireSolution(false);
    }
}
