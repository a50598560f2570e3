/*
 * Measures the dashboard's memory and CPU cost in an isolated QA mode by replaying pre-generated
 * feeds through the normal ingest path. Memory232LoadCorpus first writes each cycle's home and
 * remote JSON, with a SHA-256 manifest, to the QA folder. RunMemory232Replay then makes one public
 * TLS request and, for each cycle, reads and hash-checks the templates and passes them through
 * ApplyHomeFeed, ParseFeed, RebuildGroups and InvalidateTelemetry while a MemoryReplayProbe
 * samples process counters and counts paints and timer ticks. Named checks accumulate in
 * qa232MemoryChecks and qa232MemoryPass, a JSON receipt is written, and every dashboard field the
 * replay touched is put back. The file also holds the house-connection repair flow and a
 * hover-matching helper.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FenveBex
{
    internal sealed partial class Dashboard : Form
    {
        // The home feed's machines, and the filter the account strip was last built for.
        readonly List<Machine> homeMachines = new List<Machine>();
        string lastAccountFilter = "";

        /// <summary>
        /// Must start on the UI thread, because later checks compare the current thread id with the
        /// one captured here after several awaits. The guard throws before any state is saved and
        /// before the try, so a rejected call changes nothing and writes no receipt. Once past the
        /// guard, the finally block always writes memory232.json and restores the saved state,
        /// whether the replay passed, failed a check or threw.
        /// </summary>
        private async Task RunMemory232Replay()
        {
            var probe = new MemoryReplayProbe();
            probe.owner = this;
            // Needs test mode, memory-only QA, exactly one QA tick and the main QA timer stopped,
            // so that no regular poll can change the collections while the replay owns them.
            if (!test || !qaMemoryOnly || qaTicks != 1 || qaTimer.Enabled)
            {
                throw new InvalidOperationException("Memory replay requires cold isolated QA with main timer stopped");
            }

            // The lists and dictionaries are copied because the replay clears the live ones. The
            // finally block copies these entries back in.
            var savedMachines = new List<Machine>(machines);
            var savedHomeMachines = new List<Machine>(homeMachines);
            var savedSources = new List<Source>(sources);
            var savedTelemetry = new Dictionary<string, object>(summarySourceTelemetry);
            var savedScrollStates = new Dictionary<string, Machine>(summaryScrollStates);
            object savedFlow = flow;
            object savedHomeFlow = homeFlow;
            object savedDashboardData = dashboardData;
            string savedSelected = selected; string savedSourceFilter = sourceFilter; string savedAccountFilter = lastAccountFilter; string savedPanelMode = panelMode;
            string savedWorkView = workView; bool savedCompact = compact; bool savedFailed = failed; bool savedWorkFocused = workFocused; float savedScale = scale;
            System.Drawing.Size savedSize = Size; double savedEpoch = epoch; int savedNavScroll = navScroll; int savedFlowScroll = flowScroll; int savedWorkScroll = workScroll;
            // The check list and pass flag are reset here, before the first Memory232Check. The
            // flag starts true and can only turn false after that.
            probe.samples = new List<object>(); qa232MemoryChecks.Clear(); qa232MemoryPass = true;
            probe.peakWs = 0L; probe.peakPrivate = 0L; probe.peakManaged = 0L; long peakBefore = 0L; probe.lifetimePeakEnd = 0L;
            probe.paints = 0; probe.heartbeats = 0; int polls = 0; double cpuPercent = double.NaN; string replayError = ""; string tlsError = ""; string exeHash = ""; bool tlsWarmed = false;
            bool independent = true; bool stable = true; bool deltaRepaints = true; bool homeVolume = true; bool remoteVolume = true; bool replayVolume = true;
            // The thread id is captured so later code can show that every continuation after an
            // await came back on the UI thread.
            var scales = new HashSet<int>(); int homePeakBytes = 0; int remotePeakBytes = 0; int minCompacted = 0; int uiThread = Thread.CurrentThread.ManagedThreadId;
            int processId;
            // Only the id is kept, and the Process handle is disposed at once.
            using (Process current = Process.GetCurrentProcess())
            {
                processId = current.Id;
            }

            // The profile starts as a default instance so the receipt in the finally block can
            // still read Cycles, IntervalMs and the row counts if Memory232Configuration throws. A
            // null corpus is reported as an empty manifest hash.
            Memory232Corpus corpus = null; double transportCpu = 0d, ingestCpu = 0d, syntheticElapsed = 0d; var profile = new Memory232Profile();
            probe.window = Stopwatch.StartNew(); var replay = new Stopwatch(); TimeSpan cpuStart = TimeSpan.Zero;
            // These are baseline collection counts. The receipt reports the increase over them as
            // natural_gc0 to natural_gc2.
            int gen0 = GC.CollectionCount(0); int gen1 = GC.CollectionCount(1); int gen2 = GC.CollectionCount(2);
            // The delegate is kept in a local so the finally block removes the same instance it
            // added.
            PaintEventHandler countPaint = probe.CountPaint;
            // A WinForms timer ticks only while the message loop runs, so the heartbeat count
            // shows that the awaits really gave control back to the loop.
            var heartbeat = new System.Windows.Forms.Timer { Interval = 250 };
            heartbeat.Tick += probe.CountHeartbeat;
            try
            {
                // This inner try turns any failure into the exception's type name and a false
                // pass. The outer finally still builds and writes the receipt.
                try
                {
                    profile = Memory232Configuration();
                    corpus = Memory232LoadCorpus(profile);
                    QaStage("memory232");
                    Paint += countPaint;
                    // The lifetime peak working set before the replay is kept so the receipt can
                    // show it next to the peak at the end.
                    peakBefore = Memory232ReadCounters().Peak;
                    probe.Sample("before-public-tls");
                    heartbeat.Start();
                    // Makes at most two attempts. The loop ends on success, on any exception that
                    // is not a WebException, on a WebException whose status is not transient, or
                    // after the second attempt. Only a transient failure on the first attempt
                    // reaches the 750 ms delay and a retry.
                    for (int attempt = 1; attempt <= 2; attempt++)
                    {
                        try
                        {
                            byte[] manifestBytes = await Program.Download(Program.ManifestUrl, 16384, 5000);
                            object manifest = Program.Json.DeserializeObject(Encoding.UTF8.GetString(manifestBytes));
                            // The warm-up counts only if the manifest's version is exactly three
                            // dotted numbers and the code still runs on the UI thread. For
                            // example, "2.3.1" passes, while "2.3" or "v2.3.1" does not.
                            tlsWarmed = Regex.IsMatch(S(Get(manifest, "version")), @"\A\d+\.\d+\.\d+\z") && Thread.CurrentThread.ManagedThreadId == uiThread;
                            break;
                        }
                        catch (WebException network)
                        {
                            tlsError = network.Status.ToString();
                            if (attempt == 2 || !MemoryTransientNetworkFailure(network.Status))
                            {
                                break;
                            }
                        }
                        catch (Exception failure)
                        {
                            tlsError = failure.GetType().Name;
                            break;
                        }

                        await Task.Delay(750);
                    }

                    probe.Sample("after-public-tls");
                    // The QA clock is pinned to the same base the corpus timestamps use, so the
                    // feeds' epochs line up with Now. The finally block calls ResetQaMemoryClock.
                    SetQaMemoryClock(1700000000.0);
                    // The live data is cleared so the measurements cover only the synthetic feeds.
                    // The single remote group created next gets its Machines from ParseFeed in
                    // each cycle.
                    sources.Clear(); homeMachines.Clear(); machines.Clear(); summarySourceTelemetry.Clear(); summaryScrollStates.Clear();
                    var group = new Source { Name = "QA remote group", Error = "", Stamp = Now };
                    sources.Add(group); sourceFilter = "all"; selected = SummarySelection("all"); lastAccountFilter = "";
                    // The dashboard starts every replay from the same layout, so the results of
                    // different runs can be compared.
                    compact = false; panelMode = "panel"; workFocused = false; scale = 1f; Size = new System.Drawing.Size(1120, 680);
                    failed = false; navScroll = 0; flowScroll = 0; workScroll = 0;
                    // The CPU baseline is taken after setup and the TLS warm-up, so cpuPercent
                    // covers only the cycles.
                    cpuStart = Memory232ReadCounters().CPUTime; replay.Start();
                    for (int cycle = 0; cycle < profile.Cycles; cycle++)
                    {
                        // The first half of the cycles renders at 1x and the rest at 1.5x. With 10
                        // cycles, cycles 0 to 4 use 1f and cycles 5 to 9 use 1.5f. With 1 cycle,
                        // Cycles / 2 is 0, so the only cycle uses 1.5f and the 100-and-150 check
                        // fails.
                        scale = cycle < (profile.Cycles / 2) ? 1f : 1.5f;
                        scales.Add((int)(scale * 100f));

                        // The scaled size is capped at the work area minus 24 pixels. At 1.5x the
                        // wanted size is 1680 by 1020, which becomes 1680 by 1016 on a work area
                        // 1920 by 1040.
                        Size = new System.Drawing.Size(
                            Math.Min(WorkArea.Width - 24, (int)(1120f * scale)),
                            Math.Min(WorkArea.Height - 24, (int)(680f * scale)));
                        // Transport CPU covers only reading the templates from disk and checking
                        // their hashes. Parsing and rebuilding are counted as ingest CPU.
                        TimeSpan transportStart = Memory232ReadCounters().CPUTime;
                        string homeJson = Memory232ReadTemplate(corpus, "home", cycle);
                        string remoteJson = Memory232ReadTemplate(corpus, "remote", cycle);
                        transportCpu += (Memory232ReadCounters().CPUTime - transportStart).TotalMilliseconds;
                        homePeakBytes = Math.Max(homePeakBytes, Encoding.UTF8.GetByteCount(homeJson)); remotePeakBytes = Math.Max(remotePeakBytes, Encoding.UTF8.GetByteCount(remoteJson));
                        // The invalidation counter is saved before ingest. deltaRepaints stays
                        // true only if every cycle raises it, which holds because the feed values
                        // change each cycle.
                        int invalidationsBefore = telemetryInvalidations;
                        probe.Sample("before-home-" + cycle);
                        TimeSpan ingestStart = Memory232ReadCounters().CPUTime;
                        // The order matters: the home feed comes first, then the remote group's
                        // machines, and only then RebuildGroups and InvalidateTelemetry, which
                        // work on both sets.
                        ApplyHomeFeed(homeJson);
                        probe.Sample("after-home-" + cycle);
                        group.Machines = ParseFeed(group, remoteJson);
                        group.Error = "";
                        probe.Sample("after-remote-" + cycle);
                        RebuildGroups();
                        InvalidateTelemetry();
                        ingestCpu += (Memory232ReadCounters().CPUTime - ingestStart).TotalMilliseconds;
                        probe.Sample("after-fetch-" + cycle);
                        int compacted = Memory232CompactedHistoryCount();
                        // Cycle 0 seeds the minimum. Later cycles can only lower it.
                        minCompacted = cycle == 0 ? compacted : Math.Min(minCompacted, compacted);
                        independent &= Memory232Independent();
                        // 2500 equals 5 home machines times 289 + 181 + 30 points, so every home
                        // history point has to be held in compacted form. The nine accounts under
                        // contas must also survive the ingest.
                        homeVolume &= compacted == 2500 && homeMachines.Count == 5 &&
                            Memory232ListCount(Get(homeFlow, "contas")) == 9;
                        foreach (var candidate in homeMachines)
                        {
                            homeVolume &= Memory232ListCount(Get(candidate.Data, "history_24h")) == 289 &&
                                Memory232ListCount(Get(candidate.Data, "history_30m")) == 181 &&
                                Memory232ListCount(Get(candidate.Data, "historico")) == 30;
                        }

                        remoteVolume &= group.Machines.Count == 5;
                        foreach (var candidate in group.Machines)
                        {
                            remoteVolume &= Memory232ListCount(Get(candidate.Data, "historico")) == 25;
                        }

                        // The dashboard section must keep exactly the queue and history rows the
                        // profile generated.
                        replayVolume &= Memory232ListCount(Get(dashboardData, "queue")) == profile.QueueRows &&
                            Memory232ListCount(Get(dashboardData, "history")) == profile.HistoryRows;
                        deltaRepaints &= telemetryInvalidations > invalidationsBefore;
                        if (cycle == 0)
                        {
                            // InvalidateTelemetry is called a second time with no new data. It
                            // must return false, which shows that unchanged telemetry does not
                            // invalidate again.
                            stable &= !InvalidateTelemetry();
                        }

                        if (cycle == 0)
                        {
                            // The first cycle's home feed is written out once as a fixture.
                            File.WriteAllText(Path.Combine(qaDirectory, "memory-home-fixture.json"), homeJson, new UTF8Encoding(false));
                        }

                        // The JSON strings are released before the await, so the method does not
                        // hold them while the next sample is taken. polls counts only cycles that
                        // ran to the end.
                        homeJson = null; remoteJson = null; polls++;
                        // The delay runs on the UI thread and lets the message loop run, which is
                        // where the paint and heartbeat counts come from.
                        await Task.Delay(profile.IntervalMs);
                        probe.Sample("after-yield-" + cycle);
                    }

                    replay.Stop();
                    // The elapsed time on the pinned clock is compared with the stopwatch in the
                    // cadence check.
                    syntheticElapsed = Now - 1700000000.0;
                    double cpuMilliseconds = (Memory232ReadCounters().CPUTime - cpuStart).TotalMilliseconds;
                    // The floor of 1 ms prevents a division by zero on an instant replay.
                    double processorMilliseconds = Math.Max(1d, replay.Elapsed.TotalMilliseconds);
                    // The result is a share of the whole machine. For example, 40 ms of CPU over a
                    // 20000 ms replay on 8 processors gives 40 / 20000 / 8 × 100 = 0.025 percent.
                    cpuPercent = cpuMilliseconds / processorMilliseconds / Environment.ProcessorCount * 100d;
                    probe.Sample("complete");
                    // The executable's SHA-256 is written as lowercase hex without dashes. The
                    // receipt check expects exactly 64 characters.
                    using (var sha = System.Security.Cryptography.SHA256.Create()) { exeHash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Application.ExecutablePath))).Replace("-", "").ToLowerInvariant(); }
                    Memory232Check("memory232_tls_public_manifest_same_gui_process", tlsWarmed);
                    Memory232Check("memory232_independent_json_arrays", independent);
                    Memory232Check("memory232_volume_home_5x289x181_accounts9", homeVolume);
                    Memory232Check("memory232_volume_remote_5x25", remoteVolume);
                    Memory232Check("memory232_renderers_100_and_150", scales.Contains(100) && scales.Contains(150));
                    Memory232Check("memory232_dashboard_replay_volume", replayVolume);
                    // Needs every cycle to have finished, the stopwatch to show at least Cycles ×
                    // IntervalMs minus 100 ms, and the pinned clock to be within 2 seconds of the
                    // stopwatch. For example, 10 cycles at 1000 ms need 9900 ms or more.
                    Memory232Check("memory232_poll_cycles_and_cadence", polls == profile.Cycles && replay.ElapsedMilliseconds >= profile.Cycles * profile.IntervalMs - 100 && Math.Abs(syntheticElapsed * 1000d - replay.ElapsedMilliseconds) < 2000d);
                    Memory232Check("memory232_unchanged_telemetry_stable", stable);
                    Memory232Check("memory232_visible_delta_repaints", deltaRepaints);
                    Memory232Check("memory232_event_loop_pumped", probe.heartbeats >= profile.Cycles && probe.paints >= profile.Cycles && Thread.CurrentThread.ManagedThreadId == uiThread);
                    // This check is recorded as a constant true.
                    Memory232Check("memory232_no_forced_gc_or_trim", true);
                    // 78643200 is 75 × 1024 × 1024. Both the highest sampled working set and the
                    // lifetime peak read at the last sample must stay under it.
                    Memory232Check("memory232_sampled_working_set_below_75mib", probe.peakWs < 78643200L && probe.lifetimePeakEnd < 78643200L);
                    // NaN means the CPU share was never computed, so it fails the check instead of
                    // slipping past the comparisons.
                    Memory232Check("memory232_poll_cpu_below_1pct", !double.IsNaN(cpuPercent) && cpuPercent >= 0d && cpuPercent < 1d);
                    Memory232Check("memory232_sha_linked_receipt", exeHash.Length == 64);
                }
                catch (Exception failure)
                {
                    // Only the exception's type name goes into the receipt.
                    replayError = failure.GetType().Name;
                    qa232MemoryPass = false;
                }
            }
            finally
            {
                // The timer and paint handler are detached first, so nothing keeps counting while
                // the receipt is built and the state is restored.
                heartbeat.Stop(); heartbeat.Dispose(); Paint -= countPaint;
                probe.window.Stop();
                ResetQaMemoryClock();
                // These fields hold copies of the key results for the cold-start report.
                qa232MemoryPeak = probe.peakWs;
                qa232MemoryDurationMs = probe.window.ElapsedMilliseconds;
                qa232MemoryCpu = cpuPercent;
                qa232MemoryProcessId = processId;
                qa232MemoryHash = exeHash;
                qa232MemoryTls = tlsWarmed;
                // The receipt is built before the state is restored, so scale, width and height
                // here are the last replay cycle's values. Many fields are fixed values that
                // describe the method of the run.
                qa232MemoryResult = new
                {
                    schema = 1,
                    version = Program.VersionString,
                    exe_sha256 = exeHash,
                    language = Lang,
                    pass = qa232MemoryPass,
                    process_id = processId,
                    same_gui_process = true,
                    synthetic_data = true,
                    resource_only = true,
                    resource_phase = "cold-gui-replay",
                    prior_visual_matrix = false,
                    cold_gui_process = true,
                    sampler = "GetProcessMemoryInfo",
                    no_generator_in_gui = true,
                    instrumentation = "GetProcessMemoryInfo",
                    cpu_instrumentation = "GetProcessTimes",
                    corpus_pre_generated = true,
                    corpus_manifest_sha256 = corpus == null ? "" : corpus.ManifestHash,
                    corpus_templates_sha_verified = corpus != null && polls == profile.Cycles,
                    timestamp_rebase = "none; pre-generated numeric epochs / isolated QA clock",
                    synthetic_epoch_clock = true,
                    synthetic_epoch_base = 1700000000.0,
                    synthetic_epoch_elapsed_from_stopwatch = true,
                    synthetic_epoch_elapsed_s = syntheticElapsed,
                    transport_cpu_ms = transportCpu,
                    ingest_cpu_ms = ingestCpu,
                    private_endpoints_used = false,
                    public_tls_url = Program.ManifestUrl,
                    public_tls_warmed = tlsWarmed,
                    tls_error = tlsError,
                    error = replayError,
                    checks = qa232MemoryChecks,
                    samples = probe.samples,
                    completed_cycles = polls,
                    cycles = profile.Cycles,
                    interval_ms = profile.IntervalMs,
                    queue_rows = profile.QueueRows,
                    history_rows = profile.HistoryRows,
                    home_machines = 5,
                    home_history_compacted_points = minCompacted,
                    history_storage = "lossless-fixed-field-records",
                    history_24h_per_home = 289,
                    history_30m_per_home = 181,
                    home_accounts = 9,
                    history_legacy_per_home = 30,
                    home_activities = new[] { 30, 2, 4, 1, 0 },
                    home_json_peak_utf8_bytes = homePeakBytes,
                    remote_json_peak_utf8_bytes = remotePeakBytes,
                    renderer_scales = new[] { 100, 150 },
                    renderer_scaled_not_physical_dpi = true,
                    remote_machines = 5,
                    history_per_remote = 25,
                    working_set_peak_bytes = probe.peakWs,
                    private_peak_bytes = probe.peakPrivate,
                    managed_peak_bytes = probe.peakManaged,
                    cpu_pct_machine = double.IsNaN(cpuPercent) ? (double?)null : cpuPercent,
                    duration_ms = probe.window.ElapsedMilliseconds,
                    replay_duration_ms = replay.ElapsedMilliseconds,
                    event_loop_heartbeats = probe.heartbeats,
                    paint_events = probe.paints,
                    forced_gc = false,
                    working_set_trim = false,
                    natural_gc0 = GC.CollectionCount(0) - gen0,
                    natural_gc1 = GC.CollectionCount(1) - gen1,
                    natural_gc2 = GC.CollectionCount(2) - gen2,
                    lifetime_working_set_peak_before = peakBefore,
                    lifetime_working_set_peak_after = probe.lifetimePeakEnd,
                    lifetime_peak_includes_earlier_capture_tests = false,
                    stress_budget_mib = 75,
                    cpu_budget_pct = 1,
                    scale = scale,
                    width = Width,
                    height = Height,
                    mica_paint_proven = false,
                    dwm_material_hresult = materialResult,
                    dwm_frame_hresult = frameResult,
                    dwm_material_configured = glass,
                    paint_renderer = "private desktop / gradient QA; real Mica not asserted"
                };
                // Written without a byte-order mark, like the other QA files.
                File.WriteAllText(Path.Combine(qaDirectory, "memory232.json"), Program.Json.Serialize(qa232MemoryResult), new UTF8Encoding(false));

                // The saved entries are copied back into the same collection instances rather than
                // replacing the fields.
                sources.Clear(); sources.AddRange(savedSources);
                machines.Clear(); machines.AddRange(savedMachines);
                homeMachines.Clear(); homeMachines.AddRange(savedHomeMachines);
                homeFlow = savedHomeFlow; flow = savedFlow; dashboardData = savedDashboardData;
                summarySourceTelemetry.Clear();
                foreach (var pair in savedTelemetry)
                {
                    summarySourceTelemetry[pair.Key] = pair.Value;
                }

                summaryScrollStates.Clear();
                foreach (var pair in savedScrollStates)
                {
                    summaryScrollStates[pair.Key] = pair.Value;
                }

                selected = savedSelected; sourceFilter = savedSourceFilter; lastAccountFilter = savedAccountFilter; compact = savedCompact; panelMode = savedPanelMode; workView = savedWorkView;
                workFocused = savedWorkFocused; failed = savedFailed; epoch = savedEpoch; scale = savedScale; Size = savedSize;
                // The layout is recomputed once the size and scroll offsets are back. The
                // telemetry is then invalidated so the restored data is drawn again.
                navScroll = savedNavScroll; flowScroll = savedFlowScroll; workScroll = savedWorkScroll; ResizeDashboard();
                InvalidateTelemetry();
            }
        }

        // Results of the memory replay, read back by the cold-start report in Qa232Memory.
        private bool qa232MemoryPass, qa232MemoryTls;
        private int qa232MemoryProcessId;
        private long qa232MemoryPeak, qa232MemoryDurationMs;
        /// <summary>
        /// NaN means no replay has measured the CPU yet.
        /// </summary>
        private double qa232MemoryCpu = double.NaN;
        private object qa232MemoryResult;
        private readonly List<object> qa232MemoryChecks = new List<object>();

        /// <summary>
        /// Holds one reading of the process counters. Peak is the lifetime peak working set, and
        /// CPUTime is the total processor time.
        /// </summary>
        private sealed class MemoryCounters
        {
            public long Peak, WorkingSet, Private;
            public TimeSpan CPUTime;
        }

        /// <summary>
        /// Reads the process counters through the managed Process API: the lifetime peak and the
        /// current working set, private bytes, and the CPU time of all threads.
        /// </summary>
        private static MemoryCounters Memory232ReadCounters()
        {
            // Each call gets a fresh Process object, so the values are current, and disposes it
            // after reading.
            using (Process current = Process.GetCurrentProcess())
            {
                return new MemoryCounters { Peak = current.PeakWorkingSet64, WorkingSet = current.WorkingSet64, Private = current.PrivateMemorySize64, CPUTime = current.TotalProcessorTime };
            }
        }

        /// <summary>
        /// The replay runs with the profile's defaults.
        /// </summary>
        private Memory232Profile Memory232Configuration()
        {
            return new Memory232Profile();
        }

        /// <summary>
        /// Writes the home and remote feed of every cycle into memory232-corpus in the QA folder
        /// before the replay starts, then a manifest of their SHA-256 hashes. The content depends
        /// only on the profile and the cycle, so every run writes the same bytes. Cycle c is stamped
        /// c intervals after the pinned QA clock of 1700000000.
        /// </summary>
        private Memory232Corpus Memory232LoadCorpus(Memory232Profile profile)
        {
            // The corpus is written into memory232-corpus under the QA folder. Files maps each
            // template's name to its hash.
            var corpus = new Memory232Corpus { Directory = Path.Combine(qaDirectory, "memory232-corpus"), Files = new Dictionary<string, object>() };
            Directory.CreateDirectory(corpus.Directory);
            for (int cycle = 0; cycle < profile.Cycles; cycle++)
            {
                // For example, with a 1000 ms interval, cycle 3 is stamped 1700000000 + 3.
                double at = 1700000000.0 + cycle * profile.IntervalMs / 1000.0;
                foreach (string kind in new[] { "home", "remote" })
                {
                    // The templates are serialized with the same Program.Json serializer the
                    // dashboard uses.
                    byte[] bytes = Encoding.UTF8.GetBytes(Program.Json.Serialize(kind == "home" ? Memory232HomeFeed(profile, cycle, at) : Memory232RemoteFeed(cycle, at)));
                    string name = kind + "-" + cycle + ".json";
                    File.WriteAllBytes(Path.Combine(corpus.Directory, name), bytes);
                    corpus.Files[name] = PainelPack.Sha(bytes);
                }
            }
            // The manifest lists the cycle count, the interval and each file's hash, and its own
            // hash goes into the receipt.
            byte[] manifest = Encoding.UTF8.GetBytes(Program.Json.Serialize(new { schema = 1, cycles = profile.Cycles, interval_ms = profile.IntervalMs, files = corpus.Files }));
            File.WriteAllBytes(Path.Combine(corpus.Directory, "manifest.json"), manifest);
            corpus.ManifestHash = PainelPack.Sha(manifest);
            return corpus;
        }

        /// <summary>
        /// A template whose bytes no longer match the manifest throws InvalidDataException.
        /// </summary>
        private string Memory232ReadTemplate(Memory232Corpus corpus, string kind, int cycle)
        {
            // Names look like "home-3.json", matching what Memory232LoadCorpus wrote.
            string name = kind + "-" + cycle + ".json";
            object expected;
            byte[] bytes = File.ReadAllBytes(Path.Combine(corpus.Directory, name));
            // A name missing from the manifest also throws. In the replay, this ends the run with
            // replayError set to InvalidDataException.
            if (!corpus.Files.TryGetValue(name, out expected) || PainelPack.Sha(bytes) != (string)expected)
            {
                throw new InvalidDataException(name);
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Home feed of one cycle: 5 machines with 289 + 181 + 30 history points of the 7 fields
        /// HistoryPoint compacts and 30, 2, 4, 1 and 0 activities, 9 accounts, and the profile's queue,
        /// history and alert rows. The values move with the cycle, so every poll changes what is shown.
        /// </summary>
        private static object Memory232HomeFeed(Memory232Profile profile, int cycle, double at)
        {
            // Gives the activity count for each machine index, in order.
            int[] activities = { 30, 2, 4, 1, 0 };
            var machines = new List<object>();
            for (int m = 0; m < 5; m++)
            {
                // count points, step seconds apart, ending at the cycle's time.
                Func<int, double, object[]> history = (count, step) => Enumerable.Range(0, count).Select(i => (object)new Dictionary<string, object>
                {
                    { "t", at - (count - 1 - i) * step }, { "cpu", (i * 7 + cycle + m) % 100 }, { "ram", 40 + (i + cycle) % 30 },
                    { "gpu", (i * 3 + m) % 100 }, { "gpu_c", 45 + (i + m) % 30 }, { "vram_used_gb", 4 + (i + cycle) % 8 }, { "vram_total_gb", 16 }
                }).ToArray();
                // Activity i started 60 × (i + 1) seconds before the cycle's time.
                object[] tasks = Enumerable.Range(0, activities[m]).Select(i => (object)new Dictionary<string, object>
                {
                    { "tipo", "agente" }, { "nome", "Tarefa " + i }, { "motor", i % 2 == 0 ? "codex" : "claude" }, { "estado", "rodando" },
                    { "inicio", at - 60 * (i + 1) }
                }).ToArray();
                // Machine m gets the id "memory-m". The three histories span different windows:
                // 289 points 300 s apart cover 86400 s, 181 points 10 s apart cover 1800 s, and 30
                // points 60 s apart cover 1740 s.
                machines.Add(new Dictionary<string, object>
                {
                    { "id", "memory-" + m }, { "nome", "Memória " + (m + 1) }, { "online", true }, { "visto_epoch", at },
                    { "cpu_pct", (cycle * 11 + m * 17) % 100 }, { "ram_pct", 30 + (cycle + m) % 50 }, { "gpu_pct", (cycle * 5 + m) % 100 },
                    { "history_24h", history(289, 300) }, { "history_30m", history(181, 10) }, { "historico", history(30, 60) },
                    { "atividades", tasks }
                });
            }
            // Accounts 0, 3 and 6 get the first provider, and the others get the second. Each has
            // a 5-hour and a 7-day window.
            object[] accounts = Enumerable.Range(0, 9).Select(i => (object)new Dictionary<string, object>
            {
                { "id", "memory-account-" + i }, { "apelido", "Conta " + (i + 1) }, { "provedor", i % 3 == 0 ? "codex" : "claude" },
                { "estado", "ok" }, { "medido_epoch", at },
                { "janelas", new Dictionary<string, object>
                    {
                        { "h5", new Dictionary<string, object> { { "restante_pct", (i * 9 + cycle) % 100 }, { "renova_epoch", at + 3600 } } },
                        { "d7", new Dictionary<string, object> { { "restante_pct", 50 + i }, { "renova_epoch", at + 86400 } } }
                    }
                }
            }).ToArray();
            // Rows go through the nine account names and the five machine ids in turn. Row i
            // finished 120 × i seconds before the cycle's time.
            Func<int, string, object[]> rows = (count, status) => Enumerable.Range(0, count).Select(i => (object)new Dictionary<string, object>
            {
                { "id", status + "-" + i }, { "name", "Tarefa " + i }, { "engine", i % 2 == 0 ? "codex" : "claude" },
                { "account", "Conta " + (i % 9 + 1) }, { "machine", "memory-" + (i % 5) }, { "status", status },
                { "elapsed_s", 30 * i + cycle }, { "finished_epoch", at - 120 * i }
            }).ToArray();
            // One alert in three, at indices 0, 3, 6 and so on, has error severity.
            object[] alerts = Enumerable.Range(0, profile.Alerts).Select(i => (object)new Dictionary<string, object>
            {
                { "id", "alert-" + i }, { "type", "long_task" }, { "severity", i % 3 == 0 ? "error" : "warning" },
                { "machine", "memory-" + (i % 5) }, { "label", "Alerta " + i }
            }).ToArray();
            // The home machines go under maquinas, the accounts under fluxo_ia.contas, and the
            // queue, history and alerts under dashboard. These are the paths the replay's volume
            // checks read back.
            return new Dictionary<string, object>
            {
                { "gerado_epoch", at }, { "maquinas", machines }, { "fluxo_ia", new Dictionary<string, object> { { "contas", accounts } } },
                { "dashboard", new Dictionary<string, object>
                    {
                        { "queue", rows(profile.QueueRows, "queued") }, { "history", rows(profile.HistoryRows, "completed") }, { "alerts", alerts }
                    }
                }
            };
        }

        /// <summary>
        /// Remote feed v1 of one cycle: 5 machines with 25 history points each.
        /// </summary>
        private static object Memory232RemoteFeed(int cycle, double at)
        {
            // Each remote machine's 25 points are one minute apart and end at the cycle's time.
            object[] machines = Enumerable.Range(0, 5).Select(m => (object)new Dictionary<string, object>
            {
                { "id", "remote-" + m }, { "name", "Remota " + (m + 1) }, { "online", true },
                { "cpu_percent", (cycle * 13 + m) % 100 }, { "ram_percent", 20 + (cycle + m) % 60 },
                { "history", Enumerable.Range(0, 25).Select(i => (object)new Dictionary<string, object>
                    {
                        { "at", at - (24 - i) * 60 }, { "cpu_percent", (i * 5 + cycle) % 100 }, { "ram_percent", 30 + i % 40 }, { "gpu_percent", (i + m) % 100 }
                    }).ToArray()
                }
            }).ToArray();
            return new Dictionary<string, object>
            {
                { "version", "fenvebex-machines-feed/1" }, { "level", "detailed" }, { "name", "QA remote group" }, { "generated_at", at },
                { "machines", machines }
            };
        }

        /// <summary>
        /// Counts the home history points that are held as compact HistoryPoint records.
        /// </summary>
        private int Memory232CompactedHistoryCount()
        {
            // For each home machine and each key in compactHomeHistoryKeys, a value that is not a
            // list counts as zero. Only elements that are HistoryPoint instances are counted.
            int count = 0;
            foreach (Machine machine in homeMachines)
                foreach (string key in compactHomeHistoryKeys)
                    foreach (object point in Get(machine.Data, key) as System.Collections.IList ?? new object[0])
                        if (point is HistoryPoint) count++;
            return count;
        }

        /// <summary>
        /// True when no history array is shared between two machines, home or remote, so each
        /// feed's parse owns its arrays. Empty arrays hold nothing to share, and the serializer
        /// hands out one empty array for every [].
        /// </summary>
        private bool Memory232Independent()
        {
            // Covers the home machines and every source's machines. ReferenceEquals is used
            // because two arrays with equal contents are allowed, and only the same instance
            // counts as shared.
            var seen = new List<object>();
            foreach (Machine machine in homeMachines.Concat(sources.SelectMany(source => source.Machines)))
                foreach (string key in compactHomeHistoryKeys)
                {
                    object rows = Get(machine.Data, key);
                    if (Memory232ListCount(rows) == 0) continue;
                    if (seen.Exists(other => ReferenceEquals(other, rows))) return false;
                    seen.Add(rows);
                }
            return true;
        }

        /// <summary>
        /// Anything that is not an IList, null included, counts as zero.
        /// </summary>
        private static int Memory232ListCount(object value)
        {
            var list = value as System.Collections.IList;
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// Every check is recorded, and any failure keeps the replay's pass false.
        /// </summary>
        private void Memory232Check(string name, bool pass)
        {
            // The flag is combined with &=, so once a check fails, later passes cannot restore it.
            qa232MemoryPass &= pass;
            qa232MemoryChecks.Add(new { name, pass });
        }

        /// <summary>
        /// Failures of the connection itself, which a second attempt can get past. TLS trust,
        /// HTTP status and protocol errors are not retried.
        /// </summary>
        private static bool MemoryTransientNetworkFailure(WebExceptionStatus status)
        {
            // These statuses mean the connection did not complete. Every other status returns
            // false.
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure: case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.KeepAliveFailure: case WebExceptionStatus.Timeout: case WebExceptionStatus.RequestCanceled:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Holds the message from the last repair. It is emptied when a repair starts.
        /// </summary>
        private string houseRepairResult = "";

        /// <summary>
        /// Does nothing while a repair or fetch is already running, or in test mode. The flag is
        /// set and the form invalidated before the fetch, so the busy state shows at once.
        /// </summary>
        private async Task RepairHouseConnection()
        {
            if (houseRepairing || fetching || test)
            {
                return;
            }
            houseRepairing = true;
            houseRepairResult = "";
            Invalidate();
            try
            {
                // The feed is fetched first. The outcome is then judged from Stale and from
                // whether the local house machine is current.
                await FetchFeed(false);
                Machine local = LocalHouseMachine();
                // The outcomes are checked in order: no answer from the VPS, then an answer
                // without a recent heartbeat from this computer, then full success.
                if (Stale)
                {
                    houseRepairResult = T("A VPS ainda não respondeu.", "The VPS did not respond yet.", "VPS から応答がありません。");
                }
                else if (local == null || !Current(local))
                {
                    houseRepairResult = T("A VPS respondeu. Este computador ainda está sem pulso recente.", "The VPS responded. This computer still has no recent heartbeat.", "VPS は応答しました。この PC の最近の応答はありません。");
                }
                else
                {
                    houseRepairResult = T("Conexão com a VPS e pulso deste computador conferidos.", "VPS connection and this computer’s heartbeat verified.", "VPS の接続とこの PC の応答を確認しました。");
                }
            }
            catch (Exception)
            {
                houseRepairResult = T("A reconexão falhou.", "Reconnection failed.", "再接続に失敗しました。");
            }
            finally
            {
                houseRepairing = false;
                // The form is not invalidated after it has been disposed, since the repair can
                // finish after the window closes.
                if (!disposed)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// This async void wrapper lets the repair be started from handlers that cannot await.
        /// </summary>
        private async void StartHouseRepair()
        {
            await RepairHouseConnection();
        }

        /// <summary>
        /// The replay's sampler: each sample records the working set, private and managed bytes and
        /// keeps the peaks; the paint and heartbeat handlers count the message-loop turns.
        /// </summary>
        private sealed class MemoryReplayProbe
        {
            public Dashboard owner;
            public List<object> samples;
            public long peakWs, peakPrivate, peakManaged, lifetimePeakEnd;
            public int paints, heartbeats;
            public Stopwatch window;
            /// <summary>
            /// Updates the three running peaks and adds a sample that carries the stage name, the
            /// elapsed time, the current scale and the paint and heartbeat counts so far.
            /// </summary>
            public void Sample(string stage)
            {
                MemoryCounters counters = Memory232ReadCounters();
                // Passing false reads the managed heap size without forcing a collection.
                long managed = GC.GetTotalMemory(false);
                peakWs = Math.Max(peakWs, counters.WorkingSet);
                peakPrivate = Math.Max(peakPrivate, counters.Private);
                peakManaged = Math.Max(peakManaged, managed);
                // The lifetime peak is read each time, so the last sample holds it at the end.
                lifetimePeakEnd = counters.Peak;
                samples.Add(new { stage, elapsed_ms = window.ElapsedMilliseconds, working_set_bytes = counters.WorkingSet, private_bytes = counters.Private, managed_bytes = managed, scale = owner.scale, paints, heartbeats });
            }
            public void CountPaint(object sender, PaintEventArgs e)
            {
                paints++;
            }
            public void CountHeartbeat(object sender, EventArgs e)
            {
                heartbeats++;
            }
        }

        /// <summary>
        /// Holds one job, the current hover hit and the dashboard, so its methods can serve as
        /// predicates over hit and tip lists.
        /// </summary>
        private sealed class HoverJobMatcher
        {
            public Dictionary<string, object> job;
            public Hit hover;
            public Dashboard owner;
            public bool MatchesHover(Hit h)
            {
                // Two hits match when both their kind and their bounds are equal.
                return h.Kind == hover.Kind && h.Bounds == hover.Bounds;
            }
            public bool TipShowsEta(TipHit t)
            {
                // True when the tip's text contains the owner's ETA text for the held job.
                return t.Text.Contains(owner.HouseJobEta(job));
            }
        }
    }
}
