/*
 * Runs a self-check of the account quota strip and arranges, labels and scrolls the accounts shown
 * there. QaCore saves the dashboard state and puts synthetic machines, sources and accounts in its
 * place. It then checks ordering, totals, return labels, freshness, feed parsing, share safety,
 * scrolling and popover anchoring at several sizes and scales, and restores everything in its
 * finally block. The helpers below read the merged flow that RebuildGroups builds: OrderedAccounts
 * sorts it, AccountGroups splits it into runs, and the label methods combine BlockingReset, state
 * and measurement age into the text shown. AdvanceAccountScroll and RefreshAccountClock run from
 * timers and repaint only when the position or the countdown bucket changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    sealed partial class Dashboard : Form
    {
        // When set, return labels are computed at this QA time instead of the clock's.
        double? qaReturnNow;
        // The accounts shown, {contas, desatualizado, menor_folga_pct}, built by RebuildGroups
        // from the home feed's fluxo_ia and each source's accounts; and the open quota popover.
        object flow, homeFlow;
        QuotaDropDown quotaPopover;
        /// <summary>
        /// Results go to Check230 and Capture230 and do not stop the run, so a failed check never
        /// skips the state restore in the outer finally.
        /// </summary>
        public async Task QaCore()
        {
            // The run clears and overwrites live lists, credentials and window size, so it refuses
            // to start outside test mode.
            if (!test) throw new InvalidOperationException("QA requires isolated test mode");
            // Snapshot of every field the run changes, restored in the finally block. The lists
            // are copied into new lists because the originals are cleared at once.
            var qa230Machines = new List<Machine>(machines); var qa230HomeMachines = new List<Machine>(homeMachines); var qa230Sources = new List<Source>(sources); var qa230Flow = flow; var qa230HomeFlow = homeFlow; var qa230Data = dashboardData; var qa230Filter = sourceFilter; var qa230AccountFilter = lastAccountFilter; var qa230Selected = selected; var qa230Mode = panelMode; var qa230Compact = compact; var qa230Failed = failed; var qa230WorkFocused = workFocused; var qa230Scale = scale; var qa230Size = Size; int qa230FlowPosition = flowScroll, qa230NavPosition = navScroll; double qa230Epoch = epoch; var qa230Url = adminUrl; var qa230Token = adminToken;
            // The outer try holds only the restore, and the inner try turns any exception into a
            // failed check, so state comes back whether the checks pass, fail or throw.
            try
            {
                try
                {
                    QaStage("gecontrol-230");
                    // Starts from an empty dashboard so only the synthetic data below reaches
                    // RebuildGroups and the counts in the checks.
                    sources.Clear(); machines.Clear(); homeMachines.Clear();
                    compact = false; panelMode = "panel"; workFocused = false; dashboardData = null; failed = false; epoch = Now;
                    // Management credentials are blanked and are set only around the local share
                    // test further down.
                    adminUrl = ""; adminToken = "";
                    var qaHome = new Machine{Data=new Dictionary<string,object>{
                        {"id","qa230-home"},{"nome","Casa QA"},{"online",true},
                        {"so",new Dictionary<string,object>{{"familia","windows"},{"nome","Windows 11 QA"},{"versao","10.0.26300"}}},
                        {"estado","ocioso"},{"cpu_pct",20},{"ram_pct",40},{"atividades",new object[0]}}};
                    homeMachines.Add(qaHome);
                    var qaGroup = new Source { Name = "Harbor", Error = "", Stamp = Now, ColorHex = palette[0] };
                    qaGroup.Machines.Add(new Machine { Source = qaGroup, Data = new Dictionary<string, object> {
                        {"id",qaGroup.Id+":pc"},{"nome","Harbor QA"},{"online",true},{"config",new Dictionary<string,object>{{"tipo","Ubuntu 22.04"}}},
                        {"estado","ocioso"},{"cpu_pct",30},{"ram_pct",50},{"atividades",new object[0]}} });
                    sources.Add(qaGroup);
                    // All times are relative to the same instant: the short window renews 3600 s
                    // later and the week 136800 s (38 h) later, which is what produces the "1d
                    // 14h" label checked below.
                    var resetAt = Now; var fiveResetAt = resetAt + 3600; var weekResetAt = resetAt + 136800;
                    // Home fixtures are one exhausted account, one fresh OK account, one reserve
                    // and one credits-only account, added to homeFlow deliberately out of order.
                    var limit = Qa230Account("limit","estourada",0,0,fiveResetAt,weekResetAt,weekResetAt+86400,resetAt,1,false,"claude");
                    var fresh = Qa230Account("fresh","ok",75,60,fiveResetAt,weekResetAt,null,resetAt,2,false,"claude");
                    var reserve = Qa230Account("reserve","ok",null,null,null,null,null,null,0,true,"claude");
                    var codex = Qa230Account("codex","creditos",null,null,null,null,null,null,null,false,"codex");
                    homeFlow = new Dictionary<string,object>{{"contas",new object[]{reserve,codex,fresh,limit}}};
                    // Builds a feed in the English schema so ParseFeed has to map the 5 h window
                    // at 100% remaining and the week at 0% into its own janelas/restante_pct form.
                    var qaFeed = Program.Json.Serialize(new { version = "fenvebex-machines-feed/1", name = "Harbor", generated_at = Now, level = "detailed", machines = new object[0], ai_accounts = new object[] {
                        new { alias = "contact", provider = "claude", state = "ok", measured_at = Now, cascade_position = 1, windows = new { h5 = new { remaining_percent = 100, renews_at = fiveResetAt }, d7 = new { remaining_percent = 0, renews_at = weekResetAt } } } } });
                    ParseFeed(qaGroup,qaFeed);
                    // Keeps the parsed account object itself. The check at 81 later confirms the
                    // same reference survives inside the replaced group flow.
                    var ambiguousWindowAccount = Arr(Get(qaGroup.Flow,"contas"))[0];
                    var unmeasuredReset = Qa230Account("unmeasured-reset","desconhecido",null,null,null,null,weekResetAt,null,2,false,"claude");
                    var missingReset = Qa230Account("missing-reset","estourada",0,0,fiveResetAt,null,weekResetAt,resetAt,3,false,"claude");
                    var groupReserve = Qa230Account("harbor-reserve","desconhecido",null,null,null,null,null,null,0,true,"claude");
                    // The group's flow is replaced with a reserve, an exhausted account with no
                    // week reset, an unmeasured account with only a return time, and the parsed
                    // account, again out of order.
                    qaGroup.Flow = new Dictionary<string, object>{{"contas",new object[]{groupReserve,missingReset,unmeasuredReset,ambiguousWindowAccount}}};
                    // The window title and the executable's product name and file description must
                    // all carry the same brand.
                    Check230("visible_brand_and_assembly",Text.StartsWith("GeControl ",StringComparison.Ordinal)&&FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductName=="GeControl"&&FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileDescription=="GeControl");
                    Qa234OsAndQuota(fresh);
                    // The values are remaining, not used: 100 on the short window and 0 on the
                    // week means the account is blocked until the week reset, not the 5 h one.
                    Check230("remaining_not_used_5h100_week0",N(Get(Get(Get(ambiguousWindowAccount,"janelas"),"h5"),"restante_pct"),0)==100&&N(Get(Get(Get(ambiguousWindowAccount,"janelas"),"d7"),"restante_pct"),0)==0&&AccountExhausted(ambiguousWindowAccount)&&Math.Abs(BlockingReset(ambiguousWindowAccount)-weekResetAt)<1);
                    // The limit account has both windows at 0% and is expected to return at the
                    // week reset, so the blocking time comes from exhausted windows and is the
                    // later of them.
                    Check230("max_only_exhausted_windows",Math.Abs(BlockingReset(limit)-weekResetAt)<1&&Math.Abs(BlockingReset(ambiguousWindowAccount)-weekResetAt)<1);
                    // When an exhausted window has no reset time, BlockingReset gives 0 and the
                    // bottom line says the return is unknown instead of guessing.
                    Check230("any_exhausted_window_without_reset_unknown",BlockingReset(missingReset)==0&&AccountBottom(missingReset)==T("volta: sem previsão","return: unknown","再開時刻不明"));
                    Check230("unmeasured_explicit_return_honest",ShowAccountReturn(unmeasuredReset)&&!AccountMeasurementFresh(unmeasuredReset)&&AccountBottom(unmeasuredReset).Contains(ResetTime(weekResetAt)));
                    var windowResetAccount = Qa230Account("window-reset","desconhecido",null,null,null,fiveResetAt,null,null,null,false,"claude");
                    Check230("unmeasured_window_reset_honest",Math.Abs(BlockingReset(windowResetAccount)-fiveResetAt)<0.001&&ShowAccountReturn(windowResetAccount));
                    // At resetAt the week reset is 136800 s ahead: 2280 minutes, so days = 1 and
                    // hours = 38 % 24 = 14, giving "1d 14h".
                    Check230("return_duration_and_local_datetime",ReturnLabelAt(limit,resetAt).Contains(T("1d 14h","1d 14h","1日 14時間"))&&ReturnLabel(limit).Contains(ResetTime(weekResetAt)));
                    // The culture is swapped only inside this try and put back in its finally, so
                    // a failing check cannot leave the thread on the altered culture.
                    var originalCulture=Thread.CurrentThread.CurrentCulture; bool qaCulture=false;
                    try
                    {
                        var dateCulture=(CultureInfo)originalCulture.Clone(); dateCulture.DateTimeFormat.DateSeparator="-";
                        Thread.CurrentThread.CurrentCulture=dateCulture;
                        // With the date separator overridden to "-", the reset time is still
                        // expected to contain "/", and ReturnLabel must print the same text.
                        qaCulture=ResetTime(weekResetAt).Contains("/")&&ReturnLabel(limit).Contains(ResetTime(weekResetAt));
                    }
                    finally{Thread.CurrentThread.CurrentCulture=originalCulture;}
                    Check230("date_format_consistent_with_os_separator_override",qaCulture);
                    // Moving now by 3601 s turns 2280 minutes into round(133199/60) = 2220, so "1d
                    // 14h" becomes "1d 13h" with no new feed.
                    Check230("countdown_changes_without_feed",ReturnLabelAt(ambiguousWindowAccount,resetAt)!=ReturnLabelAt(ambiguousWindowAccount,resetAt+3601)&&Object.ReferenceEquals(ambiguousWindowAccount,Arr(Get(qaGroup.Flow,"contas"))[3]));
                    // A reserve with unknown state must not read OK, and a credits account with no
                    // cascade position must not show a "#" rank.
                    Check230("unknown_not_OK_and_codex_no_fake_rank",QuotaState(reserve)!="OK"&&!CascadeLabel(codex).Contains("#")&&Get(codex,"posicao_cascata")==null);
                    sourceFilter="all";RebuildGroups();var ordered=OrderedAccounts();
                    // Expected order is home before the group. Within home: limit (position 1),
                    // fresh (2), codex (no position), reserve. Then the four group accounts with
                    // the reserve at index 7.
                    Check230("home_first_group_local_cascade_reserve_last",ordered.Count==8&&S(Get(ordered[0],"id"))=="limit"&&S(Get(ordered[1],"id"))=="fresh"&&S(Get(ordered[2],"id"))=="codex"&&S(Get(ordered[3],"id"))=="reserve"&&AccountGroupId(ordered[4])==qaGroup.Id&&IsReserve(ordered[7]));
                    // RebuildGroups adds the _group_* keys only to its copies; the fixture
                    // dictionaries must stay without them.
                    Check230("metadata_only_in_clones",Get(limit,"_group_id")==null&&Get(ambiguousWindowAccount,"_group_order")==null&&S(Get(ordered[4],"_group_name"))=="Harbor"&&S(Get(ordered[4],"_group_color"))==palette[0]);
                    // In home, only the fresh account reads OK among three of the same provider,
                    // the credits-only provider gets the credits wording, and 4 accounts close the
                    // line.
                    Check230("group_totals_only_fresh_OK",AccountTotals(AccountGroups()[0])==String.Concat(new[]{"Claude 1/3",T(" contas OK"," accounts OK"," アカウントOK")," · Codex ",T("créditos","credits","クレジット")," · 4",T(" contas"," accounts"," アカウント")}));
                    // A measurement 1201 s old passes the 1200 s freshness limit, so the fresh
                    // account no longer counts as OK.
                    Map(fresh)["medido_epoch"]=resetAt-1201;
                    RebuildGroups();
                    Check230("old_measurement_not_OK",AccountTotals(AccountGroups()[0]).StartsWith("Claude 0/3",StringComparison.Ordinal));
                    Map(fresh)["medido_epoch"]=resetAt;
                    RebuildGroups();
                    var secondGroup=new Source{Name="Second QA",Error="",Stamp=Now};
                    secondGroup.Flow=new Dictionary<string,object>{{"contas",new object[]{Qa230Account("second","desconhecido",null,null,null,null,null,null,1,false,"claude")}}};
                    sources.Add(secondGroup);
                    // The second source is moved one place earlier, ahead of the first group. The
                    // check expects home to stay first anyway and the second group's single
                    // account at index 4.
                    MoveGroup(secondGroup,-1);
                    ordered=OrderedAccounts();
                    Check230("chosen_order_after_home",AccountGroupId(ordered[0])=="home"&&AccountGroupId(ordered[4])==secondGroup.Id&&AccountGroupId(ordered[5])==qaGroup.Id);
                    sources.Remove(secondGroup);
                    RebuildGroups();
                    var savedFlow=flow;
                    // A flow with no _group_* keys at all: every account sorts as group order 0,
                    // so ordering falls back to reserve and cascade rules alone.
                    flow=new Dictionary<string,object>{{"contas",new object[]{reserve,fresh,codex,limit}}};
                    ordered=OrderedAccounts();
                    Check230("old_fixture_without_sources_metadata",Object.ReferenceEquals(ordered[0],limit)&&Object.ReferenceEquals(ordered[1],fresh)&&Object.ReferenceEquals(ordered[2],codex)&&IsReserve(ordered[3]));
                    flow=savedFlow;
                    // A credits account with both windows at 0% stays usable and shows no return,
                    // because the window check is skipped for that state.
                    var creditsZero=Qa230Account("credits-zero","creditos",0,0,fiveResetAt,weekResetAt,weekResetAt,resetAt,null,false,"codex");
                    Check230("credits_zero_windows_remain_usable",!AccountExhausted(creditsZero)&&!ShowAccountReturn(creditsZero)&&QuotaState(creditsZero)==T("Créditos","Credits","クレジット"));
                    // An explicit "estourada" state is exhausted even when the account runs on
                    // credits.
                    Map(creditsZero)["estado"]="estourada";
                    Check230("explicit_credit_limit_still_exhausted",AccountExhausted(creditsZero));
                    // Stale data with 0% windows must claim neither a limit nor a return time.
                    var staleZero=Qa230Account("stale-zero","desatualizado",0,0,fiveResetAt,weekResetAt,weekResetAt,resetAt,1,false,"claude");
                    Check230("stale_account_does_not_claim_current_limit",AccountStale(staleZero)&&!AccountExhausted(staleZero)&&!ShowAccountReturn(staleZero)&&QuotaState(staleZero)==T("Dados antigos","Stale data","古い情報"));
                    bool freshness=true;
                    // Ages 149, 151 and 1199 s all fall inside the 1200 s limit; 1201 s below must
                    // fall outside.
                    foreach(int age in new[]{149,151,1199})
                    {
                        Map(fresh)["medido_epoch"]=Now-age;
                        freshness&=AccountMeasurementFresh(fresh);
                    }
                    Map(fresh)["medido_epoch"]=Now-1201;
                    freshness&=!AccountMeasurementFresh(fresh);
                    // Puts the measurement back at resetAt so later checks see the account as it
                    // was.
                    Map(fresh)["medido_epoch"]=resetAt;
                    Check230("quota_freshness_1200s_matches_collector",freshness);
                    Check230("unmeasured_return_has_measurement_note",AccountMeasurementNote(unmeasuredReset)==T("sem medição","not measured","未計測"));
                    var savedHomeFlow=homeFlow;
                    // Home is reduced to the fresh account, whose smallest remaining window is 60.
                    // The group's 0% windows would lower that value, so marking the group offline
                    // must exclude them.
                    homeFlow=new Dictionary<string,object>{{"contas",new object[]{fresh}}};
                    qaGroup.Error="offline";
                    RebuildGroups();
                    Check230("offline_group_excluded_from_current_headroom",N(Get(flow,"menor_folga_pct"),-1)==60);
                    homeFlow=savedHomeFlow;
                    qaGroup.Error="";
                    RebuildGroups();
                    // A schema-1 feed with English state names. FeedRoot must turn "exhausted"
                    // into the exhausted state and "not_measured" into unknown, leaving the
                    // provider empty when none is given.
                    var schemaRoot=FeedRoot(Program.Json.Serialize(new{schema=1,at=Now,machines=new object[0],ai_usage=new{accounts=new object[]{
                        new{label="synthetic-exhausted",state="exhausted",retry_at=weekResetAt,windows=new object[]{new{id="week",minutes=10080,used_pct=100,reset_at=weekResetAt}}},
                        new{label="synthetic-unknown",state="not_measured",retry_at=weekResetAt,windows=new object[0]}}}}));
                    var schemaAccounts=Arr(Get(schemaRoot,"ai_accounts"));
                    Check230("schema1_states_preserve_exhausted_and_unknown",S(Get(schemaAccounts[0],"state"))=="estourada"&&S(Get(schemaAccounts[1],"state"))=="desconhecido"&&S(Get(schemaAccounts[1],"provider"))=="");
                    // A local server answers the share request by returning the management token
                    // itself as the new share token.
                    using(var localFeed=new LocalFeedQA("{}"))
                    {
                        localFeed.ExpectedRequest="POST /machines/v1/shares HTTP/1.1";
                        localFeed.Body=Program.Json.Serialize(new{url=PublicFeed,token=localFeed.Token});
                        adminUrl=localFeed.Url.Replace("/feed","/shares");
                        adminToken="Authorization: Bearer "+localFeed.Token;
                        var session=new ReadShareSession();
                        bool rejected=false;
                        try
                        {
                            // CreateReadShare is expected to throw InvalidDataException, leave
                            // ReadToken empty, and still have sent an authenticated request.
                            await CreateReadShare(session,"QA","basic",7);
                        }
                        catch(InvalidDataException)
                        {
                            rejected=true;
                        }
                        Check230("normalized_management_token_never_revealable",rejected&&session.ReadToken.Length==0&&localFeed.Authenticated);
                        // The session is disposed and the admin fields cleared before the server
                        // closes, so no later step reuses them.
                        session.Dispose();
                        adminUrl="";
                        adminToken="";
                    }
                    using(var curlSession=new ReadShareSession())
                    {
                        curlSession.Endpoint="https://example.invalid/$(synthetic)`synthetic`/quote'";
                        // The generated curl command must end with the shell-quoted endpoint, and
                        // a single quote must become the close, escaped quote, reopen sequence.
                        Check230("curl_endpoint_is_shell_quoted",ShareCurl(curlSession).EndsWith(ShellQuote(curlSession.Endpoint),StringComparison.Ordinal)&&ShellQuote("a'b")=="'a'\\''b'");
                    }
                    var savedSize=Size;
                    // A 740-px-wide window at the current scale makes the strip wider than its
                    // band, so there is room to scroll.
                    Size=new Size((int)(740f*scale),Height);
                    flowScroll=0;
                    flowTarget=Math.Min(500,FlowMaxScroll());
                    int scrollTarget=flowTarget;
                    // After one step the position must lie strictly between 0 and the target,
                    // showing the move is animated rather than a jump.
                    AdvanceAccountScroll();
                    bool scrollMoving=flowScroll>0&&flowScroll<scrollTarget;
                    int scrollSteps=0;
                    while(flowScroll!=scrollTarget&&scrollSteps++<80) AdvanceAccountScroll();
                    Check230("smooth_scroll_converges_and_stops",scrollMoving&&flowScroll==scrollTarget&&!flowAnimation.Enabled);
                    Size=savedSize;
                    flowScroll=0;
                    flowTarget=0;
                    // Each layout check runs at three viewport sizes and at scale 1 and 1.5. The
                    // window is made 24 by 48 px smaller than the viewport.
                    foreach(var viewport in new[]{new Size(1366,768),new Size(1920,1080),new Size(2560,1440)})
                    {
                        foreach(var dpi in new[]{1f,1.5f})
                        {
                            epoch=Now;
                            qaGroup.Stamp=Now;
                            scale=dpi;
                            Size=new Size(viewport.Width-24,viewport.Height-48);
                            sourceFilter="all";RebuildGroups();
                            // Scroll positions are set far out of range before the home rebuild.
                            // The layout check expects RebuildGroups to reset both to 0 on a
                            // filter change.
                            sourceFilter="home";flowScroll=100000;navScroll=10000;RebuildGroups();
                            // The size is applied again after the rebuild, before the panel is
                            // captured.
                            Size=new Size(viewport.Width-24,viewport.Height-48);
                            CapturePanel("230-layout-probe");
                            bool homeLayout=OrderedAccounts().Count==4&&flowScroll==0&&navScroll==0&&AccountGroups().Count==1&&Qa230Layout();
                            Capture230("groupHome-slim-totals",viewport,dpi,homeLayout,false);
                            Capture230("exhausted-state-return",viewport,dpi,AccountBottom(OrderedAccounts()[0]).Contains(ResetTime(weekResetAt)),false);
                            // Keeps the flow reference so the countdown check can prove the label
                            // changed without a new flow being built.
                            var clockFlow=flow;
                            RefreshAccountClock();
                            int clockInvalidations=accountClockInvalidations;
                            string clockBottom=AccountBottom(OrderedAccounts()[0]);
                            // Moving the QA clock 3601 s ahead must change the countdown bucket
                            // and cause exactly one more repaint.
                            qaReturnNow=Now+3601;
                            RefreshAccountClock();
                            Capture230("countdown-without-new-feed",viewport,dpi,Object.ReferenceEquals(flow,clockFlow)&&accountClockInvalidations==clockInvalidations+1&&clockBottom!=AccountBottom(OrderedAccounts()[0]),false);
                            // The QA clock is cleared and refreshed so later labels use real time
                            // again.
                            qaReturnNow=null;
                            RefreshAccountClock();
                            var limitHit=hits.Find(h=>h.Kind=="account:limit");
                            ClickHit(limitHit);
                            // The anchor is the bottom-left of the chip, scaled to pixels and 6 px
                            // lower. It picks the monitor whose working area must fully hold the
                            // popover.
                            var anchor=limitHit==null?Point.Empty:PointToScreen(new Point((int)(limitHit.Bounds.X*scale),(int)(limitHit.Bounds.Bottom*scale)+6));
                            var workArea=Screen.FromPoint(anchor).WorkingArea;
                            bool withinMonitor=quotaPopover!=null&&workArea.Contains(quotaPopover.Bounds);
                            bool detailsReset=AccountDetails(OrderedAccounts()[0]).Contains(ResetTime(weekResetAt));
                            bool anchored=limitHit!=null&&quotaPopover!=null&&quotaPopover.Visible&&quotaPopover.AutoClose&&withinMonitor&&detailsReset;
                            // On failure, one JSON line per viewport and scale is appended,
                            // holding each condition and both rectangles as text.
                            if(!anchored)
                            {
                                File.AppendAllText(Path.Combine(qaDirectory,"quota-anchor-diagnostics.jsonl"),Program.Json.Serialize(new{
                                    viewport=viewport.Width,
                                    dpi,
                                    chip=limitHit!=null,
                                    visible=quotaPopover!=null&&quotaPopover.Visible,
                                    auto_close=quotaPopover!=null&&quotaPopover.AutoClose,
                                    within_monitor=withinMonitor,
                                    reset=detailsReset,
                                    work_area=workArea.ToString(),
                                    popup=quotaPopover!=null?quotaPopover.Bounds.ToString():""})+Environment.NewLine);
                            }
                            // The popover is drawn to a PNG named by viewport width and scale in
                            // percent, for example 1366 at 1.5 gives "dpi150". It is then closed
                            // and disposed so the next round starts without one.
                            if(quotaPopover!=null)
                            {
                                using(var shot=new Bitmap(quotaPopover.Width,quotaPopover.Height))
                                {
                                    quotaPopover.DrawToBitmap(shot,new Rectangle(0,0,shot.Width,shot.Height));
                                    shot.Save(Path.Combine(qaDirectory,"230-quota-"+viewport.Width+"-dpi"+(int)(dpi*100f)+".png"),ImageFormat.Png);
                                }
                                quotaPopover.Close();
                                quotaPopover.Dispose();
                                quotaPopover=null;
                            }
                            Check230("anchored_complete_quota_"+viewport.Width+"_"+(int)(dpi*100f),anchored);
                            // Filtering by the group's id must show only its four accounts and
                            // reset the huge scroll value to 0.
                            sourceFilter=qaGroup.Id;
                            flowScroll=100000;
                            RebuildGroups();
                            Size=new Size(viewport.Width-24,viewport.Height-48);
                            CapturePanel("230-layout-probe");
                            Capture230("groupHarbor-filter-immediate",viewport,dpi,flowScroll==0&&OrderedAccounts().Count==4&&AccountGroups().Count==1&&AccountGroupId(OrderedAccounts()[0])==qaGroup.Id&&Qa230Layout(),false);
                            Capture230("remaining5h100-week0",viewport,dpi,AccountBottom(OrderedAccounts()[0]).Contains(ResetTime(weekResetAt))&&AccountExhausted(OrderedAccounts()[0]),false);
                            Capture230("unmeasured-with-reset",viewport,dpi,ShowAccountReturn(OrderedAccounts()[1])&&!AccountMeasurementFresh(OrderedAccounts()[1]),false);
                            Capture230("exhausted-without-reset-unknown",viewport,dpi,BlockingReset(OrderedAccounts()[2])==0&&AccountBottom(OrderedAccounts()[2])==T("volta: sem previsão","return: unknown","再開時刻不明"),false);
                            sourceFilter="all";
                            RebuildGroups();
                            Size=new Size(viewport.Width-24,viewport.Height-48);
                            // Sets the scroll position to 248 px, or less if the strip cannot
                            // scroll that far.
                            flowScroll=Math.Min(FlowMaxScroll(),248);
                            CapturePanel("230-layout-probe");
                            // With all sources shown there must be two groups, home first with the
                            // group starting at index 4, and one header rectangle per group.
                            Capture230("groupAll-separators-order-totals",viewport,dpi,AccountGroups().Count==2&&AccountGroupId(OrderedAccounts()[0])=="home"&&AccountGroupId(OrderedAccounts()[4])==qaGroup.Id&&accountHeaderBounds.Count==2&&Qa230Layout(),false);
                            int scrollBefore=flowScroll;
                            // Scrolling by 73 is expected to move at once, clamped to
                            // FlowMaxScroll, without starting the animation timer.
                            ScrollAccounts(73);
                            bool scrollClamped=flowScroll==Math.Min(FlowMaxScroll(),scrollBefore+73)&&!flowAnimation.Enabled;
                            sourceFilter="home";
                            RebuildGroups();
                            Size=new Size(viewport.Width-24,viewport.Height-48);
                            Check230("scroll_clamp_and_no_idle_animation_"+viewport.Width+"_"+(int)(dpi*100f),scrollClamped&&flowScroll<=FlowMaxScroll()&&!flowAnimation.Enabled);
                            await TechnicalShareQa(viewport,dpi);
                        }
                    }
                    // Once all rounds finish, the test clipboard must be empty and no technical
                    // share left open.
                    Check230("no_real_clipboard_or_vault",test&&qaTechnicalClipboard.Length==0&&technicalShare==null);
                }
                catch(Exception e)
                {
                    Check230("exception_"+e.GetType().Name,false);
                    // The stack trace is recorded as its own failed entry so the failing location
                    // shows in the results.
                    qa230Checks.Add(new{name="exception_location",location=e.StackTrace,pass=false});
                }
            }
            finally
            {
                // Stops the QA clock override and the animation before state is restored, so no
                // timer tick paints half-restored data.
                qaReturnNow=null;
                flowAnimation.Stop();
                if(sourcePopover!=null)
                {
                    sourcePopover.Close();
                    sourcePopover.Dispose();
                    sourcePopover=null;
                }
                if(quotaPopover!=null)
                {
                    quotaPopover.Dispose();
                    quotaPopover=null;
                }
                if(technicalShare!=null) technicalShare.Dispose();
                technicalShare=null;
                technicalContent=null;
                qaTechnicalClipboard="";
                qaSchemaUrl="";
                qaSchemaPath="";
                machines.Clear(); machines.AddRange(qa230Machines);
                homeMachines.Clear(); homeMachines.AddRange(qa230HomeMachines);
                sources.Clear(); sources.AddRange(qa230Sources);
                // flowTarget is set to the saved scroll position too. Otherwise the next animation
                // step would move the strip toward the QA target.
                flow=qa230Flow; homeFlow=qa230HomeFlow; dashboardData=qa230Data; sourceFilter=qa230Filter; lastAccountFilter=qa230AccountFilter; selected=qa230Selected; panelMode=qa230Mode; compact=qa230Compact; failed=qa230Failed; epoch=qa230Epoch; workFocused=qa230WorkFocused; scale=qa230Scale; flowScroll=qa230FlowPosition; flowTarget=qa230FlowPosition; navScroll=qa230NavPosition; adminUrl=qa230Url; adminToken=qa230Token; Size=qa230Size;
                // Relayouts the form for the restored size and data, then forces a collection and
                // waits for finalizers before returning.
                ResizeDashboard();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        // The account strip's animation steps every 15 ms toward flowTarget.
        readonly System.Windows.Forms.Timer flowAnimation = new System.Windows.Forms.Timer { Interval = 15 };
        // Repaints caused by the account clock, and the countdown bucket last painted.
        int accountClockInvalidations; long paintedClockKey;

        /// <summary>
        /// Groups keep the order RebuildGroups gave them: home first, then the chosen source order.
        /// Inside a group the cascade order applies, unranked accounts follow and reserves come
        /// last. The sort is stable, so accounts that tie keep their feed order.
        /// </summary>
        List<object> OrderedAccounts()
        {
            // Keys in priority: group order (0 when missing), reserves after the rest, accounts
            // without a cascade position after ranked ones, then position. For example, reserve,
            // codex (none), fresh (2) and limit (1) sort as limit, fresh, codex, reserve.
            return Arr(Get(flow, "contas")).OrderBy(account => N(Get(account, "_group_order"), 0))
                .ThenBy(account => IsReserve(account) ? 1 : 0)
                .ThenBy(account => Get(account, "posicao_cascata") == null ? 1 : 0)
                .ThenBy(account => N(Get(account, "posicao_cascata"), 0)).ToList();
        }

        // Runs of ordered accounts that share a group.
        List<List<object>> AccountGroups()
        {
            // Splits on each change of group id between neighbours. Because the sort puts a
            // group's accounts next to each other, each group normally gives one list, and an
            // empty flow gives no lists.
            var groups = new List<List<object>>();
            foreach (object account in OrderedAccounts())
            {
                if (groups.Count == 0 || AccountGroupId(groups[groups.Count - 1][0]) != AccountGroupId(account)) groups.Add(new List<object>());
                groups[groups.Count - 1].Add(account);
            }
            return groups;
        }

        // An account without group fields belongs to home.
        string AccountGroupId(object account)
        {
            string id = S(Get(account, "_group_id"));
            return id.Length > 0 ? id : "home";
        }

        /// <summary>
        /// One part per provider, in order of appearance: "Claude 1/3 contas OK" counts the accounts
        /// whose state reads OK, and a provider whose accounts all run on credits reads "Codex
        /// créditos". The group size closes the line.
        /// </summary>
        string AccountTotals(List<object> group)
        {
            var parts = new List<string>();
            // Providers are visited in first-appearance order and each gets one part. Distinct
            // here compares the provider strings exactly.
            foreach (string provider in group.Select(account => S(Get(account, "provedor"))).Distinct().ToList())
            {
                var accounts = group.FindAll(account => S(Get(account, "provedor")) == provider);
                // Only the part of the provider's display name before " / " or " · " is kept.
                string name = ProviderName(accounts[0]).Split(new[] { " / ", " · " }, StringSplitOptions.None)[0];
                // Home's fixtures show both branches: three accounts of one provider with one OK
                // give "1/3 contas OK", and a provider whose only account runs on credits gives
                // its name plus the credits word.
                parts.Add(accounts.TrueForAll(account => NormalizeAccountState(S(Get(account, "estado"))) == "creditos")
                    ? name + " " + T("créditos", "credits", "クレジット")
                    : name + " " + accounts.FindAll(account => QuotaState(account) == "OK").Count + "/" + accounts.Count + T(" contas OK", " accounts OK", " アカウントOK"));
            }
            parts.Add(group.Count + T(" contas", " accounts", " アカウント"));
            return string.Join(" · ", parts.ToArray());
        }

        // A blocked account, or one with a known return, shows its return; any other its state.
        string AccountBottom(object account)
        {
            // An exhausted account always shows a return, even with no reset, in which case
            // ReturnLabelAt reads the unknown return.
            return ShowAccountReturn(account) || AccountExhausted(account) ? ReturnLabel(account) : QuotaState(account);
        }

        /// <summary>
        /// A return is shown only for current data, not for an account running on credits, and only
        /// when some reset or return time blocks it.
        /// </summary>
        bool ShowAccountReturn(object account)
        {
            // Stale or credit accounts never show a return time, even with a reset set. A
            // BlockingReset of 0 means no known time.
            return !AccountStale(account) && NormalizeAccountState(S(Get(account, "estado"))) != "creditos" && BlockingReset(account) > 0;
        }

        /// <summary>
        /// Uses ReturnNow, so a set qaReturnNow moves every label the same way.
        /// </summary>
        string ReturnLabel(object account) { return ReturnLabelAt(account, ReturnNow); }

        /// <summary>
        /// The time left until BlockingReset, counted from now, then the local reset time, as in
        /// "volta em 1d 14h · 12/03 09:00". With no known reset it reads "volta: sem previsão".
        /// Minutes are rounded, so epoch seconds that differ by a float's last bit still read alike.
        /// </summary>
        string ReturnLabelAt(object account, double now)
        {
            double reset = BlockingReset(account);
            // A reset of 0 or below means no usable time, so the unknown wording is used instead
            // of a countdown.
            if (reset <= 0) return T("volta: sem previsão", "return: unknown", "再開時刻不明");
            // Rounded minutes are clamped at 0, so a reset already past reads "0 min" rather than
            // negative. For example, 2280 minutes gives days = 1 and hours = 14.
            int minutes = (int)Math.Max(0, Math.Round((reset - now) / 60)), days = minutes / 1440, hours = minutes / 60 % 24;
            // A day or more shows days and hours, at least an hour shows hours and minutes, and
            // anything less shows minutes only.
            string left = days > 0 ? T(days + "d " + hours + "h", days + "d " + hours + "h", days + "日 " + hours + "時間")
                : hours > 0 ? T(hours + "h " + minutes % 60 + "min", hours + "h " + minutes % 60 + "min", hours + "時間 " + minutes % 60 + "分")
                : T(minutes + " min", minutes + " min", minutes + "分");
            return T("volta em ", "returns in ", "再開まで ") + left + " · " + ResetTime(reset);
        }

        bool IsReserve(object account) { return B(Get(account, "reserva")); }

        /// <summary>
        /// Stale data never claims a limit. An explicit limit state counts even on credits;
        /// otherwise credits stay usable, and any window measured at 0% remaining is a limit.
        /// </summary>
        bool AccountExhausted(object account)
        {
            // Staleness is checked before the state, so even an explicit limit on stale data reads
            // as not exhausted.
            if (AccountStale(account)) return false;
            string state = NormalizeAccountState(S(Get(account, "estado")));
            if (state == "estourada") return true;
            if (state == "creditos") return false;
            foreach (string id in AccountWindows(account))
            {
                object left = Get(Get(Get(account, "janelas"), id), "restante_pct");
                // A missing value does not count, and a value that cannot be read as a number
                // defaults to 1, so only a measured 0 or less marks a limit.
                if (left != null && N(left, 1) <= 0) return true;
            }
            return false;
        }

        // The quota collector measures at least every 1200 s, so an older measurement is not fresh.
        bool AccountMeasurementFresh(object account)
        {
            double measured = N(Get(account, "medido_epoch"), 0);
            // Age must be at most 1200 s, and a measurement dated up to 120 s ahead of this clock
            // still counts. A missing or zero epoch is never fresh.
            return measured > 0 && Now - measured <= 1200 && measured - Now <= 120;
        }

        string AccountMeasurementNote(object account) { return AccountMeasurementFresh(account) ? "" : T("sem medição", "not measured", "未計測"); }

        /// <summary>
        /// How far the strip scrolls: every group block with the gaps between them, less the clip
        /// of DrawFlow, whose band spans the window less 12 on each side and gives 42 to the clip
        /// margins and the arrows.
        /// </summary>
        int FlowMaxScroll()
        {
            // Starting at -Pad and adding width plus Pad per group gives the widths plus one Pad
            // between each pair. Two groups of 600 and 500 give 1100 plus one Pad.
            int content = -Pad;
            foreach (var group in AccountGroups()) content += AccountGroupWidth(group) + Pad;
            // The visible band is LW less 24 and less 42. Content narrower than that gives 0, so
            // the strip cannot scroll.
            return Math.Max(0, content - (int)(LW - 24 - 42));
        }

        /// <summary>
        /// One animation step covers a third of the way to the target, and the last few pixels at
        /// once. The timer keeps stepping until the target is reached, then stops.
        /// </summary>
        void AdvanceAccountScroll()
        {
            // The target is clamped first, so a strip that became narrower after a rebuild cannot
            // leave the animation aiming past the end.
            flowTarget = Math.Max(0, Math.Min(flowTarget, FlowMaxScroll()));
            int delta = flowTarget - flowScroll;
            // From 0 toward 500 the steps are 166, 277 and so on. Integer division still moves at
            // least 1 px while the gap is above 3, and a gap of 3 or less is closed at once, so
            // the timer always reaches the target.
            flowScroll += Math.Abs(delta) <= 3 ? delta : delta / 3;
            // The timer runs only while there is distance left, which is what the scroll checks
            // confirm when they expect it disabled.
            if (flowScroll == flowTarget) flowAnimation.Stop(); else if (!flowAnimation.Enabled) flowAnimation.Start();
            Invalidate();
        }

        /// <summary>
        /// Runs every second. The countdowns repaint only when their bucket moved, without a new
        /// feed, and each such repaint is counted.
        /// </summary>
        void RefreshAccountClock()
        {
            // Compares the countdown bucket for the current return time with the one last painted,
            // so most ticks return without repainting.
            long key = AccountClockKey(ReturnNow);
            if (key == paintedClockKey) return;
            // The key is stored before the repaint request and the counter counts only real bucket
            // changes, which the countdown check relies on.
            paintedClockKey = key; accountClockInvalidations++; InvalidateTelemetry();
        }
    }
}
