/*
 * Drives the technical-share panel through a scripted QA run against local synthetic feeds,
 * refreshes every source concurrently, and holds the add-source popup's state. TechnicalShareQa
 * opens the share popover and clicks its controls in a fixed order, since each click changes the
 * shared session, the qa fields, adminUrl and adminToken. It records whether the read token stays
 * masked until revealed, whether copied snippets keep the admin token out, whether schema
 * downloads reject redirects, oversized and invalid bodies, and whether closing the popover erases
 * the token. RefreshSources snapshots the source list and refreshes each source while holding a
 * four-slot semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
sealed partial class Dashboard:Form{
// What the developer share did in test mode instead of touching the clipboard, the browser or a
// save dialog: copied text, opened URL, and the loopback schema download with its target file.
string qaTechnicalClipboard="",qaTechnicalOpened="",qaSchemaUrl="",qaSchemaPath="";bool qaSchemaFinished;
/// <summary>
/// Each Capture230 or Check230 call records one pass or fail result. A later step depends on the
/// session and clipboard state left by the clicks before it.
/// </summary>
async Task TechnicalShareQa(Size viewport,float dpiScale)
{
 // The local feed hands this back as the share's read token, so every leak check searches the
 // panel text and the clipboard for it.
 const string readToken="synthetic-read-token-gecontrol-230-only";
 // For example, a width of 1280 at a dpiScale of 1.25 gives "1280_125".
 string suffix=viewport.Width+"_"+(int)(dpiScale*100f);
 // The choice groups are built in a throwaway host. The check proves that each group gets its own
 // parent, because WinForms radio buttons in one container uncheck each other.
 using(var choicesHost=new FlowLayoutPanel{Width=520})
 {
  var level=ShareChoices(choicesHost,"QA level",new[]{"Basic","Detailed"});
  var days=ShareChoices(choicesHost,"QA expiry",new[]{"7","30","0"});
  level[1].Checked=true;days[2].Checked=true;
  Check230("share_choices_"+suffix,!level[0].Checked&&level[1].Checked&&!days[0].Checked&&!days[1].Checked&&days[2].Checked&&level[0].Parent!=days[0].Parent);
 }
 SharePanel(new RectangleF(12f,130f,100f,26f));
 var session=technicalShare;
 bool expanded=TechnicalClick("technical-expand");
 TechnicalShow("technical-token");
 // In the default state the session has no token yet, so the text must say MASKED and the reveal
 // button must exist but be disabled.
 Capture230("technicalshare-masked-default",viewport,dpiScale,expanded&&session!=null&&!session.Revealed&&session.ReadToken.Length==0&&TechnicalText().Contains("MASKED")&&TechnicalText().Contains("fenvebex-machines-feed/1")&&TechnicalControl("technical-reveal")!=null&&!TechnicalControl("technical-reveal").Enabled,true);
 using(var feed=new LocalFeedQA(Program.Json.Serialize(new{url=PublicFeed,token=readToken})))
 {
  // CreateReadShare posts to adminUrl, which is the local feed's Url with "/feed" replaced by
  // "/shares", and it authenticates with the feed's own token.
  feed.ExpectedRequest="POST /machines/v1/shares HTTP/1.1";
  adminUrl=feed.Url.Replace("/feed","/shares");
  adminToken=feed.Token;
  await CreateReadShare(session,"QA","detailed",7);
  Check230("POST_read_token_once_"+suffix,feed.Authenticated&&feed.Requests==1&&S(Get(Program.Json.DeserializeObject(feed.PostedBody),"level"))=="detailed"&&session.ReadToken==readToken&&!TechnicalText().Contains(feed.Token));
  // While masked, the copied curl command must hold whatever ReadShareToken returns for the
  // session, and never the raw read token or the admin token.
  bool curlMasked=TechnicalClick("technical-curl")&&!qaTechnicalClipboard.Contains(readToken)&&qaTechnicalClipboard.Contains(ReadShareToken(session))&&!qaTechnicalClipboard.Contains(feed.Token);
  TechnicalShow("technical-example");
  Capture230("technicalshare-curl-masked",viewport,dpiScale,curlMasked&&!session.Revealed&&!TechnicalText().Contains(readToken),true);
  // The fetch snippet must declare a token constant, refuse redirects and send a Bearer header,
  // all while still masked.
  bool fetchMasked=TechnicalClick("technical-fetch")&&qaTechnicalClipboard.Contains("const token = \"")&&qaTechnicalClipboard.Contains("redirect: 'error'")&&qaTechnicalClipboard.Contains("Authorization: `Bearer ${token}`")&&!qaTechnicalClipboard.Contains(readToken)&&!qaTechnicalClipboard.Contains(feed.Token);
  TechnicalShow("technical-example");
  Capture230("technicalshare-fetch-masked",viewport,dpiScale,fetchMasked,true);
  // The first reveal click sets session.Revealed, so the raw token then appears in the panel and
  // in the curl Bearer header.
  bool revealed=TechnicalClick("technical-reveal")&&session.Revealed&&TechnicalText().Contains(readToken)&&TechnicalClick("technical-curl")&&qaTechnicalClipboard.Contains("Bearer "+readToken)&&!qaTechnicalClipboard.Contains(feed.Token);
  TechnicalShow("technical-token");
  Capture230("technicalshare-reveal-read-only",viewport,dpiScale,revealed,true);
  bool fetchRevealed=TechnicalClick("technical-fetch")&&qaTechnicalClipboard.Contains(readToken)&&!qaTechnicalClipboard.Contains(feed.Token);
  TechnicalShow("technical-example");
  Capture230("technicalshare-fetch-revealed",viewport,dpiScale,fetchRevealed,true);
  // A second reveal click toggles back, and a fresh curl copy must again leave the raw token out.
  bool hidden=TechnicalClick("technical-reveal")&&!session.Revealed&&!TechnicalText().Contains(readToken)&&TechnicalClick("technical-curl")&&!qaTechnicalClipboard.Contains(readToken);
  Capture230("technicalshare-hide-and-copy",viewport,dpiScale,hidden,true);
  bool docs=TechnicalClick("technical-docs")&&qaTechnicalOpened==FeedDocs;
  Capture230("technicalshare-docs",viewport,dpiScale,docs,true);
  bool schema=TechnicalClick("technical-schema")&&qaTechnicalOpened==FeedSchema;
  Capture230("technicalshare-schema",viewport,dpiScale,schema,true);
  string text=TechnicalText();
  // These are plain substring checks over the whole panel text.
  Check230("integration_contract_"+suffix,text.Contains("CORS")&&text.Contains("403")&&text.Contains("401")&&text.Contains("429")&&text.Contains("503")&&text.Contains("Retry-After")&&text.Contains("60")&&text.Contains("120")&&text.Contains("30")&&text.Contains("10")&&text.Contains("ai_accounts")&&text.Contains("dashboard"));
 }
 // A second local feed serves a schema document as a public resource, so a correct download sends
 // no Authorization header.
 using(var schemaFeed=new LocalFeedQA("{\"$schema\":\"https://json-schema.org/draft/2020-12/schema\",\"title\":\"Synthetic Feed v1\"}"))
 {
  schemaFeed.PublicResource=true;
  qaSchemaUrl=schemaFeed.Url;
  // For example, width 1280 at dpiScale 1.25 gives "230-schema-1280-dpi125.json" in qaDirectory.
  qaSchemaPath=Path.Combine(qaDirectory,"230-schema-"+viewport.Width+"-dpi"+(int)(dpiScale*100f)+".json");
  qaSchemaFinished=false;
  bool clicked=TechnicalClick("technical-download");
  // The click does not await the download, so the loop polls qaSchemaFinished every 20 ms for up
  // to seven seconds.
  DateTime deadline=DateTime.UtcNow.AddSeconds(7);
  while(!qaSchemaFinished&&DateTime.UtcNow<deadline)await Task.Delay(20);
  bool downloaded=clicked&&qaSchemaFinished&&qaSchemaSaved&&File.Exists(qaSchemaPath)&&schemaFeed.Requests==1&&schemaFeed.Authenticated&&!schemaFeed.HadAuthorization;
  Capture230("technicalshare-download-schema",viewport,dpiScale,downloaded,true);
  // Three direct downloads follow: a 302, a body of 262145 characters (one over 256 × 1024), and a
  // "{}" body. Each must throw and leave no file behind.
  schemaFeed.Status=302;
  bool redirectRejected=false;
  try{await DownloadTechnicalSchema(qaSchemaPath+".redirect",schemaFeed.Url);}catch{redirectRejected=true;}
  schemaFeed.Status=200;
  schemaFeed.Body=new string('x',262145);
  bool largeRejected=false;
  try{await DownloadTechnicalSchema(qaSchemaPath+".large",schemaFeed.Url);}catch{largeRejected=true;}
  schemaFeed.Body="{}";
  bool invalidRejected=false;
  try{await DownloadTechnicalSchema(qaSchemaPath+".invalid",schemaFeed.Url);}catch{invalidRejected=true;}
  Check230("schema_limited_no_redirect_no_auth_"+suffix,redirectRejected&&largeRejected&&invalidRejected&&!File.Exists(qaSchemaPath+".redirect")&&!File.Exists(qaSchemaPath+".large")&&!File.Exists(qaSchemaPath+".invalid")&&!schemaFeed.HadAuthorization);
 }
 // Revealing again before closing proves that the close itself resets Revealed and clears
 // ReadToken and technicalShare.
 TechnicalClick("technical-reveal");
 sourcePopover.Close(ToolStripDropDownCloseReason.AppClicked);
 Check230("token_reference_erased_on_close_"+suffix,session.Closed&&session.ReadToken.Length==0&&!session.Revealed&&technicalShare==null&&!ShareCurl(session).Contains(readToken));
 // These values are saved so the check can prove that ApplyFeedManagement on a closed session
 // returns false and changes none of them.
 string url=adminUrl;string token=adminToken;var popover=sourcePopover;
 var panel=(FlowLayoutPanel)((ToolStripControlHost)sourcePopover.Items[0]).Control;
 Check230("closed_connection_callback_preserves_state_"+suffix,!ApplyFeedManagement(session,panel,PublicFeed,"synthetic-unused-admin-token-230",RectangleF.Empty)&&adminUrl==url&&adminToken==token&&ReferenceEquals(popover,sourcePopover)&&!sourcePopover.Visible);
 // The popover and all qa and admin fields are cleared so a later run starts empty.
 sourcePopover.Dispose();
 sourcePopover=null;
 adminUrl="";adminToken="";qaTechnicalClipboard="";qaTechnicalOpened="";qaSchemaUrl="";qaSchemaPath="";
}

// The public read-share endpoint, and the cap of four feed requests in flight at once.
const string PublicFeed="https://feed.example/machines/v1/feed";
readonly SemaphoreSlim feedConnections=new SemaphoreSlim(4);
/// <summary>
/// ToArray takes a snapshot, so sources added or removed during the awaits do not disturb the loop.
/// All refreshes start together, and the semaphore lets four run at once. Groups are rebuilt only
/// if the form is still alive.
/// </summary>
async Task RefreshSources()
{
 Source[] all=sources.ToArray();
 await Task.WhenAll(Array.ConvertAll<Source,Task>(all,RefreshSource));
 if(!disposed)RebuildGroups();
}

/// <summary>
/// The semaphore slot is released in the outer finally, even when the method returns early or the
/// request throws.
/// </summary>
async Task RefreshSource(Source s)
{
 await feedConnections.WaitAsync();
 try{
  try{
   var watch=Stopwatch.StartNew();
   string body=await FeedClient.Request(s.Url,s.Token,"GET",null,test,s.Pin);
   // If the form was disposed or the source removed while the request ran, the result is dropped.
   if(disposed||!sources.Contains(s))return;
   // ApiMs covers only the request, not the parsing.
   s.ApiMs=watch.ElapsedMilliseconds;
   s.Machines=ParseFeed(s,body);
   s.Error="";
  }catch(Exception ex){
   // Only a change from working (no error and a nonzero Stamp) to failing raises a balloon,
   // because the error is set right after. Repeated failures therefore stay silent.
   bool wasOnline=s.Error.Length==0&&s.Stamp>0d;
   s.Error=FeedClient.Error(ex);
   if(wasOnline&&!test&&desktopAlerts&&Pref("notify_offline",true)&&tray!=null)
    try{tray.ShowBalloonTip(5000,"GeControl · "+s.Name,T("Conexão sem resposta.","Connection not responding.","接続先が応答しません。"),ToolTipIcon.Warning);}catch{}
  }
 }finally{feedConnections.Release();}
}

/// <summary>
/// Holds the add-source popup's controls and flags. The busy and completed flags block re-entry
/// while a test runs and after a source has been added.
/// </summary>
private sealed class AddSourcePopup
{
 public FlowLayoutPanel panel;
 public ToolStripDropDown popup;
 public Label title;
 public TextBox text;
 public Label tokenCaption;
 public TextBox token;
 public Button add;
 public Button transfer;
 public Label status;
 public bool completed;
 public bool busy;
 public Action fit;
 public Action detect;
 public Dashboard owner;
 public RectangleF anchor;

 /// <summary>
 /// The title's font is owned by the popup and is disposed together with the label.
 /// </summary>
 public void TitleDisposed(object sender,EventArgs e){title.Font.Dispose();}
 public void Fit(){owner.FitSourcePopover(panel,popup);}
 /// <summary>
 /// It parses with an empty token. An InvalidDataException whose message is "token" means the paste
 /// needs a token, so the token field appears. A successful parse or any other parse failure hides
 /// it.
 /// </summary>
 public void Detect()
 {
  if(completed||busy||panel.IsDisposed)return;
  bool needsToken=false;
  try{owner.ParseSourcePaste(text.Text,"");}
  catch(InvalidDataException ex){needsToken=ex.Message=="token";}
  tokenCaption.Visible=needsToken;
  token.Visible=needsToken;
  fit();
 }
 public void TextChanged(object sender,EventArgs e){detect();}
 public void Resized(object sender,EventArgs e){if(!busy&&!completed)fit();}
 public void TransferClick(object sender,EventArgs e){owner.TransferPanel(anchor);}
 /// <summary>
 /// This async void handler locks the inputs while AddSource runs. If the popup closed during the
 /// await, the UI is left untouched, but the finally still clears busy.
 /// </summary>
 public async void AddClick(object sender,EventArgs e)
 {
  if(busy||completed)return;
  busy=true;
  add.Enabled=false;text.ReadOnly=true;token.ReadOnly=true;transfer.Enabled=false;
  status.ForeColor=owner.muted;
  status.Text=owner.T("Testando conexão…","Testing connection…","接続を確認中…");
  status.Visible=true;
  fit();
  try{
   try{
    KeyValuePair<string,string> parsed=owner.ParseSourcePaste(text.Text,token.Visible?token.Text:"");
    // IsOpen is passed along so AddSource can check whether the popup is still showing.
    await owner.AddSource(parsed.Key,parsed.Value,"",IsOpen,"");
    if(panel.IsDisposed||popup.IsDisposed||!popup.Visible)return;
    completed=true;
    owner.sourceFilter="all";
    owner.RebuildGroups();
    text.Clear();token.Clear();token.Visible=false;tokenCaption.Visible=false;
    status.ForeColor=owner.green;
    status.Text=owner.T("Fonte adicionada.","Source added.","接続先を追加しました。");
    add.Text=owner.T("Adicionada","Added","追加済み");
   }catch(Exception ex){
    if(panel.IsDisposed||popup.IsDisposed||!popup.Visible)return;
    status.ForeColor=owner.red;
    status.Text=owner.SourceError(ex);
    if(ex is InvalidDataException&&ex.Message=="token"){tokenCaption.Visible=true;token.Visible=true;}
   }
  }finally{
   busy=false;
   // After success the fields stay read-only and Add stays disabled. After a failure they are
   // editable again. Transfer is always re-enabled.
   if(!panel.IsDisposed){text.ReadOnly=completed;token.ReadOnly=completed;add.Enabled=!completed;transfer.Enabled=true;fit();}
  }
 }
 public bool IsOpen(){return !owner.disposed&&!panel.IsDisposed&&!popup.IsDisposed&&popup.Visible;}
}

private sealed partial class ReadSharePanel
{
 /// <summary>
 /// Controls of the read-share panel; level and days hold the radio choices, each in its own group.
 /// </summary>
 public FlowLayoutPanel p;
 public ReadShareSession session;
 public TextBox name;
 public RadioButton[] level;
 public RadioButton[] days;
 public Label statusText;
 public Dashboard owner;
 public RectangleF anchor;
}
}
}
