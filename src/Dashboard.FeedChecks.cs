/*
 * Self-tests for the dashboard's remote machine feeds, recording each named pass or fail through
 * FeedCheck. QaFeed210 saves the dashboard's state and checks the FeedVault encryption and the
 * input limits. It then builds one synthetic feed document and runs the parsing, transport and
 * popover checks on it. After that it drives the real add, rename, colour, collapse, filter,
 * refresh and remove controls against LocalFeedQA loopback servers. Its finally block puts the
 * saved machines, flows, selection, scale and compact mode back and disposes menus and the
 * popover.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    internal sealed partial class Dashboard : Form
    {
        /// <summary>
        /// Feed transport self-test, between parsing (211) and the source popovers (231). The
        /// synthetic feed must come back from a loopback server through FeedClient.Request exactly
        /// as served, after one GET with the exact bearer line; a 503 must come back as an error
        /// code that is neither "expired" nor "limited", never as a feed.
        /// </summary>
        async Task QaFeed221(string text) {
            // The using block disposes the loopback server even when a request throws, and its
            // Requests and Status are only used inside it.
            using (var feed = new LocalFeedQA(text)) {
                string body = await FeedClient.Request(feed.Url, feed.Token, "GET", null, test, "");
                FeedCheck("221_loopback_exact_body_and_bearer", body == text && feed.Requests == 1 && feed.Authenticated);
                // Setting Status changes only the responses that follow. If the second Request
                // returns without throwing, code stays empty and the Length check fails.
                feed.Status = 503; string code = "";
                try { await FeedClient.Request(feed.Url, feed.Token, "GET", null, test, ""); } catch (Exception ex) { code = FeedClient.Error(ex); }
                // Requests must be exactly 2, so one 503 must produce one request, with no retry.
                FeedCheck("221_server_error_code", code.Length > 0 && code != "expired" && code != "limited" && feed.Requests == 2);
            }
        }
        /// <summary>
        /// Test steps share the dashboard's live fields, so their order matters. Later checks rely
        /// on the source added by the paste step and on values from the synthetic feed.
        /// </summary>
        public async Task QaFeed210() {
            // ToList copies the home machines, so the Clear calls later on cannot empty the
            // snapshot that the finally block restores.
            var savedMachines = machines.ToList(); var savedFlow = flow;
            string savedSelected = selected; float savedScale = scale; bool savedCompact = compact;
            try {
                byte[] plain = Encoding.UTF8.GetBytes("synthetic-only-source-secret-210");
                var secret = FeedVault.Protect(plain);
                // Besides the round trip, the protected bytes must not contain the plaintext
                // marker.
                FeedCheck("DPAPI_CurrentUser_roundtrip", Encoding.UTF8.GetString(FeedVault.Unprotect(secret)) == Encoding.UTF8.GetString(plain) && Encoding.UTF8.GetString(secret).IndexOf("synthetic-only", StringComparison.Ordinal) < 0);
                // The passphrase variant runs on the thread pool and is awaited, as are both
                // unprotect calls.
                byte[] portable = await Task.Run(() => FeedVault.Protect(plain, "synthetic-passphrase-211"));
                FeedCheck("encrypted_transfer_roundtrip", Encoding.UTF8.GetString(await Task.Run(() => FeedVault.Unprotect(portable,"synthetic-passphrase-211"))) == Encoding.UTF8.GetString(plain));
                bool wrong=false,tampered=false;
                // Only a CryptographicException counts. Any other exception skips to the outer
                // catch and ends the remaining checks.
                try { await Task.Run(() => FeedVault.Unprotect(portable,"wrong-passphrase")); } catch(CryptographicException) { wrong=true; }
                // Flips one bit at offset 60. This only works while that offset is
                // inside the blob; otherwise the index error lands in the outer catch.
                portable[60] ^= 1;
                try { await Task.Run(() => FeedVault.Unprotect(portable,"synthetic-passphrase-211")); } catch(CryptographicException) { tampered=true; }
                FeedCheck("transfer_wrong_password_and_tamper",wrong && tampered);
                // A plain http URL to a host that is not loopback must throw InvalidDataException.
                // If Endpoint returns normally, remoteHttp stays false.
                bool remoteHttp=false; try { FeedClient.Endpoint("http://example.test/machines/v1/feed",false); } catch(InvalidDataException) { remoteHttp=true; }
                FeedCheck("HTTP_rejected_outside_loopback_QA",remoteHttp);
                // ResetTime must give "—" for 1e12 and NaN. FeedCount must reject both 1e12 and
                // the fraction 1.5 under the 10000 limit. Temperature must reject 1e12, and an
                // empty map must give an empty label.
                FeedCheck("untrusted_dates_and_numeric_ranges",ResetTime(1e12)=="—" && ResetTime(double.NaN)=="—" && FeedCount(1e12,10000)==null && FeedCount(1.5,10000)==null && Temperature(1e12)==null && SafeLabel(new Dictionary<string,object>(),"").Length==0);
                // An unknown provider name under "provedor" must come back unchanged.
                FeedCheck("unknown_provider_preserved",ProviderName(new Dictionary<string,object>{{"provedor","Example AI"}})=="Example AI");
                // One machine and one account with 72% remaining are served. That 72% and the
                // single "contas" entry are what the later tip and filter checks look for.
                string text211 = Program.Json.Serialize(new {
                    version = "fenvebex-machines-feed/1", name = "Laboratório", generated_at = Now, level = "detailed",
                    machines = new object[]{ new { id = "vps", name = "Lab · Alpha", os = "Windows", online = true, state = "trabalhando", cpu_percent = 24, ram_percent = 42,
                        usage = new { agents = new { codex = new { running = 1, slots = 3 } }, builds = new { running = 1, slots = 2 }, queue = 1 },
                        activities = new object[]{ new { type = "agente", name = "Teste local", project = "Projeto de teste", engine = "codex", account = "Lab", state = "rodando" } } } },
                    ai_accounts = new object[]{ new { alias = "Lab", provider = "codex", state = "ok", windows = new { h5 = new { remaining_percent = 72, renews_at = Now + 3600 } } } }
                });
                // QaFeed211 runs synchronously. QaFeed221 and Qa231 are awaited, so the three
                // never overlap on the shared fields.
                QaFeed211(text211);
                await QaFeed221(text211);
                await Qa231(text211);
                // Resets the home lists to the snapshot and fixes the layout to non-compact at
                // scale 1 before the UI steps. The finally block restores the saved values.
                homeMachines.Clear(); homeMachines.AddRange(savedMachines); homeFlow=savedFlow; compact=false; scale=1f;
                // A second loopback server backs the added source. The inner finally disposes it,
                // and it is also disposed early further down to make the source go offline.
                var pasted = new LocalFeedQA(text211); try {
                // The token travels in the URL fragment after "#token=". Parse must return the
                // bare URL as Key and the token as Value.
                var parsed = FeedClient.Parse("FenveBex Machines Feed v1\nURL: " + pasted.Url + "#token=" + pasted.Token, "");
                FeedCheck("paste_fragment_no_query",parsed.Key==pasted.Url && parsed.Value==pasted.Token);
                AddSourcePanel(new RectangleF(12,64,1,1));
				// Expects the popover's first item to host a FlowLayoutPanel. A failed cast lands
				// in the outer catch.
				var container=(ToolStripControlHost)sourcePopover.Items[0]; var panelFlow=(FlowLayoutPanel)container.Control; TextBox input=null; Button button=null;
                // The multiline TextBox is the paste field. The button is matched by its caption
                // in the current language through T.
                foreach(Control c in panelFlow.Controls){ var t=c as TextBox; if(t!=null && t.Multiline) input=t; var b=c as Button; if(b!=null && b.Text==T("Testar e adicionar","Test and add","接続テスト・追加")) button=b; }
                if(input==null || button==null) throw new InvalidDataException();
                input.Text="URL: "+pasted.Url+"#token="+pasted.Token;
                button.PerformClick();
                // Adding completes after PerformClick returns, so this polls every 50 ms for at
                // most 10 seconds.
                var deadline=DateTime.UtcNow.AddSeconds(10); while(sources.Count==0 && DateTime.UtcNow<deadline) await Task.Delay(50);
                FeedCheck("native_add_button_local_HTTP_feed",sources.Count==1 && pasted.Authenticated && pasted.Requests==1);
                // Later steps index sources[0], so without a source the run ends here through the
                // outer catch.
                if(sources.Count==0) throw new InvalidDataException();
                Source source = sources[0];
                // The remote machine's id must differ from the first home machine's id, and it
                // must point back to its Source.
                FeedCheck("colliding_machine_ids_namespaced",source.Machines.Count==1 && S(Get(source.Machines[0].Data,"id"))!=S(Get(savedMachines[0].Data,"id")) && source.Machines[0].Source==source);
                Machine machine = source.Machines[0]; object oldData = machine.Data;
                object remote = Program.Json.DeserializeObject(text211);
                object first = Arr(Get(remote,"machines"))[0];
                // Changing cpu_percent and listing the same machine twice makes a snapshot that
                // ParseFeed must reject. The existing Machine object and its Data must stay the
                // same references.
                Map(first)["cpu_percent"] = 99;
                Map(remote)["machines"] = new object[]{first,first};
                bool rejected=false;
                try { ParseFeed(source, Program.Json.Serialize(remote)); } catch(InvalidDataException) { rejected=true; }
                FeedCheck("invalid_remote_snapshot_preserved",rejected && ReferenceEquals(source.Machines[0],machine) && ReferenceEquals(machine.Data,oldData));
                Map(remote)["generated_at"] = "NaN";
                rejected=false;
                try { ParseFeed(source, Program.Json.Serialize(remote)); } catch(InvalidDataException) { rejected=true; }
                FeedCheck("invalid_remote_timestamp_rejected",rejected);
                object basic = Program.Json.DeserializeObject(text211);
                Map(basic)["level"] = "basic";
                // With level "basic", parsing drops activities and leaves the source's "contas"
                // empty even though the feed has accounts.
                var basicMachines = ParseFeed(source, Program.Json.Serialize(basic));
                FeedCheck("basic_client_ignores_details",Activities(basicMachines[0]).Count==0 && Arr(Get(source.Flow,"contas")).Count==0);
                // Parsing the full feed again and assigning the result brings back the detailed
                // machine for the following steps.
                source.Machines = ParseFeed(source, text211);
                selected = S(Get(source.Machines[0].Data,"id"));
                RebuildGroups();
                CapturePanel("grupos-casa-laboratorio");
                EditGroup(source,new RectangleF(12,64,1,1));
				panelFlow = (FlowLayoutPanel)((ToolStripControlHost)sourcePopover.Items[0]).Control;
                // Every TextBox in the rename popover gets the new name, then only the first
                // Button is clicked.
                foreach(Control flowControl in panelFlow.Controls) if(flowControl is TextBox) flowControl.Text = "Laboratório QA";
                foreach(Control flowControl in panelFlow.Controls) if(flowControl is Button) { ((Button)flowControl).PerformClick(); break; }
                FeedCheck("native_rename_button",source.Name=="Laboratório QA");
                // The menu is positioned in scaled pixels. Item 1's third dropdown entry is
                // palette index 2, which the colour check compares against.
                using(var menu = GroupMenu(source.Id,new Point((int)(12*scale),(int)(64*scale)))) {
                    ((ToolStripMenuItem)((ToolStripMenuItem)menu.Items[1]).DropDownItems[2]).PerformClick();
                    if(!menu.IsDisposed) menu.Close();
                }
                RebuildGroups();
                CapturePanel("grupos-renomeado-cor");
                FeedCheck("group_color",GroupColor(source.ColorHex)==ColorTranslator.FromHtml(palette[2]));
                string file = Path.Combine(qaDirectory,"sources-test.dpapi");
                FeedVault.Save(file, new { sources = SourceData() });
                object loaded = FeedVault.Load(file);
                var decoded = DecodeSource(Arr(Get(loaded,"sources"))[0]);
                // Besides restoring name, colour and token, the raw file bytes must not contain
                // the token.
                FeedCheck("source_file_DPAPI_persistence",decoded.Name==source.Name && decoded.ColorHex==source.ColorHex && decoded.Token==source.Token && Encoding.UTF8.GetString(File.ReadAllBytes(file)).IndexOf(source.Token,StringComparison.Ordinal)<0);
                // Saving over an existing file must leave a loadable file that still has exactly
                // one source.
                FeedVault.Save(file, new { sources = SourceData() });
                FeedCheck("vault_atomic_replace",Arr(Get(FeedVault.Load(file),"sources")).Count==1);
                // A JSON round trip gives the dictionaries an import would have. The extra
                // admin_token must not replace adminToken.
                object imported = Program.Json.DeserializeObject(Program.Json.Serialize(new { sources = SourceData(), admin_token = "not-imported" }));
                Map(Arr(Get(imported,"sources"))[0])["name"] = "Laboratório sync";
                // Importing a source with the same identity must update its name in place, without
                // adding a second source or losing its machines.
                string adminBefore = adminToken; ApplyImportedSources(imported); source=sources[0];
                FeedCheck("import_updates_metadata_without_duplicates_or_admin",source.Name=="Laboratório sync" && sources.Count==1 && source.Machines.Count==1 && source.Machines[0].Source==source && adminToken==adminBefore);
                // MoveGroup with -1 moves the new source to the front of sources. The home
                // machines must still come first in machines.
                var secondSource=new Source{Name="Segundo",Url=pasted.Url,Token=pasted.Token}; sources.Add(secondSource); MoveGroup(secondSource,-1);
                FeedCheck("order_home_first",sources[0]==secondSource && machines[0]==savedMachines[0]); sources.Remove(secondSource); CapturePanel("antes-recolher");
                var collapseHit = hits.Find(h=>h.Source==source && h.Action=="collapse");
                // Presses and then releases at 3 units inside the collapse hit, converted to
                // pixels with scale.
                ClickHit(collapseHit); OnMouseUp(new MouseEventArgs(MouseButtons.Left,1,(int)((collapseHit.Bounds.X+3)*scale),(int)((collapseHit.Bounds.Y+3)*scale),0));
                RebuildGroups(); CapturePanel("grupo-recolhido");
                // A collapsed group keeps its remove hit but loses its rename hit.
                FeedCheck("collapse",hits.Exists(h=>h.Source==source && h.Action=="remove") && !hits.Exists(h=>h.Source==source && h.Action=="rename"));
                // Filtering by the source's Id must show only its machine and its one account.
                source.Collapsed=false; sourceFilter=source.Id; RebuildGroups();
                FeedCheck("group_summary_filter",machines.Count==1 && machines[0].Source==source && Arr(Get(flow,"contas")).Count==1);
                // failed=true stands for a home feed failure. The source's summary and 72% tip
                // must still appear.
                bool savedFailed=failed; failed=true; RebuildGroups(); CapturePanel("grupo-live-casa-offline");
                FeedCheck("optional_counter_is_unknown",tips.Exists(t=>t.Text==T("Contador opcional oculto","Optional counter hidden","任意表示は非表示")));
                FeedCheck("live_group_summary_independent_of_home_offline",Current(source.Machines[0]) && tips.Exists(t=>t.Text==T("Codex · 72%","Codex · 72%","Codex · 72%")));
                // Status 401 must mark only this source "expired", while the home machine stays
                // current.
                failed=savedFailed; sourceFilter="all"; pasted.Status=401; await RefreshSources(); CapturePanel("grupo-expirado");
                FeedCheck("expired_isolated",source.Error=="expired" && !Current(source.Machines[0]) && Current(savedMachines[0]));
                pasted.Status=429; await RefreshSources(); FeedCheck("rate_limit_state",source.Error=="limited");
                // With its server disposed, the source must show as offline, and the home machines
                // stay current.
                pasted.Dispose(); await RefreshSources(); CapturePanel("grupo-offline"); FeedCheck("offline_isolated",SourceState(source)==T("Fonte offline","Source offline","接続できません") && Current(savedMachines[0]));
                using(var menu = GroupMenu(source.Id,new Point((int)(12*scale),(int)(64*scale)))) {
                    ((ToolStripMenuItem)menu.Items[menu.Items.Count-1]).PerformClick();
                    if(!menu.IsDisposed) menu.Close();
                }
                FeedCheck("native_remove_menu",sources.Count==0 && machines.Count==savedMachines.Count);
                } finally { pasted.Dispose(); }
            } catch(Exception ex) {
                // Records the exception type and stack trace and marks the feed tests as failed.
                // The finally block still restores state.
                qaFeeds=false; qaFeedChecks.Add("exception:"+ex.GetType().Name+":"+ex.StackTrace);
            } finally {
                // Disposes every source menu left open, using a copy of the collection to loop
                // over.
                foreach(var old in sourceMenus.ToArray()) old.Dispose();
                if(sourcePopover!=null) { sourcePopover.Close(); sourcePopover.Dispose(); sourcePopover=null; }
                sources.Clear(); sourceFilter="all"; machines.Clear(); machines.AddRange(savedMachines); homeMachines.Clear(); homeMachines.AddRange(savedMachines); flow=savedFlow; homeFlow=savedFlow; selected=savedSelected; scale=savedScale; compact=savedCompact; ResizeDashboard();
            }
        }
    }
}
