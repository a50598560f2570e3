/*
 * Paints one machine's detail card: a title, capacity rings (or one-line ratios when space is
 * short), three history graphs, a metrics line, a graph-range button, three tabs, and a scrollable
 * body listing activities or configuration. While drawing, it appends click regions to hits and
 * tooltip regions to tips. DrawDetail picks which capacity items to show from the shape of the
 * machine's data. DrawSection clips and scrolls the body, and DrawActivities fills it with GPU
 * services, GPU slots and activities. Helpers draw 16-pixel line icons, rounded fills, trimmed
 * labels and used/total ratios, and a separate method reads this PC's WSL state at most every 30
 * seconds.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.IO.Compression; using System.Net; using System.Net.Sockets; using System.Reflection; using System.Resources; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace FenveBex {
internal sealed partial class Dashboard : Form {
    // The OS badge is OsIconSize square. Colours: main and secondary text, then accent (Claude),
    // warning, error or offline, ok, and Codex or RAM. Font sizes are pixels, so a paint's scale
    // transform renders them at any DPI; Mono substitutes its own family for Segoe UI.
    const int OsIconSize=16;
    readonly Color ink=Color.FromArgb(232,238,246),muted=Color.FromArgb(139,153,173),cyan=Color.FromArgb(89,219,231),amber=Color.FromArgb(244,185,66),red=Color.FromArgb(240,98,98),green=Color.FromArgb(86,211,141),purple=Color.FromArgb(178,151,250);
    readonly Font small=new Font("Segoe UI",11f,FontStyle.Regular,GraphicsUnit.Pixel),normal=new Font("Segoe UI",12f,FontStyle.Regular,GraphicsUnit.Pixel),bold=new Font("Segoe UI",11f,FontStyle.Bold,GraphicsUnit.Pixel),title=new Font("Segoe UI",17f,FontStyle.Bold,GraphicsUnit.Pixel);
    // Tooltip regions of the last paint, in logical units; the last match wins.
    readonly List<TipHit> tips=new List<TipHit>();
    /// <summary>
    /// If the group summary takes over the card, nothing else is drawn. The title tooltip covers a
    /// 28-pixel band slightly taller than the title line.
    /// </summary>
    void DrawDetail(Graphics g,Machine m,RectangleF bounds){ if(DrawGroupSummaryDetail(g,bounds))return; Fill(g,bounds,Color.FromArgb(24,32,46),12); hits.Add(new Hit{Bounds=bounds,Kind="card",Machine=m}); LabelVar(g,S(Get(m.Data,"nome")),title,ink,bounds.X+16,bounds.Y+10,bounds.Width-32); tips.Add(new TipHit{Bounds=new RectangleF(bounds.X+16,bounds.Y+8,bounds.Width-32,28),Text=OsTooltip(m)}); List<KeyValuePair<string,object>> items=new List<KeyValuePair<string,object>>();
        // The items list depends on the data's shape. When the machine has a Source, each entry of
        // agentes becomes its own item, and the key "shared" is shown as Agents; builds and
        // emulators follow.
        object agents=Get(m.Data,"agentes"); if(m.Source!=null){foreach(var kv in Map(agents))items.Add(new KeyValuePair<string,object>(kv.Key=="shared"?T("Agentes","Agents","エージェント"):kv.Key,kv.Value));items.Add(new KeyValuePair<string,object>("Builds",Get(m.Data,"builds")));items.Add(new KeyValuePair<string,object>(T("Emuladores","Emulators","エミュレータ"),Get(m.Data,"emuladores")));}
        else if(agents is Dictionary<string,object>){items.Add(new KeyValuePair<string,object>("Claude",Get(agents,"claude")));items.Add(new KeyValuePair<string,object>("Codex",Get(agents,"codex")));items.Add(new KeyValuePair<string,object>(T("Fila","Queue","待機"),new object[]{Get(m.Data,"fila"),null}));}
        else {items.Add(new KeyValuePair<string,object>(T("Agentes","Agents","エージェント"),agents));items.Add(new KeyValuePair<string,object>("Builds",Get(m.Data,"builds")));items.Add(new KeyValuePair<string,object>("Komori",Get(m.Data,"builds_komori")));items.Add(new KeyValuePair<string,object>(T("Emuladores","Emulators","エミュレータ"),Get(m.Data,"emuladores")));}
        // GPU machines replace every item with one service-slot total. Only services that report
        // slots_total count, and used becomes unknown if any of them lacks slots_usados. For
        // example, services (1 of 4) and (unknown of 2) give [null, 6], shown as "—/6".
        if(IsGpu(m)){items.Clear();int used=0,total=0;bool hasSlots=false,usedKnown=true;foreach(object service in Arr(Get(m.Data,"servicos"))){if(Get(service,"slots_total")==null)continue;hasSlots=true;usedKnown&=Get(service,"slots_usados")!=null;used+=(int)N(Get(service,"slots_usados"),0);total+=(int)N(Get(service,"slots_total"),0);}items.Add(new KeyValuePair<string,object>(T("Vagas de serviço","Service slots","サービス枠"),new object[]{hasSlots&&usedKnown?used:(object)null,hasSlots?total:(object)null}));}
        // Math.Max keeps the column width finite when there are no items.
        bool compact=bounds.Height<400; float w=(bounds.Width-32)/Math.Max(1,items.Count);
        // For a machine that is not current, UnknownCapacity drops the used count but keeps the
        // total, so stale numbers are not shown as live. Only the second ring is purple.
        for(int i=0;i<items.Count;i++){float x=bounds.X+16+i*w;if(compact){LabelVar(g,items[i].Key+" "+Ratio(Current(m)?items[i].Value:UnknownCapacity(items[i].Value)),small,cyan,x,bounds.Y+43,w-4);}else{Ring(g,x+w/2,bounds.Y+76,Current(m)?items[i].Value:UnknownCapacity(items[i].Value),i==0?"agent":"build",i==1?purple:cyan,false);CenterLabel(g,items[i].Key,small,muted,new RectangleF(x,bounds.Y+101,w,20));}}
        // The expanded graph height grows by 0.27 px for every pixel of card height above 480,
        // capped at 180: a 600-pixel card gives 76 + 32.4 = 108.4. The three graphs share the
        // width after 16 px of padding on each side and two 8-pixel gaps.
        float graphY=compact?68:134,graphHeight=compact?72:Math.Min(180,76+Math.Max(0,bounds.Height-480)*.27f),graphWidth=(bounds.Width-48)/3;
        for(int i=0;i<3;i++) DrawGraph(g,m,new RectangleF(bounds.X+16+i*(graphWidth+8),bounds.Y+graphY,graphWidth,graphHeight),i);
        float metaRowY=graphY+graphHeight+8,tabsY=metaRowY+28;
        // GPU machines show their own short meta line; other machines show CPU and GPU
        // temperatures and the disk.
        string metric=IsGpu(m)?GpuMetaLine(m,false):"CPU "+Number(Get(m.Data,"cpu_c")," °C")+" · GPU "+Number(Get(m.Data,"gpu_c")," °C")+" · "+DiskAbsolute(m);
        // The width stops 110 px short of the right edge to leave room for the range button.
        RectangleF metricBounds=new RectangleF(bounds.X+16,bounds.Y+metaRowY,bounds.Width-110,22);
        // The full GPU meta line is available as a tooltip over the shortened one.
        LabelVar(g,metric,small,muted,metricBounds.X,metricBounds.Y,metricBounds.Width); if(IsGpu(m))tips.Add(new TipHit{Bounds=metricBounds,Text=GpuMetaLine(m,true)});
        // The button's text follows graph24h; the "graph-range" hit kind carries no machine.
        RectangleF rangeButton=new RectangleF(bounds.Right-88,bounds.Y+metaRowY-3,72,23);Fill(g,rangeButton,Color.FromArgb(35,49,66),5);CenterLabel(g,graph24h?"24 h ▾":"30 min ▾",small,cyan,rangeButton);hits.Add(new Hit{Bounds=rangeButton,Kind="graph-range"});
        string[] names={"running","activities","config"}; string[] labels={T("Rodando agora","Running now","実行中"),T("Atividades","Activities","アクティビティ"),T("Configuração","Configuration","設定")};
        float tabWidth=(bounds.Width-32-12)/3;
        // The tab matching detailTab gets the highlight fill and cyan text; each hit kind is
        // "tab:" plus the tab name.
        for(int i=0;i<names.Length;i++){RectangleF b=new RectangleF(bounds.X+16+i*(tabWidth+6),bounds.Y+tabsY,tabWidth,30);Fill(g,b,detailTab==names[i]?Color.FromArgb(38,72,88):Color.FromArgb(32,43,59),7);CenterLabel(g,labels[i],small,detailTab==names[i]?cyan:ink,b);hits.Add(new Hit{Bounds=b,Kind="tab:"+names[i],Machine=m});}
        // Both "running" and "activities" draw the activity section; only "config" draws the
        // configuration. The body is never shorter than 18 px.
        RectangleF body=new RectangleF(bounds.X+12,bounds.Y+tabsY+40,bounds.Width-24,Math.Max(18,bounds.Height-tabsY-52)); DrawSection(g,m,body,detailTab=="config"?"config":"activity");}
    void DrawGraph(Graphics g,Machine m,RectangleF bounds,int index){ DrawHistoryGraph(g,m,bounds,index); }
    /// <summary>
    /// Draws a 16×16 line icon with its top-left at (x, y). Any unrecognised kind falls through to
    /// the monitor shape at the end.
    /// </summary>
    void IconAt(Graphics g,string kind,float x,float y,Color color){
        using(Pen p=new Pen(color,1.45f)){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;
            // A chip outline with three pins on each side, at offsets 4, 8 and 12.
            if(kind=="cpu" || kind=="gpu"){
                g.DrawRectangle(p,x+3,y+3,10,10);
                g.DrawRectangle(p,x+6,y+6,4,4);
                for(int i=4;i<=12;i+=4){
                    g.DrawLine(p,x+i,y,x+i,y+2);
                    g.DrawLine(p,x+i,y+14,x+i,y+16);
                    g.DrawLine(p,x,y+i,x+2,y+i);
                    g.DrawLine(p,x+14,y+i,x+16,y+i);
                }
            } else if(kind=="ram"){
                // A memory module: a bar with notches above its lower edge and contacts below it.
                g.DrawRectangle(p,x,y+4,16,9);
                for(int i=3;i<15;i+=4){
                    g.DrawLine(p,x+i,y+7,x+i,y+10);
                    g.DrawLine(p,x+i,y+13,x+i,y+16);
                }
            } else if(kind=="agent" || kind=="account"){
                // A head and shoulders; "agent" adds two antenna strokes.
                g.DrawEllipse(p,x+5,y,6,6);
                g.DrawArc(p,x+1,y+8,14,12,180,180);
                if(kind=="agent"){ g.DrawLine(p,x+3,y+2,x+1,y); g.DrawLine(p,x+13,y+2,x+15,y); }
            } else if(kind=="build" || kind=="komori"){
                // A hexagonal box with three inner edges meeting at the centre, drawn as a cube.
                g.DrawPolygon(p,new PointF[]{new PointF(x+8,y),new PointF(x+16,y+4),new PointF(x+16,y+12),new PointF(x+8,y+16),new PointF(x,y+12),new PointF(x,y+4)});
                g.DrawLine(p,x,y+4,x+8,y+8); g.DrawLine(p,x+16,y+4,x+8,y+8); g.DrawLine(p,x+8,y+8,x+8,y+16);
            } else if(kind=="emu"){ g.DrawRectangle(p,x+3,y,10,16); g.DrawLine(p,x+7,y+13,x+9,y+13);}
            else if(kind=="disk"){ g.DrawRectangle(p,x,y+3,16,12); g.DrawLine(p,x,y+10,x+16,y+10); g.DrawEllipse(p,x+11,y+12,1,1); }
            else if(kind=="queue"){ for(int i=1;i<15;i+=6){g.DrawLine(p,x,y+i,x+2,y+i);g.DrawLine(p,x+5,y+i,x+16,y+i);} }
            else if(kind=="config"){ g.DrawEllipse(p,x+4,y+4,8,8); for(int i=0;i<8;i++){ double a=i*Math.PI/4; g.DrawLine(p,x+8+(float)Math.Cos(a)*6,y+8+(float)Math.Sin(a)*6,x+8+(float)Math.Cos(a)*8,y+8+(float)Math.Sin(a)*8);} }
            else { g.DrawRectangle(p,x,y+1,16,11); g.DrawLine(p,x+8,y+12,x+8,y+16); g.DrawLine(p,x+3,y+16,x+13,y+16); }
        }
    }
    /// <summary>
    /// Splits on " · " or " — " and translates only the first part, matching it in lower case; any
    /// remainder is rejoined with " · ". For example, "Ocupada — build" becomes "Working · build"
    /// in English. An unknown first part is kept with its original casing.
    /// </summary>
    string StateText(string state){ string[] parts=state.Split(new[]{" · "," — "},StringSplitOptions.None); string raw=parts[0].ToLowerInvariant(),text=parts[0]; switch(raw){case "idle":case "ocioso":case "ociosa":text=T("Ocioso","Idle","待機中");break; case "working":case "trabalhando":case "ocupada":case "ocupado":text=T("Trabalhando","Working","稼働中");break; case "quente":text=T("Temperatura alta","High temperature","高温");break; case "throttled":case "pausado":case "pausada":text=T("Pausado","Paused","一時停止");break; case "offline":text=T("Sem conexão","Offline","オフライン");break;} return text+(parts.Length>1?" · "+string.Join(" · ",parts,1,parts.Length-1):"");}
    /// <summary>
    /// Keeps the total and blanks the used count: [2, 4] becomes [null, 4]. Any value with fewer
    /// than two entries gives null.
    /// </summary>
    static object UnknownCapacity(object value)
    {
        List<object> values = Arr(value);
        return values.Count < 2 ? null : new object[] { null, values[1] };
    }
    /// <summary>
    /// The value is read as [used, total], and missing entries count as 0.
    /// </summary>
    void Ring(Graphics g,float cx,float cy,object value,string icon,Color color,bool house=false){ List<object>v=Arr(value); float a=v.Count>0?(float)N(v[0],0):0,t=v.Count>1?(float)N(v[1],0):0;
        // The arc starts at the top and sweeps 360·used/total degrees, capped at 359. For example,
        // 3 of 4 sweeps 270°. It turns amber once used reaches the total and is skipped when
        // either number is zero.
        using(Pen p=new Pen(Color.FromArgb(48,62,81),3.5f)) g.DrawEllipse(p,cx-19,cy-19,38,38); if(t>0&&a>0){using(Pen p=new Pen(a>=t?amber:color,3.5f)){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;g.DrawArc(p,cx-19,cy-19,38,38,-90,Math.Min(359,360*a/t));}}
        // The ring's inner square is recorded in both ringBounds and valueBounds.
        RectangleF center=new RectangleF(cx-19,cy-19,38,38); ringBounds.Add(center); valueBounds.Add(center);
        // In house mode with no known used count, a muted icon and a HouseCapacity tooltip replace
        // the ratio text.
        if(house&&(v.Count<2||v[0]==null)){IconAt(g,icon,cx-8,cy-8,muted);tips.Add(new TipHit{Bounds=center,Text=HouseCapacity(value)});return;}
        using(StringFormat f=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap})using(SolidBrush brush=new SolidBrush(ink)) g.DrawString(Ratio(value),small,brush,center,f);
    }
    /// <summary>
    /// Falls back to subagentes only when atividades is empty.
    /// </summary>
    List<object> Activities(Machine m){ var v=Arr(Get(m.Data,"atividades")); return v.Count>0?v:Arr(Get(m.Data,"subagentes")); }
    /// <summary>
    /// The "running" tab hides paused activities, whether marked by the pausado flag or by estado
    /// "pausado"; other tabs show them all.
    /// </summary>
    List<object> VisibleActivities(Machine m){ var all=Activities(m); return detailTab=="running"?all.FindAll(a=>!B(Get(a,"pausado"))&&S(Get(a,"estado"))!="pausado"):all; }
    /// <summary>
    /// Each activity row is 43 px, with at least one row for the empty placeholder, plus a 28-pixel
    /// header. GPU machines add service rows, 34 px per slot and 32 px for the "in use now"
    /// heading. For example, three activities on a non-GPU machine give 3·43 + 28 = 157.
    /// </summary>
    int ActivityContentHeight(Machine m){ return Math.Max(1,VisibleActivities(m).Count)*43+28+(IsGpu(m)?ServiceRowsHeight(m)+Arr(Get(m.Data,"gpu_slots")).Count*34+32:0); }
    /// <summary>
    /// The tips count is noted before drawing so that only tooltips added inside this section get
    /// clipped.
    /// </summary>
    void DrawSection(Graphics g,Machine m,RectangleF bounds,string kind){ bool config=kind=="config"; var state=g.Save(); g.SetClip(bounds,CombineMode.Intersect); int tipStart=tips.Count;
        // The largest scroll offset is content minus visible height plus 8, never negative. For
        // example, content 157 in a 100-pixel body gives 65.
        int content=config?ConfigContentHeight(m):ActivityContentHeight(m),maximum=Math.Max(0,content-(int)bounds.Height+8);
        // The stored scroll is clamped and written back, so content that has shrunk does not leave
        // the view scrolled past its end.
        int offset=Math.Min(config?m.ConfigScroll:m.Scroll,maximum); if(config)m.ConfigScroll=offset; else m.Scroll=offset;
        // Content is drawn shifted up by the offset; the clip hides whatever falls outside the
        // body.
        hits.Add(new Hit{Bounds=bounds,Kind=config?"config-body":"activity-body",Machine=m}); float y=bounds.Y+6-offset; if(config)DrawConfig(g,m,bounds.X+5,y,bounds.Width-15);else DrawActivities(g,m,bounds.X+5,y,bounds.Width-15);
        // Tooltips are cut to the visible body, so scrolled-away rows get no hover text. A tooltip
        // wholly outside becomes an empty rectangle.
        for(int i=tipStart;i<tips.Count;i++)tips[i].Bounds=RectangleF.Intersect(tips[i].Bounds,bounds); g.Restore(state);
        // The scrollbar thumb is track²/(track + maximum) long, at least 16 px, and its position
        // is proportional to offset/maximum. With track 90 and maximum 65, the thumb is about 52
        // px and reaches the bottom at offset 65.
        if(maximum>0){float track=Math.Max(1,bounds.Height-10),thumb=Math.Max(16,track*track/(track+maximum)); Fill(g,new RectangleF(bounds.Right-2,bounds.Y+5+(track-thumb)*offset/maximum,2,thumb),muted,1);}
    }
    /// <summary>
    /// A radius of 0 fills a plain rectangle; otherwise the corners follow Round.
    /// </summary>
    void Fill(Graphics g,RectangleF r,Color c,float radius=0){using(SolidBrush b=new SolidBrush(c)){if(radius<=0){g.FillRectangle(b,r);return;}using(GraphicsPath path=Round(r,radius))g.FillPath(b,path);}}
    /// <summary>
    /// SourceRound in layout units: the diameter is capped by the shorter side and never drops
    /// below 2. The caller disposes the path.
    /// </summary>
    GraphicsPath Round(RectangleF r,float radius){var path=new GraphicsPath();float diameter=Math.Max(2,Math.Min(radius*2,Math.Min(r.Width,r.Height)));path.AddArc(r.Left,r.Top,diameter,diameter,180,90);path.AddArc(r.Right-diameter,r.Top,diameter,diameter,270,90);path.AddArc(r.Right-diameter,r.Bottom-diameter,diameter,diameter,0,90);path.AddArc(r.Left,r.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();return path;}
    /// <summary>
    /// One line from (x, y), cut at width. Label is for the widget's own words and simply clips;
    /// LabelVar is for data, whose length is unknown, and ends in an ellipsis. A width below 1
    /// draws nothing, since GDI+ reads a zero width as no limit.
    /// </summary>
    void Label(Graphics g,string text,Font f,Color c,float x,float y,float width){LineAt(g,text,f,c,x,y,width,StringTrimming.None);}
    void LabelVar(Graphics g,string text,Font f,Color c,float x,float y,float width){LineAt(g,text,f,c,x,y,width,StringTrimming.EllipsisCharacter);}
    /// <summary>
    /// The layout box is one font line plus 2 px tall, and NoWrap keeps the text on that single
    /// line.
    /// </summary>
    void LineAt(Graphics g,string text,Font f,Color c,float x,float y,float width,StringTrimming trimming){if(width<1)return;using(StringFormat format=new StringFormat{FormatFlags=StringFormatFlags.NoWrap,Trimming=trimming})using(SolidBrush b=new SolidBrush(c))g.DrawString(text,f,b,new RectangleF(x,y,width,f.GetHeight(g)+2),format);}
    /// <summary>
    /// A [used, total] pair as "used/total" in whole numbers, each missing side as "—": [2, 4]
    /// gives "2/4" and [null, 4] gives "—/4".
    /// </summary>
    string Ratio(object pair){List<object> v=Arr(pair);return Number(v.Count>0?v[0]:null,"")+"/"+Number(v.Count>1?v[1]:null,"");}
    /// <summary>
    /// Centres text both ways in bounds on one line, ending in an ellipsis if it does not fit.
    /// </summary>
    void CenterLabel(Graphics g,string text,Font font,Color color,RectangleF bounds){ using(StringFormat f=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.EllipsisCharacter})using(SolidBrush b=new SolidBrush(color))g.DrawString(text,font,b,bounds,f);}
    /// <summary>
    /// An activity is current only if its machine is current and it is not marked stale, either by
    /// estado "desatualizado" in any case or by the stale flag.
    /// </summary>
    bool ActivityCurrent(Machine m,object activity){return Current(m)&&!S(Get(activity,"estado")).Equals("desatualizado",StringComparison.OrdinalIgnoreCase)&&!B(Get(activity,"stale"));}
    /// <summary>
    /// Starts from decorrido_s, or -1 when absent. inicio may be Unix seconds or a date string read
    /// as UTC. Without an elapsed value, it is derived as epoch minus start. For a current,
    /// unpaused activity, the live value is now minus start, or, with no start, the stored elapsed
    /// plus the time since epoch. For example, decorrido_s 100 with epoch 1000 and now 1030 gives
    /// 130. The result stays -1 when nothing is known.
    /// </summary>
    double ActivityElapsed(Machine m,object activity,double now){double elapsed=N(Get(activity,"decorrido_s"),-1);double started=N(Get(activity,"inicio"),0);DateTime startedAt;if(started<=0&&DateTime.TryParse(S(Get(activity,"inicio")),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out startedAt))started=(startedAt.ToUniversalTime()-new DateTime(1970,1,1)).TotalSeconds;if(elapsed<0&&started>0&&epoch>0)elapsed=Math.Max(0,epoch-started);if(ActivityCurrent(m,activity)&&!B(Get(activity,"pausado"))){if(started>0)elapsed=now-started;else if(elapsed>=0)elapsed+=Math.Max(0,now-epoch);}return elapsed;}
    /// <summary>
    /// Known ids (or servico values) map to fixed names; anything else falls back to nome, then
    /// name, then grupo, and may end up empty.
    /// </summary>
    string GpuServiceName(object service){string id=S(Get(service,"id"));if(id.Length==0)id=S(Get(service,"servico"));switch(id){case "chat":return T("Motor de chat","Chat engine","チャットエンジン");case "code":return T("Código","Code","コード");case "inq":return T("Inquilinos","Tenants","テナント");case "tts":return T("Voz · TTS","Voice · TTS","音声 · TTS");case "tts-hq":return T("Voz HQ","Voice HQ","高品質音声");case "video":return T("Vídeo","Video","動画");case "tresd":case "3d":return "3D";case "comfy":case "comfyui":return "ComfyUI";case "whisper":return "Whisper";case "ocr":return "OCR";}string text=S(Get(service,"nome"));if(text.Length==0)text=S(Get(service,"name"));if(text.Length==0)text=S(Get(service,"grupo"));return text;}
    /// <summary>
    /// A machine that is not current gets an amber "last snapshot" heading instead of the live one.
    /// </summary>
    void DrawActivities(Graphics g,Machine m,float x,float y,float width){ Label(g,Current(m)?(detailTab=="activities"?T("ATIVIDADES","ACTIVITIES","アクティビティ"):T("RODANDO AGORA","RUNNING NOW","実行中")):T("ÚLTIMO RETRATO","LAST SNAPSHOT","前回の情報"),small,Current(m)?cyan:amber,x,y,width); y+=25;
        // Each GPU service row is green only when online is true. "Unknown" is shown only when
        // online is not a boolean and no state field exists. A row is 43 px, or 62 px when an
        // occupancy operation adds a third line, while the tooltip covers only the first 43 px.
        // Slot rows follow at 34 px each, then the "in use now" heading.
        if(IsGpu(m)){foreach(object service in Arr(Get(m.Data,"servicos"))){bool explicitState=Get(service,"online") is bool,online=B(Get(service,"online"));IconAt(g,"gpu",x,y+2,online?green:muted);LabelVar(g,GpuServiceName(service),bold,ink,x+OsIconSize+7,y,width*.45f-OsIconSize-7);LabelVar(g,!explicitState&&Get(service,"state")==null?T("Sem medição","Unknown","未計測"):ServiceState(service),small,online?green:muted,x+width*.46f,y,width*.54f);string occupancy=ServiceSlots(service);tips.Add(new TipHit{Bounds=new RectangleF(x,y,width,43),Text=GpuServiceName(service)+" · "+occupancy+" · "+ServicePolicy(service)+" · "+ServiceState(service)});LabelVar(g,occupancy+(ServicePolicy(service).Length>0?" · "+ServicePolicy(service):""),small,muted,x+OsIconSize+7,y+19,width-OsIconSize-7);string operation=ServiceOccupancy(service);if(operation.Length>0)LabelVar(g,operation,small,cyan,x+OsIconSize+7,y+38,width-OsIconSize-7);y+=operation.Length>0?62:43;}foreach(object slot in Arr(Get(m.Data,"gpu_slots"))){string name=GpuServiceName(slot);object u=Get(slot,"usados")??Get(slot,"used"),t=Get(slot,"total");IconAt(g,"queue",x,y+2,cyan);LabelVar(g,name,normal,ink,x+OsIconSize+7,y,width-110);Label(g,Number(u,"")+"/"+Number(t,""),bold,cyan,x+width-80,y,80);y+=34;}Label(g,T("EM USO AGORA","IN USE NOW","現在の使用状況"),small,cyan,x,y,width);y+=27;}
        var allActivities=VisibleActivities(m);
        // The 43-pixel placeholder matches the one-row minimum in ActivityContentHeight.
        if(allActivities.Count==0){ Label(g,T("Nenhuma atividade no momento","No activity right now","現在アクティビティなし"),small,muted,x,y,width);y+=43;}
        // The label falls back from rotulo to tarefa, projeto and then nome. The icon comes from
        // substrings of tipo, with komori checked before build. Elapsed time shows one decimal of
        // hours from 3600 s (5400 gives "1.5h"), whole minutes from 60 s (150 gives "2m"), else
        // seconds, and nothing when negative. The account is listed only if it is not the generic
        // "Conta" and differs from the engine.
        foreach(object item in allActivities){var type=S(Get(item,"tipo"));var project=S(Get(item,"projeto"));var label=S(Get(item,"rotulo"));if(label.Length==0)label=S(Get(item,"tarefa"));if(label.Length==0)label=project;if(label.Length==0)label=S(Get(item,"nome"));var icon=type.IndexOf("komori",StringComparison.OrdinalIgnoreCase)>=0?"komori":type.IndexOf("build",StringComparison.OrdinalIgnoreCase)>=0?"build":type.IndexOf("emu",StringComparison.OrdinalIgnoreCase)>=0?"emu":"agent";if(label.Length==0||label=="Projeto não informado")label=icon=="emu"?T("Emulador disponível","Emulator ready","エミュレータ待機中"):icon=="build"?T("Build em andamento","Build in progress","ビルド中"):T("Tarefa em andamento","Task in progress","タスク実行中");double seconds=ActivityElapsed(m,item,Now);string text=seconds<0?"":seconds>=3600?(seconds/3600).ToString("0.0",CultureInfo.InvariantCulture)+"h":seconds>=60?Math.Floor(seconds/60).ToString(CultureInfo.InvariantCulture)+"m":Math.Max(0,(int)seconds).ToString(CultureInfo.InvariantCulture)+"s";if(B(Get(item,"pausado")))text="Ⅱ "+text;IconAt(g,icon,x,y+2,icon=="agent"?purple:cyan);LabelVar(g,label,bold,ink,x+OsIconSize+7,y,width-72);Label(g,text,small,ActivityCurrent(m,item)?muted:amber,x+width-45,y+1,45);var details=new List<string>();var platform=S(Get(item,"plataforma"));var engine=S(Get(item,"motor"));var account=S(Get(item,"conta"));if(platform.Length>0)details.Add(platform);if(engine.Length>0)details.Add(engine=="codex"?"Codex":engine=="claude"?"Claude":engine);if(account.Length>0&&account!="Conta"&&!account.Equals(engine,StringComparison.OrdinalIgnoreCase))details.Add(account);if(details.Count==0)details.Add(icon=="emu"?T("Disponível para testes","Ready for testing","テスト待機中"):icon=="build"?T("Compilando","Building","ビルド中"):T("Em execução","Running","実行中"));LabelVar(g,string.Join(" · ",details.ToArray()),small,muted,x+OsIconSize+7,y+19,width-OsIconSize-7);y+=43;}
    }
    // This PC's WSL: whether its VM runs (null when unknown), the distributions registered for
    // the user, and when that was last read.
    bool? localWsl;string localDistro;DateTime localWslChecked;
    /// <summary>
    /// Does nothing in test mode or within 30 seconds of the last read. The state is reset to
    /// unknown first; a vmmemWSL process decides running or not, and a vmmem process also counts as
    /// running. Distribution names come from the current user's Lxss registry subkeys, joined with
    /// ", ". Each failing step is ignored, leaving whatever the earlier steps set.
    /// </summary>
    void RefreshLocalWsl(){if(test||(DateTime.UtcNow-localWslChecked).TotalSeconds<30)return;localWslChecked=DateTime.UtcNow;localWsl=null;localDistro="";try{var vms=Process.GetProcessesByName("vmmemWSL");localWsl=vms.Length>0;foreach(var p in vms)p.Dispose();}catch{}try{var vms=Process.GetProcessesByName("vmmem");if(vms.Length>0)localWsl=true;foreach(var p in vms)p.Dispose();}catch{}try{using(var root=Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Lxss"))if(root!=null){var names=new List<string>();foreach(var id in root.GetSubKeyNames()){using(var d=root.OpenSubKey(id))if(d!=null){var n=S(d.GetValue("DistributionName"));if(n.Length>0)names.Add(n);}}localDistro=string.Join(", ",names.ToArray());}}catch{}}
}
}
