/*
 * Handles requests from the panel and the form's own input events. Request handlers look up a
 * source, change it and save, and always answer through Result with a request id, an ok flag and a
 * short error code. Handlers that change state then rebuild the groups and push a fresh panel
 * state. Uninstall support writes a per-user registry entry, and the uninstall flow copies an
 * embedded PowerShell script to a temp file and starts it elevated. Mouse, resize and key handlers
 * route input to scroll offsets and window modes, and the many one-line predicates test hit kinds,
 * tip texts or art states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace FenveBex {
  internal sealed partial class Dashboard : Form {

    /// <summary>
    /// Builds a key/value message tagged "result" through D and posts it, so the panel can match
    /// the answer to its request id; error is null and data defaults to null on success.
    /// </summary>
    void Result(string req, bool ok, string error, object data = null) {
      Post(D("t", "result", "req", req, "ok", ok, "error", error, "data", data));
    }
    /// <summary>
    /// Maps an exception to the short code the panel shows. An HTTP response below 500 keeps its
    /// status, so 404 gives "http:404", while any 5xx gives "http:5xx". The response is disposed
    /// once its status has been read. TLS trust and secure-channel failures give "tls".
    /// InvalidDataException messages from a fixed set pass through unchanged. Messages starting
    /// with "format", or equal to "json" or "size", collapse to "format". Everything else,
    /// including every exception that is not an InvalidDataException, becomes "offline".
    /// </summary>
    static string ErrorCode(Exception e) {
      var web = e as WebException;
      var response = web == null ? null : web.Response as HttpWebResponse;
      if (response != null) { int status = (int)response.StatusCode; response.Dispose(); return status < 500 ? "http:" + status : "http:5xx"; }
      if (web != null && web.Status == WebExceptionStatus.TrustFailure) return "tls";
      if (web != null && web.Status == WebExceptionStatus.SecureChannelFailure) return "tls";
      string kind = e is InvalidDataException ? e.Message : "";
      return kind == "url" || kind == "token" || kind == "duplicate" || kind == "limit" || kind == "vault" || kind == "pin" ? kind :
        kind.StartsWith("format", StringComparison.Ordinal) || kind == "json" || kind == "size" ? "format" : "offline";
    }

    /// <summary>
    /// An unknown id answers "format". The name changes only when SafeLabel returns non-empty text,
    /// and the colour changes only when it exactly matches a palette entry, so a bad value leaves
    /// the old one in place.
    /// </summary>
    void ConnEdit(string req, Object message) {
      var source = sources.Find(delegate(Source x) { return x.Id == S(Get(message, "id")); });
      if (source == null) { Result(req, false, "format", null); return; }
      string oldName = source.Name, oldColor = source.ColorHex;
      string name = SafeLabel(Get(message, "name"), "");
      string color = S(Get(message, "color"));
      if (name.Length > 0) source.Name = name;
      if (Array.IndexOf(palette, color) >= 0) source.ColorHex = color;
      // If saving fails, the in-memory name and colour go back to the captured values so memory
      // matches what is stored, and the request answers "vault".
      try { SaveSources(); } catch { source.Name = oldName; source.ColorHex = oldColor; Result(req, false, "vault", null); return; }
      RebuildGroups();
      Result(req, true, null, null);
      PushPainel();
    }
    /// <summary>
    /// Removal needs an explicit Yes in the localized dialog; closing it or answering No answers
    /// "cancelled". A failure in RemoveSourceTransactional, with SaveSources as its save step,
    /// answers "vault", and the later steps are skipped.
    /// </summary>
    void ConnRemove(string req, string id) {
      var source = sources.Find(delegate(Source x) { return x.Id == id; });
      if (source == null) { Result(req, false, "format", null); return; }
      if (MessageBox.Show(this, T("Remover a conexão \"" + source.Name + "\" deste PC? O token cifrado é descartado.",
            "Remove the connection \"" + source.Name + "\" from this PC? Its encrypted token is discarded.",
            "接続先「" + source.Name + "」をこのPCから削除しますか？暗号化されたトークンも破棄されます。"),
          "GeControl", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
        Result(req, false, "cancelled", null); return;
      }
      try { RemoveSourceTransactional(source, delegate { SaveSources(); }); }
      catch { Result(req, false, "vault", null); return; }
      // An active filter on the removed source falls back to "all" so the view does not filter on
      // an id that no longer exists.
      if (sourceFilter == id) sourceFilter = "all";
      RebuildGroups();
      Result(req, true, null, null);
      // The "removed" notice follows the success result and carries the removed id as "ws".
      Post(D(new Object[] {"t","removed","ws",id}));
      PushPainel();
    }
    /// <summary>
    /// Writes panel-supplied content to a file the user picks. The suggested name is sanitized
    /// first, and it alone decides the filter and the encoding, even if the user types a different
    /// extension.
    /// </summary>
    void PainelExport(string req, string name, string content) {
      // Every character outside letters, digits, '.', '_' and '-' becomes '-', so "trilha 1/2.csv"
      // turns into "trilha-1-2.csv"; an empty result or one over 80 characters uses the default
      // name.
      name = Regex.Replace(name, "[^A-Za-z0-9._-]", "-");
      if (name.Length == 0 || name.Length > 80) name = "gecontrol-trilha.json";
      using(var save = new SaveFileDialog()) {
        save.FileName = name;
        save.Filter = name.EndsWith(".csv", StringComparison.Ordinal) ? "CSV|*.csv" :
          name.EndsWith(".txt", StringComparison.Ordinal) ? "TXT|*.txt" : "JSON|*.json";
        save.OverwritePrompt = true;
        if (save.ShowDialog(this) != DialogResult.OK) { Result(req, false, "cancelled", null); return; }
        // UTF8Encoding(true) writes a byte-order mark, so only .csv exports start with a BOM.
        File.WriteAllText(save.FileName, content, new UTF8Encoding(name.EndsWith(".csv", StringComparison.Ordinal)));
      }
      Result(req, true, null, null);
    }
    /// <summary>
    /// The data folder is created first so the Explorer targets exist. When the log file is
    /// missing, a line is logged first so that "/select" has a file to highlight. Some web targets
    /// are skipped in test mode, and any unrecognized value does nothing.
    /// </summary>
    void PainelOpen(string what) {
      string dataFolder = Path.GetDirectoryName(settingsPath);
      Directory.CreateDirectory(dataFolder);
      if (what == "log") {
        if (!File.Exists(LogPath)) PainelLog("log aberto");
        Process.Start("explorer.exe", "/select,\"" + LogPath + "\"");
      } else if (what=="data") Process.Start("explorer.exe", "\"" + dataFolder + "\"");
      else if (what == "docs-conexoes") Process.Start("https://docs.example/emulador-desktop/widget/CONEXOES.html");
      else if (what == "wiki" && !test) Process.Start("https://wiki.vendor.example/gecontrol/aprender?lang=" + Lang);
      else if (what == "office" && !test) Process.Start("https://ia.vendor.example/painel/office");
      else if (what == "licenses" && File.Exists(Path.Combine(PainelPack.Web, "LICENSES.txt")))
        Process.Start("notepad.exe", "\"" + Path.Combine(PainelPack.Web, "LICENSES.txt") + "\"");
    }
    /// <summary>
    /// Writes the per-user Add/Remove Programs entry for the running executable and does nothing in
    /// test mode; any registry or file error is swallowed.
    /// </summary>
    void RegisterUninstall() {
      if (test) return;
      try {
        using(var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GeControl")) {
          string path = Assembly.GetExecutingAssembly().Location;
          key.SetValue("DisplayName", "GeControl");
          key.SetValue("DisplayVersion", Program.VersionString);
          key.SetValue("Publisher", "FenveBex");
          key.SetValue("DisplayIcon", path + ",0");
          key.SetValue("UninstallString", "\"" + path + "\" --desinstalar");
          key.SetValue("InstallLocation", Path.GetDirectoryName(path));
          key.SetValue("NoModify", 1, RegistryValueKind.DWord);
          key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
          // EstimatedSize is in KB: executable bytes / 1024 plus 4096, so a 2 MiB executable
          // records 2048 + 4096 = 6144.
          key.SetValue("EstimatedSize", (int)(new FileInfo(path).Length / 1024) + 4096, RegistryValueKind.DWord);
        }
      } catch {}
    }
    /// <summary>
    /// Asks for confirmation in CurrentLang's language, with No as the default button. On Yes it
    /// extracts the embedded script to a temp file with a unique name and starts it through
    /// PowerShell. Returns true only when that start succeeds; any failure while extracting or
    /// starting returns false.
    /// </summary>
    internal static bool ConfirmUninstall(IWin32Window owner) {
      string lang = CurrentLang();
      string message = lang == "pt" ?
        "Desinstalar o GeControl deste PC?\n\nAs tarefas agendadas e atalhos são removidos; a pasta do app, as preferências e as conexões cifradas vão para a Lixeira (dá para restaurar)." :
        lang == "ja" ?
        "このPCから GeControl をアンインストールしますか？\n\nタスクとショートカットを削除し、アプリ・設定・暗号化された接続先はごみ箱へ移動します（復元できます）。" :
        "Uninstall GeControl from this PC?\n\nScheduled tasks and shortcuts are removed; the app folder, preferences and encrypted connections go to the Recycle Bin (restorable).";
      if (MessageBox.Show(owner, message, "GeControl", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
      try {
        string runner = Path.Combine(Path.GetTempPath(),
          "gecontrol-desinstalar-" + Guid.NewGuid().ToString("N") + ".ps1");
        using(var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenveBex.Desinstalar.ps1"))
        using(var output = File.Create(runner)) input.CopyTo(output);
        // The three shortcut folders travel as one "|"-joined argument, followed by the data
        // folder and this process's id as -Aguardar.
        string shortcuts = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + "|" +
          Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "|" +
          Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
          Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
          "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + runner +
          "\" -Dados \"" + PainelPack.Base + "\" -Atalhos \"" + shortcuts +
          "\" -Aguardar " + Process.GetCurrentProcess().Id);
        // The "runas" verb requests elevation, and it only takes effect with UseShellExecute set
        // to true.
        info.UseShellExecute = true; info.Verb = "runas"; info.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(info);
        // The registry entry is removed right after launch, independently of the script; a failure
        // there does not change the true result.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GeControl", false); } catch {}
        return true;
      } catch { return false; }
    }
    /// <summary>
    /// Starts from the OS UI culture's two-letter code. A two-character string under "idioma" in
    /// widget-v2.json overrides it, and read or parse errors are ignored. Any result other than
    /// "pt" or "ja" becomes "en", so a saved "es" yields "en".
    /// </summary>
    static string CurrentLang() {
      string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
      try {
        var saved = Program.Json.DeserializeObject(File.ReadAllText(Path.Combine(PainelPack.Base,"widget-v2.json"))) as Dictionary<string,Object>;
        Object value; if (saved != null && saved.TryGetValue("idioma", out value) && value is string && ((string)value).Length == 2) lang = (string)value;
      } catch {}
      return lang == "pt" || lang == "ja" ? lang : "en";
    }
    /// <summary>
    /// Runs the host's static Qa method through reflection. args[1] is the root folder, args[2]
    /// goes to Qa, and an optional args[3] sets the pack override. The base is redirected to
    /// root\base before Ensure so the pack lands there. Returns 3 when Ensure fails, 1 on any
    /// exception (after trying to write painel-qa-erro.txt under args[1]), and otherwise Qa's own
    /// return code.
    /// </summary>
    internal static int PainelQA(string[] args) {
      try {
        string root = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(root);
        PainelPack.BaseOverride = Path.Combine(root, "base");
        if (args.Length > 3) PainelPack.Override = Path.GetFullPath(args[3]);
        if (!PainelPack.Ensure().GetAwaiter().GetResult()) return 3;
        Application.EnableVisualStyles();
        return (int)PainelPack.HostType().GetMethod("Qa").Invoke(null, new Object[] { root, args[2], PainelPack.Web, PainelPack.Loader,
          Path.Combine(PainelPack.Base, "painel-webview"), Program.VersionString, PainelPin.Sha256 });
      } catch (Exception error) { try { File.WriteAllText(Path.Combine(args[1], "painel-qa-erro.txt"), error.ToString()); } catch {} return 1; }
    }

    void HouseAnimationTick(object sender, EventArgs e) {
      PaintHouseAnimation();
    }
    /// <summary>
    /// Runs once the form is visible: the house timer first, then the refresh interval, then the
    /// panel.
    /// </summary>
    void AfterShown(object sender, EventArgs e) {
      UpdateHouseTimer();
      ApplyRefreshInterval();
      PainelShown();
    }
    /// <summary>
    /// Records lastNormal only in a settled normal state: not minimized, not fullscreen and not
    /// during programmatic bounds changes or native restores. When a handle exists, its window
    /// style must also lack WS_MAXIMIZE.
    /// </summary>
    void RememberNormalLocation(object sender, EventArgs e) {
      if (!Iconic && WindowState == FormWindowState.Normal && !dashboardFullscreen && !changingBounds && !nativeRestorePending && !nativeRestoreApplying) {
        if (!IsHandleCreated || (GetWindowLong(Handle, GWL_STYLE) & WS_MAXIMIZE) == 0) lastNormal = Location;
      }
    }
    /// <summary>
    /// A negative point lies outside every house element, which clears the hover.
    /// </summary>
    void HouseMouseLeave(object sender, EventArgs e) {
      TrackHouseHover(new PointF(-1f, -1f));
    }
    /// <summary>
    /// Ends any group drag and clears the drag flag before saving settings, so the final layout is
    /// what gets stored.
    /// </summary>
    void DashboardMouseUp(object sender, MouseEventArgs e) {
      FinishGroupDrag(e);
      dragging = false;
      SaveSettings();
    }
    /// <summary>
    /// Routes the wheel to the first region that contains the pointer, in logical coordinates, and
    /// stops there.
    /// </summary>
    void DashboardMouseWheel(object sender, MouseEventArgs e) {
      PointF point = Logical(e.Location);
      if (settingsOpen && !compact && ScrollSettings(point, e.Delta)) return;
      if (ShowHouse && houseViewport.Contains(point)) {
        // Half the delta, clamped to 0..houseScrollMax: one 120 notch moves 60 units.
        houseScroll = Math.Max(0, Math.Min(houseScrollMax, houseScroll - e.Delta / 2));
        Invalidate(); return;
      }
      if (!workBounds.IsEmpty && workBounds.Contains(point)) {
        // The work area is clamped only at zero here.
        workScroll = Math.Max(0, workScroll - e.Delta / 2);
        Invalidate(); return;
      }
      if (!compact && point.Y >= Header && point.Y < Header + FlowHeight) {
        // The account strip scrolls only when the form has focus, or in test mode; otherwise the
        // wheel is still used up here.
        if (test || ContainsFocus) ScrollAccounts(-e.Delta);
        return;
      }
      if (!compact && point.X < navBounds.Right && point.Y >= 164f) {
        // The upper bound is the content height minus the visible height: content 500 with a 300
        // high nav allows 0..200.
        navScroll = Math.Max(0, Math.Min(Math.Max(0, NavigationContent() - (int)navBounds.Height), navScroll - e.Delta / 2));
        Invalidate(); return;
      }
      // Hits are searched from last to first so the topmost one wins; activity and config bodies
      // scroll at a third of the delta, so 120 moves 40.
      for (int i = hits.Count - 1; i >= 0; i--) {
        var hit = hits[i];
        if (!hit.Bounds.Contains(point)) continue;
        if (hit.Kind == "activity-body" || hit.Kind == "config-body") {
          if (hit.Kind == "config-body") hit.Machine.ConfigScroll = Math.Max(0, hit.Machine.ConfigScroll - e.Delta / 3);
          else hit.Machine.Scroll = Math.Max(0, hit.Machine.Scroll - e.Delta / 3);
          Invalidate(); return;
        }
      }
    }
    /// <summary>
    /// The monitor is remembered only for user resizes in normal, non-fullscreen mode, so
    /// programmatic and maximized bounds do not overwrite it.
    /// </summary>
    void DashboardResized(object sender, EventArgs e) {
      RoundedRegion();
      UpdateHouseTimer();
      PainelShown();
      if (!test && !changingBounds && WindowState == FormWindowState.Normal && !dashboardFullscreen) RememberMonitor();
      Invalidate();
    }
    void DashboardMoveEnded(object sender, EventArgs e) {
      RememberMonitor();
      SaveSettings();
    }
    /// <summary>
    /// F11 always toggles fullscreen; Escape acts only while fullscreen and returns to "panel"
    /// mode.
    /// </summary>
    void DashboardKeyDown(object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; return; }
      if (e.KeyCode == Keys.Escape && dashboardFullscreen) { SetPanelMode("panel"); e.Handled = true; }
    }

    /// <summary>
    /// Converts a logical rectangle into pixel coordinates for its top-centre point: X 10, width 40
    /// and scale 1.5 give center_x_px 45, and Y 20 gives y_px 30.
    /// </summary>
    object ScaledTopCenter(RectangleF r) {
      return new { center_x_px = (r.X + r.Width / 2f) * scale, y_px = r.Y * scale };
    }
    object ScaledTopCenterOf(RectangleF r) {
      return new { center_x_px = (r.X + r.Width / 2f) * scale, y_px = r.Y * scale };
    }
    object ScaledHitInfo(Hit h) {
      return new { kind = h.Kind, x_px = h.Bounds.X * scale, y_px = h.Bounds.Y * scale };
    }
    static bool IsAccountHit(Hit h) { return h.Kind.StartsWith("account:"); }
    static bool IsPinHit(Hit h) { return h.Kind == "pin"; }
    static bool IsAccountLimitHit(Hit h) { return h.Kind == "account:limit"; }
    Task RefreshOne(Source s) { return RefreshSource(s); }
    static bool IsEmptyClaudeTip(TipHit tip) { return tip.Text.StartsWith("Claude —/—", StringComparison.Ordinal); }
    bool IsLiveTip(TipHit tip) { return tip.Text == T("Ao vivo", "Live", "ライブ"); }
    static bool Accept() { return true; }
    static bool AcceptAll() { return true; }
    bool IsAlive() { return !disposed; }
    object SourceSummary(Source source) {
      return new { name = source.Name, machines = source.Machines.Count, live = SourceCurrent(source) };
    }
    static void EnableStyles() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
    }
    static Dictionary<string, Object> MachineData(Machine m) { return m.Data; }
    static bool IsHouseCardHit(Hit h) { return h.Kind.StartsWith("house-card:"); }
    bool IsUnknownTailscaleTip(TipHit t) { return t.Text.Contains("Tailscale") && t.Text.Contains(HouseUnknown); }
    static bool IsCpuLoadTip(TipHit t) { return t.Text.Contains("CPU") && t.Text.Contains("15 min"); }
    static bool IsDesktopCardHit(Hit h) { return h.Kind == "house-card:desktop"; }
    static bool IsBrakedStateHit(Hit h) { return h.Kind == "house-state:braked"; }
    static bool IsMsiCardHit(Hit h) { return h.Kind == "house-card:msi"; }
    static bool IsMediaGpuCardHit(Hit h) { return h.Kind == "house-card:gpu-midia"; }
    static bool IsDesktopCard(Hit h) { return h.Kind == "house-card:desktop"; }
    static bool IsAllStatesHit(Hit h) { return h.Kind == "house-state:"; }
    static bool IsDesktopQuickHit(Hit h) { return h.Kind == "house-quick:desktop"; }
    static bool IsDesktopQuick(Hit h) { return h.Kind == "house-quick:desktop"; }
    static bool IsActivitiesViewHit(Hit h) { return h.Kind == "house-view:activities"; }
    static bool IsSixtyThreePercentTip(TipHit t) { return t.Text.Contains("63%"); }
    static bool IsKumoFoldHit(Hit h) { return h.Kind == "house-list-fold:Kumo"; }
    static bool IsQueueViewHit(Hit h) { return h.Kind == "house-view:queue"; }
    static bool IsRequesterTip(TipHit t) { return t.Text.Contains("Alex · Atlas"); }
    bool IsRequesterFilterTip(TipHit t) { return t.Text.Contains(HouseFilterLabel("requester", "dono")); }
    static bool IsSummaryRailHit(Hit h) { return h.Kind == "rail:summary"; }
    static bool IsCodexViewHit(Hit h) { return h.Kind == "house-view:codex-kk"; }
    static bool IsMachinesRailHit(Hit h) { return h.Kind == "rail:machines"; }
    static bool IsHouseEffectsHit(Hit h) { return h.Kind == "house-effects"; }
    bool IsInHouseViewport(Hit h) { return houseViewport.Contains(h.Bounds); }
    static bool IsHouseCard(Hit h) { return h.Kind.StartsWith("house-card:"); }
    /// <summary>
    /// A house card counts as tall at 145 logical units or more.
    /// </summary>
    static bool IsTallHouseCard(Hit h) { return h.Kind.StartsWith("house-card:") && h.Bounds.Height >= 145f; }
    static bool IsProfileRepairHit(Hit h) { return h.Kind == "profile-repair"; }
    static bool IsHouseCardKind(Hit h) { return h.Kind.StartsWith("house-card:", StringComparison.Ordinal); }
    static bool IsHouseCardEntry(Hit h) { return h.Kind.StartsWith("house-card:", StringComparison.Ordinal); }
    static bool IsDesktopQuickButton(Hit h) { return h.Kind == "house-quick:desktop"; }
    /// <summary>
    /// Counts a hit as still present only when a hit of the same kind has exactly the same bounds.
    /// </summary>
    bool HitStillPresent(Hit old) {
      return hits.Exists(delegate(Hit h) { return h.Kind == old.Kind && h.Bounds == old.Bounds; });
    }
    static bool IsIdleArt(HouseArtFrame art) { return art.State == "idle"; }
    static bool IsWorkingArt(HouseArtFrame art) { return art.State == "working"; }
    static bool IsOfflineArt(HouseArtFrame art) { return art.State == "offline"; }
    static bool IsEffectsHit(Hit h) { return h.Kind == "house-effects"; }
    static bool IsFirstProfileHoursHit(Hit h) { return h.Kind == "profile-hours:0"; }
    bool IsInsideLeftWidth(Hit h) { return h.Bounds.Right <= LW; }
    static Task<bool> EnsurePack() { return PainelPack.Ensure(); }
    /// <summary>
    /// Only browser or render process exits, an unresponsive renderer, and "load-failed" are
    /// handled; BeginInvoke queues PainelFailed onto the form's thread. All other states are
    /// ignored.
    /// </summary>
    void PainelProcessState(string state) {
      if (state == "process-failed:BrowserProcessExited" || state == "process-failed:RenderProcessExited" ||
          state == "process-failed:RenderProcessUnresponsive" || state == "load-failed")
        BeginInvoke(new Action(delegate { PainelFailed(state, true); }));
    }
    bool IsNotDisposed() { return !disposed; }

    // Group colours a source may take, in the vault's "#rrggbb" form.
    readonly string[] palette = { "#b297fa", "#59dbe7", "#56d38d", "#f4b942", "#f06262", "#72aaff" };
    static readonly string[] WeeklyWindow = { "d7" };
    static readonly string[] MonthlyWindow = { "mes" };
    static readonly string[] GlmWindows = { "d7", "h5" };
    static readonly string[] NoWindows = new string[0];
    /// <summary>
    /// Keys matched with exact, case-sensitive comparison.
    /// </summary>
    static readonly HashSet<string> NonVisualTelemetry = new HashSet<string>(StringComparer.Ordinal) {
      "gerado", "gerado_epoch", "gerado_em", "pulso_epoch", "ultimo_pulso", "atualizado_epoch", "host_hash", "idade_s", "updated_at", "generated_at" };
    static readonly string[] compactHomeHistoryKeys = { "history_24h", "history_30m", "historico" };
    static readonly Color HouseTrack = Color.FromArgb(35, 50, 72);
    static readonly Color HouseBlue = Color.FromArgb(114, 170, 255);
    /// <summary>
    /// The empty entry pairs with the hit kind "house-state:" that IsAllStatesHit tests.
    /// </summary>
    static readonly string[] HouseMachineFilters = { "", "working", "idle", "braked", "offline" };
    static readonly string[] HouseFilterKeys = { "state", "engine", "account", "machine", "product", "requester" };
    /// <summary>
    /// Hour spans offered on the profile; 168 equals 7 × 24.
    /// </summary>
    static readonly int[] ProfileHours = { 0, 1, 24, 168 };
    static readonly string[] ProfileTabs = { "charts", "hardware", "running", "history", "incidents" };
    static readonly string[] ProfileShortHistoryKeys = { "t", "cpu", "ram", "gpu", "cpu_c", "gpu_c", "rede_rx_bps", "rede_tx_bps", "disk_read_bps", "disk_write_bps" };
    static readonly string[] RailViews = { "summary", "local", "machines", "queue", "activities", "accounts", "alerts", "settings" };
    static readonly int[] SettingsIntervals = { 5, 10, 30 };
    static readonly Color GraphiteAccent = Color.FromArgb(199, 169, 255);
    /// <summary>
    /// Accepts JSON texts up to 10485760 characters, nested at most 40 levels deep.
    /// </summary>
    static readonly JavaScriptSerializer PainelJson = new JavaScriptSerializer { MaxJsonLength = 10485760, RecursionLimit = 40 };
    static readonly string[] QueueNoticeTypes = { "taskQueued", "taskStarted", "taskCompleted", "taskFailed", "taskRequeued", "releasePublished" };
    static readonly string[] PainelBools = { "tv", "notify_offline", "notify_quota", "notify_brake", "notify_long", "quiet", "sound" };

    sealed partial class Grid {
      internal RectangleF Brand;
      internal RectangleF Controls;
      internal RectangleF Machines;
    }
  }
}
