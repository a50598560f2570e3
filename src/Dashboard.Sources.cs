/*
 * Turns remote machine feeds into dashboard data and merges them with the home machines under one
 * source filter. LoadSources reads the stored source list from the vault at startup, and
 * SaveSources writes it back. RefreshSourcesInTurn fetches each source one after another.
 * ParseFeed checks each feed, range-checks every value and fills the source's Machines, Flow and
 * Stamp. RebuildGroups then runs on the UI thread to rebuild the shared machines list, flow and
 * scroll state for the current sourceFilter. The drawing and menu methods read that state and
 * register hits for the toolbar, group headers and filter menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace FenveBex {
sealed partial class Dashboard : Form {
// The account strip's scroll offset and the target its animation moves toward.
int flowScroll, flowTarget;
/// <summary>
/// A wheel or arrow scroll lands at once, clamped to the content, and stops any animation.
/// </summary>
void ScrollAccounts(int delta) { flowScroll = Math.Max(0, Math.Min(FlowMaxScroll(), flowScroll + delta)); flowTarget = flowScroll; flowAnimation.Stop(); Invalidate(); }
/// <summary>
/// "all", "home" or a source id, kept in the vault. A vault that had to be recreated leaves a
/// notice for the start balloon; sourceStoreError stays set while no vault can be written at all.
/// </summary>
string sourceFilter = "all", sourceStoreNotice = ""; bool sourceStoreError, homeCollapsed;
// Written only by the set-aside RefreshSourceBasicLevel.
string machineMessage = "";
/// <summary>
/// The home snapshot counts as stale with the same bounds SourceCurrent uses: gerado_epoch more
/// than 150 s old or more than 120 s ahead. Before the first snapshot epoch is 0, which is stale.
/// </summary>
bool Stale { get { return Now - epoch > 150 || epoch - Now > 120; } }
/// <summary>
/// The strip works on copies, so the group fields never reach the feed's own account objects.
/// Remote ids get the "&lt;sourceId&gt;:" prefix that AccountStale and the account hits rely on, which
/// also keeps "account-1" of two sources apart.
/// </summary>
object GroupAccount(object account, string groupId, string groupName, int order, string colorHex) { Dictionary<string,object> clone = new Dictionary<string,object>(Map(account)); string id = S(Get(account, "id")); if (groupId != "home" && !id.StartsWith(groupId + ":", StringComparison.Ordinal)) clone["id"] = groupId + ":" + id; clone["_group_id"] = groupId; clone["_group_order"] = order; clone["_group_name"] = groupName; clone["_group_color"] = colorHex; return clone; }
/// <summary>
/// An account is stale if its state normalizes to "desatualizado", or if medido_epoch is over 1200
/// s old or over 120 s ahead. Otherwise it follows its source, found through the "&lt;id&gt;:"
/// prefix, or Stale when no source matches, as for home accounts. Example: measured 1300 s ago
/// means stale even while the source is live. A measured value of 0 or below skips the age check.
/// </summary>
bool AccountStale(object account) { string id = S(Get(account, "id")); Source source = sources.Find(delegate(Source x) { return id.StartsWith(x.Id + ":", StringComparison.Ordinal); }); double measured = N(Get(account, "medido_epoch")); if (NormalizeAccountState(S(Get(account, "estado"))) == "desatualizado") return true; if (measured > 0 && (Now - measured > 1200 || measured - Now > 120)) return true; return source != null ? !SourceCurrent(source) : Stale; }
/// <summary>
/// The checks run in order: "expired" and "limited" get their own labels, no error splits into
/// stale or live, and any other error text reads as offline.
/// </summary>
string SourceState(Source s) { return s.Error == "expired" ? T("Expirada ou revogada", "Expired or revoked", "期限切れ・失効") : s.Error == "limited" ? T("Limite temporário", "Rate limited", "一時制限") : s.Error.Length == 0 ? (!SourceCurrent(s) ? T("Dados antigos", "Stale data", "古い情報") : T("Ao vivo", "Live", "ライブ")) : T("Fonte offline", "Source offline", "接続できません"); }
/// <summary>
/// A hex string that FromHtml cannot parse falls back to purple.
/// </summary>
Color GroupColor(string hex) { try { return ColorTranslator.FromHtml(hex); } catch { return purple; } }
/// <summary>
/// Live means no error, a stamp set, and a stamp at most 150 s old and at most 120 s ahead.
/// Example: a stamp of Now-151 gives false.
/// </summary>
bool SourceCurrent(Source s) { return s.Error.Length == 0 && s.Stamp > 0 && Now - s.Stamp <= 150 && s.Stamp - Now <= 120; }
/// <summary>
/// A value that is not a string becomes "", which yields the fallback. Text over 80 chars, control
/// chars, "@", URLs, slashes, backslashes and credential words (case-insensitive) also yield the
/// fallback, so a path like "C:\data" is never shown.
/// </summary>
string SafeLabel(object value, string fallback="") { string s = value as string ?? ""; return s.Length > 80 || Regex.IsMatch(s, @"[\x00-\x1f\x7f@]|https?://|bearer|token|secret|senha|password|[/\\]", RegexOptions.IgnoreCase) ? fallback : s.Length == 0 ? fallback : s; }
/// <summary>
/// N is read with a default of -1, so an unreadable value, NaN or anything outside 0..100 comes
/// back as null rather than a number.
/// </summary>
object Percent(object value) { double n = N(value, -1); return n >= 0 && n <= 100 ? (object)n : null; }
/// <summary>
/// Accepts 0..1e12 inclusive, and returns null otherwise.
/// </summary>
object Positive(object value) { double n = N(value, -1); return n >= 0 && n <= 1e12 ? (object)n : null; }
/// <summary>
/// Sums used and slots over entries whose value is an array of two or more. Each sum stays null
/// unless some entry supplies it. Example: {a:[2,4], b:[null,3]} gives [2,7].
/// </summary>
object CombinedAgents(object value) { double used = 0, slots = 0; bool hasUsed = false, hasSlots = false; foreach (var e in Map(value)) { List<object> p = Arr(e.Value); if (p.Count >= 2) { if (p[0] != null) { used += N(p[0]); hasUsed = true; } if (p[1] != null) { slots += N(p[1]); hasSlots = true; } } } return new object[] { hasUsed ? (object)used : null, hasSlots ? (object)slots : null }; }
/// <summary>
/// Only whole numbers in 0..maximum pass, so 2.5 or -1 become null.
/// </summary>
object FeedCount(object value, double maximum=10000) { double n = N(value, -1); return n >= 0 && n <= maximum && n == Math.Floor(n) ? (object)n : null; }
/// <summary>
/// Used is kept only when valid and not above a valid total. Used 20 with total 16 gives null, and
/// with no valid total used is kept as it is.
/// </summary>
object MetricUsed(object value, object total) { object used = Positive(value), limit = Positive(total); return used != null && (limit == null || N(used) <= N(limit)) ? used : null; }
/// <summary>
/// Temperatures outside 0..150 °C become null.
/// </summary>
object Temperature(object value) { double n = N(value, -1); return n >= 0 && n <= 150 ? (object)n : null; }
/// <summary>
/// Keeps at most maximum points in input order, and only kept points count toward the cap. It skips
/// timestamps older than 86580 s (24 h plus 180 s) or more than 120 s ahead. Each metric is checked
/// on its own, so one bad field nulls only that field.
/// </summary>
List<object> FeedHistory(object value, int maximum) { List<object> points = new List<object>(); foreach (object item in Arr(value)) { if (points.Count >= maximum) break; double at = N(Get(item, "t"), -1); if (double.IsNaN(at) || double.IsInfinity(at) || at < Now - 86580 || at > Now + 120) continue; points.Add(new { t = at, cpu = Percent(Get(item, "cpu")), ram = Percent(Get(item, "ram")), gpu = Percent(Get(item, "gpu")), cpu_c = Temperature(Get(item, "cpu_c")), gpu_c = Temperature(Get(item, "gpu_c")), disk_read_bps = Positive(Get(item,"disk_read_bps")), disk_write_bps = Positive(Get(item,"disk_write_bps")), rede_rx_bps = Positive(Get(item,"rede_rx_bps")), rede_tx_bps = Positive(Get(item,"rede_tx_bps")), vram_used_gb = MetricUsed(Get(item, "vram_used_gb"), Get(item, "vram_total_gb")), vram_total_gb = Positive(Get(item, "vram_total_gb")) }); } return points; }
/// <summary>
/// Keeps up to 24 occupants, and rejected labels are dropped, not replaced.
/// </summary>
List<object> FeedOccupants(object value) { List<object> result = new List<object>(); foreach (object item in Arr(value)) { if (result.Count >= 24) break; string occupant = SafeLabel(item); if (occupant.Length > 0) result.Add(occupant); } return result; }
/// <summary>
/// Returns the pair [running, slots], and either half may be null.
/// </summary>
object FeedCapacity(object value) { return new object[] { FeedCount(Get(value, "running"), 10000), FeedCount(Get(value, "slots"), 10000) }; }
/// <summary>
/// Rebuilds a stored Source. Any InvalidDataException thrown here makes LoadSources discard the
/// whole vault.
/// </summary>
Source DecodeSource(object data) {
// The id must be exactly 32 lowercase hex characters.
Source s = new Source(); s.Id = S(Get(data, "id")); if (!Regex.IsMatch(s.Id, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException();
// FeedClient.Parse returns the endpoint key and the token. The key goes through Endpoint with the
// test flag and is stored as an absolute URI.
var endpoint = FeedClient.Parse(S(Get(data, "url")), S(Get(data, "token"))); s.Url = FeedClient.Endpoint(endpoint.Key, test).AbsoluteUri; s.Token = endpoint.Value;
// Falls back to the localized "Source" name.
s.Name = SafeLabel(Get(data, "name"), T("Fonte", "Source", "接続先"));
// A color not in the palette is ignored, so the Source keeps its own default.
string color = S(Get(data, "color")); if (Array.IndexOf(palette, color) >= 0) s.ColorHex = color; s.Collapsed = B(Get(data, "collapsed")); s.Pin = FeedClient.Pin(S(Get(data, "pin")));
return s; }
/// <summary>
/// Mirrors the fields DecodeSource reads. Runtime state such as Machines, Flow, Stamp and Error is
/// not persisted.
/// </summary>
List<object> SourceData() { return sources.ConvertAll<object>(delegate(Source s) { return new { id = s.Id, name = s.Name, url = s.Url, token = s.Token, color = s.ColorHex, collapsed = s.Collapsed, pin = s.Pin }; }); }
/// <summary>
/// In test mode sources load only from an explicit path. A missing file returns early, leaving the
/// defaults and no error.
/// </summary>
void LoadSources(string isolatedQaPath=null) { if (test && isolatedQaPath == null) return; string path = isolatedQaPath ?? VaultPath; sourceStoreError = false;
// The root must be a dictionary with a "sources" array of at most 16 entries.
try { if (!File.Exists(path)) return; object root = FeedVault.Load(path); if (!(root is Dictionary<string,object>) || !(Get(root, "sources") is object[])) throw new InvalidDataException(); List<object> data = Arr(Get(root, "sources")); if (data.Count > 16) throw new InvalidDataException();
// A repeated id, or a repeated url and token pair, rejects the whole vault.
foreach (object item in data) { Source s = DecodeSource(item); if (sources.Exists(delegate(Source x) { return x.Id == s.Id || (x.Url == s.Url && x.Token == s.Token); })) throw new InvalidDataException(); sources.Add(s); }
adminUrl = S(Get(root, "admin_url")); adminToken = S(Get(root, "admin_token")); sourceFilter = S(Get(root, "filter")); homeCollapsed = B(Get(root, "home_collapsed"));
// A filter naming no known source, including an empty one, falls back to "all".
if (sourceFilter != "all" && sourceFilter != "home" && !sources.Exists(delegate(Source x) { return x.Id == sourceFilter; })) sourceFilter = "all"; }
catch {
// Any failure clears every field that may already have been read, so no half-loaded list or admin
// credentials remain.
sources.Clear(); adminUrl = ""; adminToken = ""; sourceFilter = "all";
// The unreadable file is quarantined and replaced by an empty vault. If that also throws,
// sourceStoreError is set, which makes SaveSources refuse all later writes.
try { FeedVault.Quarantine(path); FeedVault.Save(path, new { sources = new object[0], filter = "all" }); sourceStoreError = false; sourceStoreNotice = T("Cofre de fontes ilegível — recriado. Adicione suas fontes novamente.", "Source vault unreadable — recreated. Add your sources again.", "接続先の保管庫を読めないため再作成しました。接続先を再追加してください。"); }
catch { sourceStoreError = true; sourceStoreNotice = SourceError(new InvalidDataException("vault")); } }
}
/// <summary>
/// Skipped in test mode. Every failure, including a store already marked broken, surfaces as
/// InvalidDataException("vault").
/// </summary>
void SaveSources() { if (test) return; if (sourceStoreError) throw new InvalidDataException("vault"); try { FeedVault.Save(VaultPath, new { sources = SourceData(), admin_url = adminUrl, admin_token = adminToken, filter = sourceFilter, home_collapsed = homeCollapsed }); } catch { throw new InvalidDataException("vault"); } }
/// <summary>
/// Called through BeginInvoke after each refresh and again after a filter change.
/// </summary>
void RebuildGroups() {
// Rebuilds machines and the account flow from home and source data according to sourceFilter.
PruneSummaryCaches();
// Home machines appear under "all" or "home".
machines.Clear(); if (sourceFilter == "all" || sourceFilter == "home") machines.AddRange(homeMachines);
foreach (Source s in sources) if (sourceFilter == "all" || sourceFilter == s.Id) machines.AddRange(s.Machines);
List<object> accounts = new List<object>();
// Home accounts get group order 0 and a fixed cyan.
if (sourceFilter == "all" || sourceFilter == "home") foreach (object a in Arr(Get(homeFlow, "contas"))) accounts.Add(GroupAccount(a, "home", HomeName, 0, "#59dbe7"));
// Sources get order i+1, so groups follow the list order.
for (int i = 0; i < sources.Count; i++) { Source s = sources[i]; if (sourceFilter == "all" || sourceFilter == s.Id) foreach (object a in Arr(Get(s.Flow, "contas"))) accounts.Add(GroupAccount(a, s.Id, s.Name, i + 1, s.ColorHex)); }
// Changing the filter resets both scroll offsets and stops the animation, so the strip does not
// keep an offset from another list.
if (lastAccountFilter != sourceFilter) { flowScroll = 0; navScroll = 0; flowAnimation.Stop(); lastAccountFilter = sourceFilter; }
// The "desatualizado" flag uses Stale only for the home filter. Otherwise it is false, and
// AccountStale decides per account.
flow = new Dictionary<string, object> { { "contas", accounts }, { "desatualizado", sourceFilter == "home" ? Stale : (object)false } };
// 101 is a sentinel above any valid percent. Only non-stale accounts count. Example: windows at 40
// and 12 give 12, and no values give null.
double low = 101; foreach (object a in accounts) { if (!AccountStale(a)) foreach (string role in new[] { "h5", "d7" }) { object r = Get(Get(Get(a, "janelas"), role), "restante_pct"); if (r != null) low = Math.Min(low, N(r)); } }
// The scroll is clamped to the new content after the account list changes.
Map(flow)["menor_folga_pct"] = low <= 100 ? (object)low : null; EnsureSummarySelection(false); flowScroll = Math.Max(0, Math.Min(flowScroll, FlowMaxScroll())); flowTarget = flowScroll; ResizeDashboard(); InvalidateTelemetry();
}
/// <summary>
/// Structural problems throw InvalidDataException with a "format:" message, while a single bad
/// value becomes null. Besides returning machines, a successful parse sets s.Flow, s.Stamp and
/// s.Root.
/// </summary>
List<Machine> ParseFeed(Source s, string json) {
object root = FeedRoot(json);
// The schema string must match exactly.
if (S(Get(root, "version")) != "fenvebex-machines-feed/1") throw new InvalidDataException("format:version/schema");
string level = S(Get(root, "level")); if (level != "basic" && level != "detailed") throw new InvalidDataException("format:level");
// Uses the same 150 s and 120 s window as SourceCurrent. Example: generated = Now-200 rejects the
// whole feed.
double generated = N(Get(root, "generated_at"), 0); if (double.IsNaN(generated) || double.IsInfinity(generated) || generated <= 0 || generated - Now > 120 || Now - generated > 150) throw new InvalidDataException("format:generated_at/at");
if (!(Get(root, "machines") is object[])) throw new InvalidDataException("format:machines");
// More than 100 machines rejects the feed.
List<object> items = Arr(Get(root, "machines")); if (items.Count > 100) throw new InvalidDataException("format:machines (max 100)");
List<Machine> result = new List<Machine>(); HashSet<string> seen = new HashSet<string>(); int accountIndex = 0;
// Machine ids must be valid labels and unique within the feed. The source-id prefix keeps equal
// ids from different sources apart.
foreach (object it in items) { if (!(it is Dictionary<string,object>)) throw new InvalidDataException("format:machines"); string rawId = SafeLabel(Get(it, "id")); if (rawId.Length == 0 || !seen.Add(rawId)) throw new InvalidDataException("format:machines.id"); string id = s.Id + ":" + rawId;
// Scroll positions carry over from the machine with the same prefixed id, so a refresh does not
// reset them.
Machine previous = s.Machines.Find(delegate(Machine x) { return S(Get(x.Data, "id")) == id; }); Machine m = new Machine(); if (previous != null) { m.Scroll = previous.Scroll; m.ConfigScroll = previous.ConfigScroll; }
object usage = Get(it, "usage"), agents = Get(usage, "agents"); Dictionary<string,object> agentCapacities = new Dictionary<string,object>();
// Only these agent kinds are read, and any others are ignored.
foreach (string k in new[] { "shared", "claude", "codex", "cortex", "gemini", "glm", "qwen" }) if (Get(agents, k) != null) agentCapacities[k] = FeedCapacity(Get(agents, k));
// History is capped at 30 points.
List<object> history = new List<object>(); foreach (object point in Arr(Get(it, "history"))) { if (history.Count >= 30) break; history.Add(new { t = Positive(Get(point,"at")), cpu = Percent(Get(point,"cpu_percent")), ram = Percent(Get(point,"ram_percent")), gpu_c = Temperature(Get(point,"gpu_celsius")), gpu = Percent(Get(point,"gpu_percent")) }); }
// Activities, up to 50, are read only from detailed feeds.
List<object> activities = new List<object>(); foreach (object activity in Arr(level == "detailed" ? Get(it,"activities") : null)) { if (activities.Count >= 50) break; activities.Add(new { tipo = SafeLabel(Get(activity,"type")), nome = SafeLabel(Get(activity,"name")), projeto = SafeLabel(Get(activity,"project")), motor = SafeLabel(Get(activity,"engine")), conta = SafeLabel(Get(activity,"account")), estado = SafeLabel(Get(activity,"state")), inicio = Positive(Get(activity,"started_epoch")), etapa = SafeLabel(Get(activity,"stage")), decorrido_s = Positive(Get(activity,"elapsed_s")), progresso_pct = Percent(Get(activity,"progress_pct")), eta_epoch = Positive(Get(activity,"eta_epoch")) }); }
// Keeps up to 24 services. Model and occupants come only from detailed feeds, and online is kept
// only when it is a real boolean.
List<object> services = new List<object>(); foreach (object raw in Arr(Get(it,"services"))) { if (services.Count >= 24) break; services.Add(new { id = SafeLabel(Get(raw,"id")), nome = SafeLabel(Get(raw,"name")), online = Get(raw,"online") is bool ? Get(raw,"online") : null, estado = SafeLabel(Get(raw,"state")), state = SafeLabel(Get(raw,"runtime_state")), policy = SafeLabel(Get(raw,"policy")), capacity_policy = SafeLabel(Get(raw,"capacity_policy")), slots_free = FeedCount(Get(raw,"slots_free"), 1e6), model = level == "detailed" ? SafeLabel(Get(raw,"model")) : "", occupants = FeedOccupants(level == "detailed" ? Get(raw,"occupants") : null), slots_usados = FeedCount(Get(raw,"slots_used"), 1e6), slots_total = FeedCount(Get(raw,"slots_total"), 1e6) }); }
// GPU slots come only from detailed feeds, up to 40.
List<object> gpus = new List<object>(); foreach (object gpu in Arr(level == "detailed" ? Get(it,"gpu_slots") : null)) { if (gpus.Count >= 40) break; gpus.Add(new { servico = SafeLabel(Get(gpu,"service")), nome = SafeLabel(Get(gpu,"name")), usados = FeedCount(Get(gpu,"used"), 1e6), total = FeedCount(Get(gpu,"total"), 1e6) }); }
// The serialize and deserialize round trip turns the anonymous object into the mutable dictionary
// that the next lines extend. The name falls back to the raw id, and online is true only when
// present and true.
m.Data = Map(Program.Json.DeserializeObject(Program.Json.Serialize(new { id = id, nome = SafeLabel(Get(it,"name"), rawId), online = Get(it,"online") != null && B(Get(it,"online")), stale = false, estado = SafeLabel(Get(it,"state")), cpu_pct = Percent(Get(it,"cpu_percent")), ram_pct = Percent(Get(it,"ram_percent")), gpu_pct = Percent(Get(it,"gpu_percent")), cpu_c = Temperature(Get(it,"cpu_celsius")), gpu_c = Temperature(Get(it,"gpu_celsius")), disco_livre_gb = MetricUsed(Get(it,"disk_free_gb"), Get(it,"disk_total_gb")), disco_total_gb = Positive(Get(it,"disk_total_gb")), cpu_nucleos_total = FeedCount(Get(it,"cpu_cores_total"), 65536), cpu_nucleos_usados = MetricUsed(Get(it,"cpu_cores_used"), Get(it,"cpu_cores_total")), ram_total_gb = Positive(Get(it,"ram_total_gb")), ram_usada_gb = MetricUsed(Get(it,"ram_used_gb"), Get(it,"ram_total_gb")), gpu_vram_total_gb = Positive(Get(it,"gpu_vram_total_gb")), gpu_vram_usada_gb = MetricUsed(Get(it,"gpu_vram_used_gb"), Get(it,"gpu_vram_total_gb")), tipo = S(Get(it,"type")) == "gpu" ? "gpu" : "", servicos = services, gpu_slots = gpus, agentes = agentCapacities, builds = FeedCapacity(Get(usage,"builds")), emuladores = FeedCapacity(Get(usage,"emulators")), fila = FeedCount(Get(usage,"queue"), 1e6), historico = history, history_24h = FeedHistory(Get(it,"history_24h"), 1440), history_30m = FeedHistory(Get(it,"history_30m"), 360), atividades = activities, config = new { tipo = SafeLabel(Get(it,"os")) } })));
// Each network flag stays null unless the feed sent a boolean.
m.Data["network"] = new Dictionary<string,object>{ { "tunnel", Get(Get(it,"network"),"tunnel") is bool ? Get(Get(it,"network"),"tunnel") : null }, { "lan", Get(Get(it,"network"),"lan") is bool ? Get(Get(it,"network"),"lan") : null }, { "tailscale", Get(Get(it,"network"),"tailscale") is bool ? Get(Get(it,"network"),"tailscale") : null } };
m.Data["hostname"] = SafeLabel(Get(it,"hostname"), ""); m.Data["kind"] = SafeLabel(Get(it,"kind"), ""); m.Data["so"] = SafeLabel(Get(it,"os"), "");
m.Data["disk_read_bps"] = Positive(Get(it,"disk_read_bps")); m.Data["disk_write_bps"] = Positive(Get(it,"disk_write_bps"));
m.Data["visto_epoch"] = Positive(Get(it,"last_seen_epoch"));
// "throttled" is shown as "braked", and any other state passes through as sent.
string machineState = S(Get(it,"state")); m.Data["estado_visual"] = machineState == "throttled" ? "braked" : machineState;
m.Source = s;
result.Add(m); }
// Account ids restart at account-1 for each feed, so they are positional; GroupAccount prefixes
// remote ones with the source id.
List<object> accounts = new List<object>(); accountIndex = 0;
// Accounts come only from detailed feeds, up to 24. Both h5 and d7 windows are always present,
// with nullable fields.
foreach (object raw in Arr(level == "detailed" ? Get(root, "ai_accounts") : null)) { if (accounts.Count >= 24) break; Dictionary<string,object> windows = new Dictionary<string,object>(); foreach (string key in new[] { "h5", "d7" }) windows[key] = new { restante_pct = Percent(Get(Get(Get(raw,"windows"),key),"remaining_percent")), renova_epoch = Positive(Get(Get(Get(raw,"windows"),key),"renews_at")) };
// Keeps up to 12 engines, and rejected labels are dropped.
List<object> engines = new List<object>(); foreach (object engine in Arr(Get(raw,"engines"))) { if (engines.Count >= 12) break; string safe = SafeLabel(engine); if (safe.Length > 0) engines.Add(safe); }
// The alias falls back to "Account", and the state goes through NormalizeAccountState, as the home
// data does.
accounts.Add(new { id = "account-" + (++accountIndex), apelido = SafeLabel(Get(raw,"alias"),"Account"), provedor = SafeLabel(Get(raw,"provider")), estado = NormalizeAccountState(S(Get(raw,"state"))), janelas = windows, posicao_cascata = FeedCount(Get(raw,"cascade_position"), 10000), reserva = B(Get(raw,"reserve")), fora_cascata_agentes = B(Get(raw,"outside_agent_cascade")), volta_epoch = Positive(Get(raw,"returns_at")), motores = engines, agentes_rodando = FeedCount(Get(raw,"agents_running"), 1e6), fila_cota = FeedCount(Get(raw,"quota_queue"), 1e6), ultimo_limite_epoch = Positive(Get(raw,"last_limit_at")), medido_epoch = Positive(Get(raw,"measured_at")) });
 }
// Stored in the same "contas" shape that RebuildGroups reads from homeFlow.
s.Flow = Program.Json.DeserializeObject(Program.Json.Serialize(new { contas = accounts }));
// The stamp is set only after the whole feed parsed. On failure the caller never assigns Machines,
// so the last good data stays.
s.Stamp = generated; s.Root = root; RememberSummaryTelemetry(s, json); return result; }
/// <summary>
/// Runs one source at a time over a snapshot array, so changes to sources during the awaits do not
/// break the loop.
/// </summary>
async Task RefreshSourcesInTurn() { foreach (Source s in sources.ToArray()) await RefreshSourceBasicLevel(s); }
/// <summary>
/// The response is parsed and re-serialized before ParseFeed. Success clears the error and the
/// message. A failure updates them only when the error text changes and keeps the earlier data. The
/// rebuild is marshaled to the UI thread once the handle exists.
/// </summary>
async Task RefreshSourceBasicLevel(Source s) { try { string url = s.Url + "?level=auto&basic=true&activity=false"; object feedRoot = Program.Json.DeserializeObject(await FeedClient.Get(url, s.Token)); s.Machines = ParseFeed(s, Program.Json.Serialize(feedRoot)); s.Error = ""; machineMessage = ""; } catch (Exception ex) { string error = SourceError(ex); if (s.Error != error) { s.Error = error; machineMessage = SourceError(ex); } } if (IsHandleCreated) { BeginInvoke((Action)delegate { RebuildGroups(); ResizeDashboard(); }); InvalidateTelemetry(); } }
/// <summary>
/// Share and add-source sit at offsets 0 and 108, and the filter button at 242. The filter label
/// shows All, the home name or the chosen source's name.
/// </summary>
void DrawSourceToolbar(Graphics g, float? top = null, float left = 12) { float y = top ?? 130; string[] labels = { T("Compartilhar", "Share", "共有"), T("+ Adicionar fonte", "+ Add source", "＋接続先") }; string[] kinds = { "share", "add-source" }; for (int i = 0; i < 2; i++) { RectangleF r = new RectangleF(left + (i==0?0:108), y, i==0?100:126, 26); Fill(g, r, Color.FromArgb(36,49,67), 6); CenterLabel(g, labels[i], small, cyan, r); hits.Add(new Hit{Bounds=r, Kind=kinds[i]}); } string name = sourceFilter == "home" ? HomeName : T("Todos", "All", "すべて"); Source selectedSource = sources.Find(delegate(Source x) { return x.Id == sourceFilter; }); if (selectedSource != null) name = selectedSource.Name; RectangleF filterButton = new RectangleF(left + 242, y, 146, 26); Fill(g, filterButton, Color.FromArgb(36,49,67), 6); CenterLabel(g, name + " ▾", small, ink, filterButton); hits.Add(new Hit{Bounds=filterButton, Kind="source-filter"}); tips.Add(new TipHit{Bounds=filterButton, Text=name}); }
/// <summary>
/// Navigation height comes entirely from the summary view.
/// </summary>
int NavigationContent() { return SummaryNavigationContent(); }
/// <summary>
/// Always reports true after drawing the summary navigation.
/// </summary>
bool DrawGroups(Graphics g, RectangleF bounds) { DrawSummaryNavigation(g, bounds); return true; }
/// <summary>
/// A null source means the home group, which always shows muted text. Source status shows green
/// while current and red otherwise. The header hit is clipped to bounds, each header advances y by
/// 38, and a collapsed group stops after its header.
/// </summary>
void DrawOneGroup(Graphics g, RectangleF bounds, ref float y, Source s, List<Machine> list) { string id = s == null ? "home" : s.Id; bool collapsed = s == null ? homeCollapsed : s.Collapsed; Color color = s == null ? cyan : GroupColor(s.ColorHex); RectangleF header = new RectangleF(bounds.X + 6, y, bounds.Width - 12, 32); Fill(g, header, Color.FromArgb(34,42,58), 6); Fill(g, new RectangleF(header.X, header.Y, 4, header.Height), color, 2); LabelVar(g, (collapsed?"▸ ":"▾ ") + (s == null ? HomeName : s.Name), bold, color, header.X + 10, header.Y + 3, header.Width - 38); Label(g, s == null ? (Stale ? T("Offline", "Offline", "オフライン") : T("Ao vivo", "Live", "ライブ")) : SourceState(s), small, s == null ? muted : (SourceCurrent(s) ? green : red), header.X + 10, header.Y + 18, header.Width - 20); Label(g, "⋮⋮", small, color, header.Right - 22, header.Y + 8, 20); if (header.IntersectsWith(bounds)) hits.Add(new Hit { Bounds = RectangleF.Intersect(header, bounds), Kind = "group:" + id }); y += 38; if (collapsed) return;
// Cards are 88 px tall on a 96 px step. y advances even for cards out of view so later positions
// stay right, but only visible cards are drawn and get hits.
foreach (Machine m in list) { RectangleF r = new RectangleF(bounds.X + 6, y, bounds.Width - 12, 88); y += 96; if (!r.IntersectsWith(bounds)) continue; bool active = S(Get(m.Data,"id")) == selected; Fill(g, r, active ? Color.FromArgb(34,65,79) : Color.FromArgb(28,38,54), 7); Fill(g, new RectangleF(r.X, r.Y, 3, r.Height), color, 1); LabelVar(g, S(Get(m.Data,"nome")), bold, ink, r.X + 12, r.Y + 8, r.Width - 24); Label(g, Current(m) ? StateText(S(Get(m.Data,"estado"))) : T("Offline", "Offline", "オフライン"), small, Current(m) ? green : red, r.X + 12, r.Y + 28, r.Width - 24); NavigationMetrics(g, m, r); hits.Add(new Hit { Bounds = RectangleF.Intersect(r, bounds), Kind = "select", Machine = m }); } }
/// <summary>
/// Lists All, then home, then sources in list order.
/// </summary>
void ChooseFilter(RectangleF anchor) { ContextMenuStrip menu = NewMenu(); AddFilter(menu, T("Todos", "All", "すべて"), "all"); AddFilter(menu, HomeName, "home"); foreach (Source s in sources) AddFilter(menu, s.Name, s.Id); ShowMenu(menu, anchor); }
/// <summary>
/// The item matching the current filter is checked.
/// </summary>
void AddFilter(ContextMenuStrip menu, string name, string id) { ToolStripMenuItem item = new ToolStripMenuItem(name) { Checked = sourceFilter == id, ToolTipText = name }; item.Click += delegate { SelectFilter(id); }; menu.Items.Add(item); }
/// <summary>
/// Clears the house machine filter and returns the house view to its summary before rebuilding and
/// saving.
/// </summary>
void SelectFilter(string id) { sourceFilter = id; EnsureSummarySelection(true); houseMachineFilter = ""; if (ShowHouse) NavigateHouse("summary"); RebuildGroups(); TrySaveSources(); }
/// <summary>
/// Builds a styled menu that is registered in sourceMenus until disposed.
/// </summary>
ContextMenuStrip NewMenu(bool persistent = false) {
// In test mode the menu is fully transparent.
DesktopContextMenu menu = new DesktopContextMenu { Opacity = test ? 0 : 1, BackColor = Color.FromArgb(24, 32, 46), ForeColor = ink, ShowImageMargin = false, ShowCheckMargin = true, Padding = new Padding(4), Renderer = new DesktopMenuRenderer(), Font = new Font(normal.FontFamily, 12 * scale, FontStyle.Regular, GraphicsUnit.Pixel) };
// Each item gets padding scaled to the display, and submenus get the same styling when they open.
menu.ItemAdded += delegate(object sender, ToolStripItemEventArgs e) { ToolStripMenuItem item = e.Item as ToolStripMenuItem; if (item == null) return; item.Padding = new Padding((int)(4 * scale), (int)(5 * scale), (int)(12 * scale), (int)(5 * scale)); item.DropDownOpening += delegate { ToolStripDropDownMenu child = item.DropDown as ToolStripDropDownMenu; if (child == null) return; child.BackColor = menu.BackColor; child.ForeColor = ink; child.Font = menu.Font; child.Renderer = new DesktopMenuRenderer(); child.ShowImageMargin = false; child.ShowCheckMargin = true; }; };
// Disposal also frees the menu's own font. A non-persistent menu queues its disposal through
// BeginInvoke after it closes.
sourceMenus.Add(menu); menu.Disposed += delegate { sourceMenus.Remove(menu); menu.Font.Dispose(); }; menu.Closed += delegate { if (!persistent && IsHandleCreated && !disposed) BeginInvoke((Action)(() => { if (!menu.IsDisposed) menu.Dispose(); })); }; return menu; }
}
}
