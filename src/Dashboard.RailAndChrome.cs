/*
 * Draws the dashboard's left navigation rail, the alerts tag and the header window buttons, and
 * builds the tray menu, registering every drawn control as a Hit for clicks and a TipHit for
 * tooltips in logical units. NavigateHouse writes settingsOpen and houseView, and RailSelection
 * maps them back to the rail entry to highlight. TrackChrome matches the pointer against the hits
 * of the last paint and repaints only chrome areas, scaling them to pixels. Preferences are read
 * with clamping, written back in the same keys, and drive the refresh timer. Two self-test
 * routines drive all this through ClickHit and synthetic mouse and key events, record results with
 * Check230, and put state back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenveBex {
    internal sealed partial class Dashboard : Form {
    /// <summary>
    /// Snapshots window, source and data state, then walks card clicks, double click, context menu,
    /// profile hours and tabs, tray items, fullscreen keys and an external source filter; the
    /// finally block restores the snapshot and atlas's estado_visual.
    /// </summary>
    void QaHouseRoutes(Machine atlas){
        QaStage("304-navigation");
        string originalMode=panelMode; Size originalNormal=normalPanelSize; Size originalClient=ClientSize;
        // The constructors copy the entries, so the finally block can refill monitorLayouts and
        // sources even though the steps below change them.
        var originalLayouts=new Dictionary<string,object>(monitorLayouts);var originalSources=new List<Source>(sources);
        bool migrated=windowPreferencesMigrated; object originalData=dashboardData;
        object originalVisualState=Get(atlas.Data,"estado_visual");
        try{
        NavigateHouse("summary");CapturePanel("304-route-before");
        // Three saved shapes are probed: compact with no mode, compact strip, and non-compact
        // panel; each must come up in panel mode with compact read back as false.
        Check230("304_shell_before_feed_and_with_saved_machine",ProbeHouseStartup(new Dictionary<string,object>{{"compact",true},{"selected_machine","desktop"}})&&ProbeHouseStartup(new Dictionary<string,object>{{"panel_mode","strip"},{"compact",true},{"selected_machine","desktop"}})&&ProbeHouseStartup(new Dictionary<string,object>{{"panel_mode","panel"},{"compact",false},{"selected_machine","desktop"}}));
        SetPanelMode("strip");ClientSize=originalClient;CapturePanel("304-mode-migration");
        // Asking for strip mode must still end with panelMode "panel", so a saved strip preference
        // cannot reopen the old layout.
        Check230("304_window_modes_cannot_open_legacy",panelMode=="panel"&&QaOnlyCurrentHouseShell());
        // Seeds the machine with hardware, history, incident, activity and timeline data so every
        // profile tab and hours range has something to draw.
        atlas.Data["estado_visual"]="working";atlas.Data["hardware"]=new Dictionary<string,object>{{"cpu","QA Processor 24C"},{"gpu","QA GPU 12 GB"},{"gpu_driver","QA 1.0"},{"discos",new object[]{new Dictionary<string,object>{{"nome","C:"},{"livre_gb",160},{"total_gb",512}}}}};
        // Rows are stamped relative to Now, from exactly one hour back to three seconds back, so
        // the shorter ranges still get several points.
        atlas.Data["profile_history_24h"]=new object[]{new object[]{Now-3600,28,40,24,47,62,1256000,820000},new object[]{Now-360,86,55,91,59,81,820000,1150000},new object[]{Now-300,67,52,83,55,70,1350000,940000},new object[]{Now-3,32,41,37,48,64,1000000,600000}};
        atlas.Data["profile_history_7d"]=new object[]{new object[]{Now-300000,60,52,60,51,64,2000000,500000},new object[]{Now-2220,78,68,90,62,75,3000000,600000},new object[]{Now-420,24,19,41,45,50,3800000,1580000}};
        atlas.Data["incidents"]=new object[]{new Dictionary<string,object>{{"type","adb_down"},{"started_epoch",Now-3600},{"finished_epoch",Now-3300}}};
        atlas.Data["atividades"]=new object[]{new Dictionary<string,object>{{"tipo","build"},{"rotulo","Windows release"},{"projeto","GeControl"},{"motor","codex"},{"conta","Codex KK"},{"requester","robo"},{"etapa","Empacotando"},{"progresso_pct",63},{"inicio",Now-157},{"estado","rodando"}}};
        atlas.Data["timeline"]=new object[]{new Dictionary<string,object>{{"type","qa"},{"name","Windows QA"},{"product","GeControl"},{"started_epoch",Now-600},{"finished_epoch",Now-100},{"elapsed_s",500}}};
        ClickHit(hits.Find(h=>h.Kind=="house-card:desktop"));CapturePanel("304-primary-click");
        // The card opens houseView "profile", which RailSelection reports as "machines".
        Check230("304_card_opens_machine_profile",QaOnlyCurrentHouseShell()&&RailSelection=="machines"&&FindHouseProfile()==atlas);
        NavigateHouse("machines");CapturePanel("304-before-double-click");
        var before=hits.Find(h=>h.Kind=="house-card:desktop");
        // A double click is simulated as two mouse-downs with click counts 1 and 2, five logical
        // units inside the card, converted to pixels by scale; with Bounds.X 100 and scale 1.5, x
        // is (105)*1.5 = 157.
        if(before!=null){int x=(int)((before.Bounds.X+5)*scale),y=(int)((before.Bounds.Y+5)*scale);OnMouseDown(this,new MouseEventArgs(MouseButtons.Left,1,x,y,0));OnMouseDown(this,new MouseEventArgs(MouseButtons.Left,2,x,y,0));}
        CapturePanel("304-double-click");Check230("304_double_click_keeps_profile",before!=null&&QaOnlyCurrentHouseShell()&&FindHouseProfile()==atlas);
        ClickHit(hits.Find(h=>h.Kind=="profile-back"));ClientSize=originalClient;CapturePanel("304-profile-back");
        var fleetCard=hits.Find(h=>h.Kind=="house-card:desktop");bool contextMenu=false;
        // Right-clicks the card's horizontal centre 32 units below its top, then expects a visible
        // menu with exactly one item and clicks it.
        if(fleetCard!=null){var point=new Point((int)((fleetCard.Bounds.X+fleetCard.Bounds.Width/2)*scale),(int)((fleetCard.Bounds.Y+32)*scale));OnMouseDown(this,new MouseEventArgs(MouseButtons.Right,1,point.X,point.Y,0));var menu=sourceMenus.FindLast(m=>m.Visible&&m.Items.Count==1);if(menu!=null){menu.Items[0].PerformClick();menu.Close();contextMenu=true;}}
        CaptureHouseQA("304-perfil");Check230("304_machine_context_menu_keeps_rail",contextMenu&&QaOnlyCurrentHouseShell()&&FindHouseProfile()==atlas&&hits.Exists(h=>h.Kind=="profile-tab:hardware"));
        // Each ProfileHours value must set houseProfileHours and show a tooltip containing
        // "MiB/s"; &= keeps the flag false after the first miss.
        bool hoursMeasured=true;foreach(int hours in ProfileHours){ClickHit(hits.Find(h=>h.Kind=="profile-hours:"+hours));CapturePanel("304-profile-hours-"+hours);hoursMeasured&=houseProfileHours==hours&&QaOnlyCurrentHouseShell()&&tips.Exists(t=>t.Text.Contains("MiB/s"));}
        Check230("304_profile_measured_1h_24h_7d",hoursMeasured);foreach(string tab in new[]{"hardware","running","history","incidents"}){ClickHit(hits.Find(h=>h.Kind=="profile-tab:"+tab));CaptureHouseQA("304-"+tab);Check230("304_profile_"+tab,houseProfileTab==tab&&QaOnlyCurrentHouseShell()&&FindHouseProfile()==atlas);}
        // The empty show action keeps the hidden test window where it is; items 0 and 1 are the
        // settings and overview entries that BuildTrayMenu adds first.
        using(var tray=BuildTrayMenu(()=>{})){tray.Items[0].PerformClick();CapturePanel("304-tray-settings");bool trayRail=settingsOpen&&hits.Exists(h=>h.Kind=="rail:settings");tray.Items[1].PerformClick();CapturePanel("304-tray-open");Check230("304_tray_actions_open_current_shell",trayRail&&QaOnlyCurrentHouseShell()&&houseView=="summary");}
        ShowWindowFromTray(false);OnKeyDown(new KeyEventArgs(Keys.F11));CapturePanel("304-fullscreen");
        // F11 must enter fullscreen and Escape must leave it; ClientSize is put back because
        // leaving fullscreen may resize the window.
        bool fullscreen=dashboardFullscreen&&QaOnlyCurrentHouseShell();OnKeyDown(new KeyEventArgs(Keys.Escape));ClientSize=originalClient;CapturePanel("304-normal-window");
        Check230("304_keyboard_and_tray_restore_current_shell",fullscreen&&!dashboardFullscreen&&QaOnlyCurrentHouseShell());
        // The external source holds one machine whose id is the source id plus ":pc", which the
        // card lookup below depends on.
        var external=new Source{Id="qa-source",Name="QA external",Stamp=Now,Error=""};var remote=QaSummaryMachine(external.Id+":pc","QA external machine",external,8,4,16,120,false);external.Machines.Add(remote);sources.Add(external);
        var filterHit=hits.Find(h=>h.Kind=="source-filter");ClickHit(filterHit);var filterMenu=sourceMenus.FindLast(m=>m.Visible&&m.Items.Count>=3);
        // Defaults to the third filter item, but an item whose text equals the source name
        // overrides it.
        if(filterMenu!=null){ToolStripItem chosen=filterMenu.Items[2];foreach(ToolStripItem item in filterMenu.Items)if(item.Text==external.Name)chosen=item;chosen.PerformClick();filterMenu.Close();}
        ClientSize=originalClient;CapturePanel("304-external-source");ClickHit(hits.Find(h=>h.Kind=="house-card:"+external.Id+":pc"));CapturePanel("304-external-profile");
        Check230("304_external_source_stays_in_current_shell",filterMenu!=null&&sourceFilter==external.Id&&QaOnlyCurrentHouseShell()&&FindHouseProfile()==remote);
        }finally{atlas.Data["estado_visual"]=originalVisualState;sources.Clear();sources.AddRange(originalSources);dashboardData=originalData;sourceFilter="all";RebuildGroups();NavigateHouse("summary");panelMode=originalMode;normalPanelSize=originalNormal;windowPreferencesMigrated=migrated;monitorLayouts.Clear();foreach(var entry in originalLayouts)monitorLayouts.Add(entry.Key,entry.Value);ClientSize=originalClient;}
    }
    /// <summary>
    /// Applies a saved settings object, captures one frame with failed forced to true and then put
    /// back, and reports whether the current shell came up in non-compact panel mode.
    /// </summary>
    bool ProbeHouseStartup(object saved){
        LoadWindowSettings(saved);selected=S(Get(saved,"selected_machine"));bool savedFailed=failed;failed=true;
        CapturePanel("304-initial-shell");failed=savedFailed;return QaOnlyCurrentHouseShell()&&panelMode=="panel"&&!B(Get(SettingsData(),"compact"));
    }

    /// <summary>
    /// Items 0 and 1 open settings and the overview; show brings the window up first (the
    /// self-test passes an empty action, so its hidden window stays put). The check items are kept
    /// in fields so SetPinned, SetTaskbar, ToggleHouseEffects and the startup toggle keep them in
    /// step, and the startup mark is read again each time the menu opens.
    /// </summary>
    ContextMenuStrip BuildTrayMenu(Action show){
        // Item order matters: the self-test and callers rely on indices 0 and 1 being settings and
        // overview.
        var menu=NewMenu(true);
        menu.Items.Add(T("Configurações","Settings","設定"),null,delegate{show();OpenPainelRoute("settings",null,"settings");});
        menu.Items.Add(T("Abrir visão geral","Open overview","概要を開く"),null,delegate{show();OpenPainelRoute("summary",null,"summary");});
        // Each toggle flips the current value and saves at once; the Checked value only reflects
        // the state when the menu is built.
        pinItem=new ToolStripMenuItem(T("Sempre na frente","Always on top","常に手前に表示"),null,delegate{SetPinned(!pinned);SaveSettings();}){Checked=pinned};
        taskbarItem=new ToolStripMenuItem(T("Botão na barra de tarefas","Taskbar button","タスクバーに表示"),null,delegate{SetTaskbar(!taskbar);SaveSettings();}){Checked=taskbar};
        reduceEffectsItem=new ToolStripMenuItem(T("Reduzir efeitos","Reduce effects","効果を減らす"),null,delegate{ToggleHouseEffects();}){Checked=reduceHouseEffects};
        startupItem=new ToolStripMenuItem(T("Iniciar com o Windows","Start with Windows","Windows起動時に開始"),null,StartupMenu_Click);
        menu.Items.AddRange(new ToolStripItem[]{new ToolStripSeparator(),pinItem,taskbarItem,reduceEffectsItem,startupItem,new ToolStripMenuItem(T("Procurar atualização","Check for updates","更新を確認"),null,delegate{CheckUpdateAndPost();}),new ToolStripSeparator(),new ToolStripMenuItem(T("Sair","Exit","終了"),null,delegate{Exit();})});
        menu.Opening+=delegate{RefreshStartupState();};
        return menu;
    }
    /// <summary>
    /// Any kind not listed, including "settings", gets the settings label; T takes Portuguese,
    /// English and Japanese text.
    /// </summary>
    string RailLabel(string kind){switch(kind){case "summary":return T("Resumo","Overview","概要");case "local":return T("Esta máquina","This machine","このマシン");case "machines":return T("Máquinas","Machines","マシン");case "queue":return T("Fila","Queue","キュー");case "activities":return T("Em andamento","In progress","実行中");case "accounts":return T("Contas","Accounts","アカウント");case "alerts":return T("Alertas","Alerts","警告");default:return T("Configurações","Settings","設定");}}
    /// <summary>
    /// settingsOpen wins over houseView; "profile" maps to machines, "quota" and any "codex-" view
    /// to accounts, and build, emu, history and agents to queue, so "codex-usage" lights the
    /// accounts button.
    /// </summary>
    string RailSelection=>settingsOpen?"settings":houseView=="profile"?"machines":(houseView=="quota"||houseView.StartsWith("codex-",StringComparison.Ordinal))?"accounts":(houseView=="build"||houseView=="emu"||houseView=="history"||houseView=="agents")?"queue":houseView;
    /// <summary>
    /// Opening settings leaves houseView alone, so the view beneath is kept; other views reset the
    /// profile and scroll, and "local" also starts on the running tab with hours 0. Hover state is
    /// cleared on every call.
    /// </summary>
    void NavigateHouse(string view){houseAlertHovered="";houseAlertPointer=PointF.Empty;if(view=="settings"){settingsOpen=true;houseAnimated.Clear();UpdateHouseTimer();RetrySettingsStartup();}else{settingsOpen=false;houseView=view;houseProfileId="";houseScroll=0;if(view=="local"){houseProfileTab="running";houseProfileHours=0;}}hoveredChrome="";houseHovered="";Invalidate();}
    /// <summary>
    /// Zero or negative counts draw muted, anything above amber.
    /// </summary>
    Color AlertTone(int count){return count<=0?muted:amber;}
    /// <summary>
    /// Counts above 99 show as "99+", so 100 gives "99+".
    /// </summary>
    string BadgeCount(int count){return count<=99?count.ToString():"99+";}
    /// <summary>
    /// Buttons are stacked from y 74 with a step clamped between 27 and 39; the settings button is
    /// pinned 43 above the bottom whatever its index.
    /// </summary>
    void DrawHouseRail(Graphics g,int alerts){
        const float top=68f;float bottom=LH-10;Color railFill=IsGraphiteTheme?Color.FromArgb(27,26,39):Color.FromArgb(13,22,37);
        Fill(g,new RectangleF(8,top,44,Math.Max(1,bottom-top)),railFill,10);
        // With seven views and bottom 590, (590-68-49)/6 = 78.8 clamps to 39; with bottom 290 the
        // step is 28.8.
        for(int i=0;i<RailViews.Length;i++){string view=RailViews[i],kind="rail:"+view;float step=Math.Min(39f,Math.Max(27,(bottom-top-49)/(RailViews.Length-1)));float y=view=="settings"?bottom-43:top+6+i*step;var buttonBounds=new RectangleF(12,y,36,34);bool railSelected=RailSelection==view,hovered=hoveredChrome==kind;Color accentTone=SettingsAccent;if(railSelected||hovered)Fill(g,buttonBounds,Color.FromArgb(railSelected?40:21,accentTone),7);if(railSelected)Fill(g,new RectangleF(buttonBounds.X-3,buttonBounds.Y+7,2,20),accentTone,1);
            ChromeIcon(g,view,buttonBounds.X+18,buttonBounds.Y+17,railSelected?accentTone:ink);
            // The badge is 23 wide for two or more digits and 17 for one, drawn over a
            // background-coloured ring so it stands clear of the button.
            if(view=="alerts"&&alerts>0){var badge=new RectangleF(buttonBounds.Right-13,buttonBounds.Y-3,alerts>9?23:17,15);Fill(g,badge,HouseBackground,5);Fill(g,RectangleF.Inflate(badge,-1,-1),Color.FromArgb(62,49,33),4);CenterLabel(g,BadgeCount(alerts),small,AlertTone(alerts),badge);}
            hits.Add(new Hit{Bounds=buttonBounds,Kind=kind});tips.Add(new TipHit{Bounds=buttonBounds,Text=RailLabel(view)});}
    }
    /// <summary>
    /// The tag registers the same "rail:alerts" kind as the rail button, so clicking it navigates
    /// the same way; its fill is stronger when there are alerts.
    /// </summary>
    void DrawHouseAlertTag(Graphics g,RectangleF bounds,int count){
        Color tone=AlertTone(count);string label=RailLabel("alerts")+" · "+BadgeCount(count);
        HouseFrame(g,bounds,Color.FromArgb(count>0?27:12,tone),Color.FromArgb(90,tone),7);
        ChromeIcon(g,"alerts",bounds.X+13,bounds.Y+bounds.Height/2,tone);CenterLabel(g,label,bold,tone,new RectangleF(bounds.X+21,bounds.Y,bounds.Width-26,bounds.Height));
        hits.Add(new Hit{Bounds=bounds,Kind="rail:alerts"});tips.Add(new TipHit{Bounds=bounds,Text=label});
    }
    /// <summary>
    /// The header band of every layout: the logo and name on the left and the window buttons on
    /// the right, 30 square with 6 between them at y 17, like the banner beside them, or centred in
    /// the strip as its Grid places them. The strip button is drawn only in the legacy layout, the
    /// only one with a strip mode.
    /// </summary>
    void DrawChrome(Graphics g){BrandIcon.DrawHeader(g,brandHeader,18,20);Label(g,"GeControl",title,ink,54,21,100);var kinds=new List<string>{"pin","minimize","maximize","hide"};if(qaLegacyLayout)kinds.Insert(1,"compact");float x=LW-Pad-kinds.Count*36+6,top=compact?(LH-30)/2:17;
        // Only the pin button has an active state, shown while pinned.
        foreach(string kind in kinds){var buttonBounds=new RectangleF(x,top,30,30);bool active=kind=="pin"&&pinned;Color tone=SettingsAccent;if(active||hoveredChrome==kind)Fill(g,buttonBounds,Color.FromArgb(active?40:21,tone),7);ChromeIcon(g,kind,buttonBounds.X+15,buttonBounds.Y+15,active?tone:ink);
            hits.Add(new Hit{Bounds=buttonBounds,Kind=kind});tips.Add(new TipHit{Bounds=buttonBounds,Text=kind=="pin"?T("Sempre no topo","Always on top","常に手前に表示"):kind=="compact"?T("Faixa ou painel","Strip or panel","コンパクト / パネル"):kind=="minimize"?T("Minimizar","Minimize","最小化"):kind=="maximize"?T("Maximizar","Maximize","最大化"):T("Ocultar","Hide","隠す")});x+=36;}}
    /// <summary>
    /// Emptying the navigation, detail, work and viewport rectangles tells the rest of the paint
    /// code that the settings page owns the body; the alert tag's right edge lines up at LW-Pad.
    /// </summary>
    void DrawSettingsShell(Graphics g){navBounds=detailBounds=workBounds=houseViewport=RectangleF.Empty;int alerts=HouseAlerts(true).Count;DrawHouseRail(g,alerts);DrawHouseAlertTag(g,new RectangleF(LW-Pad-112,74,112,27),alerts);DrawSettings(g,new RectangleF(66,70,LW-54-24,Math.Max(1,LH-64-12-6)));}
    /// <summary>
    /// Nothing is repainted when the hovered kind has not changed; otherwise each rail hit and each
    /// hit above Header is inflated by 4 and invalidated in pixels, covering both the old and new
    /// highlight.
    /// </summary>
    void TrackChrome(PointF point){var hit=hits.FindLast(h=>h.Bounds.Contains(point)&&(h.Kind.StartsWith("rail:",StringComparison.Ordinal)||h.Kind=="pin"||h.Kind=="minimize"||h.Kind=="maximize"||h.Kind=="compact"||h.Kind=="hide"));string next=hit==null?"":hit.Kind;if(next==hoveredChrome)return;hoveredChrome=next;foreach(var item in hits){if(!item.Kind.StartsWith("rail:",StringComparison.Ordinal)&&item.Bounds.Y>=Header)continue;var b=RectangleF.Inflate(item.Bounds,4,4);Invalidate(Rectangle.Ceiling(new RectangleF(b.X*scale,b.Y*scale,b.Width*scale,b.Height*scale)));}}
    /// <summary>
    /// Icons are drawn around a translated origin in about a 16-unit box; Save and Restore undo the
    /// translation and the pin's rotation for later drawing.
    /// </summary>
    void ChromeIcon(Graphics g,string kind,float x,float y,Color color){var save=g.Save();g.TranslateTransform(x,y);using(var pen=new Pen(color,1.5f))
        {pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;pen.LineJoin=System.Drawing.Drawing2D.LineJoin.Round;switch(kind){
            case "summary":g.DrawRectangle(pen,-7,-7,5,5);g.DrawRectangle(pen,2,-7,5,5);g.DrawRectangle(pen,-7,2,5,5);g.DrawRectangle(pen,2,2,5,5);break;
            case "machines":case "local":g.DrawRectangle(pen,-7,-6,14,10);g.DrawLine(pen,0,4,0,7);g.DrawLine(pen,-4,7,4,7);if(kind=="local")g.DrawEllipse(pen,-2,-3,4,4);break;
            case "queue":g.DrawLines(pen,new[]{new Point(-7,-6),new Point(-5,-6)});g.DrawLine(pen,-2,-6,7,-6);g.DrawLine(pen,-7,0,-5,0);g.DrawLine(pen,-2,0,7,0);g.DrawLine(pen,-7,6,-5,6);g.DrawLine(pen,-2,6,4,6);break;
            case "accounts":g.DrawEllipse(pen,-3,-7,6,6);g.DrawArc(pen,-7,0,14,10,190,160);break;
            case "activities":g.DrawEllipse(pen,-7,-7,14,14);g.DrawLines(pen,new[]{new Point(0,-4),new Point(0,0),new Point(4,2)});break;
            case "alerts":g.DrawArc(pen,-5,-7,10,10,180,180);g.DrawLines(pen,new[]{new Point(-5,-2),new Point(-5,1),new Point(-7,4),new Point(7,4),new Point(5,1),new Point(5,-2)});g.DrawArc(pen,-2,5,4,2,0,180);break;
            case "settings":g.DrawPolygon(pen,new[]{new Point(0,-8),new Point(7,-4),new Point(7,4),new Point(0,8),new Point(-7,4),new Point(-7,-4)});g.DrawEllipse(pen,-2.5f,-2.5f,5f,5f);break;
            case "pin":g.RotateTransform(34);g.DrawLines(pen,new[]{new Point(-4,-7),new Point(4,-7),new Point(3,-2),new Point(6,2),new Point(-6,2),new Point(-3,-2),new Point(-4,-7)});g.DrawLine(pen,0,2,0,8);break;
            // The inner line moves up while compact, so the icon shows the current mode.
            case "compact":g.DrawRectangle(pen,-7,-5,14,10);g.DrawLine(pen,-4,compact?-1:2,4,compact?-1:2);break;case "minimize":g.DrawLine(pen,-6,3,6,3);break;
            // Fullscreen or maximized shows two overlapping squares for restore; otherwise one
            // square.
            case "maximize":if(dashboardFullscreen||WindowState==FormWindowState.Maximized){g.DrawLines(pen,new[]{new Point(-3,-4),new Point(-3,-7),new Point(7,-7),new Point(7,3),new Point(4,3)});g.DrawRectangle(pen,-7,-3,10,10);}else g.DrawRectangle(pen,-6,-6,12,12);break;
            // Hide and any unknown kind draw a cross.
            default:g.DrawLine(pen,-5,-5,5,5);g.DrawLine(pen,-5,5,5,-5);break;}}
        g.Restore(save);
    }
    /// <summary>
    /// Checks rail destinations, the accounts and alerts views, and the update tag and download
    /// text, restoring update state afterwards.
    /// </summary>
    void QaHouseShell(){
        NavigateHouse("summary");CaptureHouseQA("302-resumo");
        Check230("302_six_rail_destinations",Array.TrueForAll(RailViews,view=>hits.Exists(h=>h.Kind=="rail:"+view)));
        ClickHit(hits.Find(h=>h.Kind=="rail:accounts"));CaptureHouseQA("302-contas");
        Check230("302_combined_accounts",RailSelection=="accounts"&&hits.FindAll(h=>h.Kind.StartsWith("account:")).Count>=4);
        ClickHit(hits.Find(h=>h.Kind=="rail:alerts"));CaptureHouseQA("302-alertas");
        // The alerts tooltip must match the label DrawHouseAlertTag builds from the current alert
        // count.
        Check230("302_alerts_badge",RailSelection=="alerts"&&tips.Exists(t=>t.Text==RailLabel("alerts")+" · "+BadgeCount(HouseAlerts(true).Count)));
        NavigateHouse("summary");UpdateStatus oldStatus=updateStatus;string oldVersion=updateVersion;AtualizacaoMedicao oldMeasurement=updateMeasurement;
        try{
            updateVersion="3.0.4";updateStatus=UpdateStatus.Available;CaptureHouseQA("302-atualizacao");
            Check230("302_update_tag",hits.Exists(h=>h.Kind=="update-action")&&tips.Exists(t=>t.Text==T("Baixar","Download","ダウンロード")));
            updateStatus=UpdateStatus.Downloading;updateMeasurement=new AtualizacaoMedicao(EtapaTransferencia.Baixando,512000,1024000,128000);CaptureHouseQA("302-download");
            // 512000 of 1024000 gives a fraction of .5, which the remaining text must show as 50%.
            Check230("302_real_download_measurement",updateMeasurement.Fracao==.5&&updateMeasurement.Texto("remaining").Contains("50%"));
        }finally{updateStatus=oldStatus;updateVersion=oldVersion;updateMeasurement=oldMeasurement;}
    }
    /// <summary>
    /// Fullscreen is left by returning to panel mode; otherwise compact mode is left first and the
    /// window is then toggled between maximized and normal.
    /// </summary>
    void ToggleWindowSize(){if(dashboardFullscreen)SetPanelMode("panel");else{if(compact)SetPanelMode("panel");ShowWindow(Handle,WindowState==FormWindowState.Maximized?4:3);Invalidate();}}

    // Click targets of the last paint, in logical units; the last match wins.
    readonly List<Hit> hits=new List<Hit>();
    // settingsOpen shows the settings page. hoveredChrome is the rail or header hit under the
    // pointer, "" for none.
    bool settingsOpen;string hoveredChrome="";
    // Preferences kept in the settings file: tema, idioma ("" follows Windows), intervalo_s and
    // maquinas_ocultas.
    bool graphiteTheme;string preferredLanguage="";int settingsInterval=5;readonly HashSet<string> hiddenHouseMachines=new HashSet<string>();
    string PreferredLanguage=>preferredLanguage;
    bool IsGraphiteTheme=>graphiteTheme;
    Color SettingsAccent=>graphiteTheme?GraphiteAccent:cyan;
    /// <summary>
    /// Reading replaces every preference: an unknown theme means midnight, a language other than
    /// pt, en or ja means "", and an interval other than 10 or 30 becomes 5, so 15 gives 5.
    /// </summary>
    void LoadPreferences(object data){
        graphiteTheme=S(Get(data,"tema"))=="graphite";
        string language=S(Get(data,"idioma"));
        preferredLanguage=language=="pt"||language=="en"||language=="ja"?language:"";
        double wanted=N(Get(data,"intervalo_s"),5);settingsInterval=wanted==10||wanted==30?(int)wanted:5;
        // previousDesktopAlerts is reset to null whenever preferences are reloaded.
        desktopAlerts=B(Get(data,"notificacoes"));previousDesktopAlerts=null;LoadPainelPreferences(data);
        hiddenHouseMachines.Clear();
        // Non-string, empty or over-100-character ids are skipped, and the set stops growing at
        // 128 entries.
        foreach(var item in Arr(Get(data,"maquinas_ocultas"))){string id=item as string;if(!string.IsNullOrEmpty(id)&&id.Length<=100&&hiddenHouseMachines.Count<128)hiddenHouseMachines.Add(id);}
        // Runs last so the timer uses the interval just loaded.
        ApplyRefreshInterval();
    }
    /// <summary>
    /// Writes the same keys LoadPreferences reads, with the hidden set copied into a new list.
    /// </summary>
    void AddPreferences(Dictionary<string,object> data){data["tema"]=graphiteTheme?"graphite":"midnight";data["idioma"]=preferredLanguage;data["intervalo_s"]=settingsInterval;data["notificacoes"]=desktopAlerts;data["maquinas_ocultas"]=new List<string>(hiddenHouseMachines);AddPainelPreferences(data);}
    bool HouseMachineVisible(Machine machine){return !hiddenHouseMachines.Contains(S(Get(machine.Data,"id")));}
    /// <summary>
    /// A hidden window polls no faster than every 10 seconds, so 5 becomes 10000 ms while 30 stays
    /// 30000 ms; the timer is only touched when the value changes.
    /// </summary>
    void ApplyRefreshInterval(){int interval=(Visible?settingsInterval:Math.Max(10,settingsInterval))*1000;if(refresh.Interval!=interval)refresh.Interval=interval;}
}
}
