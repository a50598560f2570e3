using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
namespace FenveBex
{
 internal sealed partial class Dashboard : Form
 {
  // Summary groups advance SummaryGroupStep; account chips are 118 wide and AccountWidth apart;
  // slim machine rows are SlimMachineHeight high. The chip and group-header rectangles of the
  // last paint, scrolled out of view or not, are kept for the layout self-check.
  private const int SummaryGroupStep=32,AccountWidth=124,SlimMachineHeight=40;
  private readonly List<RectangleF> accountChipBounds=new List<RectangleF>(),accountHeaderBounds=new List<RectangleF>();
  /// <summary>
  /// Clears both bound lists, fills the band and gets the account groups. Lays the groups left to
  /// right from the clip's left edge minus flowScroll, drawing each group's header and chips. Each
  /// chip that is at least partly visible gets a click and tooltip region. The two scroll arrows
  /// are drawn last, outside the clip.
  /// </summary>
  private void DrawFlow(Graphics g, RectangleF bounds)
  {
   // Clearing first keeps the lists to this paint alone; on the early return below for no groups
   // they stay empty.
   accountChipBounds.Clear();
   accountHeaderBounds.Clear();
   Fill(g,bounds,Color.FromArgb(17,25,38),9);
   var groups=AccountGroups();
   // With no groups only the waiting label is drawn, and the method returns before the clip and
   // the arrows, so no flow-prev or flow-next hit exists then.
   if(groups.Count==0){Label(g,T("IA · aguardando telemetria de cotas","AI · waiting for quota telemetry","AI · 使用量情報を待機中"),normal,muted,bounds.X+12,bounds.Y+25,bounds.Width-24);return;}
   // One band carries several labelled account blocks. Clip to the stable flow viewport.
   var clip=new RectangleF(bounds.X+6,bounds.Y+4,bounds.Width-42,bounds.Height-8);
   // Saving the state before SetClip lets Restore drop the clip before the arrows. The clip's
   // right edge is bounds.Right-36 and the arrows start at bounds.Right-30, so a clipped arrow
   // would vanish.
   var state=g.Save();g.SetClip(clip,CombineMode.Intersect);
   // Clamps the stored scroll into 0..FlowMaxScroll() on every paint, so any value the arrows
   // leave out of range is corrected here; a negative maximum clamps to 0.
   flowScroll=Math.Max(0,Math.Min(flowScroll,FlowMaxScroll()));
   // gx is the left edge of the current group in drawing coordinates; scrolling moves every group
   // left by the same amount.
   float gx=clip.X-flowScroll;
   foreach(var group in groups)
   {
    // For example, a group of two accounts is 248 wide, and its header rectangle is 240 of that.
    int width=AccountGroupWidth(group);
    Color groupColor=AccountGroupColor(group[0]);
    // The header rectangle is recorded before any visibility test, so groups scrolled out of view
    // still appear in accountHeaderBounds.
    var header=new RectangleF(gx,clip.Y,width-8,20);accountHeaderBounds.Add(header);
    Fill(g,new RectangleF(gx,clip.Y+3,3,14),groupColor,1);
    // Keeps the header text inside the visible part of the group. With gx at clip.X-100 and width
    // 248, the text spans clip.X+8 to clip.X+140. The label of a group that is partly scrolled
    // away stays readable.
    float headerLeft=Math.Max(gx+8,clip.X+8),headerRight=Math.Min(gx+width-8,clip.Right);
    // Skipped when the group is fully left of the clip, where headerRight is not past headerLeft.
    if(headerRight>headerLeft){string headerText=AccountGroupName(group[0])+" · "+AccountTotals(group);LabelVar(g,headerText,small,groupColor,headerLeft,clip.Y,headerRight-headerLeft);}
    for(int i=0;i<group.Count;i++)
    {
     // Chips step by AccountWidth (124) and are 118 wide, leaving a 6-pixel gap; they sit 23 below
     // the header's top.
     object account=group[i];var r=new RectangleF(gx+i*AccountWidth,clip.Y+23,118,30);
     // The chip rectangle is recorded before the visibility test, so off-screen chips stay in
     // accountChipBounds while their drawing and hit regions are skipped.
     accountChipBounds.Add(r);if(!r.IntersectsWith(clip))continue;
     Fill(g,r,Color.FromArgb(30,41,58),6);Color providerColor=AccountColor(account);
     Fill(g,new RectangleF(r.X,r.Y+5,2,r.Height-10),groupColor,1);
     string status=ShortAccountStatus(account),name=ShortAccountName(account);
     // The status gets its measured width plus 2, capped at 88 (118-30) so the name always keeps
     // some room.
     float statusWidth=Math.Min(r.Width-30,g.MeasureString(status,small).Width+2);
     // The name gets what the status leaves: with a 40-pixel status, 118-20-40 = 58 pixels.
     // ChipNameRoom repeats this formula.
     LabelVar(g,name,small,ink,r.X+7,r.Y+4,r.Width-20-statusWidth);
     Label(g,status,small,providerColor,r.Right-7-statusWidth,r.Y+4,statusWidth);
     object used=AccountChipUsed(account,out string chipWindow);
     Fill(g,new RectangleF(r.X+7,r.Bottom-5,r.Width-14,2),Color.FromArgb(53,65,82),1);
     // The usage bar is drawn only for a known, non-stale, positive percentage. Its length is
     // capped at 100% of the 104-pixel track, so 40% used fills 41.6 pixels.
     if(used!=null&&!AccountStale(account)&&N(used,0)>0)Fill(g,new RectangleF(r.X+7,r.Bottom-5,(r.Width-14)*(float)Math.Min(100,N(used,0))/100f,2),providerColor,1);
     // Hit and tooltip regions use only the visible part of a chip, so a partly scrolled chip is
     // clickable just where it shows.
     var hit=RectangleF.Intersect(r,clip);hits.Add(new Hit{Bounds=hit,Kind="account:"+S(Get(account,"id"))});
     tips.Add(new TipHit{Bounds=hit,Text=AccountGroupName(account)+" · "+AccountDetails(account)});
    }
    // The next group starts after this group's full width plus Pad.
    gx+=width+Pad;
   }g.Restore(state);
   // Two 24×25 buttons at the band's right edge: previous on top at Y+3, next below at Y+32. Both
   // share the tooltip text.
   foreach(int direction in new[]{-1,1}){var arrow=new RectangleF(bounds.Right-30,bounds.Y+(direction<0?3:32),24,25);Fill(g,arrow,Color.FromArgb(38,51,70),6);CenterLabel(g,direction<0?"‹":"›",bold,cyan,arrow);hits.Add(new Hit{Bounds=arrow,Kind=direction<0?"flow-prev":"flow-next"});tips.Add(new TipHit{Bounds=arrow,Text=T("Rolar contas","Scroll accounts","アカウントをスクロール")});}
  }
  // A group block gives each chip AccountWidth; its header spans them.
  private int AccountGroupWidth(List<object> group){return Math.Max(1,group.Count)*AccountWidth;}
  /// <summary>
  /// A group without a _group_color value falls back to cyan.
  /// </summary>
  private Color AccountGroupColor(object account){string hex=S(Get(account,"_group_color"));return hex.Length>0?GroupColor(hex):cyan;}
  /// <summary>
  /// A group without a _group_name value is labelled with the localized HomeName.
  /// </summary>
  private string AccountGroupName(object account){string name=S(Get(account,"_group_name"));return name.Length>0?name:HomeName;}
  /// <summary>
  /// The chip follows the tighter window, the one with the most used (100 minus remaining). With
  /// h5 at 8% remaining and d7 at 92%, h5 wins at 92% used. Null when no window has a percentage.
  /// </summary>
  private object AccountChipUsed(object account,out string window){window="";object used=null;foreach(string id in AccountWindows(account)){object left=Percent(Get(Get(Get(account,"janelas"),id),"restante_pct"));if(left==null)continue;double value=100-N(left,0);if(used==null||value>N(used,0)){used=value;window=id;}}return used;}
  // "40%" for the weekly window, "5h 92%" for the 5-hour one, else the state.
  private string ShortAccountStatus(object account){object used=AccountChipUsed(account,out string window);if(used==null)return QuotaState(account);string percent=(int)Math.Round(N(used,0))+"%";return window=="h5"?"5h "+percent:percent;}
  // The cascade position leads the name, as in "#1 Kenji".
  private string ShortAccountName(object account){object rank=Get(account,"posicao_cascata");string alias=S(Get(account,"apelido"));return rank==null?alias:"#"+N(rank,0)+" "+alias;}
  /// <summary>
  /// Stores the admin address and token, saves the sources and rebuilds the share panel at anchor,
  /// returning true. Returns false and changes nothing when the session is closed, the panel is
  /// disposed or the dashboard is disposed.
  /// </summary>
  private bool ApplyFeedManagement(ReadShareSession session,FlowLayoutPanel panel,string url,string token,RectangleF anchor)
  {
   if(session.Closed||panel.IsDisposed||disposed)return false;
   adminUrl=url;adminToken=token;SaveSources();SharePanel(anchor);return true;
  }
  private ReadShareSession BeginReadShare(FlowLayoutPanel p)
  {
   // The new session becomes technicalShare. The fields are cleared only if they still hold this
   // session, so a newer share that has replaced it is left alone.
   var session=new ReadShareSession();technicalShare=session;sourcePopover.Closed+=(a,b)=>{session.Dispose();if(ReferenceEquals(technicalShare,session)){technicalShare=null;technicalContent=null;}ClearReadShareControls(p);};
   // The same cleanup also runs when the panel is disposed, since either event may come first.
   // That cleanup disposes the session, releases the fields and blanks the secret text boxes.
   p.Disposed+=(a,b)=>{session.Dispose();if(ReferenceEquals(technicalShare,session)){technicalShare=null;technicalContent=null;}ClearReadShareControls(p);};
   return session;
  }
  private void ClearReadShareControls(Control root)
  {
   if(root.IsDisposed)return;
   // Walks the whole control tree depth-first and empties only the controls tagged
   // "read-share-secret", the token and example boxes.
   foreach(Control control in root.Controls){if(control.Tag as string=="read-share-secret")control.Text="";ClearReadShareControls(control);}
  }
  /// <summary>
  /// The real token is shown only while revealed, open and non-empty; otherwise a localized
  /// placeholder is used, and this includes the copied curl and fetch snippets.
  /// </summary>
  private string ReadShareToken(ReadShareSession session) { return session.Revealed&&!session.Closed&&session.ReadToken.Length>0?session.ReadToken:T("SEU_TOKEN","YOUR_TOKEN","YOUR_READ_TOKEN"); }
  /// <summary>
  /// POSIX single quoting: each embedded quote becomes '\'' (close, escaped quote, reopen), so it's
  /// becomes 'it'\''s'.
  /// </summary>
  private static string ShellQuote(string value) { return "'"+value.Replace("'","'\\''")+"'"; }
  /// <summary>
  /// The header and endpoint are both shell-quoted. --fail makes HTTP errors exit non-zero,
  /// --max-time caps the call at 10 seconds and --proto '=https' refuses any other protocol.
  /// </summary>
  private string ShareCurl(ReadShareSession session) { return "curl --fail --max-time 10 --proto '=https' --header "+ShellQuote("Authorization: Bearer "+ReadShareToken(session))+" --header 'Accept: application/json' "+ShellQuote(session.Endpoint); }
  private string ShareFetch(ReadShareSession session)
  {
   // The token and endpoint go through the JSON serializer, so they are emitted as valid quoted
   // JavaScript string literals.
   return T("// Execute no backend (Node.js) ou proxy da mesma origem.\r\n","// Run on a backend (Node.js) or same-origin proxy.\r\n","// バックエンド(Node.js)または同一オリジンのプロキシで実行。\r\n")
    +"const token = "+Program.Json.Serialize(ReadShareToken(session))+";\r\n"
    +"const response = await fetch("+Program.Json.Serialize(session.Endpoint)+", {\r\n"
    +"  headers: { Authorization: `Bearer ${token}`, Accept: 'application/json' },\r\n"
    +"  redirect: 'error', cache: 'no-store'\r\n});\r\n"
    +"if (!response.ok) throw new Error(`HTTP ${response.status}`);\r\n"
    +"const feed = await response.json();\r\n"
    +"// feed.version === 'fenvebex-machines-feed/1'";
  }
  private void CopyTechnical(string value)
  {
   // When test is set, the text is kept in qaTechnicalClipboard and the system clipboard is left
   // untouched.
   if(test){qaTechnicalClipboard=value;return;}
   Clipboard.SetText(value);
  }
  private void OpenTechnical(string url)
  {
   // Only the two fixed feed pages are accepted; any other value throws before anything is
   // launched.
   if(url!=FeedDocs&&url!=FeedSchema)throw new InvalidDataException();
   if(test){qaTechnicalOpened=url;return;}
   // UseShellExecute hands the address to the system's default handler.
   Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
  }
  // The developer share of the open share popover: its session and the panel it fills.
  private ReadShareSession technicalShare;private FlowLayoutPanel technicalContent;
  // The only pages the developer share may open, and the schema it downloads.
  private const string FeedDocs="https://feed.example/machines/v1/docs",FeedSchema="https://feed.example/machines/v1/schema.json";
  /// <summary>
  /// Builds the collapsed developer section inside the share panel. It holds the endpoint and token
  /// boxes, reveal and copy buttons, an example box, docs, schema and download buttons, and the
  /// rate and error captions. All views go through a TechnicalShare view that session.Changed
  /// refreshes.
  /// </summary>
  private void AddTechnicalShare(FlowLayoutPanel parent,ReadShareSession session)
  {
   // The toggle starts with an empty handler because the content panel it opens is created on the
   // next line; its real handler is attached after that.
   int width=parent.ClientSize.Width-40;var toggle=ActionButton(parent,T("Para desenvolvedores ▾","For developers ▾","開発者向け ▾"),delegate{});toggle.Name="technical-expand";
   var content=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Width=width,MaximumSize=new Size(width,0),Margin=Padding.Empty,Visible=false};
   // technicalContent is what TechnicalText reads.
   parent.Controls.Add(content);technicalContent=content;
   // The popover is refitted so its size follows the expanded or collapsed content.
   toggle.Click+=delegate{content.Visible=!content.Visible;FitSourcePopover(parent,sourcePopover);};
   Caption(content,T("Feed v1 · somente leitura · HTTPS GET","Feed v1 · read only · HTTPS GET","Feed v1 · 読み取り専用 · HTTPS GET"));
   var endpoint=Input(content,session.Endpoint,false,false);endpoint.ReadOnly=true;endpoint.Name="technical-endpoint";
   Caption(content,"Authorization: Bearer · schema: fenvebex-machines-feed/1");
   // The tag lets ClearReadShareControls blank this box when the popover closes or the panel is
   // disposed.
   var token=Input(content,ReadShareToken(session),false,false);token.ReadOnly=true;token.Name="technical-token";token.Tag="read-share-secret";
   var notice=new Label{AutoSize=true,MaximumSize=new Size(width-20,0)};content.Controls.Add(notice);
   // Flips Revealed, rewrites the token and endpoint boxes, then calls Changed so the view redraws
   // the rest.
   var reveal=ActionButton(content,"",delegate{session.Revealed=!session.Revealed;token.Text=ReadShareToken(session);endpoint.Text=session.Endpoint;session.Changed();});reveal.Name="technical-reveal";
   // Notice is set before Changed so the refreshed view shows the confirmation.
   var curl=ActionButton(content,T("Copiar como curl","Copy as curl","curlとしてコピー"),delegate{CopyTechnical(ShareCurl(session));session.Notice=T("Comando curl copiado.","curl command copied.","curlコマンドをコピーしました。");session.Changed();});curl.Name="technical-curl";
   var fetch=ActionButton(content,T("Copiar como fetch (JS)","Copy as fetch (JS)","fetch (JS)としてコピー"),delegate{CopyTechnical(ShareFetch(session));session.Notice=T("Snippet JavaScript copiado.","JavaScript snippet copied.","JavaScriptスニペットをコピーしました。");session.Changed();});fetch.Name="technical-fetch";
   // Tagged as secret because it can hold the revealed token; its height follows the display
   // scale, 156 at scale 1.
   var example=Input(content,"",false,true);example.ReadOnly=true;example.Name="technical-example";example.Tag="read-share-secret";example.Height=(int)(156*scale);example.ScrollBars=ScrollBars.Both;example.WordWrap=false;
   // This runs once right away because the reveal button was created with empty text and the
   // example starts blank. The view shows MASKED and keeps Reveal disabled until a token exists.
   var view=new TechnicalShare{content=content,endpoint=endpoint,token=token,notice=notice,reveal=reveal,example=example,owner=this,session=session};session.Changed=view.Refresh;session.Changed();
   ActionButton(content,T("Abrir documentação","Open documentation","ドキュメントを開く"),delegate{OpenTechnical(FeedDocs);}).Name="technical-docs";
   ActionButton(content,T("Abrir JSON Schema","Open JSON Schema","JSON Schemaを開く"),delegate{OpenTechnical(FeedSchema);}).Name="technical-schema";
   // Created here so the download handler can use it, but added to the panel after the button so
   // it appears below it.
   var downloadStatus=new Label{AutoSize=true,MaximumSize=new Size(width-20,0)};
   ActionButton(content,T("Baixar schema…","Download schema…","スキーマを保存…"),async delegate{
    // Skipped while a self-check is running. Test mode downloads from the preset QA address to the
    // preset path instead of asking for a file.
    if(qaWorking)return;
    if(test){await QaTechnicalDownloadButton(downloadStatus);return;}
    // saved turns true only after DownloadTechnicalSchema finishes, so the success text is never
    // shown for a cancelled or failed download.
    SaveFileDialog dialog=null;bool saved=false;
    try
    {
     dialog=new SaveFileDialog{FileName="machines-feed-v1.schema.json",Filter="JSON (*.json)|*.json",DefaultExt="json",AddExtension=true,OverwritePrompt=true,Title=T("Salvar schema do Feed v1","Save Feed v1 schema","Feed v1スキーマを保存")};
     // A cancelled dialog returns here; the finally block still disposes the dialog.
     if(dialog.ShowDialog(sourcePopover)!=DialogResult.OK)return;
     downloadStatus.Text=T("Baixando…","Downloading…","ダウンロード中…");await DownloadTechnicalSchema(dialog.FileName);saved=true;
    }
    catch(Exception ex){if(!downloadStatus.IsDisposed)downloadStatus.Text=ex is UnauthorizedAccessException?T("Sem permissão para salvar neste local.","Permission denied for this location.","この場所に保存する権限がありません。"):(ex is IOException?T("Não foi possível concluir o download.","Could not finish the download.","ダウンロードを完了できませんでした。"):T("Falha ao baixar o schema.","Schema download failed.","スキーマをダウンロードできませんでした。"));}
    finally{dialog?.Dispose();if(saved){try{Invoke(new Action(()=>downloadStatus.Text=T("Schema salvo.","Schema saved.","スキーマを保存しました。")));}catch{} }}
   }).Name="technical-download";
   content.Controls.Add(downloadStatus);
   Caption(content,T("Integração: backend/proxy da MESMA origem. CORS fechado: fetch direto de navegador externo retorna 403. Não use no-cors.","Integration: backend/SAME-origin proxy. CORS is closed: direct external browser fetch returns 403. Do not use no-cors.","連携はバックエンド／同一オリジンのプロキシで。CORSは無効。外部ブラウザからの直接fetchは403です。no-corsは使用不可。"));
   Caption(content,T("Básico: máquinas, métricas e contagens; sem atividades, contas de IA ou tarefas. Detalhado: activities, ai_accounts e dashboard somente leitura.","Basic: machines, metrics and counts; no activities, AI accounts or tasks. Detailed: activities, ai_accounts and read-only dashboard.","基本: マシン・測定値・件数のみ。活動・AIアカウント・タスクなし。詳細: activities、ai_accounts、読み取り専用dashboard。"));
   Caption(content,T("60 leituras/min/compartilhamento · 120 req/min/IP · gestão 30/min · cache 10s · atualize a cada 10s. Validade 7/30 dias ou sem validade. Revogação imediata; autenticação antes do cache.","60 reads/min/share · 120 req/min/IP · management 30/min · cache 10s · refresh every 10s. Expiry: 7/30 days or unlimited. Immediate revocation; authentication before cache.","共有ごと60読取/分・IPごと120要求/分・管理30/分・キャッシュ10秒・更新10秒。期限7日/30日/無期限。即時失効、キャッシュ前に認証。"));
   Caption(content,T("401 inválido/expirado/revogado · 403 origem/canal · 429 limite (Retry-After) · 503 snapshot indisponível. O POST retorna o token de leitura uma única vez; ao fechar, ele é removido deste painel.","401 invalid/expired/revoked · 403 origin/channel · 429 rate limit (Retry-After) · 503 snapshot unavailable. POST returns the read token once; closing clears it from this panel.","401 無効/期限切れ/失効・403 接続元/経路・429 回数制限(Retry-After)・503 スナップショット未取得。読取トークンはPOST時に一度だけ返却。閉じるとパネルから消去。"));
  }
  /// <summary>
  /// The feed gives "so" as text, the fixtures as {familia, nome, versao}. Sources also carry the
  /// text in config.tipo, where home machines keep their role instead, which names no system.
  /// </summary>
  private string OsName(Machine m)
  {
   object so=Get(m.Data,"so");string name=so is string?(string)so:S(Get(so,"nome"));
   if(name.Length==0)name=S(Get(Get(m.Data,"config"),"tipo"));
   // These three values are role names, not systems, so they yield an empty name and callers fall
   // back to the family.
   return name=="principal"||name=="central"||name=="secundaria"?"":name;
  }
  /// <summary>
  /// windows, android, ios, macos, linux or generic, from the family and the name. The spaces
  /// keep "BIOS" from reading as iOS.
  /// </summary>
  private string OsFamily(Machine m)
  {
   // Padding both ends makes word tests work. "iOS 18.1" becomes "  ios 18.1 ", which contains "
   // ios ". "BIOS 1.2" becomes "  bios 1.2 ", which does not.
   string text=" "+(S(Get(Get(m.Data,"so"),"familia"))+" "+OsName(m)).ToLowerInvariant()+" ";
   // Tests run in the order windows, android, ios, macos, linux, and the first match wins; no
   // match gives generic.
   return text.Contains("windows")?"windows":text.Contains("android")?"android":text.Contains(" ios ")?"ios":text.Contains("macos")||text.Contains("mac os")?"macos":text.Contains("linux")||text.Contains("ubuntu")||text.Contains("debian")||text.Contains("fedora")?"linux":"generic";
  }
  /// <summary>
  /// GPU machines and the central machine show their role; every other machine its system.
  /// </summary>
  private string OsIconKind(Machine m){return IsGpu(m)?"gpu":S(Get(m.Data,"tipo"))=="central"?"server":OsFamily(m);}
  /// <summary>
  /// The system's name, or its family's, then the version: "Windows 11 Home · 10.0.26300".
  /// </summary>
  private string OsTooltip(Machine m)
  {
   string family=OsFamily(m),name=OsName(m),version=S(Get(Get(m.Data,"so"),"versao"));
   // With no name, a known family gives its display name; generic gives the localized "System not
   // reported".
   if(name.Length==0)name=family=="windows"?"Windows":family=="linux"?"Linux":family=="android"?"Android":family=="ios"?"iOS":family=="macos"?"macOS":T("Sistema não informado","System not reported","システム情報なし");
   return version.Length>0?name+" · "+version:name;
  }
  /// <summary>
  /// Draws the OsIconKind badge in an OsIconSize square at (x, y) and returns that square.
  /// Machines that are not current draw it muted; background cuts the inner details out.
  /// </summary>
  private RectangleF DrawOsIcon(Graphics g,Machine m,float x,float y,bool current,Color background)
  {
   var box=new RectangleF(x,y,OsIconSize,OsIconSize);Color color=current?cyan:muted;
   // Saving the state keeps the anti-aliasing from leaking into later drawing on the same
   // Graphics.
   var state=g.Save();g.SmoothingMode=SmoothingMode.AntiAlias;
   // Glyph coordinates span 0 to 16 units from (x, y). The cut brush paints the background colour
   // to punch details out of filled shapes.
   using(var brush=new SolidBrush(color))using(var cut=new SolidBrush(background))using(var pen=new Pen(color,1.4f))
   switch(OsIconKind(m))
   {
    case "windows":
     // A 2×2 grid: i%2 picks the column and i/2 the row, at a 7.5 step with 6.5 squares, leaving a
     // 1-unit gap.
     for(int i=0;i<4;i++)g.FillRectangle(brush,x+1+i%2*7.5f,y+1+i/2*7.5f,6.5f,6.5f);break;
    case "linux":
     // Head and body are filled, then the belly and two eyes are cut out.
     g.FillEllipse(brush,x+4,y+1,8,8);g.FillEllipse(brush,x+2,y+6,12,10);g.FillEllipse(cut,x+5,y+8,6,7);g.FillEllipse(cut,x+6,y+3,1.5f,1.5f);g.FillEllipse(cut,x+8.5f,y+3,1.5f,1.5f);break;
    case "android":
     // The pie from 180 sweeping 180 degrees is the upper half-disc head; two lines are antennae
     // and two cuts are eyes.
     g.FillPie(brush,x+2,y+2,12,11,180,180);g.FillRectangle(brush,x+2,y+8.5f,12,6.5f);g.DrawLine(pen,x+4,y+1,x+5.5f,y+3.5f);g.DrawLine(pen,x+12,y+1,x+10.5f,y+3.5f);g.FillEllipse(cut,x+5,y+5,1.8f,1.8f);g.FillEllipse(cut,x+9.2f,y+5,1.8f,1.8f);break;
    case "ios":
     // An outlined rounded body with a filled dot near the bottom.
     using(var path=Round(new RectangleF(x+3.5f,y+1,9,14),2.5f))g.DrawPath(pen,path);g.FillEllipse(brush,x+7,y+11.5f,2,2);break;
    case "macos":
     // Body and leaf are filled; the cut circle on the right takes the bite.
     g.FillEllipse(brush,x+1.5f,y+4,13,11.5f);g.FillEllipse(brush,x+8,y,4.5f,4);g.FillEllipse(cut,x+11.5f,y+6,5,5);break;
    case "gpu":
     // Chip outline with a filled core; pins at offsets 5, 8 and 11 stick out on all four sides.
     g.DrawRectangle(pen,x+3,y+3,10,10);g.FillRectangle(brush,x+6,y+6,4,4);for(int i=5;i<=11;i+=3){g.DrawLine(pen,x+i,y,x+i,y+2);g.DrawLine(pen,x+i,y+14,x+i,y+16);g.DrawLine(pen,x,y+i,x+2,y+i);g.DrawLine(pen,x+14,y+i,x+16,y+i);}break;
    case "server":
     // Three stacked bars, each with a cut-out light at its right.
     for(int i=0;i<3;i++){g.FillRectangle(brush,x+1,y+1+i*5,14,4);g.FillEllipse(cut,x+11,y+2+i*5,2,2);}break;
    default:
     // The generic badge is an outlined screen on a stand.
     g.DrawRectangle(pen,x+1.5f,y+2,13,9);g.DrawLine(pen,x+8,y+11,x+8,y+14);g.DrawLine(pen,x+4.5f,y+14.5f,x+11.5f,y+14.5f);break;
   }
   g.Restore(state);
   return box;
  }
  /// <summary>
  /// Checks system naming, icon choice, icon rendering and chip text, adding each result through
  /// Check230. The healthy account must show its weekly window at 40% used.
  /// </summary>
  private void Qa234OsAndQuota(object healthy)
  {
   // Every sample machine shares the same id, name and online flag; only the system data differs.
   Func<Dictionary<string,object>,Machine> machine=data=>{data["id"]="qa234";data["nome"]="QA";data["online"]=true;return new Machine{Data=data};};
   // Puts the system text in config.tipo, the fallback path OsName reads when "so" is absent.
   Func<string,Dictionary<string,object>> os=kind=>new Dictionary<string,object>{{"config",new Dictionary<string,object>{{"tipo",kind}}}};
   var windows=machine(new Dictionary<string,object>{{"so",new Dictionary<string,object>{{"familia","windows"},{"nome","Windows 11 Home"},{"versao","10.0.26300"}}}});
   Check230("234_os_windows_feed",OsIconKind(windows)=="windows"&&OsTooltip(windows).Contains("Windows 11 Home · 10.0.26300"));
   Check230("234_os_external_text",OsIconKind(machine(os("Ubuntu 22.04 LTS")))=="linux"&&OsIconKind(machine(os("Android 14")))=="android"&&OsIconKind(machine(os("iOS 18.1")))=="ios"&&OsIconKind(machine(os("macOS 15")))=="macos"&&OsIconKind(machine(os("Windows 10 Pro")))=="windows");
   Check230("234_os_unknown_generic",OsIconKind(machine(os("")))=="generic"&&OsIconKind(machine(os("BIOS 1.2")))=="generic"&&OsTooltip(machine(os("")))!="");
   // This machine has only a family, so its tooltip must fall back to the family's display name.
   var gpu=machine(new Dictionary<string,object>{{"tipo","gpu"},{"so",new Dictionary<string,object>{{"familia","linux"}}}});
   var central=machine(new Dictionary<string,object>{{"tipo","central"},{"so",new Dictionary<string,object>{{"familia","linux"},{"nome","Ubuntu 24.04.4 LTS"},{"versao","24.04"}}}});
   Check230("234_os_type_gpu_server",OsIconKind(gpu)=="gpu"&&OsIconKind(central)=="server"&&OsTooltip(central).Contains("Ubuntu 24.04.4 LTS")&&OsTooltip(gpu).Contains("Linux"));
   bool rendered=true;Color cardColor=Color.FromArgb(28,38,54);
   // Each icon is drawn at 2× scale into a 40×40 bitmap. It passes only if at least 24 pixels
   // differ from the card colour and the returned box is at least OsIconSize wide.
   foreach(var item in new[]{windows,gpu,central,machine(os("Ubuntu")),machine(os("Android")),machine(os("iOS")),machine(os("macOS")),machine(os(""))})
   using(var bitmap=new Bitmap(40,40))
   using(var g=Graphics.FromImage(bitmap)){g.Clear(cardColor);g.ScaleTransform(2,2);var icon=DrawOsIcon(g,item,2,2,true,cardColor);int painted=0;for(int y=0;y<40;y++)for(int x=0;x<40;x++)if(bitmap.GetPixel(x,y).ToArgb()!=cardColor.ToArgb())painted++;rendered&=painted>=24&&icon.Width>=OsIconSize;}
   Check230("234_os_icons_render_hidpi",rendered);
   object used=AccountChipUsed(healthy,out string window);
   Check230("234_chip_shows_weekly_use",window=="d7"&&Math.Abs(N(used,0)-40)<.01&&ShortAccountStatus(healthy)=="40%");
   // h5 has 8 left, so 92 used; d7 has 92 left, so 8 used; h5 must win at 92.
   var fiveHour=new Dictionary<string,object>{{"provedor","glm"},{"janelas",new Dictionary<string,object>{{"h5",new Dictionary<string,object>{{"restante_pct",8}}},{"d7",new Dictionary<string,object>{{"restante_pct",92}}}}}};
   Check230("234_chip_5h_when_tighter",Math.Abs(N(AccountChipUsed(fiveHour,out window),0)-92)<.01&&window=="h5");
   // Both samples must fit beside their status at the small font, one against a 100% status and
   // one against a 5h status.
   Check230("234_chip_name_room",ChipNameRoom("#1 Kenji","100%")&&ChipNameRoom("#2 Alex","5h 92%"));
  }
  private bool ChipNameRoom(string name,string status)
  {
   // Repeats DrawFlow's name width: a 118 chip, status capped at 88, and the name must fit in
   // 118-20 minus the status width.
   using(var bitmap=new Bitmap(4,4))using(var g=Graphics.FromImage(bitmap)){float width=118f,valueWidth=Math.Min(width-30,g.MeasureString(status,small).Width+2);return g.MeasureString(name,small).Width<=width-20-valueWidth;}
  }
  // qa230 starts true because Check230 only ever clears it. qaWorking, while set, keeps the schema
  // download button idle.
  private bool qa230=true,qaWorking;
  /// <summary>
  /// Because of the AND, one failed check keeps qa230 false for the rest of the run; every check is
  /// also logged with the current language.
  /// </summary>
  private void Check230(string name,bool pass){qa230&=pass;qa230Checks.Add(new{name,language=Lang,pass});}
  private Control TechnicalControl(string name)
  {
   if(sourcePopover==null||sourcePopover.Items.Count==0)return null;
   var host=sourcePopover.Items[0] as ToolStripControlHost;if(host==null)return null;
   // Returns null when the popover is missing or empty, when its first item hosts no control, or
   // when the name matches none or several controls.
   var found=host.Control.Controls.Find(name,true);return found.Length==1?found[0]:null;
  }
  private bool TechnicalClick(string name)
  {
   // Only an existing, enabled button is clicked; the return value tells the caller whether the
   // click happened.
   var button=TechnicalControl(name) as Button;if(button==null||!button.Enabled)return false;
   TechnicalShow(name);button.PerformClick();return true;
  }
  private void TechnicalShow(string name)
  {
   var control=TechnicalControl(name);if(control==null)return;
   // Asks every scrollable ancestor in turn to bring the control into view, so nested scrolling
   // panels all move.
   for(Control parent=control.Parent;parent!=null;parent=parent.Parent)if(parent is ScrollableControl scroll)scroll.ScrollControlIntoView(control);
  }
  private string TechnicalText() { return ControlText(technicalContent); }
  private string ControlText(Control root)
  {
   // A null or disposed root yields an empty string.
   if(root==null||root.IsDisposed)return "";var text=new StringBuilder(root.Text);
   // Texts are joined depth-first, one newline before each child.
   foreach(Control child in root.Controls)text.Append('\n').Append(ControlText(child));
   return text.ToString();
  }
  /// <summary>
  /// Renders the form, or the share popover when popup is set, to a PNG in qaDirectory, and checks
  /// that the saved image is painted. It records the result with the file's SHA-256.
  /// </summary>
  private void Capture230(string name,Size viewport,float dpiScale,bool pass,bool popup=false)
  {
   // The name encodes the viewport and scale. For example, dpiScale 1.5 gives dpi150.
   string png="230-"+name+"-"+viewport.Width+"x"+viewport.Height+"-dpi"+(int)(dpiScale*100)+".png";string hash="";bool captured=false;int width=0,height=0;
   try
   {
    // A null or disposed target skips capture, leaving captured false and the size at 0.
    Control target=popup?(Control)sourcePopover:this;
    if(target!=null&&!target.IsDisposed)
    {
     width=target.Width;height=target.Height;
     using(var bitmap=new Bitmap(width,height))
     {
      target.DrawToBitmap(bitmap,new Rectangle(0,0,width,height));
      bitmap.Save(Path.Combine(qaDirectory,png),System.Drawing.Imaging.ImageFormat.Png);
     }
     // The check reads the file back from disk, so it covers what was written, not just the bitmap
     // in memory.
     using(var image=new Bitmap(Path.Combine(qaDirectory,png)))
     {
      bool painted=false;Color first=image.GetPixel(0,0);
      // This samples a grid of about 32 steps per axis. The capture counts as
      // painted once any sample differs from the top-left pixel.
      for(int y=0;y<height&&!painted;y+=Math.Max(1,height/32))for(int x=0;x<width&&!painted;x+=Math.Max(1,width/32))painted=image.GetPixel(x,y)!=first;
      // Capture counts only if the reloaded size matches, the pixel format is defined and some
      // sample differs from the corner.
      captured=image.Width==width&&image.Height==height&&image.PixelFormat!=System.Drawing.Imaging.PixelFormat.Undefined&&painted;
     }
    }
   }catch{captured=false;}
   // The hash is lowercase hex without dashes, and stays empty when nothing was captured.
   if(captured)using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(qaDirectory,png)))).Replace("-","").ToLowerInvariant();
   // The case passes only when both the caller's check and the capture succeed, and a failure also
   // clears qa230.
   qa230&=pass&&captured;qa230Cases.Add(new{name,language=Lang,viewport_width=viewport.Width,viewport_height=viewport.Height,scale_percent=(int)(dpiScale*100),capture=png,capture_sha256=hash,pass=pass&&captured,native_draw_to_bitmap=captured,synthetic_data=true,dpi_renderer_scaled=true,popup,capture_width=width,capture_height=height});
   GC.Collect();GC.WaitForPendingFinalizers();
  }
  /// <summary>
  /// Builds a synthetic account with the shape the chip code reads: the alias equals the id, and h5
  /// and d7 windows hold remaining percentages and renewal times.
  /// </summary>
  private object Qa230Account(string id,string state,object h5,object week,object reset5,object resetWeek,object returns,object measured,object rank,bool reserve=false,string provider="claude")
  {
   return new Dictionary<string,object>{{"id",id},{"apelido",id},{"provedor",provider},{"estado",state},{"reserva",reserve},{"posicao_cascata",rank},{"medido_epoch",measured},{"volta_epoch",returns},{"motores",new object[]{"QA synthetic engine"}},{"agentes_rodando",0},{"fila_cota",0},{"janelas",new Dictionary<string,object>{{"h5",new Dictionary<string,object>{{"restante_pct",h5},{"renova_epoch",reset5}}},{"d7",new Dictionary<string,object>{{"restante_pct",week},{"renova_epoch",resetWeek}}}}}};
  }
  /// <summary>
  /// Checks the last paint. Every hit must lie on the surface within 1 pixel. There must be exactly
  /// five perimeter controls that don't overlap and sit between the flow band and the nav. Chips
  /// must be 30 high, labels must fit, detailBounds must be wider than 300 and the nav must start
  /// at 164.
  /// </summary>
  private bool Qa230Layout()
  {
   bool hitsInside=hits.TrueForAll(hit=>hit.Bounds.X>=-1&&hit.Bounds.Y>=-1&&hit.Bounds.Right<=LW+1&&hit.Bounds.Bottom<=LH+1);
   // Requiring exactly five fails on a missing or duplicated perimeter control.
   var perimeter=hits.FindAll(h=>h.Kind=="share"||h.Kind=="add-source"||h.Kind=="source-filter"||h.Kind=="work-focus"||h.Kind=="mode-menu");bool nonOverlapping=perimeter.Count==5;
   for(int i=0;i<perimeter.Count;i++)for(int j=i+1;j<perimeter.Count;j++)nonOverlapping&=!perimeter[i].Bounds.IntersectsWith(perimeter[j].Bounds);
   // Off-screen chips are included too, since DrawFlow records every chip.
   foreach(var chip in accountChipBounds)nonOverlapping&=chip.Height==30&&chip.Bottom<=Header+FlowHeight;
   foreach(var h in perimeter)nonOverlapping&=h.Bounds.Y>=Header+FlowHeight&&h.Bounds.Bottom<navBounds.Top;
   // source-filter gets no text, so it is exempt from the width test; the others need their label
   // width plus 4.
   using(var g=CreateGraphics()){foreach(var h in perimeter){string text=h.Kind=="share"?T("Compartilhar","Share","共有"):h.Kind=="add-source"?T("+ Adicionar fonte","+ Add source","＋接続先"):h.Kind=="work-focus"?T("Fila e atividades","Queue and activity","キュー・履歴"):h.Kind=="mode-menu"?T("Painel ▾","Panel ▾","パネル ▾"):"";if(text.Length>0)nonOverlapping&=g.MeasureString(text,small).Width<=h.Bounds.Width-4;}}
      return hitsInside&&nonOverlapping&&detailBounds.Width>300&&navBounds.Top==164&&navBounds.Bottom<=LH;
  }
  /// <summary>
  /// The vault file sits in the same directory as the settings file.
  /// </summary>
  private string VaultPath { get { return Path.Combine(Path.GetDirectoryName(settingsPath),"widget-sources.dpapi"); } }
  private string HomeName { get { return T("Casa","Home","ホーム"); } }
  private bool FlowStale
  {
   get
   {
    // Home data counts when the filter is "all" or "home"; if it is not stale, the flow is not
    // stale.
    if((sourceFilter=="all"||sourceFilter=="home")&&!Stale)return false;
    // Otherwise any current source that the filter includes makes the flow current. For example,
    // filter "all" with Stale set and one current source gives false.
    foreach(var source in sources)if((sourceFilter=="all"||sourceFilter==source.Id)&&SourceCurrent(source))return false;
    // Reached only when nothing the filter shows is current.
    return true;
   }
  }
 }
}
