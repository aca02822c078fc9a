/*
 * Exports or applies the current values of the number sliders, boolean toggles and value lists
 * wired into a single station component, using that station's sliders file. SolveInstance turns
 * the Export and Apply inputs into rising-edge triggers. Schedule then runs the chosen action in a
 * later document solution, so controls are read or changed outside the current solve. _success,
 * _path and _report persist across solutions and feed the outputs, while _scheduled stops a second
 * action from queueing while one is pending. Control wraps one of the three control kinds and
 * converts between it and a file entry.
 */
using System.Drawing;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DaltaLor.Core;
namespace DaltaLor;

public sealed class DaltaLorStationSlidersComponent : GH_Component {
  private enum Action { Export, Apply }
  private sealed class Control {
    private readonly GH_NumberSlider _slider;
    private readonly GH_BooleanToggle _toggle;
    private readonly GH_ValueList _valueList;
    public string Id { get; }
    /// <summary>
    /// Id is the instance guid in "D" form and is the key that matches file entries to controls on
    /// apply.
    /// </summary>
    private Control(System.Guid id, GH_NumberSlider slider=null, GH_BooleanToggle toggle=null, GH_ValueList valueList=null){ Id=id.ToString("D"); _slider=slider; _toggle=toggle; _valueList=valueList; }
    public static Control For(GH_NumberSlider x)=>new(x.InstanceGuid,x,null,null);
    public static Control For(GH_BooleanToggle x)=>new(x.InstanceGuid,null,x,null);
    public static Control For(GH_ValueList x)=>new(x.InstanceGuid,null,null,x);
    /// <summary>
    /// Name and kind come from whichever wrapped control is set; the value list is the last
    /// fallback, so it is assumed non-null when the other two are null.
    /// </summary>
    public SliderFamilyEntry Entry(string updatedAtUtc)=>new(Id,_slider?.NickName??_toggle?.NickName??_valueList.NickName,_slider is not null?"number_slider":_toggle is not null?"toggle":"value_list",Value(),updatedAtUtc);
    public bool Apply(JsonElement value) {
      // A slider takes only a JSON number that parses as decimal and lies within its minimum and
      // maximum inclusive. An equal current value returns false, so unchanged controls are neither
      // counted nor expired.
      if(_slider is not null&&value.ValueKind==JsonValueKind.Number&&value.TryGetDecimal(out var n)&&n>=_slider.Slider.Minimum&&n<=_slider.Slider.Maximum){ if(_slider.CurrentValue==n) return false; _slider.SetSliderValue(n); _slider.Slider.FixValue(); _slider.ExpireSolution(false); return true; }
      if(_toggle is not null&&value.ValueKind is JsonValueKind.True or JsonValueKind.False){ var requested=value.GetBoolean(); if(_toggle.Value==requested)return false; _toggle.Value=requested; _toggle.ExpireSolution(false); return true; }
      // Of two items with the same expression, the first is selected.
      if(_valueList is not null&&value.ValueKind==JsonValueKind.String){ var item=_valueList.ListItems.FirstOrDefault(i=>i.Expression==value.GetString()); if(item is null)return false; foreach(var i in _valueList.ListItems)i.Selected=ReferenceEquals(i,item); _valueList.ExpireSolution(false); return true; }
      // Mismatched kinds, such as a string entry for a slider, end here and count as unchanged.
      return false;
    }
    /// <summary>
    /// A value list with no selected item exports an empty string.
    /// </summary>
    private JsonElement Value()=>_slider is not null?JsonSerializer.SerializeToElement(_slider.CurrentValue):_toggle is not null?JsonSerializer.SerializeToElement(_toggle.Value):JsonSerializer.SerializeToElement(_valueList.ListItems.FirstOrDefault(i=>i.Selected)?.Expression??string.Empty);
  }
  /// <summary>
  /// _previousExport and _previousApply hold the last input states for edge detection.
  /// </summary>
  private bool _previousExport, _previousApply, _scheduled, _success;
  private string _path = string.Empty;
  private string _report = "Connect one DaltaLor Station, then Export.";
  public DaltaLorStationSlidersComponent() : base("DaltaLor Station Sliders","GL Station Sliders","Station-local Slider Family view for controls directly connected to one DaltaLor Station.","DaltaLor","Core") { }
  public override Guid ComponentGuid => new("2E839C4D-88EF-49B3-B75B-898E143CCD4C");
  protected override Bitmap Icon => DaltaLorIcons.Station;
  public override GH_Exposure Exposure => GH_Exposure.hidden;
  protected override void RegisterInputParams(GH_InputParamManager p) { p.AddGenericParameter("Station","Station","Connect exactly one DaltaLor Station.",GH_ParamAccess.item); p.AddBooleanParameter("Export Current","Export","Export this station's connected controls on the rising edge.",GH_ParamAccess.item,false); p.AddBooleanParameter("Apply File","Apply","Apply this station's sliders.md on the rising edge.",GH_ParamAccess.item,false); }
  protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddBooleanParameter("Success","Success","True when latest action succeeded.",GH_ParamAccess.item); p.AddTextParameter("File","File","Station sliders.md path.",GH_ParamAccess.item); p.AddTextParameter("Report","Report","Latest action report.",GH_ParamAccess.item); p.AddIntegerParameter("Controls","Controls","Connected station controls.",GH_ParamAccess.item); }
  protected override void SolveInstance(IGH_DataAccess d) {
    bool export=false,apply=false; d.GetData(1,ref export); d.GetData(2,ref apply);
    // An action fires only when an input is true now and was false on the previous solve; holding
    // Export true over three solves triggers once.
    bool ex=export&&!_previousExport,ap=apply&&!_previousApply; _previousExport=export;_previousApply=apply;
    var station = GetStation(); var controls=station is null?[]:Controls(station).ToArray();
    // When no layout resolves, the last known path stays on the File output.
    if(station is not null&&TryLayout(station,out var layout))_path=SliderFamilyStore.BuildStationFilePath(layout);
    // When both edges arrive in one solve, neither action is scheduled.
    if(ex&&ap) Fail("Export and Apply cannot run in the same solution."); else if(ex||ap)Schedule(ex?Action.Export:Action.Apply,station);
    d.SetData(0,_success);d.SetData(1,_path);d.SetData(2,_report);d.SetData(3,controls.Length);Message=_scheduled?"Action scheduled":$"{controls.Length} controls";
  }
  private void Schedule(Action action,DaltaLorStationComponent station) {
    // Checks here give immediate feedback; the callback resolves the layout again because the
    // document can change before it runs.
    if(_scheduled)return; if(station is null){Fail("Connect exactly one DaltaLor Station to Station.");return;} if(!TryLayout(station,out _)){Fail("Save the Grasshopper document and initialize the station first.");return;} _scheduled=true;
    // _scheduled is cleared first so a failing action still lets the next edge schedule another.
    // The final ExpireSolution re-runs SolveInstance to publish the new report.
    OnPingDocument().ScheduleSolution(1,_=>{ _scheduled=false; try{
      if(!TryLayout(station,out var layout))throw new InvalidOperationException("Station layout unavailable."); var path=SliderFamilyStore.BuildStationFilePath(layout); var controls=Controls(station).ToArray(); var now=DateTimeOffset.UtcNow.ToString("O");
      // Export stamps the file and each entry with one timestamp. Apply keys file entries by
      // ControlId case-insensitively; duplicate ids in the file make ToDictionary throw, which
      // lands in the catch as a failure.
      if(action==Action.Export){SliderFamilyStore.Save(path,new(){Scope="station",UpdatedAtUtc=now,Entries=controls.Select(x=>x.Entry(now)).ToArray()}); _report=$"Exported {controls.Length} control(s) for station '{station.NickName}'.";}
      else{var entries=SliderFamilyStore.Load(path).Entries.ToDictionary(x=>x.ControlId,StringComparer.OrdinalIgnoreCase); var changed=controls.Count(x=>entries.TryGetValue(x.Id,out var entry)&&x.Apply(entry.Value)); _report=$"Applied {changed} station control value(s).";}
      // Reached only when the action completed without an exception.
      _path=path;_success=true;
    }catch(Exception ex){Fail("Station Sliders action failed: "+ex.Message);} ExpireSolution(false); });
  }
  /// <summary>
  /// Resolves each source wire to its top-level object and keeps station components; with none
  /// connected the result is null.
  /// </summary>
  private DaltaLorStationComponent GetStation()=>Params.Input[0].Sources.Select(x=>x.Attributes?.GetTopLevel?.DocObject).OfType<DaltaLorStationComponent>().SingleOrDefault();
  /// <summary>
  /// Follows every station input's sources through ThroughContainer, keeps only sliders, toggles
  /// and value lists, and drops repeats by Id so a control wired to several inputs appears once.
  /// </summary>
  private static IEnumerable<Control> Controls(DaltaLorStationComponent s)=>s.Params.Input.SelectMany(p=>p.Sources).Select(DaltaLorStationComponent.ThroughContainer).Select(x=>x.Attributes?.GetTopLevel?.DocObject).Select(o=>o is GH_NumberSlider a?Control.For(a):o is GH_BooleanToggle b?Control.For(b):o is GH_ValueList c?Control.For(c):null).OfType<Control>().DistinctBy(x=>x.Id);
  /// <summary>
  /// An unsaved document has no file path to derive the layout from, so this returns false. On
  /// success it also calls DaltaLorProjectBootstrap.Ensure for the resolved layout on every call.
  /// </summary>
  private static bool TryLayout(DaltaLorStationComponent s,out ProjectLayout l){l=null;var d=s.OnPingDocument();if(d is null||!d.IsFilePathDefined)return false;l=StationFolderLifecycle.ResolveActiveLayout(ProjectLayout.FromDocument(d.FilePath,s.InstanceGuid,s.NickName));DaltaLorProjectBootstrap.Ensure(l);return true;}
  /// <summary>
  /// Besides the report, the error shows as a runtime message on the component.
  /// </summary>
  private void Fail(string x){_success=false;_report=x;AddRuntimeMessage(GH_RuntimeMessageLevel.Error,x);}
}
