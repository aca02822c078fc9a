/*
 * Serves as the entry point for a DaltaLor project in Grasshopper: it outputs start instructions
 * and, once the document can be resolved to a project layout, an agent start prompt. When it is
 * added to a document, a scheduled callback builds companion UI. That UI is a button wired to the
 * Generate input plus two grouped guide panels, or two plain output panels when ModernStartUi is
 * off. Every companion object carries a description prefix containing this instance's GUID, so
 * RemovedFromDocument can find and delete it. SolveInstance creates three coordinators on first
 * need and reconfigures them on each run from the current settings snapshot, while ApplySettings
 * and the context menu reconfigure them between solves. Station presentation defaults are saved in
 * Write/Read and changed by building, re-parsing and executing a one-operation canvas plan.
 */
using System;
using System.Collections.Generic; using System.Drawing; using System.Linq;
using Grasshopper; using Grasshopper.Kernel; using Grasshopper.Kernel.Special; using Grasshopper.Kernel.Parameters; using Grasshopper.Kernel.Types;
using DaltaLor.Core;
namespace DaltaLor;
public sealed class DaltaLorAgentStartV3Component : Grasshopper.Kernel.GH_Component, IDaltaLorAttachedLayoutProfile, IDaltaLorCanvasIntegrationOwner, IStationContainerPreference, IStationControlLayoutPreference
{
    /// <summary>
    /// Followed by the instance GUID and a colon, this forms the prefix for every companion
    /// object's Description; the customization check and RemoveCompanionUi both match it with
    /// ordinal StartsWith.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor agent-start-v3-ui:";
    private const float PanelWidth = 680f;
    /// <summary>
    /// Base message under the component; when a canvas integration status exists it is appended on
    /// a second line.
    /// </summary>
    private const string StableCanvasMessage = "1 | Copy Agent Start Prompt";
    /// <summary>
    /// The three coordinators are created on the first successful solve and disposed and nulled in
    /// RemovedFromDocument, so a re-added component builds fresh ones.
    /// </summary>
    private DaltaLorCanvasIntegrationCoordinator? _canvasIntegration;
    private SliderFamilyMirrorCoordinator? _sliderMirror;
    private DaltaLorAgentOperationCoordinator? _operations;
    /// <summary>
    /// Last status reported by canvas integration; SolveInstance re-appends it, so a later solve
    /// keeps the status visible instead of resetting to the base message.
    /// </summary>
    private string? _canvasIntegrationStatus;
    /// <summary>
    /// Builds the modern companion UI at most once per instance, then leaves it alone.
    /// </summary>
    internal void EnsureModernStartUi(GH_Document document)
    {
        string prefix = $"{MarkerPrefix}{InstanceGuid:D}:";
        // The user already customized this definition; never add unexpected panels.
        if (document.Objects.Any(o => o.Description.StartsWith(prefix, StringComparison.Ordinal)) || Params.Output.Any(o=>o.Recipients.Count>0)) return;
        // Layout must be current before Bounds is read, or the positions below would use stale
        // sizes.
        Attributes.PerformLayout();
        // Panels sit 170 units right of the component. If the component's vertical centre is 500,
        // modulesTop is 185: the first panel spans 185–425 (height 240) and the second starts at
        // 520 (185+335). That leaves 95 units between them for the second panel's title, which is
        // placed 55 above its panel.
        float x = Attributes.Bounds.Right + 170f;float rowTop = Attributes.Bounds.Top + Attributes.Bounds.Height / 2f,modulesTop=rowTop-315f;
        GH_ButtonObject button = new() { Name = "Generate Agent Start Prompt", NickName = "Generate Agent Start Prompt", Description = prefix + "generate" };
        // Starts the button 340 units left of the component's left edge at the component's pivot
        // height; a layout pass then gives its real bounds.
        button.CreateAttributes();button.Attributes.Pivot=new(Attributes.Bounds.Left - 340f, Attributes.Pivot.Y);button.Attributes.PerformLayout();
        // Moves the pivot by the gap between rowTop and the button's own centre so both centres
        // line up; ExpireLayout plus PerformLayout recompute the bounds after the move.
        button.Attributes.Pivot = new(button.Attributes.Pivot.X, button.Attributes.Pivot.Y + rowTop - (button.Attributes.Bounds.Top + button.Attributes.Bounds.Height / 2f));button.Attributes.ExpireLayout();button.Attributes.PerformLayout();
        // Wiring the button into input 0 is what makes a click set Generate to true.
        document.AddObject(button, false, int.MaxValue);Params.Input[0].AddSource(button);Params.Input[0].WireDisplay=GH_ParamWireDisplay.faint;
        AddTextPanel(document, prefix, x, 0, "How to Start", "Save · Generate · Copy", modulesTop, 240f);
        AddTextPanel(document, prefix, x, 1, "Agent Start Prompt", "Copy this to your external AI agent", modulesTop + 335f, 350f);
        // Layout is recomputed after wiring and adding panels, because the component's bounds can
        // differ from the first measurement.
        GlobalPreviewOpacity.Ensure(document);Attributes.PerformLayout();button.Attributes.PerformLayout();
        float realignTo=Attributes.Bounds.Top+Attributes.Bounds.Height/2f;
        // Second alignment pass against the refreshed component centre, using the same offset
        // arithmetic as the first.
        button.Attributes.Pivot=new(button.Attributes.Pivot.X,button.Attributes.Pivot.Y+realignTo-(button.Attributes.Bounds.Top+button.Attributes.Bounds.Height/2f));button.Attributes.ExpireLayout();button.Attributes.PerformLayout();
    }
    /// <summary>
    /// The interface members below forward to Presentation, so layout consumers always read the
    /// current options rather than separate stored flags.
    /// </summary>
    internal bool UseStationContainers=>Presentation.Containers;
    bool IStationContainerPreference.UseStationContainers =>UseStationContainers;
    internal StationControlLayoutMode InputSliderLayout=>Presentation.Controls;
    StationControlLayoutMode IStationControlLayoutPreference.InputSliderLayout => InputSliderLayout;
    /// <summary>
    /// New instances start with the modern UI; Read overrides this for loaded files.
    /// </summary>
    internal bool ModernStartUi{get;private set;}=true;
    /// <summary>
    /// Settings stay at Default until AddedToDocument loads the document's snapshot from the
    /// registry.
    /// </summary>
    private DaltaLorAgentSettingsSnapshot _settings = DaltaLorAgentSettingsSnapshot.Default;internal StationPresentationOptions Presentation{get;private set;}=StationPresentationOptions.Default;
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // The legacy keys are written alongside the serialized options, derived from them, so a
        // reader that only knows UseStationContainers and InputSliderLayout still gets those two
        // values.
        writer.SetBoolean("ModernStartUi238", ModernStartUi);
        writer.SetString("StationPresentationV1",Presentation.Serialize());
        writer.SetBoolean("UseStationContainers",UseStationContainers);writer.SetInt32("InputSliderLayout",(int)InputSliderLayout);
        return base.Write(writer);
    }
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // A missing key yields false, so files saved without it keep the older output-panel UI
        // instead of gaining new panels.
        ModernStartUi=reader.ItemExists("ModernStartUi238")&&reader.GetBoolean("ModernStartUi238");
        bool legacyContainers=reader.ItemExists("UseStationContainers")&&reader.GetBoolean("UseStationContainers");
        // A missing slider layout is passed as null, leaving the fallback choice to
        // FromSavedValue.
        StationControlLayoutMode legacyControls=StationControlLayoutPolicy.FromSavedValue(reader.ItemExists("InputSliderLayout")?reader.GetInt32("InputSliderLayout"):null);
        // The serialized options win whenever present; the legacy flags only seed options for
        // files that lack them.
        Presentation=reader.ItemExists("StationPresentationV1")?StationPresentationOptions.Parse(reader.GetString("StationPresentationV1")):StationPresentationOptions.Legacy(legacyContainers,legacyControls);
        return base.Read(reader);
    }
    public DaltaLorAgentStartV3Component():base("Agent Start","Agent Start","Start here: project prompt and safe agent context. Right-click for Station layout defaults and explicit existing-module layout. DaltaLor Settings controls context.","DaltaLor","1 Start"){}
    /// <summary>
    /// The GUID identifies this component type in saved files; changing it would stop existing
    /// files from resolving the component.
    /// </summary>
    public override Guid ComponentGuid=>new("5D62313B-C7D4-45DA-A8EC-61C6B958F6EA");protected override System.Drawing.Bitmap Icon=>DaltaLorIcons.AgentStart;public override GH_Exposure Exposure=>GH_Exposure.primary;
    /// <summary>
    /// Attached-layout profile values: defaults are not width-normalized and sit 70 units away,
    /// while output panels are width-normalized and sit 90 units away; both are vertically centred.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap=>70f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths=>false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically=>true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap=>90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths=>true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically=>true;
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        _settings=DaltaLorAgentSettingsRegistry.Get(document);
        // Objects are added inside the scheduled callback rather than directly here, because
        // Grasshopper only accepts document changes outside a running solution.
        document.ScheduleSolution(1, scheduled =>
        {
            if(ModernStartUi)EnsureModernStartUi(scheduled);
            else {
                // The legacy path attaches one plain panel per output, then asks the shared layout
                // helper to arrange them.
                EnsureOutputPanel(scheduled, 0, "Agent Start Here Info", 200f);
                EnsureOutputPanel(scheduled, 1, "Agent Start Prompt", 180f);
                DaltaLorCanvasLayout.ScheduleAttachedOutputPanelsLayout(this, scheduled);
            }
            // Expiring without recompute marks this component for the scheduled solution, so the
            // newly wired objects receive data in the same pass.
            ExpireSolution(false);
        });
    }
    public override void RemovedFromDocument(GH_Document document)
    {
        // Disposal comes before companion removal; nulling lets SolveInstance recreate
        // coordinators if the component returns to a document.
        _canvasIntegration?.Dispose();_sliderMirror?.Dispose();_operations?.Dispose();_canvasIntegration = null;_sliderMirror = null;_operations = null;
        RemoveCompanionUi(document);
        base.RemovedFromDocument(document);
    }
    /// <summary>
    /// The input is optional with a default of false, so an unwired component still solves without
    /// forcing a refresh.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p){p.AddBooleanParameter("Generate Agent Start Prompt","Generate","Click after saving to refresh the project start prompt.",GH_ParamAccess.item,false);p[0].Optional=true;}
    /// <summary>
    /// Output index 0 carries instructions and index 1 the prompt; EnsureOutputPanel, AddTextPanel
    /// and SolveInstance all rely on this order.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddTextParameter("Agent Start Here Info","Agent Start Here Info","Short human start instructions.",GH_ParamAccess.item);p.AddTextParameter("Agent Start Prompt","Agent Start Prompt","Prompt containing the exact DaltaLor project root.",GH_ParamAccess.item);} 
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Output 0 is set before the layout check, so instructions appear even when no project
        // layout can be resolved.
        bool generate=false;da.GetData(0,ref generate);da.SetData(0,ModernStartUi?DaltaLorGuidance.QuickStartInstructions():DaltaLorGuidance.AgentStartInstructions());var doc=OnPingDocument();
        // Without a layout, only the save hint is output; the coordinators are neither created nor
        // reconfigured.
        if(!SliderFamilyCanvasService.TryGetLayout(doc,out var layout)){ da.SetData(1,"Save the Grasshopper File. Then click Generate Agent Start Prompt.");Message="1 | Save document first";return;}
        // The project is bootstrapped and render-return sources are published before any
        // coordinator is configured. Each coordinator is created once via ??= and reconfigured on
        // every solve; generate is passed as the force flag, so a button click forces a refresh.
        try{DaltaLorProjectBootstrap.Ensure(layout);RenderReturnSourceRegistry.Publish(doc, layout);_canvasIntegration ??= new DaltaLorCanvasIntegrationCoordinator(this);
            _canvasIntegration.Configure(doc, layout, _settings.CanvasScope, _settings.ContextMode, generate);
            _sliderMirror ??= new SliderFamilyMirrorCoordinator(this);
            _sliderMirror.Configure(doc, layout, _settings.ParameterScope);
            _operations ??= new DaltaLorAgentOperationCoordinator(this);
            _operations.Configure(doc, layout);
            // Success keeps any stored integration status visible beneath the stable message.
            da.SetData(1,AgentStartPromptBuilder.Build(layout));Message=string.IsNullOrWhiteSpace(_canvasIntegrationStatus)?StableCanvasMessage:StableCanvasMessage+"\n"+_canvasIntegrationStatus;}
        catch(Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or SliderFamilyException){string error="Agent Start unavailable: "+ex.Message;da.SetData(1,error);AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error,error);Message="1 | Start unavailable";}
    }
    /// <summary>
    /// Unlike SolveInstance, this never creates coordinators. Settings applied before the first
    /// successful solve are only stored and take effect when SolveInstance configures the
    /// coordinators from _settings. The operations coordinator is not reconfigured here.
    /// </summary>
    internal void ApplySettings(DaltaLorAgentSettingsSnapshot settings, bool forceRefresh)
    {
        _settings = settings;
        var document = OnPingDocument();
        if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout)) return;
        _canvasIntegration?.Configure(document, layout, settings.CanvasScope, settings.ContextMode, forceRefresh);
        _sliderMirror?.Configure(document, layout, settings.ParameterScope);
        // A forced refresh additionally asks for a mirror refresh and an immediate slider
        // reconciliation.
        if(forceRefresh){_canvasIntegration?.RequestMirrorRefresh();_sliderMirror?.ReconcileNow();}
    }
    public void ReportCanvasIntegrationStatus(string status)
    {
        // Clearing runtime messages first removes an earlier error set by
        // ReportCanvasIntegrationError once a normal status arrives.
        ClearRuntimeMessages();_canvasIntegrationStatus = status;
        // Layout is expired because a two-line message changes the component's size; the canvas is
        // redrawn without re-solving.
        Message = StableCanvasMessage + "\n" + status;Attributes?.ExpireLayout();Instances.RedrawCanvas();
    }
    public void ReportCanvasIntegrationError(string error)
    {
        // Storing the repair text as the status makes the next successful solve still show it on
        // the message's second line.
        ClearRuntimeMessages();AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error,error);_canvasIntegrationStatus="Bundle needs repair";Message="1 | Bundle needs repair";
        Attributes?.ExpireLayout();Instances.RedrawCanvas();
    }
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);GH_DocumentObject.Menu_AppendSeparator(menu);
        // Reuses the current snapshot with forceRefresh true, so only the refresh behaviour
        // differs from a settings change.
        var refreshContext=new System.Windows.Forms.ToolStripMenuItem("Update Agent Context now");refreshContext.Click += (_, _) => ApplySettings(_settings, true);menu.Items.Add(refreshContext);
        var processPlan=new System.Windows.Forms.ToolStripMenuItem("Process pending workflow now");processPlan.Click += (_, _) => _canvasIntegration?.RequestPendingPlanProcessing();menu.Items.Add(processPlan);
        var help=new System.Windows.Forms.ToolStripMenuItem("More start help / model choice");help.Click+=(_,_)=>System.Windows.Forms.MessageBox.Show(DaltaLorGuidance.AgentStartInstructions(),"DaltaLor");menu.Items.Add(help);
        // The repair submenu is only added when at least one workflow qualifies.
        AddWorkflowRepairMenu(menu);
        RenderReturnSourceRegistry.AddMenu(menu, this);
        AddPresentationMenu(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }
    /// <summary>
    /// Legacy companion panel for one output; skipped when that output already feeds anything.
    /// </summary>
    private void EnsureOutputPanel(GH_Document document, int outputIndex, string label, float height)
    {
        var target = Params.Output[outputIndex];
        if (target.Recipients.Count > 0) return;
        // The Description ends with the output index, so RemoveCompanionUi matches these panels as
        // well.
        GH_Panel panel = new() { Name = label, NickName = label, Description = $"{MarkerPrefix}{InstanceGuid:D}:{outputIndex}", WireDisplay = GH_ParamWireDisplay.faint };
        panel.CreateAttributes();
        // Pivot comes from the shared helper for output outputIndex of 2, using 90 and 220 as its
        // spacing arguments; the bounds are then fixed at PanelWidth by the requested height.
        panel.Attributes.Pivot = DaltaLorCanvasLayout.BuildOutputPivot(this,outputIndex,2,90f,220f);
        panel.Attributes.Bounds = new System.Drawing.RectangleF(panel.Attributes.Pivot.X, panel.Attributes.Pivot.Y, PanelWidth, height);document.AddObject(panel, false, int.MaxValue);
        panel.AddSource(target);
    }
    private void RemoveCompanionUi(GH_Document document)
    {
        // The matches are copied into an array before removal so the document's object list is not
        // changed while it is enumerated; a null Description counts as empty and never matches.
        string prefix = $"{MarkerPrefix}{InstanceGuid:D}:";foreach (var candidate in document.Objects.Where(candidate => (candidate.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray()) document.RemoveObject(candidate, false);
    }
    /// <summary>
    /// Adds a guide panel, a title scribble and a white group around both; each Description ends in
    /// index, title:index or group:index, so all three are removed with the component.
    /// </summary>
    void AddTextPanel(GH_Document document,string prefix,float x,int index,string title,string subtitle,float top,float height)
    {
        var panel=new DaltaLorStationTextPanel(DaltaLorStationTextKind.Guide,subtitle){Name=Params.Output[index].Name,NickName=title,Description=prefix+index,WireDisplay=GH_ParamWireDisplay.faint};
        panel.CreateAttributes();
        // Panel width is PanelWidth plus 80, so 760 units.
        panel.Attributes.Pivot=new(x,top);panel.Attributes.Bounds=new RectangleF(x,top,PanelWidth+80f,height);document.AddObject(panel,false,int.MaxValue);panel.AddSource(Params.Output[index]);
        var scribble=new GH_Scribble{Text=title,NickName=title,Font=new Font(FontFamily.GenericSansSerif,25f,FontStyle.Bold),Description=prefix+"title:"+index};scribble.CreateAttributes();scribble.Attributes.PerformLayout();
        // The scribble is laid out first to learn its bounds, then shifted so its left edge lands
        // on x and its top 55 units above the panel. For example, with x=1000 and
        // bounds.Left=1003, the pivot moves by −3.
        float desiredTop=top-55f;scribble.Attributes.Pivot=new(scribble.Attributes.Pivot.X+x-scribble.Attributes.Bounds.Left,scribble.Attributes.Pivot.Y+desiredTop-scribble.Attributes.Bounds.Top);scribble.Attributes.ExpireLayout();scribble.Attributes.PerformLayout();document.AddObject(scribble,false,int.MaxValue);
        // The group references both objects by GUID, so it is built after they exist and added
        // last.
        GH_Group group=new(){NickName=string.Empty,Colour=Color.White,Description=prefix+"group:"+index};group.AddObject(scribble.InstanceGuid);group.AddObject(panel.InstanceGuid);group.CreateAttributes();document.AddObject(group,false,int.MaxValue);
    }
    /// <summary>
    /// Presentation is replaced only after Validate returns normally.
    /// </summary>
    internal void SetPresentation(StationPresentationOptions options){options.Validate();Presentation=options;}
    /// <summary>
    /// Each item builds a modified copy of Presentation with a with expression and routes it
    /// through ChangeStationDefaults; check marks reflect Presentation at the moment the menu is
    /// built.
    /// </summary>
    private void AddPresentationMenu(System.Windows.Forms.ToolStripDropDown menu)
    {
        var root=new System.Windows.Forms.ToolStripMenuItem("Station layout — defaults for NEW Stations");menu.Items.Add(root);
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Code reading comments (display only)",null,(_,_)=>ChangeStationDefaults(Presentation with{CodeComments=!Presentation.CodeComments})){Checked=Presentation.CodeComments});
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Hide local value wires (tidier numeric endpoints)",null,(_,_)=>ChangeStationDefaults(Presentation with{HideLocalValueWires=!Presentation.HideLocalValueWires})){Checked=Presentation.HideLocalValueWires});
        root.DropDownItems.Add("Full explanatory layout (default)").Click+=(_,_)=>ChangeStationDefaults(StationPresentationOptions.Default);
        // Compact preset built positionally; the argument order must match the
        // StationPresentationOptions constructor.
        root.DropDownItems.Add("Compact layout").Click+=(_,_)=>ChangeStationDefaults(new(StationControlLayoutMode.AboveStation,default,false,false,true,false,default,640,false,false,true,false));
        var controls=new System.Windows.Forms.ToolStripMenuItem("Input slider groups");
        // The discard arm labels every remaining enum value as "Below Station".
        foreach(StationControlLayoutMode mode in Enum.GetValues<StationControlLayoutMode>())controls.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(mode switch{StationControlLayoutMode.FileStart=>"At file start — separate groups",StationControlLayoutMode.AboveStation=>"Above Station",StationControlLayoutMode.MainAndStation=>"Main controls at start + linked views at Stations",_=>"Below Station"},null,(_,_)=>ChangeStationDefaults(Presentation with{Controls=mode})){Checked=Presentation.Controls==mode});
        root.DropDownItems.Add(controls);
        var panels=new System.Windows.Forms.ToolStripMenuItem("Guide / code panel position");foreach(StationPanelPosition position in Enum.GetValues<StationPanelPosition>())panels.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(position.ToString(),null,(_,_)=>ChangeStationDefaults(Presentation with{Panels=position})){Checked=Presentation.Panels==position});
        root.DropDownItems.Add(panels);
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Show Guide",null,(_,_)=>ChangeStationDefaults(Presentation with{Guide=!Presentation.Guide})){Checked=Presentation.Guide});
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Show running definition / code",null,(_,_)=>ChangeStationDefaults(Presentation with{Code=!Presentation.Code})){Checked=Presentation.Code});
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Formatted DaltaLor Guide / Code views",null,(_,_)=>ChangeStationDefaults(Presentation with{RichPanels=!Presentation.RichPanels})){Checked=Presentation.RichPanels});
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Large Station title",null,(_,_)=>ChangeStationDefaults(Presentation with{StationTitle=!Presentation.StationTitle})){Checked=Presentation.StationTitle});
        // Toggles between heights 1000 and 640; any other stored height switches to 1000.
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Tall panels (1000)",null,(_,_)=>ChangeStationDefaults(Presentation with{PanelHeight=Presentation.PanelHeight==1000?640:1000})){Checked=Presentation.PanelHeight==1000});
        var flow=new System.Windows.Forms.ToolStripMenuItem("Station sequence");
        foreach(StationFlowLayout value in Enum.GetValues<StationFlowLayout>())flow.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(value switch{StationFlowLayout.Straight=>"Straight — default horizontal row",StationFlowLayout.Offset=>"Offset — clearer data-flow wires",_=>"Stepped — descending sequence (legacy)"},null,(_,_)=>ChangeStationDefaults(Presentation with{Flow=value})){Checked=Presentation.Flow==value});
        root.DropDownItems.Add(flow);
        // Turning containers off also turns waypoints off, because !Containers evaluates false
        // when Containers was true; turning containers on keeps the current waypoint setting.
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Named endpoint containers",null,(_,_)=>ChangeStationDefaults(Presentation with{Containers=!Presentation.Containers,Waypoints=!Presentation.Containers&&Presentation.Waypoints})){Checked=Presentation.Containers});
        // Toggling waypoints always forces containers on, so these items never produce waypoints
        // without containers.
        root.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Additional geometry waypoints",null,(_,_)=>ChangeStationDefaults(Presentation with{Waypoints=!Presentation.Waypoints,Containers=true})){Checked=Presentation.Waypoints});
        var existing=new System.Windows.Forms.ToolStripMenuItem("Apply current layout to existing managed Stations…");menu.Items.Add(existing);
        existing.DropDownItems.Add("Selected Stations").Click+=(_,_)=>ApplyPresentationToExistingStations(true);
        // The label's limit of 32 is not enforced in this method; every matching station GUID is
        // passed on.
        existing.DropDownItems.Add("All managed Stations (up to 32)").Click+=(_,_)=>ApplyPresentationToExistingStations(false);
    }
    /// <summary>
    /// Wraps one presentation change in a canvas plan, serializes it and re-parses it with
    /// CanvasPlanParser, so the plan passes through the same parser as other plans before
    /// execution. Non-fatal failures become a warning on the component.
    /// </summary>
    private void RunPresentationMenu(string task,string operation,StationPresentationOptions options,string[]? members)
    {
        var document=OnPingDocument();if(document is null)return;
        try{
            // Only set_station_layout targets this component's GUID; station GUIDs travel in
            // members. The long positional argument list must match CanvasPlanOperation's
            // parameter order.
            var op=new CanvasPlanOperation(operation,null,operation=="set_station_layout"?InstanceGuid.ToString("D"):null,null,null,null,null,null,null,null,null,false,null,null,null,null,members,null,null,null,null,null,null,null,null,null,null,null,options,null);
            // The plan is bound to the hash of the graph captured just now; the boolean flag is
            // true only for layout_stations.
            var plan=new CanvasPlan("daltalor-canvas-plan/v1",Guid.NewGuid().ToString("D"),GrasshopperCanvasMirrorCapture.Capture(document).GraphSha256,task,task,DateTimeOffset.UtcNow.ToString("O"),operation=="layout_stations",false,[op],null);
            // ApplySettings is passed as the executor's callback and also called afterwards, both
            // with a forced refresh.
            plan=CanvasPlanParser.Parse(System.Text.Json.JsonSerializer.Serialize(plan));GrasshopperCanvasPlanExecutor.Execute(document,plan,() => ApplySettings(_settings,true));ApplySettings(_settings,true);Instances.RedrawCanvas();
        }catch(Exception ex) when(ex is not OutOfMemoryException and not StackOverflowException){AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,ex.Message);}
    }
    private void AddWorkflowRepairMenu(System.Windows.Forms.ToolStripDropDown menu)
    {
        var document=OnPingDocument();
        if(document is null || !SliderFamilyCanvasService.TryGetLayout(document,out var layout))return;
        string workflows=System.IO.Path.Combine(layout.RootDirectory,"canvas","workflows");
        if(!System.IO.Directory.Exists(workflows))return;
        var repair=new System.Windows.Forms.ToolStripMenuItem("Approve one workflow repair");
        foreach(string path in System.IO.Directory.EnumerateFiles(workflows,"*.json"))try{
            // Skips workflows with no stored state, any attempt still Started, or a last attempt
            // that is not Rejected; the workflow id is the file name without extension.
            string id=System.IO.Path.GetFileNameWithoutExtension(path);var state=ProgressiveWorkflowStore.Load(layout.RootDirectory,id);if(state is null||state.Attempts.Any(a=>a.State=="Started")||state.Attempts.LastOrDefault() is not{State:"Rejected"}last)continue;
            // A workflow is offered once its repair count has reached 3 plus the number of human
            // grants, or when the last rejected plan already has a grant, so that a grant that
            // went stale can be renewed. With 2 grants, for example, it takes 5 repairs before the
            // item appears.
            var grants=state.HumanRepairGrants??[];if(ProgressiveWorkflowStore.CountRepairs(layout.RootDirectory,state)<3+grants.Count&&!grants.Any(g=>g.AfterPlanId==last.PlanId))continue;
            // On confirmation, one repair is recorded against the last rejected plan id and a
            // fresh canvas capture, then the mirror is refreshed and a status is shown. state and
            // last are captured when the menu is built, and approval failures are shown in a
            // message box.
            var item=new System.Windows.Forms.ToolStripMenuItem($"Step {last.Index}/{state.StepCount} · {id}");item.Click+=(_,_)=>{if(System.Windows.Forms.MessageBox.Show("Einen weiteren Reparaturversuch für diesen unterbrochenen Ablauf freigeben? Fertige Stationen bleiben erhalten. Der Agent muss einen frischen Plan einreichen; hier wird nichts ausgeführt.","DaltaLor – einmalige Wiederaufnahme",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question)!=System.Windows.Forms.DialogResult.Yes)return;try{ProgressiveWorkflowStore.ApproveOneRepair(layout.RootDirectory,id,last.PlanId,GrasshopperCanvasMirrorCapture.Capture(document));_canvasIntegration?.RequestMirrorRefresh();ReportCanvasIntegrationStatus($"One repair approved | Step {last.Index}/{state.StepCount} | ask agent to refresh and continue");}catch(Exception ex) when(ex is CanvasPlanException or System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException){System.Windows.Forms.MessageBox.Show(ex.Message,"DaltaLor – Freigabe nicht erteilt");}};
            repair.DropDownItems.Add(item);
        }catch(Exception ex) when(ex is CanvasPlanException or System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException){}
        if(repair.DropDownItems.Count>0)menu.Items.Add(repair);
    }
    /// <summary>
    /// Defaults for new stations name no member stations.
    /// </summary>
    private void ChangeStationDefaults(StationPresentationOptions value)=>RunPresentationMenu("Change defaults for new Stations","set_station_layout",value,null);
    private void ApplyPresentationToExistingStations(bool selected)
    {
        var document=OnPingDocument();if(document is null)return;
        // With selected false, every DaltaLorStationComponent in the document is included; with
        // true, only those whose attributes are selected. An empty array still runs the plan.
        string[] members=document.Objects.OfType<DaltaLorStationComponent>().Where(station=>!selected||station.Attributes?.Selected==true).Select(station=>station.InstanceGuid.ToString("D")).ToArray()??[];
        RunPresentationMenu(selected?"Apply layout to selected Stations":"Apply layout to all managed Stations","layout_stations",Presentation,members);
    }
}
