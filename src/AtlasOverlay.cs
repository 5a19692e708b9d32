/*
 * Stores overlay preferences with their default values, and turns a plotted route into per-leg
 * distances and a progress fraction for each stop. OverlayRoute reads the model's route rows,
 * current system address and next system name. It finds where the player is along the route and
 * works out how far along the journey each row lies. When any leg cannot be measured, every leg is
 * given equal weight.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Linq;

internal class OverlayPreferences
{
 public bool enabled=true,voice=false,reminders=true,departureVoice=true,samplingVoice=true,routeVoice=true,keepVisibleWhenUnfocused=false,arrivalInfo=true,northUp=false;
 public double opacity=.78,zoom=1000;public string goal="balanced";public string order="priority",pinFilter="all";public int materialTarget=20,compactLayoutVersion;
 public Dictionary<string,bool> panels=new Dictionary<string,bool>{{"route",true},{"sample",true},{"targets",true},{"radar",true}};
 public Dictionary<string,bool> alwaysVisible=new Dictionary<string,bool>();
 public string routeStyle="Whole journey bars";public Dictionary<string,OverlayPlacement> positions=new Dictionary<string,OverlayPlacement>();
}
internal class OverlayPlacement{public double x,y,w,h;}
internal sealed class OverlayRoute
{
 internal readonly List<Dictionary<string,object>> rows;
 internal readonly double[] distances,stops;
 internal readonly bool measured;
 internal readonly int current,next;
 internal readonly double total;
 /// <summary>
 /// True only for a one-character star class that is one of the letters listed.
 /// </summary>
 static internal bool Scoopable(string star){return star.Length==1&&"OBAFGKM".Contains(star);}
 internal OverlayRoute(OverlayModel model)
 {
  rows=model.Route;current=rows.FindIndex(r=>OverlayJson.Str(r,"SystemAddress","")==model.Current.address);
  // A named next system is looked up by StarSystem and may give -1; otherwise the next system is
  // the row after the current one.
  next=model.NextSystem.Length>0?rows.FindIndex(r=>OverlayJson.Str(r,"StarSystem","")==model.NextSystem):current>=0&&current+1<rows.Count?current+1:-1;
  distances=new double[rows.Count];stops=new double[rows.Count];measured=rows.Count>1;
  for(int i=1;i<rows.Count;i++){distances[i]=Distance(rows[i-1],rows[i]);if(distances[i]<0)measured=false;}
  double sum=0;for(int i=1;i<rows.Count;i++)sum+=(measured?distances[i]:1);total=measured?sum:0;double acc=0;
  // Legs of 10 and 30 give stops 0, 0.25 and 1. Unmeasured legs give 0, 0.5 and 1. All-zero
  // distances also fall back to even spacing.
  for(int i=1;i<rows.Count;i++){acc+=(measured?distances[i]:1);stops[i]=sum>0?acc/sum:(double)i/(rows.Count-1);}
 }
 /// <summary>
 /// Allows 0.5% tolerance, so with a range of 40 only legs over 40.2 count as boosted.
 /// </summary>
 internal bool Boosted(int i,double range){return measured&&range>0&&i>0 && distances[i]>range*1.005;}
 /// <summary>
 /// Gives the straight-line distance between the StarPos coordinates. Missing, non-three-part,
 /// non-numeric or non-finite positions give -1.
 /// </summary>
 internal static double Distance(Dictionary<string,object> a,Dictionary<string,object> b)
 {
  IList p=OverlayJson.Get(a,"StarPos") as IList,q=OverlayJson.Get(b,"StarPos") as IList;
  if(p==null||q==null||p.Count!=3||q.Count!=3)return -1;
  try
  {
   double s=Enumerable.Range(0,3).Sum(i=>{double d=Convert.ToDouble(p[i])-Convert.ToDouble(q[i]);return d*d;});
   if(Double.IsNaN(s)||Double.IsInfinity(s)){return -1;}return Math.Sqrt(s);
  }
  catch{return -1;}
 }
}
