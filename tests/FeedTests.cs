/*
 * Exercises the feed side of the Dashboard: home and source feeds are parsed and marked, sources
 * are added, filtered, grouped and removed through their popovers, and shares are managed, all
 * against loopback servers (LocalFeedQA and ShareServer) so no outside network is used. Popover
 * controls are found by name or by Tag and clicked with PerformClick, and Pump waits until the
 * asynchronous work behind them shows in the UI. The second half calls FeedClient and FeedVault
 * directly to pin down parsing, request, error-code and encryption rules, then the account and
 * source status rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    /// <summary>
    /// Feeds, sources, accounts and shares, driven as the widget drives them against loopback
    /// servers and through the popovers' own buttons; then the rules they rest on.
    /// </summary>
    public class FeedTests
    {
        /// <summary>
        /// Seconds since the Unix epoch, the unit every feed stamp in these tests uses.
        /// </summary>
        static double Now { get { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }

        static IList Sources(Dashboard d) { return (IList)Field(d, "sources"); }
        /// <summary>
        /// Adds the source straight to the form's list, bypassing the add popover, so tests can set
        /// up sources without a server.
        /// </summary>
        static object NewSource(Dashboard d, string name, string url, string token)
        {
            object source = New("Source");
            SetField(source, "Name", name); SetField(source, "Url", url); SetField(source, "Token", token);
            Sources(d).Add(source);
            return source;
        }
        static List<object> List(object value) { return ((IEnumerable)value).Cast<object>().ToList(); }
        /// <summary>
        /// Reads one key of a dictionary-backed account as text, for example S(account, "id").
        /// </summary>
        static string S(object o, string key) { return Convert.ToString(((IDictionary)o)[key]); }
        /// <summary>
        /// The popover hosts a single control, so the panel with all named fields is the first
        /// item's Control.
        /// </summary>
        static Control Panel(Dashboard d) { return ((ToolStripControlHost)((ToolStripDropDown)Field(d, "sourcePopover")).Items[0]).Control; }
        /// <summary>
        /// Single makes a test fail loudly when a name is missing or repeated.
        /// </summary>
        static Control Popover(Dashboard d, string name) { return Panel(d).Controls.Find(name, true).Single(); }

        static string HomeFeed(double generated)
        {
            // Every history point is stamped 60 s before the feed, so it falls within the last 24
            // hours.
            var point = new Dictionary<string, object> { { "cpu", 10 }, { "gpu", 5 }, { "gpu_c", 40 }, { "ram", 30 }, { "t", generated - 60 }, { "vram_total_gb", 8 }, { "vram_used_gb", 1 } };
            // The home feed is the one that uses Portuguese keys; its accounts mix cascade
            // positions, a limited account with a reset two hours out, and two without a position.
            return Json.Serialize(new
            {
                gerado_epoch = generated,
                maquinas = new object[] { new Dictionary<string, object> { { "id", "atlas" }, { "nome", "Atlas" }, { "online", true }, { "history_24h", new object[] { point, point } } } },
                fluxo_ia = new { contas = new object[] {
                    new { id = "bia", apelido = "Bia", provedor = "claude", estado = "ok", posicao_cascata = 2, medido_epoch = generated, janelas = new { h5 = new { restante_pct = 70 }, d7 = new { restante_pct = 60 } } },
                    new { id = "davi", apelido = "Davi", provedor = "claude", estado = "estourada", posicao_cascata = 1, medido_epoch = generated, janelas = new { h5 = new { restante_pct = 0, renova_epoch = generated + 7200 } } },
                    new { id = "kk", apelido = "KK", provedor = "codex", estado = "ok", medido_epoch = generated, janelas = new { h5 = new { restante_pct = 70 }, d7 = new { restante_pct = 82 } } },
                    new { id = "zen", apelido = "Zen", provedor = "glm", estado = "ok", medido_epoch = generated, janelas = new { h5 = new { restante_pct = 8 }, d7 = new { restante_pct = 92 } } } } },
                dashboard = new { queue = new object[0], alerts = new object[0], history = new object[0] }
            });
        }
        static string SourceFeed(string name, int accounts = 1)
        {
            // A source feed in the versioned English format; account i gets cascade_position i and
            // a weekly window that renews an hour from now.
            return Json.Serialize(new
            {
                version = "fenvebex-machines-feed/1", name, generated_at = Now, level = "detailed",
                machines = new object[] { new { id = "pc", name = "Lab PC", online = true, state = "idle", cpu_percent = 20 } },
                ai_accounts = Enumerable.Range(1, accounts).Select(i => (object)new { alias = "Lab " + i, provider = "codex", state = "ok", measured_at = Now, cascade_position = i, windows = new { d7 = new { remaining_percent = 50, renews_at = Now + 3600 } } }).ToArray()
            });
        }

        // Job 19: the home feed and a source's feed go in; stale, expired, limited and offline are
        // marked on the right group only.
        [Fact]
        public void Feeds_HomeAndSourceAreAppliedAndMarked()
        {
            using (Dashboard d = Window())
            using (var feed = new LocalFeedQA(SourceFeed("Lab")))
            {
                // failed is set first so the test proves a good home feed clears it.
                SetField(d, "failed", true);
                Call(d, "ApplyHomeFeed", HomeFeed(Now));
                var home = List(Field(d, "homeMachines"));
                Assert.False((bool)Field(d, "failed"));
                Assert.False((bool)Property(d, "Stale"));
                Assert.True((bool)Call(d, "Current", home[0]));
                // Raw point dictionaries in history_24h are replaced by HistoryPoint objects as
                // the feed is applied.
                Assert.IsType<HistoryPoint>(List(((IDictionary)Field(home[0], "Data"))["history_24h"])[0]);

                object source = NewSource(d, "Lab", feed.Url, feed.Token);
                Await(Call(d, "RefreshSources"));
                var remote = List(Field(source, "Machines"));
                Assert.Equal("", Field(source, "Error"));
                Assert.True(feed.Authenticated);
                Assert.True((bool)Call(d, "Current", remote[0]));
                // The form's machine list merges home and source: one machine each, two in all.
                Assert.Equal(2, List(Field(d, "machines")).Count);

                feed.Status = 401; Await(Call(d, "RefreshSources"));
                // A 401 marks the source expired and makes only its machines not current; the home
                // machine keeps its state.
                Assert.Equal("expired", Field(source, "Error"));
                Assert.False((bool)Call(d, "Current", remote[0]));
                Assert.True((bool)Call(d, "Current", home[0]));
                feed.Status = 429; Await(Call(d, "RefreshSources"));
                Assert.Equal("limited", Field(source, "Error"));
                // Disposing the server makes the next fetch fail to connect, which maps to
                // offline.
                feed.Dispose(); Await(Call(d, "RefreshSources"));
                Assert.Equal("offline", Field(source, "Error"));

                // An epoch 200 s old makes the home data stale, and stale data makes its machines
                // not current.
                SetField(d, "epoch", Now - 200);
                Assert.True((bool)Property(d, "Stale"));
                Assert.False((bool)Call(d, "Current", home[0]));
            }
        }

        // Job 20: the add popover refuses an empty field and a token the server refuses, then adds a
        // good link; the filter, the group menu and removal work on the added source.
        [Fact]
        public void Sources_AddFilterGroupsAndRemove()
        {
            using (Dashboard d = Window())
            using (var feed = new LocalFeedQA(SourceFeed("Lab")))
            {
                Call(d, "ApplyHomeFeed", HomeFeed(Now));
                Call(d, "AddSourcePanel", new RectangleF(12, 64, 126, 26));
                var input = (TextBox)Popover(d, "source-input"); var add = (Button)Popover(d, "source-submit"); var status = Popover(d, "source-status");
                // An empty field is refused; Pump waits for the button to be enabled again, which
                // marks the end of the attempt.
                add.PerformClick(); Pump(() => add.Enabled);
                Assert.Equal(Call(d, "SourceError", new InvalidDataException("url")), status.Text);

                // The link carries the token after #token=, the form the add field accepts.
                input.Text = feed.Url + "#token=" + feed.Token; feed.Status = 401;
                add.PerformClick(); Pump(() => add.Enabled);
                Assert.Equal(Call(d, "SourceError", new InvalidDataException("http:401")), status.Text);
                // A refused token adds nothing to the list.
                Assert.Empty(Sources(d));

                feed.Status = 200; add.PerformClick(); Pump(() => Sources(d).Count == 1);
                Assert.Equal("Source added.", status.Text);
                object source = Sources(d)[0]; string id = (string)Field(source, "Id");

                Call(d, "SelectFilter", id);
                // Filtering by a source's id leaves only that source's machines in view.
                Assert.All(List(Field(d, "machines")), m => Assert.Same(source, Field(m, "Source")));
                Call(d, "SelectFilter", "all");

                object second = NewSource(d, "Second", feed.Url, "second-token");
                using (var menu = (ContextMenuStrip)Call(d, "GroupMenu", id, new Point(12, 64)))
                {
                    ((ToolStripMenuItem)((ToolStripMenuItem)menu.Items[1]).DropDownItems[2]).PerformClick();
                    // The fourth item moves this group so the other source comes first, as the
                    // next assert shows.
                    menu.Items[3].PerformClick();
                }
                Assert.Same(second, Sources(d)[0]);
                Assert.Equal(((string[])Field(d, "palette"))[2], Field(source, "ColorHex"));

                Call(d, "EditGroup", source, new RectangleF(12, 64, 1, 1));
                var edit = Panel(d);
                edit.Controls.OfType<TextBox>().Single().Text = "Lab QA";
                // The first button in the edit panel saves the typed name.
                edit.Controls.OfType<Button>().First().PerformClick();
                Assert.Equal("Lab QA", Field(source, "Name"));

                SetField(d, "groupDrag", id); SetField(d, "groupDragStart", new PointF(20, 20));
                // A drag that ends one pixel from its start counts as a click and collapses the
                // group.
                Call(d, "FinishGroupDrag", new MouseEventArgs(MouseButtons.Left, 1, 21, 21, 0));
                Assert.True((bool)Field(source, "Collapsed"));

                // The last menu item removes the group, leaving only the second source.
                using (var menu = (ContextMenuStrip)Call(d, "GroupMenu", id, new Point(12, 64))) menu.Items[menu.Items.Count - 1].PerformClick();
                Assert.Equal(1, Sources(d).Count);
            }
        }

        // Job 21: the strip orders home then each source, draws a chip per account, opens the quota
        // popover and repaints its countdown when the clock moves.
        [Fact]
        public void Accounts_StripQuotaPopoverAndClock()
        {
            using (Dashboard d = Window())
            using (var bitmap = new Bitmap(1120, 100))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Call(d, "ApplyHomeFeed", HomeFeed(Now));
                object source = NewSource(d, "Lab", "https://feed.example/machines/v1/feed", "lab-token");
                // ParseFeed fills the source without a network call; Error is cleared so the
                // source counts as healthy.
                Call(d, "ParseFeed", source, SourceFeed("Lab", 2)); SetField(source, "Error", "");
                Call(d, "RebuildGroups");
                string id = (string)Field(source, "Id");
                var ordered = ((IEnumerable)Call(d, "OrderedAccounts")).Cast<object>().Select(a => S(a, "id")).ToList();
                // Home accounts come first in cascade order (davi 1, bia 2), then those without a
                // position, then each source account under an id of the form sourceId:account-n.
                Assert.Equal(new[] { "davi", "bia", "kk", "zen", id + ":account-1", id + ":account-2" }, ordered);

                Call(d, "DrawFlow", g, new RectangleF(12, 0, 1096, 60));
                var kinds = ((IEnumerable)Field(d, "hits")).Cast<object>().Select(h => (string)Field(h, "Kind")).ToList();
                // Drawing the strip records one hit per chip, named account: plus the account id.
                Assert.Contains("account:" + id + ":account-2", kinds);

                // A codex account reads its weekly window only; a glm account the tighter of its two.
                Func<string, object> account = key => ((IEnumerable)Call(d, "OrderedAccounts")).Cast<object>().Single(a => S(a, "id") == key);
                // kk has 82% left on the weekly window, so 18% is shown as used.
                Assert.Equal("18%", Call(d, "ShortAccountStatus", account("kk")));
                // zen has 8% left on its 5 h window and 92% on the weekly one, so the 5 h window
                // is the tighter and reads as 92% used.
                Assert.Equal("5h 92%", Call(d, "ShortAccountStatus", account("zen")));
                Call(d, "OpenQuota", new RectangleF(12, 64, 118, 30), "kk");
                var popover = (ToolStripDropDown)Field(d, "quotaPopover");
                Assert.True(popover.Visible);
                string card = ((ToolStripControlHost)popover.Items[0]).Control.Controls[0].AccessibleName;
                // The card names only the weekly window for this provider.
                Assert.Contains("7d · used 18%", card); Assert.DoesNotContain("5h", card);

                // The first refresh sets the baseline count before the clock moves.
                Call(d, "RefreshAccountClock");
                int before = (int)Field(d, "accountClockInvalidations");
                // qaReturnNow moves the clock 3601 s ahead, one second past the source windows'
                // reset at Now + 3600, which must trigger exactly one repaint.
                SetField(d, "qaReturnNow", (double?)(Now + 3601));
                Call(d, "RefreshAccountClock");
                Assert.Equal(before + 1, (int)Field(d, "accountClockInvalidations"));
                // The popover is a window of its own, unowned: it outlives the Dashboard unless closed.
                popover.Close();
            }
        }

        // Job 22: sources leave as a password-encrypted file and come back in; a wrong password is
        // refused.
        [Fact]
        public void Transfer_ExportImportAndWrongPassword()
        {
            using (Dashboard d = Window())
            {
                object source = NewSource(d, "Lab", "https://feed.example/machines/v1/feed", "lab-token");
                // Export encrypts the serialized source list with the password.
                byte[] file = FeedVault.Export(Encoding.UTF8.GetBytes(Json.Serialize(new { sources = Call(d, "SourceData") })), "transfer-password");
                // The plain token must not appear anywhere in the exported bytes.
                Assert.DoesNotContain("lab-token", Encoding.UTF8.GetString(file));
                Sources(d).Clear();
                // Import decrypts and ApplyImportedSources rebuilds the list, keeping each
                // source's id and token.
                Call(d, "ApplyImportedSources", Json.DeserializeObject(Encoding.UTF8.GetString(FeedVault.Import(file, "transfer-password"))));
                Assert.Equal(Field(source, "Id"), Field(Sources(d)[0], "Id"));
                Assert.Equal("lab-token", Field(Sources(d)[0], "Token"));
                // A wrong password fails decryption instead of yielding other data.
                Assert.Throws<CryptographicException>(() => FeedVault.Import(file, "another-password"));
            }
        }

        // A loopback share-management server: it keeps shares and records the requests.
        sealed class ShareServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            internal readonly string Url; internal readonly List<string> Requests = new List<string>();
            internal readonly List<Dictionary<string, object>> Shares = new List<Dictionary<string, object>>();
            internal ShareServer()
            {
                // Port 0 lets the system pick a free port; the probe is stopped so HttpListener
                // can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Url = "http://127.0.0.1:" + port + "/machines/v1/shares";
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
                // A background thread ends with the test process even if Stop is never called.
                new Thread(Serve) { IsBackground = true }.Start();
            }
            void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener stops, which ends the loop.
                    try { context = listener.GetContext(); } catch { return; }
                    var r = context.Request; string body = new StreamReader(r.InputStream).ReadToEnd();
                    var request = body.Length > 0 ? (Dictionary<string, object>)Json.DeserializeObject(body) : null;
                    object reply = new { };
                    // Each request is logged as method, path with query, Authorization header and
                    // body, which the share test matches as plain text.
                    Requests.Add(r.HttpMethod + " " + r.Url.PathAndQuery + " " + r.Headers["Authorization"] + " " + body);
                    // The path prefix /machines/v1/shares is 19 characters long, so what follows
                    // splits into the share id and an optional action.
                    string[] parts = r.Url.AbsolutePath.Substring(19).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    var share = parts.Length > 0 ? Shares.Find(s => (string)s["id"] == parts[0]) : null;
                    // GET on the root lists, any other root call creates a share with a
                    // 24-character id.
                    if (parts.Length == 0 && r.HttpMethod == "GET") reply = new { shares = Shares };
                    else if (parts.Length == 0)
                    {
                        Shares.Add(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N").Substring(0, 24) }, { "name", request["name"] }, { "level", request["level"] }, { "created_at", (long)Now }, { "last_seen_at", null } });
                        // The returned token ends in the share count, so the second share gets
                        // read-token-2.
                        reply = new { url = "https://feed.example/machines/v1/feed", token = "read-token-" + Shares.Count };
                    }
                    else if (parts[1] == "rename") share["name"] = request["name"];
                    else if (parts[1] == "renew") share["renewed"] = request["expires_in_days"];
                    else Shares.Remove(share);
                    byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                    context.Response.ContentType = "application/json"; context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
                }
            }
            public void Dispose() { listener.Stop(); }
        }

        /// <summary>
        /// Finds a button by its text inside the given share row, rows counted in list order from
        /// 0.
        /// </summary>
        static Button ShareButton(Control panel, string text, int row) { return panel.Controls.OfType<FlowLayoutPanel>().Where(r => (r.Tag as string) == "share-row").ElementAt(row).Controls.OfType<Button>().Single(b => b.Text == text); }

        // Job 23: read-only shares are created, listed, renamed, renewed and revoked through the share
        // popover, all with the admin token.
        [Fact]
        public void Shares_CreateListRenameRenewRevoke()
        {
            using (Dashboard d = Window())
            using (var server = new ShareServer())
            {
                // A share listed before the panel opens, so the first load must show it.
                server.Shares.Add(new Dictionary<string, object> { { "id", "0123456789abcdef01234567" }, { "name", "Old board" }, { "level", "detailed" }, { "created_at", "2026-01-01T00:00:00Z" }, { "last_seen_at", (long)Now } });
                SetField(d, "adminUrl", server.Url); SetField(d, "adminToken", "admin-token");
                Call(d, "SharePanel", new RectangleF(12, 130, 100, 26));
                var panel = Panel(d);
                // The control count before any rows exist, to show later that row rebuilds add no
                // stray controls.
                int form = panel.Controls.Count;
                Func<int> rows = () => panel.Controls.OfType<FlowLayoutPanel>().Count(r => (r.Tag as string) == "share-row");
                // A share appears as a label whose text starts with its name and a line break.
                Func<string, bool> listed = name => panel.Controls.OfType<Label>().Any(l => l.Text.StartsWith(name + "\n"));
                Pump(() => listed("Old board"));

                panel.Controls.OfType<TextBox>().First().Text = "Lab board";
                panel.Controls.OfType<Button>().First(b => b.Text == "Create and copy link + token").PerformClick();
                // Creating copies the link with the new token to the clipboard field; read-token-2
                // because the seeded share is the first.
                Pump(() => ((string)Field(d, "qaTechnicalClipboard")).Contains("#token=read-token-2"));
                panel.Controls.OfType<Button>().First(b => b.Text == "Refresh active links").PerformClick();
                Pump(() => listed("Lab board") && rows() == 2);

                ShareButton(panel, "Rename", 1).PerformClick();
                // Rename opens an inline text box and a confirm button, both tagged share-row.
                panel.Controls.OfType<TextBox>().Single(t => (t.Tag as string) == "share-row").Text = "Lab wall";
                panel.Controls.OfType<Button>().Single(b => (b.Tag as string) == "share-row").PerformClick();
                Pump(() => listed("Lab wall") && rows() == 2);
                ShareButton(panel, "+30 days", 1).PerformClick();
                // +30 days on the second row sends renew, which the server records as renewed.
                Pump(() => server.Shares[1].ContainsKey("renewed") && rows() == 2);
                ShareButton(panel, "Revoke", 0).PerformClick();
                Pump(() => server.Shares.Count == 1 && rows() == 1 && !listed("Old board"));
                // Apart from the rows, the panel holds the same controls it had when opened.
                Assert.Equal(form, panel.Controls.Cast<Control>().Count(c => (c.Tag as string) != "share-row"));
                Assert.All(server.Requests, r => Assert.Contains(" Bearer admin-token ", r));
                // The create request sends the typed name, the basic level and 7 days.
                Assert.Contains("POST /machines/v1/shares Bearer admin-token {\"name\":\"Lab board\",\"level\":\"basic\",\"days\":7}", server.Requests);
                // The list is fetched with a limit of 100.
                Assert.Contains(server.Requests, r => r.StartsWith("GET /machines/v1/shares?limit=100 "));
            }
        }

        // Job 24: the developer share starts masked with Reveal off, shows and copies the read token
        // only while revealed, and downloads the schema without any token.
        [Fact]
        public void DeveloperShare_SnippetsRevealAndSchema()
        {
            using (Dashboard d = Window())
            using (var feed = new LocalFeedQA(Json.Serialize(new { url = "https://feed.example/machines/v1/feed", token = "read-token-24" })))
            using (var schema = new LocalFeedQA("{\"$schema\":\"https://json-schema.org/draft/2020-12/schema\"}") { PublicResource = true, ExpectedRequest = "GET /machines/v1/feed HTTP/1.1" })
            {
                Call(d, "SharePanel", new RectangleF(12, 130, 100, 26));
                object session = Field(d, "technicalShare");
                Func<string, Button> button = name => (Button)Popover(d, name);
                Func<string> text = () => (string)Call(d, "TechnicalText");
                button("technical-expand").PerformClick();
                // Before any share exists the snippet shows MASKED and Reveal is disabled.
                Assert.Contains("MASKED", text());
                Assert.False(button("technical-reveal").Enabled);

                feed.ExpectedRequest = "POST /machines/v1/shares HTTP/1.1";
                SetField(d, "adminUrl", feed.Url.Replace("/feed", "/shares")); SetField(d, "adminToken", feed.Token);
                // Creating the share with the admin token fills the session with the read token.
                Await(Call(d, "CreateReadShare", session, "QA", "detailed", 7));
                Assert.True(feed.Authenticated);
                button("technical-curl").PerformClick();
                // While masked, the copied curl snippet holds no token.
                Assert.DoesNotContain("read-token-24", (string)Field(d, "qaTechnicalClipboard"));
                button("technical-reveal").PerformClick();
                Assert.Contains("read-token-24", text());
                button("technical-curl").PerformClick();
                // Once revealed, the copied snippet carries the read token as a bearer header.
                Assert.Contains("'Authorization: Bearer read-token-24'", (string)Field(d, "qaTechnicalClipboard"));
                // A second Reveal click masks the token again.
                button("technical-reveal").PerformClick();
                Assert.DoesNotContain("read-token-24", text());

                string path = Path.Combine(Path.GetTempPath(), "schema-" + Guid.NewGuid().ToString("N") + ".json");
                SetField(d, "qaSchemaUrl", schema.Url); SetField(d, "qaSchemaPath", path);
                button("technical-download").PerformClick();
                Pump(() => (bool)Field(d, "qaSchemaFinished"));
                // The schema file is saved, the expected request arrived, and it carried no
                // Authorization header.
                Assert.True(File.Exists(path) && schema.Authenticated && !schema.HadAuthorization);
                File.Delete(path);
            }
        }

        [Fact]
        public void Parse_Token_Endpoint_AcceptTheirFormsAndRejectTheRest()
        {
            // A pasted block with a header line and URL: is accepted; the percent-encoded token
            // after #token= is decoded, so ab%2Bc becomes ab+c.
            var parsed = FeedClient.Parse("GeControl Machines Feed v1\r\nURL: https://feed.example/machines/v1/feed#token=ab%2Bc", "");
            Assert.Equal("https://feed.example/machines/v1/feed", parsed.Key);
            Assert.Equal("ab+c", parsed.Value);
            // A token may also be given as a full Authorization: Bearer header.
            Assert.Equal("x-1", FeedClient.Parse("https://feed.example/machines/v1/feed", "Authorization: Bearer x-1").Value);
            // The exception message is a short code naming the bad part: token, url or pin.
            Assert.Equal("token", Assert.Throws<InvalidDataException>(() => FeedClient.Parse("https://feed.example/machines/v1/feed", " ")).Message);
            Assert.Equal("url", Assert.Throws<InvalidDataException>(() => FeedClient.Parse("feed.example/machines", "x")).Message);
            Assert.Equal("token", Assert.Throws<InvalidDataException>(() => FeedClient.Token("Bearer two words")).Message);
            // Plain http to another host, userinfo, a query string and non-http schemes are all
            // rejected even when the second argument is true.
            foreach (string url in new[] { "http://feed.example/machines/v1/feed", "https://user:pw@feed.example/f", "https://feed.example/f?level=basic", "ftp://feed.example/f" })
                Assert.Equal("url", Assert.Throws<InvalidDataException>(() => FeedClient.Endpoint(url, true)).Message);
            // Loopback over http is accepted only when the second argument allows it.
            Assert.Throws<InvalidDataException>(() => FeedClient.Endpoint("http://127.0.0.1:8080/machines/v1/feed", false));
            Assert.True(FeedClient.Endpoint("http://127.0.0.1:8080/machines/v1/feed", true).IsLoopback);
            // A pin of 32 colon-separated hex bytes becomes 64 lowercase hex characters; AA
            // repeated 32 times gives 64 a's.
            Assert.Equal(new string('a', 64), FeedClient.Pin(string.Join(":", Enumerable.Repeat("AA", 32))));
            Assert.Equal("pin", Assert.Throws<InvalidDataException>(() => FeedClient.Pin("abc")).Message);
        }

        [Fact]
        public void Request_SendsOneExactBearerGet_AndMapsFailuresToCodes()
        {
            using (var feed = new LocalFeedQA("{\"ok\":true}"))
            {
                Assert.Equal("{\"ok\":true}", Await(FeedClient.Request(feed.Url, feed.Token, "GET", null, true, "")));
                // Exactly one request with the expected bearer token reaches the server.
                Assert.True(feed.Authenticated && feed.Requests == 1);
                // Each status is mapped to its code, and a redirect (302) also counts as offline.
                foreach (var pair in new[] { Tuple.Create(401, "expired"), Tuple.Create(429, "limited"), Tuple.Create(503, "offline"), Tuple.Create(302, "offline") })
                {
                    feed.Status = pair.Item1;
                    var error = Assert.ThrowsAny<WebException>(() => Await(FeedClient.Request(feed.Url, feed.Token, "GET", null, true, "")));
                    Assert.Equal(pair.Item2, FeedClient.Error(error));
                }
                // A body of 1048577 bytes, one more than 1048576 (1 MiB), is refused with the size
                // code.
                feed.Status = 200; feed.Body = new string('x', 1048577);
                Assert.Equal("size", Assert.Throws<InvalidDataException>(() => Await(FeedClient.Request(feed.Url, feed.Token, "GET", null, true, ""))).Message);
            }
        }

        [Fact]
        public void Vault_KeepsTokensOutOfTheFile_AndRefusesTampering()
        {
            string path = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"), "widget-sources.dpapi");
            try
            {
                FeedVault.Save(path, new { sources = new[] { new { token = "secret-token-1" } } });
                // Saving twice replaces the file; only the second token may be read back.
                FeedVault.Save(path, new { sources = new[] { new { token = "secret-token-2" } } });
                Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
                Assert.Equal("secret-token-2", S(List(((IDictionary)FeedVault.Load(path))["sources"])[0], "token"));
                // One file in the folder means no temporary or backup copy is left beside it.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
                // Quarantine moves the file out of its path.
                FeedVault.Quarantine(path);
                Assert.False(File.Exists(path));

                byte[] sealedBytes = FeedVault.Protect(Encoding.UTF8.GetBytes("plain"), "password-1");
                Assert.Equal("plain", Encoding.UTF8.GetString(FeedVault.Unprotect(sealedBytes, "password-1")));
                // Flipping one bit in the sealed bytes must make decryption fail rather than
                // return altered text.
                sealedBytes[40] ^= 1;
                Assert.Throws<CryptographicException>(() => FeedVault.Unprotect(sealedBytes, "password-1"));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        [Fact]
        public void Apply_KeepsTheSnapshotOnBadJson_AndTakesTheWholeViewOnGoodJson()
        {
            using (Dashboard d = Window())
            {
                object source = NewSource(d, "Lab", "https://feed.example/machines/v1/feed", "lab-token");
                Call(d, "ParseFeed", source, SourceFeed("Lab")); SetField(source, "Error", "");
                SetField(d, "sourceFilter", Field(source, "Id"));
                Call(d, "ApplyHomeFeed", HomeFeed(Now));
                // A home poll keeps the chosen source's view.
                Assert.All(List(Field(d, "machines")), m => Assert.Same(source, Field(m, "Source")));
                object before = List(Field(d, "homeMachines"))[0];
                // Both a syntax error and maquinas given as an object throw, and the home snapshot
                // is left as it was.
                Assert.ThrowsAny<Exception>(() => Call(d, "Apply", "{ invalid json"));
                Assert.ThrowsAny<Exception>(() => Call(d, "Apply", "{\"maquinas\":{}}"));
                Assert.Same(before, List(Field(d, "homeMachines"))[0]);
                Call(d, "Apply", HomeFeed(Now));
                // A good Apply shows the home machines alone, without the source machine.
                Assert.Equal("atlas", ((IDictionary)Field(List(Field(d, "machines")).Single(), "Data"))["id"]);
            }
        }

        [Fact]
        public void CompactHomeHistories_CountsConvertedPointsOnce_AndSkipsMixedArrays()
        {
            using (Dashboard d = Window())
            {
                // A full point has all seven keys; the point with only t is what makes the mixed
                // array unconvertible.
                Func<Dictionary<string, object>> point = () => new Dictionary<string, object> { { "cpu", 1 }, { "gpu", 2 }, { "gpu_c", 3 }, { "ram", 4 }, { "t", 5L }, { "vram_total_gb", 6 }, { "vram_used_gb", 7 } };
                var mixed = new object[] { point(), new Dictionary<string, object> { { "t", 1 } } };
                var rows = new object[] { new Dictionary<string, object> { { "history_24h", new object[] { point(), point() } }, { "historico", new object[] { point() } }, { "history_30m", mixed } } };
                // Two points in history_24h and one in historico are converted, 3 in all; the
                // mixed array is skipped.
                Assert.Equal(3, Call(d, "CompactHomeHistories", (object)rows));
                // Converted points are not counted again, so a second pass returns 0.
                Assert.Equal(0, Call(d, "CompactHomeHistories", (object)rows));
                Assert.IsType<Dictionary<string, object>>(mixed[0]);
            }
        }

        [Fact]
        public void AccountRules_ChipWindowTotalsReturnAndGroups()
        {
            using (Dashboard d = Window())
            {
                SetField(d, "epoch", Now);
                Func<string, string, object, object, object, Dictionary<string, object>> account = (id, state, h5, d7, rank) => (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(new {
                    id, apelido = id, provedor = "claude", estado = state, posicao_cascata = rank, medido_epoch = Now, janelas = new { h5 = new { restante_pct = h5, renova_epoch = Now + 630 }, d7 = new { restante_pct = d7 } } }));
                var tight = account("tight", "ok", 8, 92, 2); var week = account("week", "ok", 75, 60, null); var reserve = account("reserve", "ok", 90, 90, 1); reserve["reserva"] = true;
                var credits = account("credits", "creditos", 0, 0, 3); credits["provedor"] = "codex";
                // tight has 8% left on 5 h, so the tighter window shows 92% used; week has 60%
                // left on the weekly window, so 40%.
                Assert.Equal("5h 92%", Call(d, "ShortAccountStatus", tight));
                Assert.Equal("40%", Call(d, "ShortAccountStatus", week));
                // The cascade position, here 2, is shown in front of the name.
                Assert.Equal("#2 tight", Call(d, "ShortAccountName", tight));
                // A creditos state is not counted as exhausted and shows no return time.
                Assert.False((bool)Call(d, "AccountExhausted", credits));
                Assert.False((bool)Call(d, "ShowAccountReturn", credits));
                Assert.True((bool)Call(d, "AccountExhausted", account("zero", "ok", 0, 50, 1)));
                // 0% left on 5 h means exhausted, and the reset 630 s away reads as 10 minutes.
                Assert.StartsWith("returns in 10 min", (string)Call(d, "AccountBottom", account("zero", "ok", 0, 50, 1)));

                SetField(d, "homeFlow", new Dictionary<string, object> { { "contas", new object[] { reserve, week, credits, tight } } });
                Call(d, "RebuildGroups");
                var ordered = ((IEnumerable)Call(d, "OrderedAccounts")).Cast<object>().Select(a => S(a, "id")).ToArray();
                // Cascade positions come first (tight 2, credits 3), then week without one, and
                // the reserve account last despite its position 1.
                Assert.Equal(new[] { "tight", "credits", "week", "reserve" }, ordered);
                // The first group sums its accounts by provider into one line.
                Assert.Equal("Claude 3/3 accounts OK · Codex credits · 4 accounts", Call(d, "AccountTotals", ((IList)Call(d, "AccountGroups"))[0]));
                // The group fields live on the strip's copies only.
                Assert.False(tight.ContainsKey("_group_id"));
            }
        }

        [Fact]
        public void SourceState_LiveOnlyWhileCurrent()
        {
            using (Dashboard d = Window())
            {
                object source = NewSource(d, "Lab", "https://feed.example/machines/v1/feed", "lab-token");
                SetField(source, "Error", "");
                // Stamps of 0 and ten minutes in the future both count as stale; only a current
                // stamp is live.
                foreach (var stamp in new[] { Tuple.Create(0.0, "Stale data", "stale"), Tuple.Create(Now + 600, "Stale data", "stale"), Tuple.Create(Now, "Live", "live") })
                {
                    SetField(source, "Stamp", stamp.Item1);
                    Assert.Equal(stamp.Item2, Call(d, "SourceState", source)); Assert.Equal(stamp.Item3, Property(source, "Status"));
                }
                SetField(source, "Error", "expired");
                // An error makes the source's status error and disables it whatever its stamp.
                Assert.Equal("error", Property(source, "Status")); Assert.False((bool)Property(source, "Enabled"));
            }
        }
    }
}
