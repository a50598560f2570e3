/*
 * Nested helper types for the dashboard form, in four groups. Plain records hold sources,
 * machines, hit regions, list entries and summary totals. Painting helpers lay out and draw the
 * strip, the cards, the menus, the buttons and a projected model of the house. Window-style
 * overrides keep popup menus off the taskbar and strip those bits from a probe form.
 * TelemetryHasher walks an object graph recursively and streams a tagged byte encoding into
 * SHA-256, giving a hex fingerprint. The cards and the painter read scale, fonts and colours from
 * the owning Dashboard and call back into its paint methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Media;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FenveBex {
internal sealed partial class Dashboard : Form {
 // The grid gap, and WS_EX_TOOLWINDOW, which keeps a window off the taskbar.
 private const int Gap=16,ToolWindow=0x80;
 private sealed class Source {
  /// <summary>
  /// Id starts as a fresh 32-hex-digit GUID. Error starts as "offline", so a new source reports
  /// Enabled false and Status "error" until something clears Error.
  /// </summary>
  internal string Id=Guid.NewGuid().ToString("N"),Name="",Url="",Token="",ColorHex="#b297fa",Error="offline",Pin="";
  internal long ApiMs=-1;
  internal bool Collapsed;internal double Stamp;
  internal List<Machine> Machines=new List<Machine>();
  internal object Flow, Root;
  /// <summary>
  /// How a group reads in the provisioning result: its shown name, whether its last poll answered,
  /// and the connection state word the painel also uses (live, stale or error).
  /// </summary>
  internal string Label{get{return Name;}}
  internal bool Enabled{get{return Error.Length==0;}}
  /// <summary>
  /// Live requires a positive Stamp no more than 150 behind Now and no more than 120 ahead of it.
  /// With Stamp=1000, Now=1100 gives 100 and -100, so the source is live; Now=1200 gives 200, so it
  /// is stale. Any nonempty Error wins over both.
  /// </summary>
  internal string Status{get{return Error.Length>0?"error":Stamp>0&&Now-Stamp<=150&&Stamp-Now<=120?"live":"stale";}}
 }
 /// <summary>
 /// Id reads the "id" entry of Data through S and Get on each access, so it follows later changes
 /// to Data.
 /// </summary>
 private class Machine {public Source Source;public Dictionary<string,object> Data;public int Scroll,ConfigScroll;public List<PointF> History=new List<PointF>();public string Id{get{return S(Get(Data,"id"));}}}
 private sealed partial class Grid {
  internal readonly List<RectangleF> Cells=new List<RectangleF>();
  internal Grid(float width,float height,int count) {
   // Brand is a fixed 132-wide block inset 12 from the top-left. Controls is a 174x30 box
   // right-aligned with a 12 margin and centred vertically.
   Brand=new RectangleF(12,12,132,height-24);
   Controls=new RectangleF(width-12-174,(height-30)/2,174,30);
   // Machines fills the space between Brand and Controls with a Gap on each side, and is clamped
   // at zero width when the window is too narrow. Example at 800x80: Brand ends at 144, Controls
   // starts at 614, so Machines runs from 160 with width 614-16-160=438.
   Machines=new RectangleF(Brand.Right+Gap,12,Math.Max(0,Controls.Left-Gap-(Brand.Right+Gap)),height-24);
   // Gaps are taken out before splitting, and Max(1,count) avoids division by zero when there are
   // no machines. Continuing the example with count 2: (438-16)/2=211, so the cells start at 160
   // and 387.
   float cellWidth=(Machines.Width-Gap*Math.Max(0,count-1))/Math.Max(1,count);
   for(int i=0;i<count;i++)Cells.Add(new RectangleF(Machines.X+i*(cellWidth+Gap),Machines.Y,cellWidth,Machines.Height));
  }
 }
 /// <summary>
 /// The legacy strip: up to four machine cells between the brand block and the window buttons,
 /// each with the machine's name over its group and rings for agents and builds.
 /// </summary>
 private void DrawStrip(Graphics g){var grid=new Grid(LW,LH,Math.Min(4,machines.Count));for(int i=0;i<grid.Cells.Count;i++){Machine m=machines[i];RectangleF cell=grid.Cells[i],name=new RectangleF(cell.X,cell.Y,cell.Width,20),group=new RectangleF(cell.X,cell.Y+20,cell.Width,16);float cx=cell.X+cell.Width/2,cy=cell.Bottom-21;
  // Each cell's name and group rectangles are appended to titleBounds and groupBounds in drawing
  // order. A machine without a Source is labelled HomeName in cyan; otherwise the group's own
  // colour is used.
  CenterLabel(g,S(Get(m.Data,"nome")),bold,ink,name);titleBounds.Add(name);CenterLabel(g,m.Source==null?HomeName:m.Source.Name,small,m.Source==null?cyan:GroupColor(m.Source.ColorHex),group);groupBounds.Add(group);
  // The two rings sit 24 either side of the cell centre, 21 above its bottom. When Current(m) is
  // false, the values are passed through UnknownCapacity before drawing.
  Ring(g,cx-24,cy,Current(m)?Get(m.Data,"agentes"):UnknownCapacity(Get(m.Data,"agentes")),"agent",cyan);Ring(g,cx+24,cy,Current(m)?Get(m.Data,"builds"):UnknownCapacity(Get(m.Data,"builds")),"build",purple);}}
 private class Hit {public RectangleF Bounds;public string Kind;public Machine Machine;public string Id,Text,Action;public object Observation;public Source Source;public SettingHit Setting;}
 private sealed class SettingHit {public string Key;}
 /// <summary>
 /// Point is the centre of Bounds, recomputed on each read.
 /// </summary>
 private class TipHit {public RectangleF Bounds;public string Text;public PointF Point{get{return new PointF(Bounds.X+Bounds.Width/2,Bounds.Y+Bounds.Height/2);}}public string Help{get{return Text;}}}
 private class DesktopDropDown : ToolStripDropDown {
  protected override CreateParams CreateParams {
   get {
    CreateParams p=base.CreateParams;
    // Sets the tool-window bit and clears the 0x40000 extended style bit, so the dropdown does not
    // appear as its own taskbar entry.
    p.ExStyle=(p.ExStyle|ToolWindow)&~0x40000;
    return p;
   }
  }
 }
 private sealed class QuotaDropDown : DesktopDropDown {
  /// <summary>
  /// Sends Escape through the normal dialog-key path, so closing runs the same code a real key
  /// press would.
  /// </summary>
  internal bool EscapeForQA(){return ProcessDialogKey(Keys.Escape);}
 }
 private sealed class QuotaCard : Panel {
  private readonly Dashboard owner;private readonly object account;private readonly float dpi;private readonly int contentHeight;
  internal QuotaCard(Dashboard dashboard,object value,int width,int height) {
   // The scale is captured once, so a later change to the owner's scale does not resize or repaint
   // an existing card at the new factor.
   owner=dashboard;account=value;dpi=owner.scale;
   contentHeight=height;
   DoubleBuffered=true;BackColor=Color.FromArgb(23,32,47);Font=owner.normal;
   // Width and height are logical units; the control's pixel size multiplies them by the scale.
   // Width 300 at scale 1.5 gives 450 pixels.
   Size=new Size((int)(width*dpi),(int)(height*dpi));
   AccessibleName=owner.AccountDetails(value);
  }
  protected override void OnPaint(PaintEventArgs e) {
   base.OnPaint(e);
   // After ScaleTransform, drawing is in logical units. PaintQuota therefore gets Width/dpi back
   // (450/1.5=300), while contentHeight is the unscaled height given to the constructor.
   Graphics gfx=e.Graphics;gfx.ScaleTransform(dpi,dpi);
   gfx.SmoothingMode=SmoothingMode.AntiAlias;gfx.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
   owner.PaintQuota(gfx,account,Width/dpi,contentHeight);
  }
 }
 private sealed class ReadShareSession : IDisposable {
  internal string Endpoint="https://feed.example/machines/v1/feed";internal string ReadToken="";internal string Notice="";internal bool Revealed;internal bool Closed;internal Action Changed;
  internal void Created(string endpoint,string readToken) {
   // Once disposed, a late creation callback is ignored, so a closed session cannot receive a
   // token again.
   if(Closed)return;
   Endpoint=endpoint;ReadToken=readToken;Revealed=false;
   if(Changed!=null)Changed();
  }
  /// <summary>
  /// Clears the token, restores PublicFeed and drops Changed, so no listener is notified after
  /// disposal.
  /// </summary>
  public void Dispose() {Closed=true;ReadToken="";Endpoint=PublicFeed;Revealed=false;Changed=null;}
 }
 private sealed class ReadOnlyReportCard : Panel {
  private readonly Dashboard owner;private readonly string[] lines;private readonly float dpi;
  internal ReadOnlyReportCard(Dashboard dashboard,string[] content,int width) {
   owner=dashboard;lines=content;dpi=owner.scale;
   // The card neither takes focus nor joins the tab order; its text is exposed only through
   // AccessibleName.
   DoubleBuffered=true;TabStop=false;SetStyle(ControlStyles.Selectable,false);
   BackColor=Color.FromArgb(25,35,49);
   AccessibleName=string.Join("\n",lines);
   // Height is measured up front so the panel can be sized before any paint. Each line adds its
   // wrapped height plus 13, and 12 is added at the end. Two 18-high lines give 16+31+31=78, so at
   // scale 1.25 the height is (78+12)*1.25=112.
   float y=16;
   using(Graphics measure=owner.CreateGraphics())
    foreach(string line in lines)y+=measure.MeasureString(line,owner.normal,width-24).Height+13f;
   Size=new Size((int)(width*dpi),(int)((y+12)*dpi));
  }
  protected override void OnPaint(PaintEventArgs e) {
   base.OnPaint(e);
   Graphics gfx=e.Graphics;gfx.ScaleTransform(dpi,dpi);
   // Painting starts at 12, while measuring starts at 16. The 3 extra pixels added to each drawn
   // rectangle stay within the 13-pixel step, so a line is not clipped.
   float width=Width/dpi;float y=12;
   using(SolidBrush ink=new SolidBrush(owner.ink))
    foreach(string line in lines){
     float height=gfx.MeasureString(line,owner.normal,(int)(width-24)).Height;
     gfx.DrawString(line,owner.normal,ink,new RectangleF(12,y,width-24,height+3));
     y+=height+13;
    }
  }
 }
 private sealed class VisualTelemetryValue {
  internal readonly object Value;
  internal VisualTelemetryValue(object value){Value=value;}
 }
 private sealed class TelemetryMember {
  internal string Name;internal PropertyInfo Property;internal FieldInfo Field;
  internal object Read(object value){return Property!=null?Property.GetValue(value,null):Field.GetValue(value);}
 }
 /// <summary>
 /// Encoding tags: 0 marks null or end, 1 marks a string or an entry, 2 a map or object, 3 a
 /// sequence, 4 a primitive. In reference mode every primitive goes through its text form and key
 /// order is always sorted.
 /// </summary>
 private sealed class TelemetryHasher:IDisposable {
  private static readonly byte[] empty=new byte[0];
  private static readonly string[] historyKeys=new string[]{"cpu","gpu","gpu_c","ram","t","vram_total_gb","vram_used_gb"};
  private static readonly string[] extendedHistoryKeys=new string[]{"cpu","cpu_c","disk_read_bps","disk_write_bps","gpu","gpu_c","ram","rede_rx_bps","rede_tx_bps","t","vram_total_gb","vram_used_gb"};
  private static readonly Dictionary<Type,TelemetryMember[]> shapes=new Dictionary<Type,TelemetryMember[]>();
  private readonly HashAlgorithm hash=SHA256.Create();
  private readonly byte[] block=new byte[4096];
  private int used;
  private readonly bool reference;
  private readonly byte[] integerDigits=new byte[20];
  internal TelemetryHasher(bool referenceMode=false){reference=referenceMode;}
  /// <summary>
  /// Passing the buffer as both input and output copies nothing extra; the transform only absorbs
  /// the bytes into the running hash.
  /// </summary>
  private void Flush(){if(used==0)return;hash.TransformBlock(block,0,used,block,0);used=0;}
  private void Byte(byte value){if(used==block.Length)Flush();block[used++]=value;}
  /// <summary>
  /// Writes the 32-bit value little-endian, low byte first.
  /// </summary>
  private void Integer(int value){for(int index=0;index<4;index++)Byte((byte)(value>>(8*index)));}
  /// <summary>
  /// A string is tag 1, its UTF-16 length, then each char as two little-endian bytes. This length
  /// prefix keeps adjacent strings from running together.
  /// </summary>
  private void Text(string value){
   Byte(1);Integer(value.Length);
   foreach(char ch in value){Byte((byte)ch);Byte((byte)(ch>>8));}
  }
  /// <summary>
  /// Fast path for integers. It emits exactly the bytes that tag 4 plus Text would for the
  /// invariant decimal string, without building that string, so fingerprints match reference mode.
  /// </summary>
  private bool WriteIntegerPrimitive(object value){
   ulong magnitude;bool negative=false;long signed;
   if(value is int||value is long||value is short||value is sbyte){
    signed=value is int?(int)value:value is long?(long)value:value is short?(short)value:(sbyte)value;
    // The magnitude is computed as -(signed+1)+1 rather than plain negation.
    negative=signed<0;magnitude=negative?(ulong)(-(signed+1)+1):(ulong)signed;
   } else if(value is uint) {
    magnitude=(uint)value;
   } else if(value is ulong) {
    magnitude=(ulong)value;
   } else if(value is ushort) {
    magnitude=(ushort)value;
   } else if(value is byte) {
    magnitude=(byte)value;
   } else {
    return false;
   }
   int count=0;
   // Digits are collected least significant first; 20 slots cover the longest ulong. For -42 the
   // buffer holds '2','4' and count is 2.
   do{integerDigits[count++]=(byte)('0'+(magnitude%10));magnitude/=10;}while(magnitude>0);
   // The declared length includes the minus sign: -42 writes length 3, then '-',0,'4',0,'2',0,
   // matching the UTF-16 bytes of "-42".
   Byte(4);Byte(1);Integer(count+(negative?1:0));
   if(negative){Byte((byte)'-');Byte(0);}
   // Digits are emitted in reverse of collection order, so the most significant digit comes first.
   for(int index=count-1;index>=0;index--){Byte(integerDigits[index]);Byte(0);}
   return true;
  }
  private string[] OrderedKeys(Dictionary<string,object> map){
   // The shortcut applies only to an exact-comparer map holding exactly the seven history keys.
   // The comparer check matters because under a case-insensitive comparer ContainsKey could match
   // differently spelled keys. historyKeys is already in ordinal order, so the result equals the
   // sorted path.
   if(!reference && map.Count==historyKeys.Length && (ReferenceEquals(map.Comparer,EqualityComparer<string>.Default)||ReferenceEquals(map.Comparer,StringComparer.Ordinal))){
    bool complete=true;foreach(string key in historyKeys)if(!map.ContainsKey(key)){complete=false;break;}
    if(complete)return historyKeys;
   }
   // Sorting by ordinal makes the hash independent of insertion order and of the current culture.
   string[] keys=new string[map.Count];map.Keys.CopyTo(keys,0);
   Array.Sort(keys,StringComparer.Ordinal);
   return keys;
  }
  private string PrimitiveText(object value){
   if(value is bool)return (bool)value?"true":"false";
   // "R" round-trip formatting with the invariant culture keeps distinct doubles distinct and
   // separators stable across locales.
   if(value is double)return ((double)value).ToString("R",CultureInfo.InvariantCulture);
   if(value is float)return ((float)value).ToString("R",CultureInfo.InvariantCulture);
   // These types are given to Program.Json.Serialize for their text; anything else falls to
   // invariant Convert.ToString.
   if(value is char || value is DateTime || value is Guid || value.GetType().IsEnum) return Program.Json.Serialize(value);
   return Convert.ToString(value,CultureInfo.InvariantCulture);
  }
  private static TelemetryMember[] Members(Type type){
   // Reflection results are cached per type under a lock on the shared static cache, so all hasher
   // instances reuse them across threads.
   lock(shapes) {
    TelemetryMember[] cached;
    if(shapes.TryGetValue(type,out cached))return cached;
    List<TelemetryMember> members=new List<TelemetryMember>();
    foreach(FieldInfo field in type.GetFields(BindingFlags.Public|BindingFlags.Instance))
     members.Add(new TelemetryMember {Name=field.Name,Field=field});
    foreach(PropertyInfo property in type.GetProperties(BindingFlags.Public|BindingFlags.Instance))
     if(property.CanRead&&property.GetIndexParameters().Length==0)members.Add(new TelemetryMember {Name=property.Name,Property=property});
    // Fields and properties are merged and ordered by ordinal name, so declaration and reflection
    // order do not affect the hash.
    members.Sort(delegate(TelemetryMember a,TelemetryMember b){return StringComparer.Ordinal.Compare(a.Name,b.Name);});
    cached=members.ToArray();shapes[type]=cached;return cached;
   }
  }
  private void Write(object value,bool exclude,int depth){
   // Deeper than 64 levels throws rather than recursing further, which also stops a reference
   // cycle.
   if(depth>64) throw new InvalidDataException("Telemetry nesting exceeded");
   VisualTelemetryValue visualValue=value as VisualTelemetryValue;
   // Wrapping a value switches exclusion on for everything beneath it; the wrapper itself adds no
   // bytes.
   if(visualValue!=null){Write(visualValue.Value,true,depth+1);return;}
   if(value==null){Byte(0);return;}
   // Strings are handled before the IEnumerable case, otherwise they would be written as sequences
   // of chars.
   string text=value as string;if(text!=null){Text(text);return;}
   Dictionary<string,object> map=value as Dictionary<string,object>;
   if(map!=null){
    Byte(2);foreach(string key in OrderedKeys(map)){
     // Keys listed in NonVisualTelemetry are skipped only while exclusion is on, so a wrapped
     // value hashes only its visual keys.
     if(exclude&&NonVisualTelemetry.Contains(key))continue;
     Byte(1);Text(key);Write(map[key],exclude,depth+1);
    }
    Byte(0);return;
   }
   // Tested before the IEnumerable case, so a HistoryPoint always goes through this branch.
   HistoryPoint point=value as HistoryPoint;
   if(point!=null){
    Dictionary<string,object> materialized=point.MaterializedDictionary;
    // A materialized dictionary is written at the same depth, so the point adds no nesting level.
    if(materialized!=null){Write(materialized,exclude,depth);return;}
    Byte(2);
    // Writes the point's keys in the same ordinal order the dictionary path would use: the 12-key
    // list when Count is 12, otherwise the 7-key list.
    foreach(string key in point.Count==extendedHistoryKeys.Length?extendedHistoryKeys:historyKeys){
     Byte(1);Text(key);Write(point.Get(key),exclude,depth+1);
    }
    Byte(0);return;
   }
   // Any other sequence is tag 3, then each item prefixed by 1, then a closing 0. Order is kept,
   // so reordered lists hash differently.
   IEnumerable enumerable=value as IEnumerable;if(enumerable!=null){
    Byte(3);foreach(object item in enumerable){Byte(1);Write(item,exclude,depth+1);}Byte(0);return;
   }
   Type type=value.GetType();
   if(type.IsPrimitive||type.IsEnum||value is decimal||value is DateTime||value is Guid){
    // Non-integer primitives, enums, decimal, DateTime and Guid fall through to the text form.
    if(!reference && WriteIntegerPrimitive(value))return;
    Byte(4);Text(PrimitiveText(value));return;
   }
   TelemetryMember[] members=Members(type);Byte(2);
   foreach(TelemetryMember member in members){
    // Exclusion is reset to false for members of arbitrary objects, so it carries only through
    // dictionaries, sequences and history points.
    Byte(1);Text(member.Name);Write(member.Read(value),false,depth+1);
   }
   Byte(0);
  }
  internal string Fingerprint(object value) {
   // The final flush must come before TransformFinalBlock, or bytes still in the buffer would be
   // left out of the digest.
   Write(value,false,0);Flush();hash.TransformFinalBlock(empty,0,0);
   // Result is 64 lowercase hex digits from the 32-byte SHA-256 digest.
   return BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant();
  }
  public void Dispose() {hash.Dispose();}
 }
 private sealed class InteractionFilter : IMessageFilter {
  private readonly Dashboard owner;internal InteractionFilter(Dashboard dashboard){owner=dashboard;}
  public bool PreFilterMessage(ref Message message) {
   int m=message.Msg;
   // Any message number in one of the three ranges counts as user activity and calls
   // RecordInteraction.
   if((m>=0x100&&m<=0x109)||(m>=0x200&&m<=0x20e)||(m>=0xa0&&m<=0xad)) owner.RecordInteraction();
   return false; // never suppress the message
  }
 }
 private sealed class ShellEligibilityProbe : Form {
  /// <summary>
  /// The probe can be shown without taking focus from the current window.
  /// </summary>
  protected override bool ShowWithoutActivation {get {return true;}}
  protected override CreateParams CreateParams {
   get {
    CreateParams parameters=base.CreateParams;
    // The reverse of the dropdowns: clears both the tool-window bit and the 0x40000 bit.
    parameters.ExStyle&=~(0x40000|ToolWindow);
    return parameters;
   }
  }
 }
 private sealed class SummarySum {
  internal double Used,Total;internal int Known,Expected;
  /// <summary>
  /// With Known=2 and Expected=3, the sum is both Any and Partial.
  /// </summary>
  internal bool Any{get{return Known>0;}}
  internal bool Partial{get{return Known<Expected;}}
 }
 private sealed class SummaryActivity {internal Machine Machine;internal object Activity;}
 private sealed class DesktopContextMenu : ContextMenuStrip {
  protected override CreateParams CreateParams {
   get {
    CreateParams parameters=base.CreateParams;
    parameters.ExStyle=(parameters.ExStyle|ToolWindow)&~0x40000;
    return parameters;
   }
  }
 }
 private sealed class DesktopMenuRenderer : ToolStripProfessionalRenderer {
  private static readonly Color surface=Color.FromArgb(24,32,46),edge=Color.FromArgb(55,69,88),hover=Color.FromArgb(40,60,77),accent=Color.FromArgb(89,219,231);
  /// <summary>
  /// Every paint override below uses this fixed dark palette, regardless of the system theme.
  /// </summary>
  internal DesktopMenuRenderer(){RoundedEdges=false;}
  protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {e.Graphics.Clear(surface);}
  protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {using(SolidBrush brush=new SolidBrush(surface))e.Graphics.FillRectangle(brush,e.AffectedBounds);}
  protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {using(Pen pen=new Pen(edge))e.Graphics.DrawRectangle(pen,0,0,e.ToolStrip.Width-1,e.ToolStrip.Height-1);}
  protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
   // The highlight is inset 2 pixels at the sides and 1 at top and bottom, and clamped at zero for
   // tiny items.
   Rectangle row=new Rectangle(2,1,Math.Max(0,e.Item.Width-4),Math.Max(0,e.Item.Height-2));
   using(SolidBrush brush=new SolidBrush(e.Item.Selected||e.Item.Pressed?hover:surface))e.Graphics.FillRectangle(brush,row);
  }
  protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
   // The tick runs from a quarter of the width at mid height, down to the right, then up. In a
   // 16x16 box at the origin: (4,8), (6.88,10.88), (12.32,4.48).
   Rectangle b=e.ImageRectangle;float x=b.Left+b.Width*.25f,y=b.Top+b.Height*.5f;
   // Pen width scales with the box height but never drops below 1.6.
   using(Pen pen=new Pen(accent,Math.Max(1.6f,b.Height/8f))) {
    pen.StartCap=pen.EndCap=LineCap.Round;
    e.Graphics.DrawLines(pen,new PointF[]{new PointF(x,y),new PointF(x+b.Width*.18f,y+b.Height*.18f),new PointF(x+b.Width*.52f,y-b.Height*.22f)});
   }
  }
  /// <summary>
  /// Disabled items get a fixed grey instead of their ForeColor.
  /// </summary>
  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {e.TextColor=e.Item.Enabled?e.Item.ForeColor:Color.FromArgb(128,143,163);base.OnRenderItemText(e);}
  protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {e.ArrowColor=accent;base.OnRenderArrow(e);}
  protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
   using(Pen pen=new Pen(edge))e.Graphics.DrawLine(pen,8,e.Item.Height/2,e.Item.Width-8,e.Item.Height/2);
  }
 }

 private sealed class SourceAction : Button {
  internal bool Primary;
  private bool hovered;
  internal SourceAction() {
   SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
   FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;
   Cursor=Cursors.Hand;UseVisualStyleBackColor=false;
  }
  protected override void OnMouseEnter(EventArgs e) {hovered=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e) {hovered=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnPaint(PaintEventArgs e) {
   Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
   // Clearing with the parent's colour fills the corners outside the rounded shape so they blend
   // in.
   g.Clear(Parent==null?Color.FromArgb(24,32,46):Parent.BackColor);
   Rectangle r=new Rectangle(0,0,Math.Max(1,Width-1),Math.Max(1,Height-1));
   if(Primary) {
    // Primary buttons get a rounded fill with colours for the disabled, hovered and normal states,
    // plus a border; other buttons draw text only.
    using(GraphicsPath path=SourceRound(r,6))
    using(SolidBrush fill=new SolidBrush(!Enabled?Color.FromArgb(36,63,73):hovered?Color.FromArgb(38,106,119):Color.FromArgb(29,85,100)))
    {g.FillPath(fill,path);using(Pen border=new Pen(Color.FromArgb(59,139,153)))g.DrawPath(border,path);}
   }
   Color textColor=Enabled?ForeColor:Color.FromArgb(139,161,173);
   // Primary text is centred with 7 pixels of padding on each side; other text is left-aligned
   // with no padding.
   TextRenderer.DrawText(g,Text,Font,new Rectangle(Primary?7:0,2,Math.Max(1,Width-(Primary?14:0)),Height-4),textColor,TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak|(Primary?TextFormatFlags.HorizontalCenter:TextFormatFlags.Left));
   // The focus rectangle is drawn only while focused and when focus cues are shown, inset 3
   // pixels.
   if(Focused&&ShowFocusCues) ControlPaint.DrawFocusRectangle(g,new Rectangle(3,3,Math.Max(1,Width-7),Math.Max(1,Height-7)),textColor,BackColor);
  }
 }
 private sealed class Memory232Profile {internal int Cycles=8,IntervalMs=5000,QueueRows=80,HistoryRows=200,Alerts=12;}
 private sealed class Memory232Corpus {internal string Directory,ManifestHash;internal Dictionary<string,object> Files;}
 private sealed class HouseListOptions {
  internal string Search="",Group="",Sort="";
  internal readonly Dictionary<string,string> Filters=new Dictionary<string,string>();
  internal readonly HashSet<string> Collapsed=new HashSet<string>();
 }
 private sealed class HouseListEntry {
  internal Machine Machine;internal object Row;internal string AlertKey;
  internal string Name,State,Engine,Account,Place,Product,Requester;internal double Epoch;
  /// <summary>
  /// Unknown keys, including an empty one, return Requester. "machine" returns Place.
  /// </summary>
  internal string Field(string key) {
   switch(key){case "state":return State;case "engine":return Engine;case "account":return Account;case "machine":return Place;case "product":return Product;default:return Requester;}
  }
 }
 private sealed class HouseArtFrame {
  internal RectangleF Bounds;internal Machine Machine;internal string State;internal Color Tone;
  /// <summary>
  /// Id returns State, not the machine's identity.
  /// </summary>
  internal string Id{get{return State;}}
 }

 private sealed partial class HouseModelPainter {
  private readonly Graphics graphics;private readonly Color accent,metal,edge;private readonly bool live;
  /// <summary>
  /// The four-point polygon is reused for every face, so each face must be filled before the next
  /// one overwrites it.
  /// </summary>
  private readonly double sinYaw,cosYaw,sinPitch,cosPitch;private readonly PointF[] polygon=new PointF[4];
  internal HouseModelPainter(Graphics graphics,Color accent,bool live,float tiltX,float tiltY) {
   this.graphics=graphics;this.accent=accent;this.live=live;
   metal=live?Color.FromArgb(105,132,161):Color.FromArgb(58,69,83);
   edge=live?Color.FromArgb(77,108,139):Color.FromArgb(46,55,68);
   // Tilt shifts the view from a base yaw of .55 and pitch of .38 radians; with zero tilt those
   // base angles are used.
   double yaw=.55+tiltX*.29,pitch=.38+tiltY*.17;
   sinYaw=Math.Sin(yaw);cosYaw=Math.Cos(yaw);sinPitch=Math.Sin(pitch);cosPitch=Math.Cos(pitch);
  }
  /// <summary>
  /// Rotates around the vertical axis by yaw, then around the horizontal axis by pitch, then
  /// applies perspective with viewer distance 335. Screen y is flipped and centred on (91,56), so
  /// the origin projects to (91,56).
  /// </summary>
  private PointF Project(float x,float y,float z) {
   double x1=x*cosYaw-z*sinYaw,z1=z*cosYaw+x*sinYaw;
   // Perspective is 335/(335-z2): a point at z2=0 keeps its size, and larger z2 enlarges it.
   double y1=y*cosPitch-z1*sinPitch,z2=z1*cosPitch+y*sinPitch,perspective=335.0/(335.0-z2);
   return new PointF(91+(float)(x1*perspective),56-(float)(y1*perspective));
  }
  private void Face(Color color) {
   using(SolidBrush brush=new SolidBrush(color))graphics.FillPolygon(brush,polygon);
   using(Pen pen=new Pen(edge,.75f))graphics.DrawPolygon(pen,polygon);
  }
  private void Box(float x,float y,float z,float w,float h,float d) {
   // Faces are drawn front (a third of the metal colour), top (full), back (half), then right side
   // (three quarters). Each later face paints over the earlier ones.
   polygon[0]=Project(x,y,z);polygon[1]=Project(x+w,y,z);polygon[2]=Project(x+w,y+h,z);polygon[3]=Project(x,y+h,z);
   Face(Color.FromArgb(metal.R/3,metal.G/3,metal.B/3));
   polygon[0]=Project(x,y+h,z);polygon[1]=Project(x+w,y+h,z);polygon[2]=Project(x+w,y+h,z+d);polygon[3]=Project(x,y+h,z+d);Face(metal);
   polygon[0]=Project(x,y,z+d);polygon[1]=Project(x+w,y,z+d);polygon[2]=Project(x+w,y+h,z+d);polygon[3]=Project(x,y+h,z+d);Face(Color.FromArgb(metal.R/2,metal.G/2,metal.B/2));
   polygon[0]=Project(x+w,y,z);polygon[1]=Project(x+w,y,z+d);polygon[2]=Project(x+w,y+h,z+d);polygon[3]=Project(x+w,y+h,z);Face(Color.FromArgb(metal.R*3/4,metal.G*3/4,metal.B*3/4));
  }
  private void FrontPanel(float x,float y,float z,float w,float h,Color color) {
   polygon[0]=Project(x,y,z);polygon[1]=Project(x+w,y,z);polygon[2]=Project(x+w,y+h,z);polygon[3]=Project(x,y+h,z);Face(color);
  }
  private void Line(Pen pen,float x,float y,float z,float endX,float endY,float endZ) {graphics.DrawLine(pen,Project(x,y,z),Project(endX,endY,endZ));}
  /// <summary>
  /// LEDs are drawn only in live mode.
  /// </summary>
  private void Led(float x,float y,float z,int intensity) {if(!live)return;PointF p=Project(x,y,z);HouseLed(graphics,accent,p.X,p.Y,intensity);}
  private void Fan(float x,float y,float z,float radius,float angle) {
   // Multiplying the horizontal radius by cosYaw squeezes the fan as the view turns. Live mode
   // uses the accent colour with 192; otherwise the edge colour with 100.
   PointF center=Project(x,y,z);HouseFan(graphics,center.X,center.Y,radius*(float)cosYaw,radius,angle,live?accent:edge,live?192:100);
  }
 }
}
}
