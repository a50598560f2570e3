/*
 * Creates, lists and revokes read-only share links, and adds feed sources to the dashboard. The
 * share popover's handlers create a share and copy its URL with the token, or check a management
 * endpoint and token before handing them to the owner. LoadAdmin fetches the share list from
 * adminUrl and adminToken, rebuilds the rows tagged "share-row", and routes each revoke through a
 * confirmation popover. AddSource fetches a feed, checks the candidate before and after the
 * request, and removes it again if saving fails. Small helpers wrap FeedVault with fixed
 * passphrases and match search hits to a source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace FenveBex {
 internal sealed partial class Dashboard:Form{
 /// <summary>
 /// The share popover's handlers, which read its session and form controls.
 /// </summary>
 private sealed partial class ReadSharePanel{
  /// <summary>
  /// The clicked button stays disabled until finally, so a second click cannot start another
  /// create. Level 0 sends "basic", otherwise "detailed". days[0] sends 7, days[1] sends 30,
  /// otherwise 0. If the session closed during the await, nothing is copied. On any failure the
  /// status asks the user to check the list before retrying.
  /// </summary>
  public async void CreateShare(object sender,EventArgs e){var b=(Button)sender;b.Enabled=false;try{await owner.CreateReadShare(session,name.Text,level[0].Checked?"basic":"detailed",days[0].Checked?7:(days[1].Checked?30:0));if(session.Closed)return;owner.CopyTechnical(owner.T("GeControl Machines Feed v1 · somente leitura","GeControl Machines Feed v1 · read only","GeControl Machines Feed v1 · 読み取り専用")+"\r\nURL: "+session.Endpoint+"#token="+Uri.EscapeDataString(session.ReadToken));if(!statusText.IsDisposed)statusText.Text=owner.T("Copiado. Guarde agora; o token não é exibido de novo.","Copied. Save it now; the token is not shown again.","コピーしました。トークンは再表示されません。");}catch{if(!statusText.IsDisposed)statusText.Text=owner.T("Não foi possível criar/copiar. Confira a lista antes de repetir.","Could not create/copy. Check the list before retrying.","作成・コピーできません。一覧を確認してください。");}finally{if(!b.IsDisposed)b.Enabled=true;}}
  /// <summary>
  /// Share and List both just await owner.ShareList on the given panel.
  /// </summary>
  public async void Share(FlowLayoutPanel p){await owner.ShareList(p);}
  public async void List(FlowLayoutPanel p){await owner.ShareList(p);}
  /// <summary>
  /// The returned handler normalizes the URL and rejects any endpoint not ending in
  /// "/machines/v1/shares". A GET probe must succeed before ApplyFeedManagement stores anything. On
  /// failure, adminUrl and adminToken are cleared only while the session, panel and owner are still
  /// alive.
  /// </summary>
  public EventHandler ManagementApply(TextBox url,TextBox token,Label status){async void apply(object sender,EventArgs e){try{string endpoint=FeedClient.Endpoint(url.Text.Trim(),owner.test).AbsoluteUri;if(!endpoint.EndsWith("/machines/v1/shares",StringComparison.Ordinal))throw new InvalidDataException();string normalized=FeedClient.Token(token.Text);await FeedClient.Request(endpoint,normalized,"GET",null,owner.test,"");owner.ApplyFeedManagement(session,p,endpoint,normalized,anchor);}catch{if(session.Closed||p.IsDisposed||owner.disposed)return;owner.adminUrl="";owner.adminToken="";if(!status.IsDisposed)status.Text=owner.T("Gestão indisponível","Management unavailable","管理に接続できません");}}return apply;}
 }
 /// <summary>
 /// Returns if the panel was disposed during the fetch. Controls are copied to an array first,
 /// because removing them while enumerating p.Controls would change the collection. Only
 /// "share-row" controls are removed.
 /// </summary>
 private async Task LoadAdmin(FlowLayoutPanel p){try{object json=Program.Json.DeserializeObject(await FeedClient.Request(adminUrl,adminToken,"GET",null,test,""));if(p.IsDisposed)return;var old=new Control[p.Controls.Count];p.Controls.CopyTo(old,0);foreach(var c in old)if(c.Tag as string=="share-row"){p.Controls.Remove(c);c.Dispose();}
     // Ids must be exactly 24 lowercase hex characters, anchored by \A and \z, before they are
     // appended to the revoke URL. A null expires_at shows the no-expiry text.
     foreach(var item in Arr(Get(json,"shares"))){var id=S(Get(item,"id"));if(!Regex.IsMatch(id,"\\A[a-f0-9]{24}\\z"))continue;var shareRow=new Label{Text=SafeLabel(Get(item,"name"),"")+" · "+(S(Get(item,"level"))=="basic"?T("Básico","Basic","基本"):T("Detalhado","Detailed","詳細"))+" · "+(Get(item,"expires_at")==null?T("Sem validade","No expiry","無期限"):ResetTime(Get(item,"expires_at")))+"\n"+T("Último acesso: ","Last access: ","最終アクセス: ")+ResetTime(Get(item,"last_access")),AutoSize=true,Tag="share-row",MaximumSize=new Size(p.Width-40,0)};
      // The URL and token are captured at click time. After the DELETE, the panel refreshes only
      // if this confirmation is still the visible sourcePopover. The "share-row" tag lets the next
      // reload remove the button.
      p.Controls.Add(shareRow);EventHandler revoke=(sender,e)=>{string revokeUrl=adminUrl+"/"+id,revokeToken=adminToken;var anchor=SourceControlAnchor((Control)sender);ToolStripDropDown confirmation=null;async Task revokeAndRefresh(){await FeedClient.Request(revokeUrl,revokeToken,"DELETE",null,test,"");if(!disposed&&confirmation!=null&&!confirmation.IsDisposed&&confirmation.Visible&&ReferenceEquals(sourcePopover,confirmation))SharePanel(anchor);}SourceConfirmation(anchor,T("Revogar link","Revoke link","リンクを失効させる"),T("Revogar este link agora?","Revoke this link now?","このリンクを失効させますか？"),T("Revogar","Revoke","失効させる"),()=>revokeAndRefresh());confirmation=sourcePopover;};var revokeButton=ActionButton(p,T("Revogar","Revoke","失効させる"),revoke);revokeButton.Tag="share-row";}
   }catch{if(!p.IsDisposed)Caption(p,T("Lista indisponível","List unavailable","一覧を取得できません"));}}
/// <summary>
/// If active() turns false during the fetch, the method throws before adding anything. The colour
/// index is sources.Count modulo palette.Length, so 5 sources and 4 colours give index 1. If
/// SaveSources throws, the source is removed and the exception is rethrown.
/// </summary>
private async Task AddSource(string text,string token,string name,Func<bool> active,string pin=null){var part=FeedClient.Parse(text,token);var url=FeedClient.Endpoint(part.Key,test).AbsoluteUri;CheckNewSource(url,part.Value);Source source=new Source{Url=url,Token=part.Value,ColorHex=palette[sources.Count%palette.Length],Pin=pin??""};var json=await FeedClient.Request(source.Url,source.Token,"GET",null,test,source.Pin);if(!active())throw new OperationCanceledException();CheckNewSource(url,part.Value);var root=FeedRoot(json);source.Machines=ParseFeed(source,json);source.Name=SafeLabel(name,SafeLabel(Get(root,"name"),T("Fonte","Source","接続先")));source.Error="";sources.Add(source);try{SaveSources();}catch{sources.Remove(source);throw;}}
 /// <summary>
 /// The export and import wrappers pass literal passphrases, and ImportVaultWrong passes a
 /// different one.
 /// </summary>
 private byte[] ExportVault(byte[] secret){return FeedVault.Export(secret,"synthetic-password-210");}
 private byte[] ImportVault(byte[] portable){return FeedVault.Import(portable,"synthetic-password-210");}
 private byte[] ImportVaultWrong(byte[] portable){return FeedVault.Import(portable,"wrong-password-210");}
 private byte[] ImportVaultRefused(byte[] portable){return FeedVault.Import(portable,"synthetic-password-210");}
 /// <summary>
 /// MapIsSource and ColumnIsSource both match a hit of kind "group:" plus the source Id.
 /// </summary>
 private bool MapIsSource(Hit h,Source s){return h.Kind=="group:"+s.Id;}
 private bool ColumnIsSource(Hit h,Source s){return h.Kind=="group:"+s.Id;}
 /// <summary>
 /// Matches a "select" hit whose machine's Source is s.
 /// </summary>
 private bool SearchSelectsSource(Hit h,Source s){return h.Kind=="select"&&h.Machine.Source==s;}
}
}
