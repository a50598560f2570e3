/*
 * Toggles a scheduled task through schtasks.exe from the tray's startup item, and shows source
 * confirmations and error messages inside the shared source popover instead of dialogs. The
 * startup path reads the task's enabled flag from its XML, writes the opposite, then reads it
 * again so the check mark shows what the task really holds. Confirmation and feedback both get
 * their panel from OpenSourcePopover, which reuses the sourcePopover host, so opening one replaces
 * the other. A QA routine drives these popovers and a transactional source removal, and records
 * each outcome with FeedCheck.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FenveBex {
internal sealed partial class Dashboard : Form {
    // Text on the confirmation's own surface.
    Color foreground { get { return ink; } }
    // The tray's "Start with Windows" item, and the flag set while a startup change runs.
    ToolStripMenuItem startupItem; bool startupChanging;
    /// <summary>
    /// The flag and the disabled item block a second click while the toggle runs. Any failure shows
    /// a tray balloon, if a tray exists, and the finally block frees the item again.
    /// </summary>
    async void StartupMenu_Click(object s, EventArgs e) {
        if (startupChanging) return; startupChanging = true; startupItem.Enabled = false;
        try {
            bool enabled = await ReadStartupEnabled();
            await SetStartupEnabled(!enabled);
            // The check mark comes from a fresh query, not from the requested value, so a change
            // the scheduler did not apply is not shown as applied.
            startupItem.Checked = await ReadStartupEnabled();
        } catch { if (tray != null) tray.ShowBalloonTip(5000, "GeControl", T("Não foi possível alterar o início automático.", "Could not change startup.", "自動起動を変更できませんでした。"), ToolTipIcon.Warning); } finally { startupChanging = false; if (!startupItem.IsDisposed) startupItem.Enabled = true; }
    }
    /// <summary>
    /// In test mode nothing is written.
    /// </summary>
    async System.Threading.Tasks.Task SetStartupEnabled(bool enabled) { if (test) return; await StartupCommand("/Change /TN \"FenveBex Widget\" " + (enabled ? "/Enable" : "/Disable")); }
    /// <summary>
    /// Runs schtasks.exe from the system folder on a pool thread. Both output streams are read
    /// asynchronously before the wait, so a full pipe cannot stall the process. After 5 seconds the
    /// process is killed and an IOException is thrown. A nonzero exit code also throws, and only
    /// standard output is returned.
    /// </summary>
    static async Task<string> StartupCommand(string arguments) => await Task.Run(() => { using (var process = new Process()) { process.StartInfo = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"), Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true }; process.Start(); Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync(); if (!process.WaitForExit(5000)) { try { process.Kill(); } catch { } throw new IOException("startup timeout"); } Task.WaitAll(output, error); if (process.ExitCode != 0) throw new IOException("startup task unavailable"); return output.Result; } });
    /// <summary>
    /// In test mode this always reports enabled. Setting XmlResolver to null stops the query output
    /// from pulling in external resources. If the Task Scheduler Enabled element is missing, the
    /// task counts as enabled; only the exact text "false" counts as disabled. Output that is not
    /// valid XML makes LoadXml throw to the caller.
    /// </summary>
    async Task<bool> ReadStartupEnabled() { if (test) return true; string output = await StartupCommand("/Query /TN \"FenveBex Widget\" /XML"); XmlDocument document = new XmlDocument(); document.XmlResolver = null; document.LoadXml(output); XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable); ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task"); XmlNode node = document.SelectSingleNode("/t:Task/t:Settings/t:Enabled", ns); return node == null || node.InnerText != "false"; }
    /// <summary>
    /// Skipped while a toggle runs, so it cannot undo the guard. When the query fails, the item is
    /// disabled rather than left showing a guessed state.
    /// </summary>
    async void RefreshStartupState() { if (startupChanging) return; try { startupItem.Checked = await ReadStartupEnabled(); startupItem.Enabled = true; } catch { startupItem.Enabled = false; } }

    /// <summary>
    /// Plain controls for the confirmation popover: a wrapping label of the given width and at
    /// least the given height, and a rounded source button of a fixed size.
    /// </summary>
    sealed class SourceControlFactory {
        /// <summary>
        /// A MaximumSize height of 0 leaves height unlimited, so the text wraps at width w and
        /// grows downward but never below h. UseMnemonic off shows an ampersand literally.
        /// </summary>
        internal Label CreateLabel(string text, Color c, int w, int h) { return new Label { Text = text, ForeColor = c, BackColor = Color.Transparent, AutoSize = true, MaximumSize = new Size(w, 0), MinimumSize = new Size(w, h), UseMnemonic = false }; }
        /// <summary>
        /// The right margin of 8 is the gap between buttons in a row.
        /// </summary>
        internal Button Button(string text, Color c, Size s) { return new SourceAction { Text = text, ForeColor = c, Size = s, Margin = new Padding(0, 0, 8, 0) }; }
    }
    readonly SourceControlFactory sourceControls = new SourceControlFactory();

    /// <summary>
    /// Opens the one source popover at the anchor and returns its host, whose first item holds the
    /// panel; callers size it with FitSourcePopover.
    /// </summary>
    DesktopDropDown OpenSourcePopover(RectangleF anchor) { Popover(anchor, 344, 160); return sourcePopover; }

    /// <summary>
    /// A message in the source popover instead of a dialog: the text in red and a Close button.
    /// </summary>
    void SourceFeedback(RectangleF anchor, string message) {
        // The popover's first item hosts the FlowLayoutPanel. The panel name tells the QA checks
        // which content is showing.
        DesktopDropDown host = OpenSourcePopover(anchor); FlowLayoutPanel panel = (FlowLayoutPanel)((ToolStripControlHost)host.Items[0]).Control; panel.Name = "source-feedback";
        SourceLabel(panel, message, red).Name = "source-status";
        Button close = SourceButton(panel, T("Fechar", "Close", "閉じる")); close.Name = "source-feedback-close"; close.Click += delegate { host.Close(); };
        FitSourcePopover(panel, host);
    }

    /// <summary>
    /// Builds a heading, message, Confirm/Cancel row and a hidden status line. The action runs only
    /// on Confirm. A failure leaves both buttons usable for a retry, while a success keeps Confirm
    /// disabled so the action applies at most once per popover.
    /// </summary>
    void SourceConfirmation(RectangleF anchor, string title, string warning, string confirmText, Func<Task> action) {
        ToolStripDropDown panelHost = OpenSourcePopover(anchor); FlowLayoutPanel panel = (FlowLayoutPanel)((ToolStripControlHost)panelHost.Items[0]).Control; panel.Name = "source-confirmation";
        // The width is 24 less than the client width, leaving room for the 8-pixel side margins.
        Label heading = new Label { Text = title.Trim(), Font = new Font("Segoe UI", 8.25f, FontStyle.Bold), ForeColor = foreground, BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Width = panel.ClientSize.Width - 24, Height = 26, Margin = new Padding(8, 0, 8, 0) }; panel.Controls.Add(heading);
        // The bold font is created here for this label alone, so it is disposed together with the
        // label.
        heading.Disposed += delegate { heading.Font.Dispose(); };
        // Status starts hidden and is added after the buttons, so it appears below them once a
        // click shows it.
        Label status = new Label { Text = "", ForeColor = muted, BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Width = panel.ClientSize.Width - 24, Height = 24, Margin = new Padding(8, 0, 8, 0), Visible = false };
        // A null or blank warning falls back to a generic prompt.
        Label message = sourceControls.CreateLabel((string.IsNullOrWhiteSpace(warning) ? T("Confirmar ação?", "Confirm action?", "操作を確認しますか？") : warning.Trim()), muted, panel.ClientSize.Width - 24, 24); message.Margin = new Padding(8, 2, 8, 0); panel.Controls.Add(message);
        // Each button's right margin takes 8 pixels, and the rest is split in two. A 300-pixel row
        // gives two 146-pixel buttons.
        FlowLayoutPanel buttons = new FlowLayoutPanel { Width = panel.ClientSize.Width - 24, Height = 36, Margin = new Padding(8, 10, 8, 10) }; Size half = new Size((buttons.Width - 8) / 2, 34);
        Button confirm = sourceControls.Button(confirmText, red, half), cancel = sourceControls.Button(T("Cancelar", "Cancel", "キャンセル"), foreground, half);
        confirm.Name = "source-confirmation-yes"; cancel.Name = "source-confirmation-cancel"; status.Name = "source-status";
        buttons.Controls.Add(confirm); buttons.Controls.Add(cancel); panel.Controls.Add(buttons); panel.Controls.Add(status); FitSourcePopover(panel, panelHost);
        // Both click handlers capture these flags. The finally block clears running, and completed
        // stays set after a success.
        bool running = false, completed = false;
        // Cancel does nothing while the action runs.
        cancel.Click += delegate { if (!running) panelHost.Close(); };
        confirm.Click += async delegate {
            // Ignores clicks while running, after a success, or once the popover is hidden.
            if (running || completed || !panelHost.Visible) return;
            // The popover is refitted because the status line becoming visible changes its height.
            running = true; confirm.Enabled = false; cancel.Enabled = false; status.ForeColor = muted; status.Text = T("Aplicando…", "Applying…", "処理中…"); status.Visible = true; FitSourcePopover(panel, panelHost);
            // The popover may close or be disposed during the await, so labels change only while
            // it is still showing. Completed is set either way.
            try { await action(); completed = true; if (!panel.IsDisposed && !panelHost.IsDisposed && panelHost.Visible) { status.ForeColor = green; status.Text = T("Concluído.", "Done.", "完了しました。"); cancel.Text = T("Fechar", "Close", "閉じる"); } }
            catch { if (!panel.IsDisposed && !panelHost.IsDisposed && panelHost.Visible) { status.ForeColor = red; status.Text = T("Não foi possível concluir. Tente novamente.", "Could not complete. Try again.", "完了できませんでした。もう一度お試しください。"); } }
            finally { running = false; if (!panel.IsDisposed) { confirm.Enabled = !completed; cancel.Enabled = true; FitSourcePopover(panel, panelHost); } }
        };
    }

    internal async Task PerformSourceConfirmationQaIfRequested(RectangleF anchor) {
        int applied = 0, attempts = 0;
        // A fixed anchor places the popover at the same spot on every run, whatever anchor was
        // passed in.
        anchor = new RectangleF(12, 64, 126, 26);
        SourceConfirmation(anchor, "QA synthetic", T("Confirmar ação?", "Confirm action?", "操作を確認しますか？"), T("Confirmar", "Confirm", "確認"), () => { applied++; return Task.FromResult(0); });
        // sourcePopover is the same host that SourceConfirmation just opened.
        ToolStripDropDown panelHost = sourcePopover; FlowLayoutPanel panel = (FlowLayoutPanel)((ToolStripControlHost)panelHost.Items[0]).Control;
        FeedCheck("231_themed_confirmation_waits_for_choice", applied == 0 && panelHost.Visible && AppIdentity.PopupIsToolWindow(panelHost.Handle) && panel.Name == "source-confirmation");
        ((Button)panel.Controls.Find("source-confirmation-cancel", true)[0]).PerformClick();
        FeedCheck("231_themed_confirmation_cancel_preserves", applied == 0 && !panelHost.Visible);
        // The first attempt throws and the second succeeds, to test the inline retry.
        SourceConfirmation(anchor, "QA synthetic", T("Confirmar ação?", "Confirm action?", "操作を確認しますか？"), T("Confirmar", "Confirm", "確認"), () => { attempts++; if (attempts == 1) throw new InvalidOperationException(); applied++; return Task.FromResult(0); });
        // Find searches nested controls because Confirm sits inside the buttons row. The status
        // label is a direct child, so the name indexer finds it.
        panelHost = sourcePopover; panel = (FlowLayoutPanel)((ToolStripControlHost)panelHost.Items[0]).Control; Button yes = (Button)panel.Controls.Find("source-confirmation-yes", true)[0]; Label status = (Label)panel.Controls["source-status"];
        // The delay yields once, so the click handler's remaining steps can run before the check.
        yes.PerformClick(); await System.Threading.Tasks.Task.Delay(1);
        FeedCheck("231_themed_confirmation_error_inline_retry", attempts == 1 && applied == 0 && panelHost.Visible && yes.Enabled && status.Visible && status.ForeColor == red);
        yes.PerformClick(); await System.Threading.Tasks.Task.Delay(1);
        // This third click must hit the completed guard, so applied stays 1.
        yes.PerformClick();
        FeedCheck("231_themed_confirmation_applies_once", attempts == 2 && applied == 1 && panelHost.Visible && !yes.Enabled && status.ForeColor == green);
        // Renders the popover into a PNG in qaDirectory.
        using (Bitmap bitmap = new Bitmap(panelHost.Width, panelHost.Height)) { panelHost.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(qaDirectory, "231-confirm-themed.png")); }
        // Snapshots sources, filter and machines for comparing and restoring.
        var previousSources = new List<Source>(sources); string previousFilter = sourceFilter; var previousMachines = new List<Machine>(machines);
        Source unsaved = new Source { Name = "QA removal" }; sources.Add(unsaved); sourceFilter = unsaved.Id; bool removalFailed = false;
        // The save callback throws, and the check expects that exception to reach the caller.
        try { RemoveSourceTransactional(unsaved, () => { throw new InvalidDataException("synthetic-vault"); }); } catch (InvalidDataException) { removalFailed = true; }
        // After the failed save, the source list, filter and machines must match their state
        // before the removal.
        FeedCheck("231_source_remove_save_failure_restores_memory", removalFailed && sources.Count == previousSources.Count + 1 && ReferenceEquals(sources[sources.Count - 1], unsaved) && sourceFilter == unsaved.Id && machines.Count == previousMachines.Count && machines.TrueForAll(m => previousMachines.Contains(m)));
        RemoveSourceTransactional(unsaved, () => { });
        // With a save that succeeds, the source is gone and the filter falls back to "all".
        FeedCheck("231_source_remove_retry_commits_once", sources.Count == previousSources.Count && !sources.Contains(unsaved) && sourceFilter == "all");
        sources.Clear(); sources.AddRange(previousSources); sourceFilter = previousFilter; RebuildGroups();
        // The confirmation is closed before the feedback popover opens in the same host.
        panelHost.Close(); SourceFeedback(anchor, T("Falha sintética no cofre.", "Synthetic vault failure.", "保管庫のテストエラー。"));
        panelHost = sourcePopover; panel = (FlowLayoutPanel)((ToolStripControlHost)panelHost.Items[0]).Control;
        FeedCheck("231_themed_feedback_no_dialog", panelHost.Visible && panel.Name == "source-feedback" && ((Label)panel.Controls["source-status"]).ForeColor == red && AppIdentity.PopupIsToolWindow(panelHost.Handle));
        ((Button)panel.Controls["source-feedback-close"]).PerformClick();
    }
}
}
