/*
 * Two QA routines run on the dashboard form, and both throw unless it is in isolated test mode.
 * Qa231 opens the source filter menu and the add-source popover, drives them against a local feed,
 * and logs each result through FeedCheck with screenshots in qaDirectory. Its finally block
 * disposes every popover and menu and restores the saved sources, filter and scale. Qa232Memory
 * runs the cold replay on the first QA tick, then combines its result with window checks to set
 * ExitCode and write qa.json.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenveBex {
internal sealed partial class Dashboard : Form {
    // The failure text and process id written to qa.json, and the executable hash the memory
    // replay reports (64 hex characters once it has run).
    string qaError = "", qa232MemoryHash = ""; int qaProcessId;
    // The styled menus that are open (NewMenu adds them, and they leave the list when disposed).
    readonly System.Collections.Generic.List<ContextMenuStrip> sourceMenus = new System.Collections.Generic.List<ContextMenuStrip>();
    async System.Threading.Tasks.Task Qa231(string feedText) {
        if (!test) throw new InvalidOperationException("QA requires isolated test mode");
        // These snapshots are restored in the finally block, so the sources added here do not
        // outlast the check.
        var savedFilter = sourceFilter;
        var saved = new System.Collections.Generic.List<Source>(sources);
        float savedScale = scale;
        try {
            // A scale of 1 makes the fixed sizes tested below exact, such as the 12-point font and
            // the 344-pixel panel.
            scale = 1f; sourceFilter = "home"; ChooseFilter(new RectangleF(12, 64, 146, 26));
            // This relies on ChooseFilter having just added its menu as the last entry of
            // sourceMenus.
            var filterMenu = sourceMenus[sourceMenus.Count - 1];
            FeedCheck("231_filter_dark_selected", filterMenu.Renderer is DesktopMenuRenderer
                && !filterMenu.ShowImageMargin && filterMenu.ShowCheckMargin
                && ((ToolStripMenuItem)filterMenu.Items[1]).Checked && !((ToolStripMenuItem)filterMenu.Items[0]).Checked);
            FeedCheck("231_filter_toolwindow", AppIdentity.PopupIsToolWindow(filterMenu.Handle));
            FeedCheck("231_process_identity", AppIdentity.CurrentAppUserModelId() == "FenveBex.GeControl");
            // The size must be within 0.1 of 12, and the family must match the form's normal font.
            FeedCheck("231_filter_font", Math.Abs(filterMenu.Font.Size - 12) < 0.1 && filterMenu.Font.FontFamily.Name == normal.FontFamily.Name);
            ((ToolStripMenuItem)filterMenu.Items[0]).Select();
            using (var shot = new Bitmap(filterMenu.Width, filterMenu.Height)) {
                filterMenu.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                shot.Save(System.IO.Path.Combine(qaDirectory, "231-filter-dark.png"));
                // The pixel is sampled at x = 5 and at the vertical middle of the first item,
                // clamped to two rows above the bottom. For example, an item with top 4 and height
                // 26 gives y = 17.
                var marginPixel = shot.GetPixel(5, Math.Min(shot.Height - 2, filterMenu.Items[0].Bounds.Top + filterMenu.Items[0].Height / 2));
                // Each channel must fall below its threshold, so a light margin fails.
                FeedCheck("231_filter_no_white_margin", marginPixel.R < 100 && marginPixel.G < 120 && marginPixel.B < 150);
            }
            filterMenu.Close();
            await PerformSourceConfirmationQaIfRequested(RectangleF.Empty);
            using (var feed = new LocalFeedQA(feedText)) {
                AddSourcePanel(new RectangleF(12, 64, 126, 26));
                var addPopover = sourcePopover;
                var sourcePanel = (FlowLayoutPanel)((ToolStripControlHost)addPopover.Items[0]).Control;
                var input = (TextBox)sourcePanel.Controls["source-input"];
                var token = (TextBox)sourcePanel.Controls["source-token"];
                var add = (Button)sourcePanel.Controls["source-submit"];
                var transfer = (Button)sourcePanel.Controls["source-transfer"];
                var status = (Label)sourcePanel.Controls["source-status"];
                FeedCheck("231_source_toolwindow", AppIdentity.PopupIsToolWindow(addPopover.Handle));
                // Initially the token box is hidden, the input has no border, and the add and
                // transfer buttons have equal widths.
                FeedCheck("231_source_compact_initial", sourcePanel.Width == 344 && sourcePanel.Height < 290 && !token.Visible
                    && input.BorderStyle == BorderStyle.None && add.Width == transfer.Width);
                // A bare URL is expected to reveal the token box as a masked field.
                input.Text = feed.Url;
                FeedCheck("231_source_token_only_when_needed", token.Visible && token.UseSystemPasswordChar);
                // With a token on the next line the box hides again, and ParseSourcePaste must
                // return that token.
                input.Text = feed.Url + "\n" + feed.Token;
                FeedCheck("231_source_detects_plain_token", !token.Visible && ParseSourcePaste(input.Text, "").Value == feed.Token);
                input.Text = feed.Url + "#token=" + feed.Token;
                FeedCheck("231_source_detects_shared_token", !token.Visible);
                // The local feed now answers 401, so the next add is expected to fail.
                feed.Status = 401;
                add.PerformClick();
                FeedCheck("231_source_loading_inline", !add.Enabled && addPopover.Visible
                    && status.Text == T("Testando conexão…", "Testing connection…", "接続を確認中…"));
                // This polls every 25 ms for up to 8 seconds until the add button is enabled
                // again.
                var deadline = DateTime.UtcNow.AddSeconds(8);
                while (add.Enabled == false && DateTime.UtcNow < deadline) await System.Threading.Tasks.Task.Delay(25);
                // The status must match the text SourceError gives for an http:401 error, and the
                // pasted token must still end the input.
                FeedCheck("231_source_error_keeps_input", add.Enabled && addPopover.Visible && status.Text == SourceError(new InvalidDataException("http:401"))
                    && input.Text.EndsWith(feed.Token, StringComparison.Ordinal));
                // The source count is recorded so the loop below can wait for exactly one new
                // source.
                feed.Status = 200; int before = sources.Count;
                add.PerformClick(); deadline = DateTime.UtcNow.AddSeconds(8);
                while (sources.Count == before && DateTime.UtcNow < deadline) await System.Threading.Tasks.Task.Delay(25);
                // A successful add keeps the popover open with the button disabled, shows the
                // green status, and empties both fields.
                FeedCheck("231_source_success_inline", sources.Count == before + 1 && addPopover.Visible
                    && !add.Enabled && status.ForeColor == green && status.Text == T("Fonte adicionada.", "Source added.", "接続先を追加しました。")
                    && input.Text.Length == 0 && token.Text.Length == 0);
                using (var shot = new Bitmap(addPopover.Width, addPopover.Height)) {
                    addPopover.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                    shot.Save(System.IO.Path.Combine(qaDirectory, "231-source-success.png"));
                }
                // The transfer button must replace sourcePopover with a new, visible popover that
                // asks for the transfer password.
                transfer.PerformClick();
                FeedCheck("231_source_encrypted_transfer_link", !ReferenceEquals(addPopover, sourcePopover) && sourcePopover.Visible && ControlText(((ToolStripControlHost)sourcePopover.Items[0]).Control).Contains(T("Senha de transporte", "Transfer password", "転送パスワード")));
            }
        } finally { if (sourcePopover != null) { sourcePopover.Close(); sourcePopover.Dispose(); sourcePopover = null; } foreach (var menu in sourceMenus.ToArray()) menu.Dispose(); sources.Clear(); sources.AddRange(saved); sourceFilter = savedFilter; scale = savedScale; RebuildGroups(); }
    }
    async System.Threading.Tasks.Task Qa232Memory() {
        // The replay runs only on the first tick while the QA timer is stopped, and only in
        // memory-only test mode.
        if (!test || !qaMemoryOnly || qaTicks != 1 || qaTimer.Enabled) throw new InvalidOperationException("Cold replay requires first isolated QA tick");
        try {
            QaStage("cold-gui-replay");
            await RunMemory232Replay();
        } catch (Exception ex) { qaError = ex.GetType().Name; qa232MemoryPass = false; ExitCode = 2; }
        // An exception from RunMemory232Replay is recorded by type name with exit code 2, and the report
        // is still written below.
        var geometryPass = Width <= WorkArea.Width && Height <= WorkArea.Height;
        // foregroundPass is reported in qa.json but is not part of the pass condition.
        var foregroundPass = qaForeground == GetForegroundWindow();
        // The focus proof needs the negative run, an installed hook, and no stolen focus. The
        // current foreground window must also not belong to this process.
        var focusNegativePass = qaFocusNegative && qaFocusHook != IntPtr.Zero && !qaFocusStolen
            && !OwnsWindow(GetForegroundWindow());
        // A pass also needs the replay's process id to equal qaProcessId and a 64-character hash.
        // An empty hash therefore fails.
        var passed = ExitCode == 0 && qa232MemoryPass && geometryPass && focusNegativePass
            && ShowWithoutActivation && qa232MemoryProcessId == qaProcessId && qa232MemoryHash.Length == 64;
        // Any failed condition forces exit code 2, even when the replay itself raised nothing.
        if (!passed) ExitCode = 2;
        // The report is written as UTF-8 without a byte-order mark. Both working-set fields carry
        // the same peak, and a NaN CPU reading is written as null.
        File.WriteAllText(System.IO.Path.Combine(qaDirectory, "qa.json"), Program.Json.Serialize(new {
            version = Program.VersionString, exe_sha256 = qa232MemoryHash, language = Lang, process_id = qaProcessId,
            pass = passed, resource_only = true, resource_phase = "cold-gui-replay", prior_visual_matrix = false,
            memory232_pass = qa232MemoryPass, memory232_checks = qa232MemoryChecks,
            error = qaError, working_set_peak_bytes = qa232MemoryPeak, working_set_steady_peak_bytes = qa232MemoryPeak,
            stress_budget_mib = 75, steady_budget_mib = 75,
            cpu_budget_pct = 1, cpu_pct_machine = double.IsNaN(qa232MemoryCpu) ? (double?)null : qa232MemoryCpu,
            duration_s = qa232MemoryDurationMs / 1000.0, within_workarea = geometryPass, foreground_unchanged = foregroundPass, focus_not_stolen = focusNegativePass,
            focus_events = qaFocusEvents, focus_stages = qaFocusStages, focus_negative_proof = qaFocusNegative,
            external_foreground_changed = !foregroundPass && focusNegativePass, no_activate = ShowWithoutActivation && focusNegativePass,
            external_network_disabled = false, external_feed_network_disabled = true, private_endpoints_disabled = true,
            public_manifest_tls_warmup = qa232MemoryTls, loopback_feed_server_used = false,
            qa_captures_executed = false, cold_gui_process = true,
            forced_gc = false, working_set_trim = false }), new UTF8Encoding(false));
    }
}
}
