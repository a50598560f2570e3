/*
 * Draws the house section of the dashboard and turns raw machine data into the labels, states and
 * colors it shows. DrawHouse lays the page out top-down, moving a running top coordinate past the
 * heading, buttons, summary tiles, filters and list tools, then stores the remaining area in
 * houseViewport and fills it with machine cards, list rows or another list. Machines come from the
 * home list or, when another source is selected, from the source list with copies of one physical
 * machine folded by DistinctHouseCards. HouseState feeds card colors, filter captions and the
 * filter in HouseFilterMachine. Every button and tile adds a Hit to hits, which TrackHouseHover
 * reads to repaint hovered cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex {
  internal sealed partial class Dashboard : Form {
    /// <summary>
    /// houseView picks the body DrawHouse draws, such as "summary", "machines", "alerts", "profile"
    /// or "local"; houseHovered holds the id of the card under the pointer, or "" when there is
    /// none.
    /// </summary>
    private string houseView = "summary", houseHovered = "";
    /// <summary>
    /// How far the content overruns the viewport, in pixels, as set by HouseBeginScroll; zero or
    /// less hides the scrollbar.
    /// </summary>
    private int houseScrollMax;
    /// <summary>
    /// The area the house body was last drawn into; DrawHouse sets it again on every paint.
    /// </summary>
    private RectangleF houseViewport;
    /// <summary>
    /// When true, the machines view hides the state filter row, and its toggle button offers
    /// "Cards" instead of "List".
    /// </summary>
    private bool houseSlimMachines;
    // The house state filter of the machine cards: "" (all), working, idle, braked or offline.
    private string houseMachineFilter = "";
    // A selected source is any filter other than all sources and home.
    private bool HouseSourceSelected { get { return sourceFilter != "all" && sourceFilter != "home"; } }
    /// <summary>
    /// The home view shows homeMachines as they are; a source list is folded so that each physical
    /// machine gives one card.
    /// </summary>
    private List<Machine> HouseViewMachines { get { return HouseSourceSelected ? DistinctHouseCards(machines) : homeMachines; } }
    /// <summary>
    /// Shown wherever a reading is missing; the tiles compare values against it to draw this text
    /// in the smaller font.
    /// </summary>
    private string HouseUnknown { get { return T("Sem leitura", "No reading", "未計測"); } }
    /// <summary>
    /// Ranks one copy of a physical machine: 2 when its id is the canonical id or ends in ":" plus
    /// that id (for example "lab:desktop"), 1 when it carries a hostname, otherwise 0.
    /// </summary>
    private static int HouseCandidateRank(Machine machine, string canonical) {
      string id = S(Get(machine.Data, "id"));
      if (string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase) ||
        id.EndsWith(":" + canonical, StringComparison.OrdinalIgnoreCase)) return 2;
      return S(Get(machine.Data, "hostname")).Length > 0 ? 1 : 0;
    }
    private static string HousePhysicalId(object data) {
      // Atlas and Kumo are known by their home ids and by the names their copies carry in a
      // source, whatever the source prefix: "desktop" or a "DESKTOP-…" hostname is Atlas, and
      // "msi" or a "…NOTEMSI" notebook name is Kumo. Any other machine gives "".
      foreach (string key in new[] { "id", "hostname", "nome" }) {
        // Splitting at the last colon drops any source prefix; with no colon, LastIndexOf gives -1
        // and the whole value is kept. For example "lab:DESKTOP-AB12" gives "desktop-ab12", which
        // maps to "desktop". The first key that matches wins.
        string value = S(Get(data, key));
        string token = value.Substring(value.LastIndexOf(':') + 1).ToLowerInvariant();
        if (token == "desktop" || token.StartsWith("desktop-", StringComparison.Ordinal)) return "desktop";
        if (token == "msi" || token.EndsWith("notemsi", StringComparison.Ordinal)) return "msi";
      }
      return "";
    }
    private static List<Machine> DistinctHouseCards(List<Machine> list) {
      // Copies of one physical machine fold into the best-ranked of them: "desktop-qa4r8tz" goes
      // when "desktop" is present. Equally ranked cards stay, so two machines that each carry
      // the exact id are not merged across sources, and machines with no physical id all stay.
      Dictionary<string, int> best = new Dictionary<string, int>();
      // First pass: record the highest rank seen for each physical id; machines with an empty
      // physical id are not recorded.
      foreach (Machine machine in list) {
        string physical = HousePhysicalId(machine.Data);
        int rank = HouseCandidateRank(machine, physical), known;
        if (physical.Length > 0 && (!best.TryGetValue(physical, out known) || rank > known)) best[physical] = rank;
      }
      // Second pass keeps the list order. For example, a "desktop" card (rank 2) and a "DESKTOP-X"
      // hostname copy (rank 1) leave only the first, while two hostname-only copies both rank 1
      // and both stay. The best[physical] lookup always finds a key, because the first pass
      // recorded every non-empty physical id.
      return list.FindAll(machine => {
        string physical = HousePhysicalId(machine.Data);
        return physical.Length == 0 || HouseCandidateRank(machine, physical) == best[physical];
      });
    }
    /// <summary>
    /// Prefers the reported hostname; otherwise looks for one of the two fixed hostnames in the
    /// token after the last colon of id or nome; otherwise maps a known physical id to its fixed
    /// hostname; any other machine gives "".
    /// </summary>
    private string HouseHostname(Machine machine) {
      string hostname = SafeLabel(Get(machine.Data, "hostname"), "");
      if (hostname.Length > 0) return hostname;
      foreach (string key in new[] { "id", "nome" }) {
        string value = S(Get(machine.Data, key));
        string token = value
          .Substring(value.LastIndexOf(':') + 1).ToUpperInvariant();
        if (token == "DESKTOP-PC0001" || token == "NEVESNOTEMSI") return token;
      }
      string physical = HousePhysicalId(machine.Data);
      return physical == "desktop" ? "DESKTOP-PC0001" :
        physical == "msi" ? "NEVESNOTEMSI" : "";
    }
    /// <summary>
    /// Known physical machines get their fixed titles; any other machine shows its nome field,
    /// which may be "".
    /// </summary>
    private string HouseMachineTitle(Machine machine) {
      string physical = HousePhysicalId(machine.Data);
      return physical == "desktop" ? "Atlas" :
        physical == "msi" ? "Kumo" : S(Get(machine.Data, "nome"));
    }
    /// <summary>
    /// An explicit kind from the data wins only if it is one of the four recognized values. After
    /// that come the known physical machines, then a "mac-mini" id suffix or the macOS family as
    /// "mini", and every remaining machine is drawn as "server".
    /// </summary>
    private string HouseMachineKind(Machine machine) {
      string explicitKind = S(Get(machine.Data, "kind"));
      if (explicitKind == "tower" || explicitKind == "laptop" ||
        explicitKind == "mini" || explicitKind == "server") return explicitKind;
      string physical = HousePhysicalId(machine.Data);
      if (physical == "desktop") return "tower";
      if (physical == "msi") return "laptop";
      return S(Get(machine.Data, "id")).EndsWith("mac-mini", StringComparison.OrdinalIgnoreCase) ||
        OsFamily(machine) == "macos" ? "mini" : "server";
    }
    private string HouseState(Machine machine) {
      // A machine that is not current is offline whatever state it last reported.
      if (!Current(machine)) return "offline";
      string reported = S(Get(machine.Data, "estado_visual"));
      if (reported == "working" || reported == "hot" || reported == "braked" ||
        reported == "error" || reported == "idle") return reported;
      if (B(Get(machine.Data, "quente"))) return "hot";
      if (B(Get(Get(machine.Data, "config"), "freio_ativo"))) return "braked";
      // Missing CPU or GPU readings count as 0. With cpu 15 and gpu 5, the machine is idle unless
      // some current activity is unpaused; with cpu 25 it is working.
      if (N(Get(machine.Data, "cpu_pct"), 0) < 20 &&
        N(Get(machine.Data, "gpu_pct"), 0) < 20 &&
        !Activities(machine).Exists(a => ActivityCurrent(machine, a) && !B(Get(a, "pausado")))) return "idle";
      return "working";
    }
    /// <summary>
    /// hot and braked share one warm color; offline and any unrecognized state use the muted color.
    /// </summary>
    private Color HouseStateColor(string state) {
      switch (state) {
        case "working": return cyan;
        case "hot":
        case "braked": return Color.FromArgb(255, 173, 104);
        case "error": return Color.FromArgb(255, 121, 140);
        case "idle": return HouseBlue;
        default: return muted;
      }
    }
    /// <summary>
    /// Shows the two largest units, each floored. Example: 90061 s is "1d 1h", 3725 s is "1h 2m",
    /// 125 s is "2m", and 59.9 s is "59s". A negative or NaN input gives "".
    /// </summary>
    private string HouseAge(double seconds) {
      if (seconds < 0 || double.IsNaN(seconds)) return "";
      if (seconds >= 86400) return Math.Floor(seconds / 86400.0) + "d "
        + Math.Floor((seconds % 86400.0) / 3600.0) + "h";
      if (seconds >= 3600) return Math.Floor(seconds / 3600.0) + "h "
        + Math.Floor((seconds % 3600.0) / 60.0) + "m";
      if (seconds >= 60) return Math.Floor(seconds / 60.0) + "m";
      return Math.Floor(seconds) + "s";
    }
    /// <summary>
    /// hot and braked share one caption. Every other state, including offline, falls through to the
    /// offline text, and only that path reads machine, which is why DrawHouseFilters captions
    /// "offline" itself before passing null here.
    /// </summary>
    private string HouseStateText(Machine machine, string state) {
      switch (state) {
        case "idle": return T("Ocioso", "Idle", "待機中");
        case "working": return T("Trabalhando", "Working", "稼働中");
        case "hot":
        case "braked": return T("Freada", "Throttled", "制限中");
        case "error": return T("Crítico", "Critical", "要確認");
      }
      double seen = N(Get(machine.Data, "visto_epoch"), 0);
      // Math.Max turns a clock-skewed future visto_epoch into an age of 0 s instead of a negative
      // age, which HouseAge would blank.
      return seen > 0 ? T("Offline há ", "Offline for ", "オフライン ") +
        HouseAge(Math.Max(0, Now - seen)) : T("Offline", "Offline", "オフライン");
    }
    private string HouseOfflineReason(Machine machine) {
      // For a source machine, a current source means the source itself reported the machine
      // offline; otherwise the source's own state text explains the outage.
      if (machine.Source != null) return SourceCurrent(machine.Source) ?
        T("A fonte sinalizou a máquina offline.", "The source reported the machine offline.", "接続先ではマシンがオフラインです。") :
        SourceState(machine.Source);
      // For home machines, a stale connection overrides the per-machine reason codes below.
      if (Stale) return T("A conexão com a telemetria da Casa caiu.", "The Home telemetry connection is down.", "ホームの計測接続が切断されました。");
      switch (S(Get(machine.Data, "offline_motivo"))) {
        case "desligado": return T("Desligamento sinalizado.", "Shutdown reported.", "電源オフが報告されました。");
        case "ssh_indisponivel": return T("A máquina não respondeu à consulta.", "The machine did not answer the probe.", "マシンから計測応答がありません。");
        case "tunel_e_ssh_indisponiveis": return T("Túnel e consulta indisponíveis.", "Tunnel and probe unavailable.", "トンネルと計測に接続できません。");
        case "nunca_medido": return T("Ainda sem primeiro sinal.", "No first signal received yet.", "初回の応答を待っています。");
        default: return T("Sem pulso recente.", "No recent heartbeat.", "最近の応答がありません。");
      }
    }
    /// <summary>
    /// Expects a pair [used, total]. A shorter list, or both items null, is unknown; [3, null]
    /// gives "3 in use", [null, 8] gives "Total 8", and [3, 8] gives "3/8".
    /// </summary>
    private string HouseCapacity(object value) {
      List<object> parts = Arr(value);
      if (parts.Count < 2 || (parts[0] == null && parts[1] == null)) return HouseUnknown;
      if (parts[0] == null) return T("Total ", "Total ", "合計 ") + S(parts[1]);
      if (parts[1] == null) return S(parts[0]) + T(" em uso", " in use", " 使用");
      return S(parts[0]) + "/" + S(parts[1]);
    }
    private string HouseMeasure(object value, string unit) {
      return value == null ? HouseUnknown : DecimalNumber(value) + unit;
    }
    /// <summary>
    /// With both values present, the unit is written once after the pair, for example used 12 and
    /// total 32 give the two numbers joined by "/" and then the unit.
    /// </summary>
    private string HouseSize(object used, object total, string unit) {
      if (used == null) return total == null ? HouseUnknown : T("Total ", "Total ", "合計 ") + HouseMeasure(total, unit);
      if (total != null) return DecimalNumber(used) + "/" + DecimalNumber(total) + unit;
      return HouseMeasure(used, unit);
    }
    /// <summary>
    /// Uses binary steps: 1536 is divided by 1024 to 1.5 and shown in KiB/s, and anything of
    /// 1048576 or more is shown in MiB/s.
    /// </summary>
    private string HouseSpeed(object value) {
      if (value == null) return HouseUnknown;
      double speed = N(value, 0);
      if (speed >= 1024 * 1024) return DecimalNumber(speed / (1024 * 1024)) + " MiB/s";
      if (speed >= 1024) return DecimalNumber(speed / 1024) + " KiB/s";
      return DecimalNumber(speed) + " B/s";
    }
    /// <summary>
    /// Reasons are tested in a fixed priority, with the thermal brake first. The reason string or
    /// the matching flag may trigger each one.
    /// </summary>
    private string HouseBrake(Machine machine) {
      object data = machine.Data, config = Get(data, "config");
      string reason = S(Get(data, "freio_motivo"));
      if (reason == "quente" || B(Get(data, "quente"))) return T("Freio térmico", "Thermal brake", "温度による制限");
      if (reason == "wsl") return T("WSL indisponível", "WSL unavailable", "WSL 利用不可");
      if (reason == "pausa_pessoal" || B(Get(data, "pausa_pessoal"))) return T("Pausa pessoal", "Personal pause", "個人利用で停止");
      if (reason == "usuario_ativo" || B(Get(data, "usuario_ativo"))) return T("Dono usando", "Owner active", "オーナーが使用中");
      if (reason == "pausa_administrativa") return T("Pausa administrativa", "Administrative pause", "管理者による停止");
      if (B(Get(config, "freio_ativo")) || reason == "protecao_local") return T("Freio ativo", "Brake active", "制限中");
      // If neither check above matched but a brake or heat field is present, the machine is
      // reported as unbraked; with neither field present the result is unknown.
      if (Get(config, "freio_ativo") != null || Get(data, "quente") != null) return T("Sem freio", "No brake", "制限なし");
      return HouseUnknown;
    }
    private string HouseDevice(Machine machine) {
      String name = HouseHostname(machine), os = OsTooltip(machine);
      return name.Length == 0 ? os : name + " · " + os;
    }
    /// <summary>
    /// visto_epoch is preferred. A home machine without it but with idade_s derives it from epoch:
    /// with epoch 1000 and idade_s 30, seen is 970, and the age shown is Now minus 970, floored.
    /// </summary>
    private string HouseReadAge(Machine machine) {
      double seen = N(Get(machine.Data, "visto_epoch"), 0);
      double age = N(Get(machine.Data, "idade_s"), -1);
      if (seen <= 0 && age >= 0 && machine.Source == null) seen = epoch - age;
      if (seen <= 0 || double.IsNaN(seen) || double.IsInfinity(seen)) return "";
      double seconds = Math.Max(0, Math.Floor(Now - seen));
      return T("Leitura há ", "Read ", "計測から ") + HouseAge(seconds) + T("", " ago", "");
    }
    /// <summary>
    /// Only house-card hits are tested, and only while the house is shown. It returns early when
    /// the hovered id is unchanged, so pointer moves within one card repaint nothing.
    /// </summary>
    private void TrackHouseHover(PointF point) {
      TrackHouseAlertPointer(point);
      Hit hit = ShowHouse ? hits.Find(h =>
        h.Kind.StartsWith("house-card:", StringComparison.Ordinal) && h.Bounds.Contains(point)) : null;
      string value = hit == null ? "" : S(Get(hit.Machine.Data, "id"));
      if (value == houseHovered) return;
      string old = houseHovered;
      houseHovered = value;
      foreach (Hit h in hits)
        if (h.Kind == "house-card:" + old || h.Kind == "house-card:" + value) {
          // Both the previous and the new card are repainted. Their bounds are grown by 5 and 7
          // units and multiplied by scale to get device pixels before Invalidate.
          RectangleF area = RectangleF.Inflate(h.Bounds, 5, 7);
          Invalidate(Rectangle.Ceiling(new RectangleF(area.X * scale, area.Y * scale,
            area.Width * scale, area.Height * scale)));
        }
    }
    /// <summary>
    /// Fills the rounded path and then strokes its edge with the same path; the path, brush and pen
    /// are disposed after each call.
    /// </summary>
    private void HouseFrame(Graphics g, RectangleF bounds, Color surface, Color edge, float radius) {
      using (GraphicsPath path = Round(bounds, radius))
      using (SolidBrush brush = new SolidBrush(surface))
      using (Pen pen = new Pen(edge)) { g.FillPath(brush, path); g.DrawPath(pen, path); }
    }
    /// <summary>
    /// Each drawn button registers a Hit whose Kind string identifies the action, so a button
    /// exists for clicks only when it is drawn in the current paint.
    /// </summary>
    private void HouseButton(Graphics g, RectangleF bounds, string kind, string caption, bool active) {
      HouseFrame(g, bounds, active ? Color.FromArgb(24, 55, 75) : HouseCard,
        active ? HouseBlue : HouseBorder, 6);
      CenterLabel(g, caption, small, active ? cyan : ink, bounds);
      hits.Add(new Hit { Bounds = bounds, Kind = kind });
    }
    private void DrawHouse(Graphics g) {
      // These bounds belong to other views and are cleared so the house view leaves them empty.
      navBounds = detailBounds = workBounds = RectangleF.Empty;
      int alerts = HouseAlerts().Count;
      DrawHouseRail(g, alerts);
      float left = 66, right = LW - 12, w = right - left;
      int online = 0, total = 0;
      List<Machine> viewMachines = HouseViewMachines;
      // Source machines always count toward the connected total; home machines count only when
      // HouseMachineVisible accepts them.
      foreach (Machine machine in viewMachines)
        if (machine.Source != null || HouseMachineVisible(machine)) { total++; if (Current(machine)) online++; }
      Machine profile;
      // The profile and local views use a full-height viewport below the rail header and return
      // early, skipping the heading, tiles and filters.
      if (houseView == "profile" || houseView == "local") {
        profile = houseView == "local" ? LocalHouseMachine() : FindHouseProfile();
        houseViewport = new RectangleF(left, 111, w,
          Math.Max(1, LH - 64 - 47 - 12));
        DrawHouseProfile(g, houseViewport, profile);
        UpdateHouseTimer();
        return;
      }
      string heading = RailLabel(RailSelection);
      if (houseView == "activities") heading = RailLabel("activities");
      else if (houseView == "build") heading = T("Compilações", "Builds", "ビルド");
      else if (houseView == "emu") heading = T("Emuladores", "Emulators", "エミュレータ");
      else if (houseView == "history") heading = T("Histórico", "History", "履歴");
      else if (houseView == "agents") heading = T("Agentes por hora", "Agents per hour", "時間別エージェント");
      else if (houseView == "summary" && HouseSourceSelected) heading = SummaryTitle(sourceFilter);
      // The heading width leaves room on the right: 337 units when the two source buttons and the
      // alert tag are drawn, 126 for the alert tag alone.
      Label(g, heading, houseHeading, ink, left, 67, w - (HouseSourceSelected ? 337 : 126));
      // The count is cyan only when at least one machine is online and all of them are.
      if (houseView == "machines" || houseView == "summary")
        Label(g, online + "/" + total + T(" máquinas conectadas", " machines connected", " 台接続中"), small,
          online > 0 && online == total ? cyan : muted, left + 1, 96, w - 12);
      if (test) Label(g, T("QA · dados sintéticos", "QA · synthetic data", "QA · テストデータ"), small, amber,
        left + 175, 96, 160);
      DrawHouseAlertTag(g, new RectangleF(right - 112, 74, 112, 27), alerts);
      if (HouseSourceSelected)
        HouseButton(g, new RectangleF(right - 247, 74, 128, 27), "house-source-menu",
          T("Gerir fonte", "Manage source", "接続先の管理"), false);
      if (HouseSourceSelected)
        HouseButton(g, new RectangleF(right - 326, 74, 72, 27), "house-home-source",
          HomeName, false);
      DrawSourceToolbar(g, 114, left);
      float top = 148;
      // Below 650 units of width, the queue shortcuts leave the toolbar row at y 114 and take
      // their own row, pushing top down by 32.
      bool shortQueueButtons = w < 650;
      if (houseView == "summary" && shortQueueButtons) { DrawHouseQueueShortcuts(g, left, top); top += 32; }
      // Tiles appear only in the home summary. Narrow layouts wrap the nine tiles into two rows of
      // height 37 with a gap of 5, hence the 79 units consumed (37 + 5 + 37); the wide layout uses
      // a single row of 46 plus 6.
      if (houseView == "summary" && !HouseSourceSelected) {
        bool narrow = w < 920;
        DrawHouseTiles(g, new RectangleF(left, top, w, narrow ? 37 : 46), narrow, alerts);
        top += narrow ? 79 : 52;
      }
      // In the summary, the shortcuts sit at the top right on the toolbar row; in the queue and
      // activity views they start the body at the left.
      if (RailSelection == "queue" || houseView == "summary" || houseView == "activities") {
        if (!(houseView == "summary" && shortQueueButtons))
          DrawHouseQueueShortcuts(g, houseView == "summary" ? right - 210 : left,
            houseView == "summary" ? 114 : top);
        if (houseView != "summary") {
          // History and Agents/h start at left + 217, just past the two shortcuts (91 + 7 + 112
          // wide).
          HouseButton(g, new RectangleF(left + 217, top, 91, 26), "house-view:history",
            T("Histórico", "History", "履歴"), houseView == "history");
          HouseButton(g, new RectangleF(left + 315, top, 112, 26), "house-view:agents",
            T("Agentes/h", "Agents/h", "時間別"), houseView == "agents");
          top += 32;
        }
      }
      if (houseView == "machines" || houseView == "alerts") {
        // The effects and list toggles share the toolbar row when wide; when narrow they sit at
        // the current top and push it down.
        float toolsTop = shortQueueButtons ? top : 114;
        HouseButton(g, new RectangleF(right - 133, toolsTop, 133, 26), "house-effects",
          T("Reduzir efeitos", "Reduce effects", "効果を抑える") + (HouseReduceMotion ? " ✓" : ""),
          HouseReduceMotion);
        if (houseView == "machines")
          HouseButton(g, new RectangleF(right - 236, toolsTop, 96, 26), "house-machine-list",
            houseSlimMachines ? T("Cartões", "Cards", "カード") : T("Lista", "List", "一覧"), false);
        if (shortQueueButtons) top += 32;
      }
      if (houseView == "alerts") {
        // Narrow layouts fix the alert scene at 126; otherwise the height is the space left above
        // 114 units of margin, clamped to between 126 and 208.
        float alertHeight = w < 730f ? 126 : Math.Min(208, Math.Max(126, LH - top - 114));
        RectangleF alertArea = new RectangleF(left, top, w, alertHeight);
        PrepareHouseAlertScene(alertArea);
        DrawHouseAlertScene(g, true);
        top += alertHeight + 8;
      }
      if (houseView == "summary" || (houseView == "machines" && !houseSlimMachines)) {
        DrawHouseFilters(g, left, top);
        top += 30;
      }
      List<HouseListEntry> houseRows = HouseIsList ? HouseListRows() : null;
      if (houseRows != null) {
        DrawHouseListTools(g, left, top, w, houseRows);
        top += 32;
      }
      // The body gets all remaining height, never less than 1, so the viewport is never empty.
      houseViewport = new RectangleF(left, top, w, Math.Max(1, LH - top - 12));
      if (houseRows != null) RenderHouseRows(g, houseViewport, houseRows);
      else if (houseView == "summary" || houseView == "machines") DrawHouseMachines(g, houseViewport, viewMachines);
      else DrawHouseList(g, houseViewport);
      // Both exit paths of DrawHouse end by calling UpdateHouseTimer.
      UpdateHouseTimer();
    }
    private void DrawHouseQueueShortcuts(Graphics g, float x, float top) {
      HouseButton(g, new RectangleF(x, top, 91, 26), "house-view:queue", RailLabel("queue"), houseView == "queue");
      HouseButton(g, new RectangleF(x + 98, top, 112, 26), "house-view:activities", RailLabel("activities"), houseView == "activities");
    }
    /// <summary>
    /// Accounts come from the selected source's flow, or from the home flow, filtered by provider
    /// with reserve accounts left out.
    /// </summary>
    private List<object> HouseAccounts(string provider) {
      return Arr(Get(HouseSourceSelected ? flow : homeFlow, "contas")).FindAll(a =>
        S(Get(a, "provedor")) == provider && !B(Get(a, "reserva")));
    }
    private int HouseAccountAvailable(List<object> accounts) {
      // A stale connection counts no accounts as available; otherwise an account needs a fresh
      // measurement and must not be exhausted.
      return Stale ? 0 : accounts.FindAll(a => AccountMeasurementFresh(a) && !AccountExhausted(a)).Count;
    }
    private string HouseQuotaUse(object account) {
      if (account == null || Stale || !AccountMeasurementFresh(account)) return HouseUnknown;
      // A usage figure from the five-hour window is marked with " · 5h".
      string window; object used = AccountChipUsed(account, out window);
      return HouseMeasure(used, "%") + (window == "h5" ? " · 5h" : "");
    }
    private string HouseSlots(string key) {
      // Agent slots pass "shared" to SummaryCapacity; the loop then adds current home machines
      // whose agentes map has no shared entry, reading a [used, total] pair from CombinedAgents.
      SummarySum sum = SummaryCapacity(homeMachines, key, key == "agentes" ? "shared" : "");
      if (key == "agentes") foreach (Machine machine in homeMachines) {
        object agents = Get(machine.Data, "agentes");
        if (!Current(machine) || !(agents is IDictionary) || Get(agents, "shared") != null) continue;
        List<object> agentCounts = Arr(CombinedAgents(agents));
        if (agentCounts.Count < 2 || agentCounts[0] == null) continue;
        // Known counts the machines that contributed a used value; a missing total adds only to
        // the used sum.
        sum.Used += N(agentCounts[0], 0); sum.Known++; if (agentCounts[1] != null) sum.Total += N(agentCounts[1], 0);
      }
      // With no contributor the tile shows the unknown text; the total is appended only when it is
      // above 0.
      return sum.Known == 0 ? HouseUnknown : SummaryRunningCount(sum) + (sum.Total > 0 ? "/" + DecimalNumber(sum.Total) : "");
    }
    private List<SummaryActivity> HouseRunning() {
      List<SummaryActivity> result = new List<SummaryActivity>();
      // Uses the same machine set as HouseViewMachines, so the running count matches the visible
      // cards.
      foreach (Machine machine in HouseSourceSelected ? DistinctHouseCards(machines) : homeMachines)
        foreach (object activity in HouseActivities(machine))
          result.Add(new SummaryActivity { Machine = machine, Activity = activity });
      return result;
    }
    /// <summary>
    /// The labels, values, targets and icons arrays are parallel and indexed together, so a tile
    /// added to one must be added to all four.
    /// </summary>
    private void DrawHouseTiles(Graphics g, RectangleF bounds, bool narrow, int alerts) {
      List<object> claude = HouseAccounts("claude"), codex = HouseAccounts("codex");
      // The two codex tiles pick their account by a case-insensitive nickname substring; no match
      // leaves null, which HouseQuotaUse shows as unknown.
      object cynolix = codex.Find(a => S(Get(a, "apelido")).IndexOf("Cynolix", StringComparison.OrdinalIgnoreCase) >= 0);
      object kk = codex.Find(a => S(Get(a, "apelido")).IndexOf("KK", StringComparison.OrdinalIgnoreCase) >= 0);
      object root = Get(dashboardData, "queue");
      // Rows that are queued, held for quota or paused all count as waiting.
      int waiting = Arr(root).FindAll(row => Array.IndexOf(new[] { "queued", "quota", "paused" }, S(Get(row, "status"))) >= 0).Count;
      string[] labels = { T("Vagas", "Slots", "実行枠"), T("Em andamento", "In progress", "実行中"), "Builds",
        T("Fila", "Queue", "キュー"), T("Alertas", "Alerts", "警告"), T("Emuladores", "Emulators", "エミュレータ"),
        "Claude", "Codex Cynolix", "Codex KK" };
      List<SummaryActivity> running = HouseRunning();
      // An empty running list is shown as 0 only when the home activity data is known; otherwise
      // the tile shows the unknown text.
      bool activityKnown = running.Count > 0 || SummaryActivitiesKnown("home", homeMachines);
      string[] values = { HouseSlots("agentes"),
        Stale || !activityKnown ? HouseUnknown : running.Count.ToString(),
        HouseSlots("builds"), Stale || root == null ? HouseUnknown : waiting.ToString(), alerts.ToString(),
        HouseSlots("emuladores"), claude.Count == 0 || Stale ? HouseUnknown : HouseAccountAvailable(claude) + "/" + claude.Count,
        HouseQuotaUse(cynolix), HouseQuotaUse(kk) };
      string[] targets = { "activities", "activities", "build", "queue", "alerts", "emu", "quota", "codex-cynolix", "codex-kk" };
      string[] icons = { "agent", "queue", "build", "queue", "alert", "emu", "agent", "agent", "agent" };
      // Narrow tiles use 5 columns, so i % 5 and i / 5 place nine tiles in two rows. With a width
      // of 700, each tile is (700 - 4 × 7) / 5 = 134.4.
      int columns = narrow ? 5 : labels.Length;
      float gap = 7, tileW = (bounds.Width - gap * (columns - 1)) / columns;
      for (int i = 0; i < labels.Length; i++) {
        RectangleF tile = new RectangleF(bounds.X + (i % columns) * (tileW + gap),
          bounds.Y + (i / columns) * (bounds.Height + 5), tileW, bounds.Height);
        // The account tiles (index 6 and up) are purple, the alert tile turns amber when there are
        // alerts, and the rest are cyan.
        Color accent = i >= 6 ? purple : (i == 4 && alerts > 0 ? amber : cyan);
        HouseFrame(g, tile, HouseCard, HouseBorder, 8);
        // The icon is drawn only on tiles at least 118 wide, and the label then starts further
        // right.
        bool showIcon = tile.Width >= 118;
        if (showIcon) DrawHouseIcon(g, icons[i], tile.X + 8, tile.Y + 5, accent);
        float textLeft = showIcon ? 27 : 8;
        LabelVar(g, labels[i], small, ink, tile.X + textLeft, tile.Y + 4, tile.Width - textLeft - 3);
        LabelVar(g, values[i], values[i] == HouseUnknown ? small : houseValue, accent,
          tile.X + 8, tile.Y + 19, tile.Width - 14);
        hits.Add(new Hit { Bounds = tile, Kind = "house-view:" + targets[i] });
        tips.Add(new TipHit { Bounds = tile, Text = labels[i] + " · " + values[i] });
      }
    }
    private void DrawHouseIcon(Graphics g, string icon, float x, float y, Color color) {
      // Only the alert icon is drawn here, as a triangle with an exclamation mark; every other
      // icon goes to IconAt.
      if (icon != "alert") { IconAt(g, icon, x, y, color); return; }
      using (Pen pen = new Pen(color, 1.3f)) {
        pen.LineJoin = LineJoin.Round;
        g.DrawPolygon(pen, new[] { new PointF(x + 8, y + 1), new PointF(x + 15, y + 14), new PointF(x + 1, y + 14) });
        g.DrawLine(pen, x + 8, y + 5, x + 8, y + 9); g.DrawLine(pen, x + 8, y + 11, x + 8, y + 11.6f);
      }
    }
    private List<object> HouseAlerts(bool selectedSource = true) {
      // Overload for callers that do not need the completeness flag.
      bool complete; return HouseAlerts(out complete, selectedSource);
    }
    private List<object> HouseAlerts(out bool complete, bool selectedSource = true) {
      // Passing selectedSource false forces home alerts even while a source is selected; group
      // rows come first and machine alerts are appended.
      bool fromSource = selectedSource && HouseSourceSelected;
      List<object> result = SummaryGroupRows(fromSource ? sourceFilter : "home", "alerts", out complete);
      AddSummaryMachineAlerts(fromSource ? machines : homeMachines, result); return result;
    }
    private void DrawHouseFilters(Graphics g, float left, float y) {
      // widths is indexed by filter position, so it needs one entry for each item in
      // HouseMachineFilters.
      float[] widths = { 63, 105, 73, 73, 75 };
      for (int i = 0; i < HouseMachineFilters.Length; i++) {
        string filter = HouseMachineFilters[i];
        string caption = String.IsNullOrEmpty(filter) ? T("Todas", "All", "すべて") :
          filter == "offline" ? T("Offline", "Offline", "オフライン") :
          HouseStateText(null, filter);
        RectangleF bounds = new RectangleF(left, y, widths[i], 23);
        HouseButton(g, bounds, "house-state:" + filter, caption, houseMachineFilter == filter);
        left += widths[i] + 6;
      }
    }
    private bool HouseFilterMachine(Machine machine) {
      // Home machines that are not visible never pass; source machines skip that check.
      if (machine.Source == null && !HouseMachineVisible(machine)) return false;
      string state = HouseState(machine);
      // The "braked" filter also admits hot and error machines, so it works as a catch-all for
      // warning states.
      return houseMachineFilter.Length == 0 || houseMachineFilter == state ||
        (houseMachineFilter == "braked" && (state == "hot" || state == "error"));
    }
    /// <summary>
    /// Takes two passes over the rows: the first sums the row heights to set the scroll range, and
    /// the second draws the cards at those same heights.
    /// </summary>
    private void DrawHouseMachines(Graphics g, RectangleF area, List<Machine> candidates) {
      List<Machine> visible = candidates.FindAll(HouseFilterMachine);
      if (visible.Count == 0) {
        HouseBeginScroll(0, area);
        Label(g, T("Nenhuma máquina visível", "No visible machines", "表示するマシンがありません"),
          normal, muted, area.X + 8, area.Y + 10, area.Width - 18);
        return;
      }
      // Columns step at 650, 1000 and 1420 units of width, up to 4.
      int columns = HouseGridColumns(area.Width);
      // Six units are reserved for the scrollbar. With a width of 1100 and 3 columns, cards are
      // (1100 - 6 - 24) / 3 ≈ 356.7 wide.
      float cardGap = 12, cardW = (area.Width - 6 - ((columns - 1) * cardGap)) / columns;
      float totalHeight = 0;
      for (int i = 0; i < visible.Count; i += columns) {
        // Each row starts at the 255 baseline and grows to fit the tallest card in it, which only
        // happens for an open card.
        float rowHeight = 255;
        for (int col = i; col < Math.Min(visible.Count, i + columns); col++)
          rowHeight = Math.Max(rowHeight, HouseCardHeight(visible[col], 255));
        totalHeight += rowHeight + cardGap;
      }
      HouseBeginScroll(totalHeight, area);
      // Clipping keeps scrolled cards inside the viewport; the saved graphics state is restored
      // before the scrollbar is drawn.
      GraphicsState state = g.Save(); g.SetClip(area, CombineMode.Intersect);
      float y = area.Y - houseScroll;
      // Second pass repeats the same row heights; y must advance by the same rowHeight plus cardGap
      // as the first pass, or the scroll range and the drawn content drift apart.
      for (int i = 0; i < visible.Count; i += columns) {
        float rowHeight = 255;
        for (int col = i; col < Math.Min(visible.Count, i + columns); col++)
          rowHeight = Math.Max(rowHeight, HouseCardHeight(visible[col], 255));
        for (int col = i; col < Math.Min(visible.Count, i + columns); col++) {
          Machine machine = visible[col];
          RectangleF card = new RectangleF(area.X + 1 + ((col - i) * (cardW + cardGap)), y + 1,
            cardW - 2, 253);
          // Cards are inset by 1 unit and skipped when they are scrolled out of the area.
          if (card.IntersectsWith(area)) DrawHouseCard(g, machine, card, area, 255);
          // Only the open card gets a details panel; it spans the whole row width below the cards
          // and takes the extra row height.
          if (houseOpen != S(Get(machine.Data, "id"))) continue;
          RectangleF details = new RectangleF(area.X + 1, y + 255 + 1, area.Width - 8,
            rowHeight - 255 - 2);
          if (!details.IntersectsWith(area)) continue;
          HouseFrame(g, details, HouseCard, HouseStateColor(HouseState(machine)), 8);
          DrawHouseDetails(g, machine, details, details.Y, HouseActivities(machine), area);
        }
        y += rowHeight + cardGap;
      }
      g.Restore(state); HouseScrollbar(g, area);
    }
    private static int HouseGridColumns(float width) {
      if (width >= 1420) return 4; if (width >= 1000) return 3; return width >= 650 ? 2 : 1;
    }
    private float HouseCardHeight(Machine machine, float baseline) {
      // Closed cards use the baseline height. An open offline card adds 33; an open online card
      // adds 135 plus 42 per activity, with at least one row. For example, 3 activities give 255 +
      // 135 + 126 = 516.
      if (houseOpen != S(Get(machine.Data, "id"))) return baseline;
      if (!Current(machine)) return baseline + 33;
      int rows = Math.Max(1, HouseActivities(machine).Count);
      return baseline + 135 + rows * 42;
    }
    /// <summary>
    /// Must run before houseScroll is used, so that a shrinking list pulls the offset back into the
    /// range 0 to houseScrollMax.
    /// </summary>
    private void HouseBeginScroll(float total, RectangleF area) {
      houseScrollMax = Math.Max(0, (int)Math.Ceiling(total - area.Height));
      houseScroll = Math.Max(0, Math.Min(houseScrollMax, houseScroll));
    }
    private void HouseScrollbar(Graphics g, RectangleF area) {
      if (houseScrollMax <= 0) return;
      // The thumb is sized in proportion to the visible share, but never below 14. With an area of
      // 400 and an overrun of 400 the thumb is 200, and it slides linearly with houseScroll.
      float thumbH = Math.Max(14, area.Height * area.Height / (area.Height + houseScrollMax));
      Fill(g, new RectangleF(area.Right - 3, area.Y + houseScroll * (area.Height - thumbH) / houseScrollMax,
        3, thumbH), HouseBorder, 2);
    }
    private List<object> HouseActivities(Machine machine) {
      // A machine that is not current has no activities, so its open card gets the short height.
      if (!Current(machine)) return new List<object>();
      List<object> result = Activities(machine).FindAll(a => SummaryActivityRunning(machine, a));
      // Source machines use only their own activities. Home machines also take running or
      // publishing queue rows assigned to their id that no listed activity already matches.
      if (machine.Source != null) return result;
      string id = S(Get(machine.Data, "id"));
      foreach (object row in Arr(Get(dashboardData, "queue"))) {
        string status = S(Get(row, "status"));
        if (S(Get(row, "machine")) != id || status != "running" && status != "publishing") continue;
        if (!result.Exists(a => HouseActivityMatches(a, row))) result.Add(row);
      }
      return result;
    }
  }
}
