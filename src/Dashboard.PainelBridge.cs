/*
 * Bridges the dashboard window to a web panel host that is held as an object and driven by
 * reflection, and turns feed snapshots into tray notices. Messages from the page arrive as JSON in
 * PainelMessage and are dispatched on their "t" field; replies and snapshots go back through Post
 * and PostRaw, which do nothing while no host exists. PainelTick and PainelShown start the host
 * when the window is visible and stop it after three hidden minutes. PainelFailed records a
 * failure, schedules a backed-off retry and shows a fallback bar until the page sends "ready".
 * QueueNotices compares each queue snapshot with the state kept in the notice fields, so each
 * event is shown at most once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
namespace FenveBex {
internal sealed partial class Dashboard : Form {
  // The tray icon, created outside test mode by CreateTray.
  private NotifyIcon tray;
  // The painel host (FenveBex.Painel.PainelHost) and its lifecycle: on and ready once the page
  // says so, the fallback bar, a snapshot held back while hidden; failures with the next retry;
  // start and hidden-since times (MaxValue while shown); the start stage or last failure, the
  // window state last posted, and the route to post once ready.
  private object painel;
  private bool painelOn, painelReady, painelFallback, painelDirty;
  private int painelFalhas;
  private DateTime painelRetry, painelStartedAt, painelHiddenAt = DateTime.MaxValue;
  private string painelStage = "", painelLast = "", lastPanelProblem = "";
  private object pendingPainelRoute;
  // Queue notices: the route of the last balloon, the events already seen with their times, the
  // tasks requeued in the last scan, the last version seen and the last accepted snapshot time.
  private Dictionary<string, object> noticeRoute;
  /// <summary>
  /// Keys have the form kind|task|time, and each value is the event time used for pruning.
  /// </summary>
  private readonly Dictionary<string, double> noticeSeen = new Dictionary<string, double>(StringComparer.Ordinal);
  private readonly HashSet<string> noticeWaiting = new HashSet<string>(StringComparer.Ordinal);
  private string noticeVersion;
  /// <summary>
  /// Zero means no scan has been accepted yet, so the next scan only records a baseline.
  /// </summary>
  private double noticeWatermark;
  // The previous CPU sample for the painel's performance reply.
  private DateTime sampledAt;
  /// <summary>
  /// Total processor seconds of this process at sampledAt; the two fields together turn consecutive
  /// readings into a load percentage.
  /// </summary>
  private double sampledCpu;
  /// <summary>
  /// Returns the new notices in one snapshot, oldest first. A snapshot stamped more than 150 s
  /// before now, more than 10 s ahead, or not newer than the last accepted one is ignored and
  /// changes no state. Example from the checks below: after a baseline at 100, a queued row with
  /// queued_epoch 102 scanned at 103 yields one taskQueued, and rescanning it at 107 does not
  /// repeat that event.
  /// </summary>
  private List<QueueNotice> QueueNotices(object root, double stamp, double now) {
    var result = new List<QueueNotice>();
    if (stamp < now - 150 || stamp > now + 10 || stamp <= noticeWatermark)
      return result;
    // The first scan establishes a baseline without replaying recent history.
    bool established = noticeWatermark > 0;
    // Seen keys older than this 90-second window are pruned, so the map stays bounded; an event
    // older than the window is rejected in add anyway, so pruning cannot cause a repeat.
    double earliest = now - 90;
    foreach (var key in new List<string>(noticeSeen.Keys))
      if (noticeSeen[key] < earliest) noticeSeen.Remove(key);
    // Records the event as seen even when it is not returned, so events from the baseline scan, or
    // of a kind switched off in the preferences, are never shown later. Zero or missing epochs
    // fall below the window and are skipped. The key uses the invariant culture, so the same time
    // always gives the same text.
    Action<string, string, string, double> add = delegate(string kind, string task, string body, double at) {
      if (at < earliest || at > now + 10 || body.Length == 0) return;
      string key = kind + "|" + task + "|" + at.ToString(CultureInfo.InvariantCulture);
      if (noticeSeen.ContainsKey(key)) return;
      noticeSeen[key] = at;
      if (established && Pref(kind, true))
        result.Add(new QueueNotice {
          Kind = kind, Task = task, Body = body, At = at });
    };
    // published becomes true when a completed row itself announces the widget's current version,
    // which suppresses the extra release notice after the loop.
    var dashboard = Get(root, "dashboard"); bool published = false;
    string current = SafeLabel(Get(Get(root, "widget"), "versao"), "");
    var waiting = new HashSet<string>(StringComparer.Ordinal);
    foreach (string state in new[] { "queue", "history" })
      foreach (object row in Arr(Get(dashboard, state))) {
        double queued = N(Get(row, "queued_epoch"), 0);
        double started = N(Get(row, "started_epoch"), 0);
        double finished = N(Get(row, "finished_epoch"), 0);
        var release = Get(row, "release");
        // A row whose epochs all lie outside the window is skipped, unless it carries a release or
        // is flagged requeued.
        if (queued < earliest && started < earliest && finished < earliest && release == null && !B(Get(row, "requeued"))) continue;
        string task = SafeLabel(Get(row, "id"), "");
        string name = SafeLabel(Get(row, "name"), "");
        string status = S(Get(row, "status"));
        // Rows without an id or a name produce no notice.
        if (task.Length == 0 || name.Length == 0) continue;
        add("taskQueued", task, name, queued);
        // Waiting rows report only their queued time and, when requeued, one taskRequeued stamped
        // with the snapshot time. It fires only if the task was not requeued in the previous
        // accepted scan. Waiting rows never reach the start, finish or release checks.
        if (status == "queued" || status == "quota" || status == "paused") {
          if (B(Get(row, "requeued"))) {
            waiting.Add(task);
            if (!noticeWaiting.Contains(task))
              add("taskRequeued", task, name, stamp);
          }
          continue;
        }
        if (started >= earliest) {
          // The machine name is looked up in homeMachines by the row's machine id. Empty parts are
          // left out, so a row with an engine and an account but no machine gives name · engine ·
          // account.
          Machine machine = homeMachines.Find(delegate(Machine x) {
            return S(Get(x.Data, "id")) == S(Get(row, "machine")); });
          var parts = new List<string> { name };
          foreach (string value in new[] { machine == null ? "" : SafeLabel(Get(machine.Data, "nome"), ""), SafeLabel(Get(row, "engine"), ""), SafeLabel(Get(row, "account"), "") })
            if (value.Length > 0) parts.Add(value);
          // Expose only operational labels. Do not read or relay source output here.
          add("taskStarted", task, string.Join(" · ", parts.ToArray()), started);
        }
        // Only completed and error rows report a finish; a finished epoch with any other status
        // produces nothing here.
        if (finished >= earliest && (status == "completed" || status == "error")) {
          string summary = S(Get(row, "notification_summary"));
          // Revalidate the endpoint value so a dependency cannot relay failure text,
          // even at an unsupported 155-character boundary.
          if (summary.Length > 155 || Regex.IsMatch(summary, @"[\x00-\x1f\x7f@]|https?://|bearer|token|secret|senha|password", RegexOptions.IgnoreCase))
            summary = "";
          // The summary is appended only if it survived the filter above; otherwise the body is
          // just the task name.
          add(status == "completed" ? "taskCompleted" : "taskFailed", task, summary.Length == 0 ? name : name + " · " + summary, finished);
        }
        string product = SafeLabel(Get(release, "product"), "");
        string version = SafeLabel(Get(release, "version"), "");
        // A release needs a completed row with both product and version. It shares the finish
        // time, so a completed task and its release come out as two notices, as the check below
        // expects.
        if (status == "completed" && product.Length > 0 && version.Length > 0) {
          add("releasePublished", task, product + " " + version, finished);
          if (product == "GeControl" && version == current) published = true;
        }
      }
    // If the widget reports a version different from the last one seen, and no row announced it, a
    // release notice is made with the version as its task key and the snapshot time. Nothing is
    // reported while no earlier version is known.
    if (!published && !string.IsNullOrEmpty(noticeVersion) && current.Length > 0 && current != noticeVersion)
      add("releasePublished", current, "GeControl " + current, stamp);
    if (current.Length > 0) noticeVersion = current;
    // State is committed only after the whole scan. The watermark blocks older or repeated
    // snapshots, and noticeWaiting is replaced by this scan's requeued set, so a task that leaves
    // and re-enters that state is reported again.
    noticeWatermark = stamp;
    noticeWaiting.Clear();
    noticeWaiting.UnionWith(waiting);
    // Sorting by time, then ordinally by kind, makes ties deterministic, and the caller takes the
    // last entry as the newest.
    result.Sort(delegate(QueueNotice a, QueueNotice b) {
      return a.At == b.At ? string.CompareOrdinal(a.Kind, b.Kind) : a.At.CompareTo(b.At);
    });
    return result;
  }

  /// <summary>
  /// Maps a notice kind to its localized balloon title; any unlisted kind falls through to the
  /// release title.
  /// </summary>
  private string QueueNoticeTitle(string type) {
    switch (type) {
      case "taskQueued": return T("Entrou na fila", "Task queued", "待機列に追加");
      case "taskStarted": return T("Tarefa iniciada", "Task started", "タスク開始");
      case "taskCompleted": return T("Tarefa concluída", "Task completed", "タスク完了");
      case "taskFailed": return T("Tarefa falhou", "Task failed", "タスク失敗");
      case "taskRequeued": return T("Voltou para a fila", "Task requeued", "再待機");
      default: return T("Versão publicada", "Version published", "バージョン公開");
    }
  }

  /// <summary>
  /// The scan runs before the alert settings are checked, so events seen while alerts are off or
  /// quiet are marked seen and are not shown later.
  /// </summary>
  private void ObserveQueueNotices(object root) {
    if (test || tray == null) return;
    var events = QueueNotices(root, epoch, Now);
    if (events.Count == 0 || !desktopAlerts || QuietAlerts()) return;
    // Several notices collapse into one balloon that shows a count and carries a route naming no
    // task. A single notice shows its own title and body. The route waits in noticeRoute until the
    // balloon is opened, and the text is cut to 210 characters.
    QueueNotice latest = events[events.Count - 1];
    bool batch = events.Count > 1;
    string title = batch ? T("Eventos da fila", "Queue events", "待機列のイベント") + " · " + events.Count : QueueNoticeTitle(latest.Kind);
    string text = batch ? T("Abrir a central na Trilha", "Open the centre in Trail", "トレイルで通知を開く") : latest.Body;
    noticeRoute = D("t", "notification.open", "task", batch ? null : latest.Task, "kind", batch ? null : latest.Kind, "at", latest.At);
    tray.ShowBalloonTip(6500, "GeControl · " + title, text.Length > 210 ? text.Substring(0, 210) : text, ToolTipIcon.Info);
    // Sound stays off unless the "sound" preference is set. Failures play the exclamation sound,
    // completions and releases the asterisk, and other kinds are silent.
    if (Pref("sound", false)) {
      if (latest.Kind == "taskFailed") System.Media.SystemSounds.Exclamation.Play();
      else if (latest.Kind == "releasePublished" || latest.Kind == "taskCompleted") System.Media.SystemSounds.Asterisk.Play();
    }
  }

  /// <summary>
  /// Self-check of the notice pipeline with fixed rows and times: a baseline at 100, queued at 103,
  /// started at 107, and completed with a release at 112. Then comes a requeue at 115 with
  /// taskFailed switched off, and a repeat at 116 that must yield nothing. It writes the shared
  /// notice state and preferences and resets them at the end, so a real scan between these calls
  /// would see test state.
  /// </summary>
  private void QaQueueNotices() {
    var queuedRow = D("id", "qa-task", "name", "Fila QA", "status", "queued", "queued_epoch", 102);
    var runningRow = D("id", "qa-task", "name", "Fila QA", "status", "running", "queued_epoch", 102, "started_epoch", 105, "engine", "Codex", "account", "KK");
    var done = D("id", "qa-task", "name", "Fila QA", "status", "completed", "queued_epoch", 102, "started_epoch", 105, "finished_epoch", 111, "notification_summary", "Primeira frase segura.",
      "release", D("product", "GeControl", "version", "5.0.4"));
    Func<object[], object> root = delegate(object[] rows) {
      return D("dashboard", D("queue", rows), "widget", D("versao", "5.0.4")); };
    // The first scan only sets the baseline, so even an empty snapshot returns nothing; it also
    // stores 5.0.4 as the known version.
    Check211("queue_notice_starts_silently_without_renderer", painel == null && QueueNotices(root(new object[0]), 100, 100).Count == 0);
    var queuedNotices = QueueNotices(root(new object[] { queuedRow }), 103, 103);
    var startedNotices = QueueNotices(root(new object[] { runningRow }), 107, 107);
    var completedNotices = QueueNotices(root(new object[] { done }), 112, 112);
    Check211("queue_notice_lifecycle_renderer_independent", queuedNotices.Count == 1 && queuedNotices[0].Kind == "taskQueued" &&
      startedNotices.Count == 1 && startedNotices[0].Body.Contains("Codex · KK") && completedNotices.Count == 2 && completedNotices.Exists(delegate(QueueNotice item) {
        return item.Kind == "taskCompleted" && item.Body.Contains("Primeira frase segura."); }) &&
      completedNotices.Exists(delegate(QueueNotice item) { return item.Kind == "releasePublished"; }));
    // With taskFailed off, the error row below is recorded as seen but not returned, which leaves
    // only taskRequeued. The repeat at 116 then finds the task already waiting and the failure
    // already seen.
    painelPrefs["taskFailed"] = false;
    var fail = D("id", "qa-fail", "name", "Falha QA", "status", "error", "finished_epoch", 114);
    Map(queuedRow)["requeued"] = true;
    var requeuedNotices = QueueNotices(root(new object[] { queuedRow, fail }), 115, 115);
    Check211("queue_notice_filters_requeue_and_deduplicates", requeuedNotices.Count == 1 && requeuedNotices[0].Kind == "taskRequeued" &&
      QueueNotices(root(new object[] { queuedRow, fail }), 116, 116).Count == 0);
    painelPrefs.Remove("taskFailed"); noticeVersion = null; noticeWatermark = 0; noticeSeen.Clear(); noticeWaiting.Clear();
  }
  /// <summary>
  /// The retry waits 5·2^n seconds for n failures, with n capped at 5 and the result at 120: 10 s
  /// after the first failure, then 20, 40 and 80, and 120 from the fifth on. The reason becomes the
  /// stage that the fallback bar shows and is sent to the page later as panel_problem.
  /// </summary>
  private void PainelFailed(string reason, bool fallback) {
    painelFallback = fallback;
    painelStage = lastPanelProblem = reason;
    painelFalhas++;
    painelRetry = DateTime.UtcNow.AddSeconds(Math.Min(120, 5 * Math.Pow(2, Math.Min(painelFalhas, 5))));
    PainelLog("painel: " + reason);
    StopPainel();
  }

  /// <summary>
  /// StartPainelWhenReady reports its own failures, so nothing waits for it here.
  /// </summary>
  private void StartPainelSoon() { StartPainelWhenReady(); }
  /// <summary>
  /// Splash painted while the host starts. painelStage picks the status line, and any stage other
  /// than the two named ones shows the generic opening message.
  /// </summary>
  private void DrawPainelStartup(Graphics g) {
    g.Clear(Color.FromArgb(10, 17, 31));
    var mid = ClientSize.Width / 2f;
    float y = ClientSize.Height / 2f;
    g.DrawImage(brandHeader, mid - 27, y - 80, 54, 54);
    CenterLabel(g, "GeControl  ·  " + Program.VersionString, bold, ink, new RectangleF(0, y - 20, ClientSize.Width, 28));
    string msg = painelStage == "update" ? T("Confirmando a atualização", "Verifying the update", "更新を確認中")
      : painelStage == "pack-error" ? T("Pacote indisponível. Tentando de novo.", "Package unavailable. Retrying.", "パッケージを再取得します")
      : T("Abrindo Operações", "Opening Operations", "運用パネルを開いています");
    CenterLabel(g, msg, normal, cyan, new RectangleF(0, y + 12, ClientSize.Width, 26));
  }

  /// <summary>
  /// Drawn only in fallback mode and outside tests, as a strip 31 pixels high at the bottom. The
  /// stage set by PainelFailed picks the label, with a generic one for unlisted reasons.
  /// </summary>
  private void DrawPainelFallback(Graphics g) {
    if (!painelFallback || test) return;
    var rectangle = new RectangleF(0, LH - 31, LW, 31);
    Fill(g, rectangle, Color.FromArgb(108, 54, 19), 0f);
    string label = painelStage == "runtime-missing" ? T("WebView2 indisponível", "WebView2 unavailable", "WebView2 が利用できません") :
      painelStage == "runtime-timeout" ? T("WebView2 sem resposta", "WebView2 did not respond", "WebView2 が応答しません") :
      painelStage == "load-failed" ? T("Página não carregou", "Page failed to load", "ページを読み込めません") :
      T("Falha no WebView2", "WebView2 failed", "WebView2 エラー");
    CenterLabel(g, T("Modo reserva: ", "Fallback mode: ", "予備モード: ") + label +
      T(" · tentando de novo", " · retrying", " · 再試行中"), small, Color.White, rectangle);
  }

  /// <summary>
  /// The field is cleared before disposal, so later PainelCall and Post calls become no-ops; errors
  /// from disposal are ignored.
  /// </summary>
  private void StopPainel() { var old = painel as IDisposable; painel = null; painelOn = false;
    if (old != null) try { old.Dispose(); } catch { }
    BackColor = Color.FromArgb(16, 21, 31); UpdateHouseTimer(); Invalidate(); }
  /// <summary>
  /// Calls a host method by name through reflection. Without a host this does nothing, and any
  /// failure, including an unknown or ambiguous method name, is swallowed, so callers get no signal
  /// that a call failed.
  /// </summary>
  private void PainelCall(string method, params object[] args) {
    if (painel != null) try { painelType.GetMethod(method).Invoke(painel, args); } catch { } }
  private void PainelArea() {
    if (painel == null) return;
    // The permanent task-flow recess is painted outside WebView2. Inset the
    // browser so its background, canvas and blur stay really transparent.
    int border = WindowState == FormWindowState.Maximized || dashboardFullscreen ? 0 : Math.Max(5, (int)Math.Ceiling(6 * scale));
    // Example: at scale 1.5 the inset is 9 pixels per side, at scale 1 it is 6, and it is never
    // below 5; maximized or fullscreen windows get none. Each size is kept at least 1 pixel.
    PainelCall("SetArea", new Rectangle(border, border, Math.Max(1, ClientSize.Width - 2 * border), Math.Max(1, ClientSize.Height - 2 * border)));
  }
  /// <summary>
  /// Without a host, showing the window starts one. With a host, it syncs visibility and bounds,
  /// pushes a snapshot held back while hidden, and posts the window state only when it changed.
  /// painelHiddenAt keeps the first moment of hiding, so the three-minute stop in PainelTick counts
  /// from then.
  /// </summary>
  private void PainelShown() { if (painel == null) { if (Visible && !Iconic && !test) StartPainelSoon(); return; }
    bool on = Visible && !Iconic; PainelCall("SetShown", on); PainelArea(); if (on && painelDirty) PushPainel();
    string state = !Visible ? "hidden" : Iconic ? "minimized" : dashboardFullscreen ? "fullscreen" : WindowState == FormWindowState.Maximized ? "maximized" : "normal";
    if (state != painelLast) { painelLast = state; Post(D("t", "window", "state", state, "active", ContainsFocus)); }
    painelHiddenAt = on ? DateTime.MaxValue : painelHiddenAt == DateTime.MaxValue ? DateTime.UtcNow : painelHiddenAt; }
  /// <summary>
  /// Starts a missing host while the window is visible. A visible host that has not sent "ready"
  /// within 25 seconds of painelStartedAt fails with fallback. A host hidden for three minutes is
  /// stopped, and clearing painelLast makes the next PainelShown post the window state to the new
  /// page.
  /// </summary>
  private void PainelTick() {
    if (painel == null && Visible && !Iconic) StartPainelSoon();
    if (painel != null && !painelReady && Visible && !Iconic && (DateTime.UtcNow - painelStartedAt).TotalSeconds > 25)
      PainelFailed("runtime-timeout", true);
    if (painel != null && painelHiddenAt != DateTime.MaxValue && (DateTime.UtcNow - painelHiddenAt).TotalMinutes >= 3) {
      StopPainel(); painelLast = ""; } }
  /// <summary>
  /// Builds a dictionary from alternating keys and values. A trailing key without a value is
  /// ignored, a repeated key keeps its last value, and a non-string key throws.
  /// </summary>
  private static Dictionary<string, object> D(params object[] kv) {
    var d = new Dictionary<string, object>();
    for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
    return d; }
  private void Post(object message) { if (painel != null) PainelCall("Post", PainelJson.Serialize(message)); }
  /// <summary>
  /// head must be a JSON object without its closing brace. This appends a "data" member holding
  /// raw, inserted without reparsing, and then closes the object.
  /// </summary>
  private void PostRaw(string head, string raw) { if (painel != null && raw != null) PainelCall("Post", head + ",\"data\":" + raw + "}"); }
  /// <summary>
  /// Starts from a copy of painelPrefs and then overwrites the fixed keys, so these always win over
  /// a stored preference of the same name.
  /// </summary>
  private object PainelSettings() { var s = new Dictionary<string, object>(painelPrefs);
    s["lang"] = Lang; s["theme"] = painelTheme; s["interval_s"] = settingsInterval; s["notify"] = desktopAlerts;
    s["startup"] = settingsStartup; s["taskbar"] = taskbar; s["topmost"] = pinned; s["reduce_motion"] = reduceHouseEffects; return s; }
  private void PostSettings() { Post(D("t", "settings", "settings", PainelSettings())); }
  private void PostConnections() {
    var list = new List<object>();
    // A URL that fails to parse gives an empty host, and the port is shown only when it is not the
    // scheme default. A source is live when current, error when it has error text, and stale
    // otherwise.
    foreach (var source in sources) { Uri uri; Uri.TryCreate(source.Url, UriKind.Absolute, out uri);
      list.Add(D("id", source.Id, "name", source.Name, "color", source.ColorHex, "host", uri == null ? "" : uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port),
        "state", SourceCurrent(source) ? "live" : (source.Error.Length > 0 ? "error" : "stale"), "error", source.Error.Length > 0 ? source.Error : null,
        "last_ok_at", source.Stamp > 0 ? (object)source.Stamp : null, "machines", source.Machines.Count, "pinned", source.Pin.Length > 0)); }
    Post(D("t", "connections", "list", list)); }
  private void PushPainel() { try { PushPainelCore(); } catch (Exception e) { PainelLog("painel: retrato recusado " + e.GetType().Name); } }
  /// <summary>
  /// Sends one "casa" message for the home data, then one "feed" message per source, then the
  /// connections and update state. Home data is posted as the raw text already held, while source
  /// roots are serialized here. Timestamps are truncated to whole seconds.
  /// </summary>
  private void PushPainelCore() {
    if (painel == null) return;
    // While the window is hidden, only mark the panel dirty; redraw from
    // cache when it becomes visible again.
    if (!Visible || Iconic) { painelDirty = true; return; } painelDirty = false;
    string head = "{\"t\":\"casa\",\"ws\":\"casa\",\"name\":" + PainelJson.Serialize(HomeName) + ",\"at\":" + (long)homeAt + ",\"api_ms\":" + homeApiMs + ",\"error\":" + (failed ? "\"offline\"" : "null");
    PostRaw(head, homeRaw ?? "null");
    foreach (var source in sources) { string sourceHead = "{\"t\":\"feed\",\"ws\":\"" + source.Id + "\",\"name\":" + PainelJson.Serialize(source.Name) + ",\"color\":\"" + source.ColorHex + "\",\"at\":" + (long)source.Stamp + ",\"api_ms\":" + source.ApiMs +
      ",\"error\":" + (source.Error.Length > 0 ? PainelJson.Serialize(source.Error) : "null"); PostRaw(sourceHead, source.Root == null ? "null" : PainelJson.Serialize(source.Root)); }
    PostConnections();
    PostUpdate();
  }
  /// <summary>
  /// checked_at is whole seconds since 1970-01-01, or null before any check; latest is null while
  /// updateVersion is empty.
  /// </summary>
  private void PostUpdate() { Post(D("t", "update", "version", Program.VersionString, "latest", updateVersion.Length > 0 ? updateVersion : null,
    "state", updateStatus.ToString().ToLowerInvariant(), "checked_at", lastUpdateCheck == DateTime.MinValue ? null : (object)(long)(lastUpdateCheck - new DateTime(1970, 1, 1)).TotalSeconds)); }
  /// <summary>
  /// conn.add and conn.test from the painel, {url, token, name, pin}: the link is tested like the
  /// add-source popover does, and only conn.add keeps the source. The reply carries an ErrorCode.
  /// </summary>
  private async void ConnAdd(string req, object message, bool testOnly) {
    // A test parses the endpoint, fetches it once with the given pin and parses the reply into a
    // throwaway Source, so success means the feed was readable; nothing is kept. An add stores the
    // source, rebuilds the groups and pushes a fresh snapshot. Any exception becomes a failed
    // Result carrying its ErrorCode.
    try {
      if (testOnly) { var endpoint = FeedClient.Parse(S(Get(message, "url")), S(Get(message, "token"))); ParseFeed(new Source(), await FeedClient.Request(endpoint.Key, endpoint.Value, "GET", null, test, S(Get(message, "pin")))); }
      else { await AddSource(S(Get(message, "url")), S(Get(message, "token")), S(Get(message, "name")), IsNotDisposed, FeedClient.Pin(S(Get(message, "pin")))); RebuildGroups(); }
      Result(req, true, null, null); if (!testOnly) PushPainel();
    } catch (Exception e) { Result(req, false, ErrorCode(e), null); }
  }
  // Ends this window's mouse capture, before the caption drag is handed to the system.
  [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
  /// <summary>
  /// Unparseable JSON is dropped without a reply. Each message is dispatched on "t" and answered by
  /// its "req" where needed. A failing handler is logged by exception type and, when a req was
  /// given, answered with the "format" error.
  /// </summary>
  private void PainelMessage(string json) { object message; try { message = PainelJson.DeserializeObject(json); } catch { return; } string type = S(Get(message, "t"));
    string req = S(Get(message, "req")); try {
      // "ready" clears all failure and fallback state. It then posts hello with settings and
      // notes, the local profile state, a full snapshot and, last, any route queued while the page
      // was not ready.
      switch (type) { case "ready": painelOn = painelReady = true; painelFallback = false; painelFalhas = 0; painelRetry = DateTime.MinValue; UpdateHouseTimer();
          PainelArea(); Invalidate(); PainelLog("painel: pronto 5.2.0"); Post(D("t", "hello", "version", Program.VersionString, "lang", Lang, "settings", PainelSettings(),
            "startup", settingsStartup,
            "workspace", sourceFilter == "home" ? "casa" : sourceFilter, "notes", PainelNotes(), "panel_problem", lastPanelProblem));
          Post(D("t", "perfil.estado", "sessao", D("tipo", "local")));
          PushPainel(); if (pendingPainelRoute != null) { Post(pendingPainelRoute); pendingPainelRoute = null; } RefreshStartupAndPost(); break;
        // Replies only to a request id of 36 characters; any other id gets no reply.
        case "perfil.equipar": if (req.Length == 36)
          // A standalone panel cannot resolve/download/verify a FenveBex capability.
          // Report the boundary explicitly rather than implying a local install.
          Post(D("t", "perfil.resultado", "req", req, "ok", false, "error", "vinculo_fenvebex_necessario"));
          break;
        case "drag": // Native move remains responsive while JS keeps resize geometry.
          // The system drag starts only in a normal, non-fullscreen window; maximized or
          // fullscreen windows ignore the message.
          if (WindowState == FormWindowState.Normal && !dashboardFullscreen) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } break;
        case "win": PainelWindow(S(Get(message, "action"))); break; case "setting": PainelSetting(S(Get(message, "key")), Get(message, "value")); break;
        case "settings.restore": SettingsResetSection(S(Get(message, "section"))); break;
        case "conn.add": case "conn.test": ConnAdd(req, message, type == "conn.test"); break; case "conn.edit": ConnEdit(req, message); break;
        case "conn.probe": PainelRefreshSource(req, S(Get(message, "id"))); break;
        // Removal and export run through BeginInvoke, after this handler returns. id, name and
        // content are read into locals first, so the deferred calls keep them, and an export is
        // followed by a fresh snapshot.
        case "conn.remove": string id = S(Get(message, "id")); BeginInvoke(new Action(() => ConnRemove(req, id))); break;
        case "export": string name = S(Get(message, "name")), content = S(Get(message, "content"));
          BeginInvoke(new Action(() => { PainelExport(req, name, content); PushPainel(); })); break;
        case "open": PainelOpen(S(Get(message, "what"))); break; case "update.check": CheckUpdateAndPost(); break;
        case "update.apply": UpdateAction(); break;
        case "notify.test": if (tray != null) tray.ShowBalloonTip(4000, "GeControl · " + T("teste", "test", "テスト"), T("Notificações nativas funcionando.", "Native notifications are working.", "ネイティブ通知は正常です。"), ToolTipIcon.Info); break;
        case "notify.event":
          // Page notices follow the same alert and quiet checks as queue notices. Title and body
          // are both required, the body is flattened to one line and cut to 210 characters, and
          // the balloon's route carries only the page's id.
          if (tray == null || !desktopAlerts || QuietAlerts()) break;
          string title = SafeLabel(Get(message, "title"), "");
          string text = S(Get(message, "body")).Replace('\r', ' ').Replace('\n', ' ');
          if (text.Length > 210) text = text.Substring(0, 210);
          if (title.Length == 0 || text.Length == 0) break;
          noticeRoute = D("t", "notification.open", "id", S(Get(message, "id")));
          tray.ShowBalloonTip(6500, "GeControl · " + title, text, ToolTipIcon.Info);
          break;
        case "performance": PostPerformance(); break; case "log.export": BeginInvoke(new Action(ExportPainelLog)); break;
        // The uninstall prompt runs later through BeginInvoke, and the app exits only if the user
        // confirms it.
        case "uninstall": BeginInvoke(new Action(() => { if (ConfirmUninstall(this)) Exit(); })); break; }
    } catch (Exception e) { PainelLog("painel: mensagem " + type + " falhou " + e.GetType().Name); if (req.Length > 0) Result(req, false, "format", null); } }
  /// <summary>
  /// Reads novidades.json beside the executable and returns the entry for the current language; a
  /// missing file, bad JSON or a missing entry gives an empty string.
  /// </summary>
  private string PainelNotes() { try { return S(Get(Program.Json.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "novidades.json"))), Lang)); } catch { return ""; } }
  /// <summary>
  /// Load is the processor time used since the last call, divided by the elapsed wall time times
  /// the core count and clamped to 0..100. Example: 0.4 s used over 2 s on 4 cores gives 0.4·100/8
  /// = 5. The first call, or one with no elapsed time, reports null; memory is the working set in
  /// MiB.
  /// </summary>
  private void PostPerformance() { using (var p = System.Diagnostics.Process.GetCurrentProcess()) { var now = DateTime.UtcNow;
    double cpu = p.TotalProcessorTime.TotalSeconds; object load = sampledAt == DateTime.MinValue || (now - sampledAt).TotalSeconds <= 0 ? null :
      (object)Math.Min(100, Math.Max(0, (cpu - sampledCpu) * 100 / ((now - sampledAt).TotalSeconds * Environment.ProcessorCount)));
    sampledAt = now; sampledCpu = cpu; Post(D("t", "performance", "mib", p.WorkingSet64 / 1048576.0, "cpu", load)); } }
  /// <summary>
  /// The route is used once. If the page is not ready, it is held and posted when "ready" arrives.
  /// </summary>
  private void OpenPainelNotice() { if (noticeRoute == null) return; var route = noticeRoute; noticeRoute = null;
    ShowWindowFromTray(true); if (painel != null && painelReady) Post(route); else pendingPainelRoute = route; }
  private void OpenPainelRoute(string view, string section, string nativeView) {
    // Tests and fallback mode open the native view instead of the page.
    if (test || painelFallback) { NavigateHouse(nativeView); return; }
    // The TV setting replaces Settings while it is on. Leave that surface
    // before opening another destination so the navigation remains visible.
    if (view == "settings" && Pref("tv", false)) PainelSetting("tv", false);
    var message = D("t", "navigate", "view", view, "section", section);
    // Only one pending route is held, so a later request replaces an earlier one not yet
    // delivered.
    if (painel != null && painelReady) Post(message); else pendingPainelRoute = message; }
  /// <summary>
  /// "close" only hides the window. Every action ends in PainelShown, so the page and the host
  /// bounds follow the new window state.
  /// </summary>
  private void PainelWindow(string action) { switch (action) { case "minimize": MinimizeWindow(); break; case "close": Hide(); break;
      case "fullscreen": SetPanelMode("dashboard"); break;
      case "exit-fullscreen": SetPanelMode("panel"); break;
      case "maximize":
      case "restore":
        // Return from non-destructive dashboard fullscreen through the same
        // normal Bounds owner before applying an ordinary maximize/restore.
        if (dashboardFullscreen) SetPanelMode("panel"); WindowState = action == "maximize" ? FormWindowState.Maximized : FormWindowState.Normal; break; } PainelShown(); }
  /// <summary>
  /// Settings are posted only after the startup state has been refreshed, so the page sees the
  /// result of the toggle.
  /// </summary>
  private async void ToggleStartupForPainel() { await RefreshSettingsStartup(true, null); PostSettings(); }
  /// <summary>
  /// The log is copied as it is to the file the user picks.
  /// </summary>
  private void ExportPainelLog() {
    // When the log file does not exist, no dialog opens and nothing is copied; an existing target
    // is overwritten once the dialog has confirmed it.
    using (var save = new SaveFileDialog { FileName = Path.GetFileName(LogPath), Filter = "Log|*.log", OverwritePrompt = true })
      if (File.Exists(LogPath) && save.ShowDialog(this) == DialogResult.OK) File.Copy(LogPath, save.FileName, true); }
  /// <summary>
  /// The menu is built again in the current language and the old one is disposed.
  /// </summary>
  private void RebuildLocalizedTray() { if (tray == null) return; var old = tray.ContextMenuStrip;
    tray.ContextMenuStrip = BuildTrayMenu(() => ShowWindowFromTray(true)); if (old != null) old.Dispose(); }
  /// <summary>
  /// Applies one setting from the page; accepted changes are saved and the full settings posted
  /// back. interval_s keeps only 10 or 30 and turns anything else into 5, so 15 becomes 5. startup
  /// is ignored while its state is unknown and returns early, since its async toggle posts settings
  /// itself. Generic flags accept only booleans, and unmatched keys return without saving.
  /// </summary>
  private void PainelSetting(string key, object value) {
    bool on = value is bool && (bool)value; var text = value as string ?? "";
    if (key == "lang" && (text == "pt" || text == "en" || text == "ja")) { preferredLanguage = text; RebuildLocalizedTray(); }
    else if (key == "theme" && (text == "dark" || text == "light" || text == "system")) { painelTheme = text; BackColor = PainelBack; }
    else if (key == "interval_s") { double seconds = N(value, 5); settingsInterval = (seconds == 10 || seconds == 30) ? (int)seconds : 5; ApplyRefreshInterval(); }
    else if (key == "notify") { desktopAlerts = on; }
    else if (key == "taskbar") { SetTaskbar(on); }
    else if (key == "topmost") { SetPinned(on); }
    else if (key == "reduce_motion") {
      // Toggled only when the requested state differs, because the call takes no target state.
      if (on != reduceHouseEffects) ToggleHouseEffects(); }
    else if (key == "startup") { if (settingsStartup.HasValue && settingsStartup.Value != on) ToggleStartupForPainel(); return; }
    else if (key == "density" && (text == "compact" || text == "comfortable")) { painelPrefs["density"] = text; }
    else if ((key == "quiet_start" || key == "quiet_end") && QuietClock(text)) { painelPrefs[key] = text; }
    else if (Array.IndexOf(PainelBools, key) >= 0 || Array.IndexOf(QueueNoticeTypes, key) >= 0) { if (value is bool) painelPrefs[key] = on; else return; } else return; SaveSettings(); PostSettings(); }
}
}
