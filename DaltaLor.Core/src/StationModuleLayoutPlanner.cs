using System.Drawing; namespace DaltaLor.Core; public static class StationModuleLayoutPlanner{public const float MinimumTop=100,Gap=64,ModuleGap=700,Step=180,StraightHeaderHeight=600,BodyRightShift=200; public static float HeaderReserve(StationControlLayoutMode mode)=>mode==StationControlLayoutMode.MainAndStation?850:StraightHeaderHeight; public static IReadOnlyList<RectangleF> ControlGroups(IReadOnlyList<SizeF> groups){if(groups.Count>64||groups.Any(s=>!float.IsFinite(s.Width)||!float.IsFinite(s.Height)||s.Width<=0||s.Height<=0||s.Width>12000||s.Height>12000))throw new CanvasPlanException("CONTROL_LAYOUT: bounded measured groups required.");var result=new List<RectangleF>();float x=0,y=0,rowWidth=0;foreach(var size in groups){if(y>0&&y+size.Height>720){x+=rowWidth+48;y=0;rowWidth=0;}result.Add(new(x,y,size.Width,size.Height));y+=size.Height+36;rowWidth=Math.Max(rowWidth,size.Width);}return result;}
/// <summary>
/// Keeps each station's rail, controls, title, state, Guide/Code and extra panels inside one
/// bounding rectangle. Zero-height optional sizes mean the part is absent. Row centre Y is pushed
/// down unless preserveRow holds an existing row.
/// </summary>
public static StationModulePlacement Plan(PointF center,SizeF station,SizeF rail,SizeF controls,StationPresentationOptions options,SizeF stateControls=default,SizeF title=default,float sharedHeaderHeight=0,SizeF extraControls=default,bool preserveRow=false){
 options.Validate();
 // A guaranteed vertical budget prevents a Grasshopper-measured title/rail from
 // being measured against one position and committed at another.
 if(!float.IsFinite(center.X)||!float.IsFinite(center.Y)||!float.IsFinite(sharedHeaderHeight)||sharedHeaderHeight<0||sharedHeaderHeight>24000||new[]{station,rail,controls,stateControls,title,extraControls}.Any(size=>!float.IsFinite(size.Width)||!float.IsFinite(size.Height)||size.Width<0||size.Height<0||size.Width>12000||size.Height>12000)||station.Width<=0||station.Height<=0)throw new CanvasPlanException("LAYOUT_BOUNDS: finite bounded measurements required.");
 // The rail is never smaller than the station it wraps, so the rectangles below can all be laid
 // out from the rail.
 rail=new(Math.Max(rail.Width,station.Width),Math.Max(rail.Height,station.Height));
 // Example: rail height 400, controls above at 120, title 50 gives 200+184+82=466, so the centre
 // sits at least at Y 566. A straight flow with a title also reserves the full shared header
 // height.
 bool above=StationControlLayoutPolicy.Above(options.Controls)&&controls.Height>0;float titleGap=options.StationTitle?title.Height:0;float verticalReserve=rail.Height/2+(above?controls.Height+Gap:0)+(titleGap>0?titleGap+32:0);if(options.Flow==StationFlowLayout.Straight&&titleGap>0)verticalReserve=Math.Max(verticalReserve,Math.Max(HeaderReserve(options.Controls),sharedHeaderHeight));if(!preserveRow)center.Y=Math.Max(center.Y,MinimumTop+verticalReserve);
 var stationRect=new RectangleF(center.X-station.Width/2,center.Y-station.Height/2,station.Width,station.Height);
 var railRect=new RectangleF(center.X-rail.Width/2,center.Y-rail.Height/2,rail.Width,rail.Height);
 // FileStart mode never places a controls rectangle, even when the controls were measured.
 RectangleF? c=null;if(controls.Height>0&&options.Controls!=StationControlLayoutMode.FileStart)c=new RectangleF(center.X-controls.Width/2,above?railRect.Top-Gap-controls.Height:railRect.Bottom+Gap,controls.Width,controls.Height);
 RectangleF? titleRect=null;if(titleGap>0)
 {
  float width=Math.Clamp(Math.Max(title.Width,rail.Width),460,1400);
  // The label belongs just above the surrounding Controls/rail.  When the
  // main-match Controls row is wider/higher than the rail, the label must
  // follow that full set, not only the module centre.
  float railTop=above?c!.Value.Top:railRect.Top;
  // A 32-unit gap separates the title from whatever it labels.
  float titleBottom=railTop-32;
  // Straight flow pins the title to the reserved header top, so siblings with different rail
  // heights share one title line.
  if(options.Flow==StationFlowLayout.Straight)titleBottom=center.Y-verticalReserve+titleGap;
  titleRect=new RectangleF(center.X-width/2,titleBottom-titleGap,width,titleGap);
 }
 // Guide and Code are deliberately different widths.  Give both a budget first;
 // switching the station to Main/Straight then uses the exact same rectangles
 // instead of snapping from two arbitrary defaults to one shared width.
 float guideWidth=Math.Clamp(rail.Width*0.55f,340,480),codeWidth=Math.Clamp(rail.Width*1.2f,680,1000);_=options.Guide;_=options.Code;
 RectangleF? guide=null,code=null,stateRect=null;
 if(options.Panels==StationPanelPosition.Below)
 {
  // With both panels, the column starts to the left of centre by the Guide width plus
  // BodyRightShift. With one panel, that panel is centred.
  float preferredX=options.Guide&&options.Code ? center.X-12-guideWidth-BodyRightShift : center.X-(options.Guide?guideWidth:codeWidth)/2;
  float bodyTop=!above&&c!=null?c.Value.Bottom:railRect.Bottom;
  // State controls start below whichever is lower, the rail or the controls under it.
  float stateTop=Math.Max(railRect.Bottom,bodyTop)+40;
  if(stateControls.Height>0)stateRect=new(preferredX,stateTop,Math.Max(stateControls.Width,guideWidth),stateControls.Height);

  float top=Math.Max(bodyTop,stateRect?.Bottom??bodyTop)+40;
  if(options.Guide){guide=new(preferredX,top,guideWidth,options.PanelHeight);preferredX+=guideWidth+24;}
  if(options.Code)code=new(preferredX,top,codeWidth,options.PanelHeight);
  // The title keeps its vertical slot but is aligned to the left edge of the first panel.
  if(titleRect is not null)titleRect=new(guide?.Left??code?.Left??railRect.Left,titleRect.Value.Top,titleRect.Value.Width,titleRect.Value.Height);
 }
 else
 {float top=railRect.Top,left=Math.Max(railRect.Right,c?.Right??railRect.Right)+Gap;
 // In the side layout, Code stacks under Guide with a 24-unit gap, to the right of the rail or
 // controls, whichever ends further right.
 if(options.Guide){guide=new(left,top,guideWidth,options.PanelHeight);top+=options.PanelHeight+24;}if(options.Code){code=new(left,top,codeWidth,options.PanelHeight);}
  // In straight layout the Guide/Code panels can be wider/higher than the rail.
  // Their state controls are anchored to the rail's *left* edge, just below the
  // rail.  This is the deliberately offset “small tab” look rather than a
  // centred control that competes with the docs panel.
  if(stateControls.Height>0)stateRect=new(railRect.Left,railRect.Bottom+40,stateControls.Width,stateControls.Height);
 }
 // Treat the optional title as real module content.  Otherwise a shared title at
 // the top of a main-match row can overlap the sibling’s input Controls.
 var whole=railRect;foreach(var item in new RectangleF?[]{c,stateRect,guide,code,titleRect})if(item is not null)whole=RectangleF.Union(whole,item.Value);
 // Extra controls go below everything else, so they are placed only after the union, and they
 // extend it.
 RectangleF? extra=extraControls.Height>0?new(guide?.Left??railRect.Left,whole.Bottom+40,extraControls.Width,extraControls.Height):null;if(extra is not null)whole=RectangleF.Union(whole,extra.Value);
 return new(stationRect,railRect,c,guide,code,whole,stateRect,titleRect,extra);
}
 /// <summary>
 /// Drops a leading number with its separators, e.g. "03 - Loft" becomes "Loft". A name made only
 /// of digits is kept whole, and a blank name becomes "Station".
 /// </summary>
 public static string DisplayTitle(string name){if(string.IsNullOrWhiteSpace(name))return "Station";var value=name.Trim();int p=0;while(p<value.Length&&char.IsDigit(value[p]))p++;if(p>0){while(p<value.Length&&(char.IsWhiteSpace(value[p])||value[p] is '-' or '.' or '_'))p++;if(p<value.Length)value=value[p..];}return value;}
/// <summary>
/// Only slides right. Each pass jumps past the rightmost obstacle hit, with a 40-unit clearance,
/// plus ModuleGap. The search is bounded to one pass per obstacle and to |x| of one million,
/// otherwise it throws.
/// </summary>
public static PointF FreeOffset(RectangleF module,IReadOnlyList<RectangleF> occupied){if(occupied.Count>10000)throw new CanvasPlanException("LAYOUT_BOUNDS: too many obstacles.");float x=module.Left;for(int safety=0;safety<=occupied.Count;safety++){var candidate=new RectangleF(x,module.Top,module.Width,module.Height);var hit=occupied.Where(block=>RectangleF.Inflate(block,40,40).IntersectsWith(candidate)).ToArray();if(hit.Length==0)return new(x-module.Left,0);x=hit.Max(block=>block.Right)+ModuleGap;if(!float.IsFinite(x)||Math.Abs(x)>1000000)break;}throw new CanvasPlanException("LAYOUT_SPACE: no bounded free placement; preserve old layout.");}
/// <summary>
/// The lane is clamped to 0..100, so each lane drops a further 30 below the lower endpoint plus 80.
/// </summary>
public static PointF Waypoint(PointF source,PointF destination,int lane)=>new(source.X+(destination.X-source.X)*0.4f,Math.Max(source.Y,destination.Y)+80+Math.Clamp(lane,0,100)*30);
}
