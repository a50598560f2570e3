/*
 * Keeps the user's ordered list of remote sources and drives the popovers and menus that change
 * it: renaming, recolouring, reordering, collapsing and removing groups, adding a source, moving
 * sources in and out through an encrypted file, and managing read-only shares through an admin
 * token. Every popover builder first calls Popover, which replaces the single open drop-down, and
 * then fills the FlowLayoutPanel it returns using Caption, Input, ActionButton and the other row
 * helpers. Edits to the list go through TrySaveSources or SaveSources and then RebuildGroups, so
 * what is stored and what is drawn stay in step. Share requests are wrapped in HttpReq and sent
 * through FeedClient. Failures are turned into localised text by T, and SourceError maps error
 * codes to messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenveBex;

internal sealed partial class Dashboard : Form
{
    // The remote sources (at most 16), in the order the user chose.
    readonly List<Source> sources = new List<Source>();
    // Share management: the shares index (https://…/machines/v1/shares) and its admin token.
    string adminUrl = "", adminToken = "";
    // The one open source popover; Popover closes the previous one.
    DesktopDropDown sourcePopover;

    // The group being dragged ("" when none) and where, in logical units, the press began.
    string groupDrag = ""; PointF groupDragStart;
    /// <summary>
    /// The item has no image; a click only runs the given action.
    /// </summary>
    void AddMenu(ContextMenuStrip m, string text, Action action) => m.Items.Add(text, null, delegate { action(); });

    /// <summary>
    /// Menu items get padding scaled from logical units, and the menu opens under the anchor's
    /// bottom-left corner.
    /// </summary>
    void ShowMenu(ContextMenuStrip menu, RectangleF anchor)
    {
        // The padding is set each time the menu is shown, so showing the same menu again gives the
        // same values and nothing builds up.
        foreach (ToolStripItem item in menu.Items)
            item.Padding = new Padding((int)(4 * scale), (int)(6 * scale), (int)(12 * scale), (int)(6 * scale));
        // The anchor is in logical units, so it is multiplied by scale to get the device-pixel
        // point on the form.
        menu.Show(this, new Point((int)(anchor.X * scale), (int)(anchor.Bottom * scale)));
    }

    /// <summary>
    /// Any exception from SaveSources is swallowed here and becomes a short message. The message is
    /// posted with BeginInvoke so it shows after the current handler returns. disposed is checked
    /// again inside the posted call because the form can close before that call runs.
    /// </summary>
    void TrySaveSources() { try { SaveSources(); } catch { string message = T("Não foi possível salvar o cofre. As fontes anteriores foram preservadas.", "Could not save the vault. Existing sources were preserved.", "保管庫を保存できません。既存の接続先は保持されています。"); if (IsHandleCreated && !disposed) BeginInvoke((Action)(() => { if (!disposed) SourceFeedback(new RectangleF(120, 130, 126, 26), message); })); } }

    /// <summary>
    /// The point is in device pixels and is divided by scale wherever a logical anchor is needed.
    /// Returns null, and shows nothing, when no source has the given id.
    /// </summary>
    ContextMenuStrip GroupMenu(string id, Point point)
    {
        var s = sources.Find(x => x.Id == id); if (s == null) return null;
        var m = NewMenu(false);
        AddMenu(m, T("Renomear", "Rename", "名前を変更"), () => EditGroup(s, new RectangleF(point.X / scale, point.Y / scale, 1, 1)));
        var c = new ToolStripMenuItem(T("Cor", "Color", "色"));
        // Each palette entry becomes a coloured item, and the group's current colour is checked.
        // Picking one stores the hex on the source, saves, and rebuilds so the new colour is
        // drawn.
        foreach (var item in palette) { string color = item; var choice = new ToolStripMenuItem("● " + item) { ForeColor = GroupColor(item), Checked = s.ColorHex == item }; choice.Click += delegate { s.ColorHex = color; TrySaveSources(); RebuildGroups(); }; c.DropDownItems.Add(choice); }
        m.Items.Add(c);
        AddMenu(m, T("Mover para cima", "Move up", "上に移動"), () => MoveGroup(s, -1));
        AddMenu(m, T("Mover para baixo", "Move down", "下に移動"), () => MoveGroup(s, 1));
        // In test mode the removal runs at once. Otherwise SourceConfirmation asks first, and its
        // callback returns a finished task because the removal is synchronous. SaveSources, not
        // TrySaveSources, is passed, so a save failure reaches RemoveSourceTransactional instead
        // of being swallowed here.
        AddMenu(m, T("Remover fonte", "Remove source", "接続先を削除"), delegate { Action remove = () => RemoveSourceTransactional(s, SaveSources); if (test) remove(); else SourceConfirmation(new RectangleF(point.X / scale, point.Y / scale, 1, 1), T("Remover fonte", "Remove source", "接続先を削除"), T("Remover esta fonte?", "Remove this source?", "この接続先を削除しますか？") + "\n" + s.Name, T("Remover", "Remove", "削除"), () => { remove(); return Task.FromResult(0); }); });
        m.Show(this, point); return m;
    }

    /// <summary>
    /// Runs on mouse-up after a press on a group header. A press that barely moved counts as a
    /// click that toggles collapse; otherwise it counts as a drop onto another group.
    /// </summary>
    void FinishGroupDrag(MouseEventArgs e)
    {
        if (groupDrag.Length == 0) return;
        // groupDrag is cleared before anything else, so a later mouse-up with no new press returns
        // at once.
        string id = groupDrag; groupDrag = "";
        var point = Logical(e.Location);
        var s = sources.Find(x => x.Id == id);
        // Movement under 5 logical units on both axes counts as a click. The "home" group has its
        // own flag because it is not in sources.
        if (Math.Abs(point.X - groupDragStart.X) < 5 && Math.Abs(point.Y - groupDragStart.Y) < 5)
        {
            if (id == "home") homeCollapsed = !homeCollapsed; else if (s != null) s.Collapsed = !s.Collapsed;
            TrySaveSources(); Invalidate(); return;
        }
        // The drop target is the hit region whose kind is "group:<id>" and that contains the
        // release point.
        var target = hits.Find(h => h.Kind.StartsWith("group:") && h.Bounds.Contains(point));
        if (target == null || s == null) return;
        // Substring(6) removes the six-character "group:" prefix to get the target id. Dropping on
        // "home" finds no source, so nothing moves.
        var targetSource = sources.Find(source => source.Id == target.Kind.Substring(6));
        // The delta is the index gap. For example, dragging the group at index 4 onto the one at
        // index 1 gives delta -3, and MoveGroup places it at index 1.
        if (targetSource != null) MoveGroup(s, sources.IndexOf(targetSource) - sources.IndexOf(s));
    }

    void MoveGroup(Source s, int delta)
    {
        // The destination is clamped to the list. With 3 sources, moving index 2 by +1 gives to =
        // min(2, 3) = 2, which equals from, so nothing happens. from is -1 when the source is no
        // longer listed.
        int from = sources.IndexOf(s), to = Math.Max(0, Math.Min(sources.Count - 1, from + delta));
        if (from < 0 || from == to) return;
        // to is computed from the original indices. Removing first and then inserting leaves the
        // source at index to in the final list, both when moving up and when moving down.
        sources.RemoveAt(from); sources.Insert(to, s); TrySaveSources(); RebuildGroups();
    }

    /// <summary>
    /// Sizes are logical and scaled to device pixels, then capped at the work area minus 24, with a
    /// floor of 240 by 160. For example, width 370 at scale 1.5 gives 555; on a 500-pixel-wide work
    /// area the cap is max(240, 476) = 476.
    /// </summary>
    FlowLayoutPanel Popover(RectangleF anchor, int width = 370, int height = 440)
    {
        // Only one source popover exists at a time. The previous one is closed and disposed, and
        // code holding it can compare against sourcePopover to tell it has been replaced.
        if (sourcePopover != null) { sourcePopover.Close(); sourcePopover.Dispose(); }
        // Opacity 0 in test mode keeps the popover invisible while its controls still exist and
        // can be driven.
        sourcePopover = new DesktopDropDown { Opacity = test ? 0 : 1, Padding = Padding.Empty, Margin = Padding.Empty, AutoClose = true, Renderer = new DesktopMenuRenderer() };
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Size = new Size(Math.Min((int)(width * scale), Math.Max(240, WorkArea.Width - 24)), Math.Min((int)(height * scale), Math.Max(160, WorkArea.Height - 24))), Padding = new Padding((int)(10 * scale)), BackColor = Color.FromArgb(24, 32, 46), ForeColor = ink, Font = new Font(normal.FontFamily, 12 * scale, FontStyle.Regular, GraphicsUnit.Pixel) };
        // The font is created for this panel, so it is disposed together with the panel.
        p.Disposed += delegate { p.Font.Dispose(); };
        // The host's AutoSize is off and it copies the panel size once. Code that later resizes
        // the panel must also resize Items[0], as fit does.
        sourcePopover.Items.Add(new ToolStripControlHost(p) { AutoSize = false, Size = p.Size, Margin = Padding.Empty, Padding = Padding.Empty });
        sourcePopover.Show(this, new Point((int)(anchor.X * scale), (int)(anchor.Bottom * scale)));
        return p;
    }

    /// <summary>
    /// The label wraps at the panel's client width minus 40, so long captions grow downward instead
    /// of widening the panel.
    /// </summary>
    void Caption(FlowLayoutPanel p, string text) { var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(p.ClientSize.Width - 40, 0), Margin = new Padding(3, 6, 3, 4) }; p.Controls.Add(l); }

    /// <summary>
    /// Width follows the panel like Caption. Height is 26 logical units, or 70 when multiline,
    /// scaled to device pixels.
    /// </summary>
    TextBox Input(FlowLayoutPanel p, string value = "", bool password = false, bool multiline = false)
    { var t = new TextBox { Text = value, UseSystemPasswordChar = password, Multiline = multiline, Width = p.ClientSize.Width - 40, Height = (int)((multiline ? 70 : 26) * scale), BackColor = Color.FromArgb(36, 45, 61), ForeColor = ink, BorderStyle = BorderStyle.FixedSingle }; p.Controls.Add(t); return t; }

    Button ActionButton(FlowLayoutPanel p, string text, EventHandler action)
    { var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = cyan, BackColor = Color.FromArgb(34, 48, 65), Margin = new Padding(3, 6, 3, 4) }; b.Click += action; p.Controls.Add(b); return b; }

    /// <summary>
    /// Each group gets its own inner panel, so its radio buttons exclude only one another and not
    /// the buttons of other groups. The first option starts checked. Callers read the returned
    /// array by index, in label order.
    /// </summary>
    RadioButton[] ShareChoices(FlowLayoutPanel parent, string title, string[] labels)
    {
        Caption(parent, title);
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, AccessibleName = title };
        var buttons = new RadioButton[labels.Length];
        for (int i = 0; i < labels.Length; i++) { buttons[i] = new RadioButton { AutoSize = true, Text = labels[i], Checked = i == 0 }; panel.Controls.Add(buttons[i]); }
        parent.Controls.Add(panel); return buttons;
    }

    void EditGroup(Source s, RectangleF anchor)
    {
        var p = Popover(anchor);
        Caption(p, T("Nome do grupo", "Group name", "グループ名"));
        var name = Input(p, s.Name);
        ActionButton(p, T("Salvar", "Save", "保存"), delegate
        {
            // SafeLabel's result is what gets stored. An empty result saves nothing and keeps the
            // popover open.
            string value = SafeLabel(name.Text, ""); if (value.Length == 0) return;
            // The popover closes only after a successful save call, and then the groups are
            // redrawn with the new name.
            s.Name = value; TrySaveSources(); sourcePopover.Close(); RebuildGroups();
        });
    }

    void AddSourcePanel(RectangleF anchor)
    {
        var p = Popover(anchor, 344, 250);
        // The popup object keeps the controls and handles their events, so a result that arrives
        // after the popover closed can tell and touches nothing.
        var popup = new AddSourcePopup { owner = this, panel = p, popup = sourcePopover, anchor = anchor };
        // The control names let code find these controls by name. The padding is larger than
        // Popover's default.
        p.Name = "source-add-popover"; p.Padding = new Padding((int)(14 * scale));
        // The bold title font is created here, and the popup's TitleDisposed handler is attached
        // to the title's Disposed event.
        popup.title = SourceLabel(p, T("Adicionar fonte", "Add source", "接続先を追加"), null); popup.title.Name = "source-title"; popup.title.Font = new Font(p.Font, FontStyle.Bold); popup.title.Disposed += popup.TitleDisposed;
        SourceLabel(p, T("Cole o link + token compartilhados.", "Paste the shared link + token.", "共有リンクとトークンを貼り付けてください。"), muted);
        popup.text = SourceInput(p, "source-input", false, true);
        popup.tokenCaption = SourceLabel(p, T("Token separado", "Separate token", "トークンを個別に入力"), muted); popup.tokenCaption.Name = "source-token-caption";
        popup.token = SourceInput(p, "source-token", true);
        // The token row stays hidden until the popup's Detect decides the pasted text needs a
        // separate token.
        popup.tokenCaption.Visible = false; popup.token.Visible = false;
        popup.add = SourceButton(p, T("Testar e adicionar", "Test and add", "接続テスト・追加"), true); popup.add.Name = "source-submit";
        popup.transfer = SourceButton(p, T("Importar/exportar fontes cifradas", "Import/export encrypted sources", "暗号化した接続先の読み込み・書き出し")); popup.transfer.Name = "source-transfer";
        // The status line shows the stored-sources notice and is hidden while that notice is
        // empty.
        popup.status = SourceLabel(p, sourceStoreNotice, muted); popup.status.Name = "source-status"; popup.status.Visible = popup.status.Text.Length > 0;
        // fit and detect are bound before the events are wired, so the handlers can call them.
        popup.fit = popup.Fit; popup.detect = popup.Detect;
        popup.text.TextChanged += popup.TextChanged; popup.status.Resize += popup.Resized; popup.add.Click += popup.AddClick; popup.transfer.Click += popup.TransferClick;
        // The first fit sizes the popover for the rows that are visible at the start.
        popup.fit();
    }

    /// <summary>
    /// The earlier add-source popover, set aside: it closes on success and shows the token box for
    /// any link that is not a /v1/status link.
    /// </summary>
    void AddSourcePanelClosingOnSuccess(RectangleF anchor)
    {
        var p = Popover(anchor, 344, 250);
        // The anchor is kept so the transfer panel opens in the same place.
        var originalAnchor = anchor;
        // input keeps this popover. Later code compares it with sourcePopover to tell whether this
        // popover is still the open one.
        var input = sourcePopover; p.Name = "source-add-popover"; p.Padding = new Padding((int)(14 * scale));
        // The bold font belongs to the heading and is disposed together with it.
        var heading = SourceLabel(p, T("Adicionar fonte", "Add source", "接続先を追加"), null); heading.Name = "source-title"; heading.Font = new Font(p.Font, FontStyle.Bold); heading.Disposed += delegate { heading.Font.Dispose(); };
        SourceLabel(p, T("Cole o link + token compartilhados.", "Paste the shared link + token.", "共有リンクとトークンを貼り付けてください。"), muted);
        var source = SourceInput(p, "source-input", false, true);
        var tokenLabel = SourceLabel(p, T("Token separado", "Separate token", "トークンを個別に入力"), muted); tokenLabel.Name = "source-token-caption";
        var token = SourceInput(p, "source-token", true);
        tokenLabel.Visible = false; token.Visible = false;
        var add = SourceButton(p, T("Testar e adicionar", "Test and add", "接続テスト・追加"), true); add.Name = "source-submit";
        var transfer = SourceButton(p, T("Importar/exportar fontes cifradas", "Import/export encrypted sources", "暗号化した接続先の読み込み・書き出し")); transfer.Name = "source-transfer";
        var status = SourceLabel(p, sourceStoreNotice, muted); status.Name = "source-status"; status.Visible = status.Text.Length > 0;
        // completed blocks any further add after success. busy blocks a second click while a test
        // is being awaited.
        bool completed = false, busy = false;
        Action fit = null;
        // The base height is 320 logical pixels, growing by the token rows when they are shown; the
        // row heights are already in device pixels. The host item is resized too, because its
        // AutoSize is off.
        fit = delegate { int h = (int)(320 * scale); if (tokenLabel.Visible) h += tokenLabel.Height + token.Height + (int)(40 * scale); p.Size = new Size(p.Width, Math.Min(h, Math.Max(190, WorkArea.Height - 24))); if (input != null && input.Items.Count > 0) input.Items[0].Size = p.Size; };
        Action detect = null;
        // The token row appears only for text that normalises to a link not ending in /v1/status.
        // For example, a link ending in /v1/status hides the token row, while any other valid feed
        // link shows it. Text that does not normalise also hides it.
        detect = delegate { var link = TryNormalize(source.Text); bool show = link != null && !link.EndsWith("/v1/status"); tokenLabel.Visible = show; token.Visible = show; fit(); };
        source.TextChanged += delegate { detect(); };
        // Typing a token runs detect as well, so the layout is checked again.
        token.TextChanged += delegate { detect(); };
        // TransferPanel calls Popover, which closes this popover and opens the transfer panel in
        // the same place.
        transfer.Click += delegate { TransferPanel(originalAnchor); };
        // While the test runs, both buttons are disabled and the button text shows progress. On
        // failure the finally block restores them; on success they stay disabled.
        add.Click += async delegate
        {
            // The guard returns at once for clicks after success or during a test that is still
            // running.
            if (completed || busy) return; busy = true; add.Enabled = transfer.Enabled = false; add.Text = T("Testando linha segura…", "Testing through the secure line…", "安全な経路を確認しています…");
            // The popover closes only if it is still the current one. The lambda lets
            // AddSource check the same thing.
            try { await AddSource(source.Text, token.Text, "", () => sourcePopover == input); completed = true; if (sourcePopover == input) sourcePopover.Close(); }
            catch { status.Text = T("Endereço, token ou servidor inválido.", "Invalid address, token or server.", "アドレス、トークン、またはサーバーが無効です。"); }
            finally { busy = false; if (!completed) { add.Enabled = transfer.Enabled = true; add.Text = T("Testar e adicionar", "Test and add", "接続テスト・追加"); } fit?.Invoke(); }
        };
        // The first fit sizes the popover with the token row hidden.
        fit();
    }

    /// <summary>
    /// Replaces the source list with the imported entries, followed by any earlier sources they do
    /// not match. Any rule that is broken throws InvalidDataException before sources is touched.
    /// </summary>
    void ApplyImportedSources(object root)
    {
        // A file with more than 16 entries is refused before any entry is decoded.
        var entries = Arr(Get(root, "sources")); if (entries.Count > 16) throw new InvalidDataException();
        var imported = new List<Source>();
        // Two entries clash when they share an id or share both URL and token. A clash inside the
        // file refuses the whole file.
        foreach (object value in entries) { var source = DecodeSource(value); if (imported.Exists(item => item.Id == source.Id || (item.Url == source.Url && item.Token == source.Token))) throw new InvalidDataException(); imported.Add(source); }
        var previous = new List<Source>(sources);
        string oldFilter = sourceFilter;
        foreach (var source in imported)
        {
            // Live state is carried over only when id, URL and token all match, so an unchanged
            // source keeps its machines and last status instead of starting blank.
            var old = previous.Find(item => item.Id == source.Id && item.Url == source.Url && item.Token == source.Token);
            if (old != null) { source.Machines = old.Machines; source.Flow = old.Flow; source.Stamp = old.Stamp; source.Error = old.Error; }
        }
        var merged = new List<Source>(imported);
        // Imported sources come first. Earlier sources follow, except those matched by id or by
        // URL plus token. For example, 10 imported and 8 earlier with 3 matches gives 15, which is
        // accepted; with 1 match it gives 17, which throws.
        foreach (var old in previous) if (!imported.Exists(item => item.Id == old.Id || (item.Url == old.Url && item.Token == old.Token))) merged.Add(old);
        if (merged.Count > 16) throw new InvalidDataException();
        sources.Clear(); sources.AddRange(merged);
        // A filter that named a source no longer listed falls back to "all"; "all" and "home" are
        // always kept.
        if (sourceFilter != "all" && sourceFilter != "home" && !sources.Exists(item => item.Id == sourceFilter)) sourceFilter = "all";
        // If saving fails, the earlier list and filter are put back and the exception is passed
        // on. The caller shows it as an import failure.
        try { SaveSources(); } catch { sources.Clear(); sources.AddRange(previous); sourceFilter = oldFilter; throw; }
        // Machine lists moved onto new Source objects still point to the old owners, so every
        // machine is pointed back at the Source that now holds it.
        foreach (var source in sources) foreach (var m in source.Machines) m.Source = source;
        RebuildGroups();
    }

    /// <summary>
    /// Exports or imports the source list as a file encrypted with the typed password. Each button
    /// reports its outcome in the status label under the password box.
    /// </summary>
    void TransferPanel(RectangleF anchor)
    {
        var p = Popover(anchor);
        Caption(p, T("Senha de transporte (mínimo 12 caracteres)", "Transfer password (at least 12 characters)", "転送パスワード（12文字以上）"));
        var password = Input(p, "", true); var status = new Label { AutoSize = true }; p.Controls.Add(status);
        ActionButton(p, T("Exportar fontes", "Export sources", "接続先を書き出す"), delegate
        {
            // The plaintext JSON bytes are cleared in a finally block, whether or not the write
            // succeeded. A failure in the dialog, the serialisation or the write all show "Not
            // exported".
            try { using (var dialog = new SaveFileDialog { Filter = "IxvoMex (*.fenvebex)|*.fenvebex", FileName = "fontes.fenvebex" }) if (dialog.ShowDialog() == DialogResult.OK) { var bytes = Encoding.UTF8.GetBytes(Program.Json.Serialize(new { sources = SourceData() })); try { File.WriteAllBytes(dialog.FileName, FeedVault.Export(bytes, password.Text)); } finally { Array.Clear(bytes, 0, bytes.Length); } status.Text = T("Exportado", "Exported", "書き出しました"); } }
            catch { status.Text = T("Não exportado", "Not exported", "書き出せません"); }
        });
        ActionButton(p, T("Importar fontes", "Import sources", "接続先を読み込む"), delegate
        {
            try
            {
                using (var dialog = new OpenFileDialog { Filter = "IxvoMex (*.fenvebex)|*.fenvebex" }) if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Files over 2097152 bytes (2 MiB) are refused before being read into memory.
                    if (new FileInfo(dialog.FileName).Length > 2097152) throw new InvalidDataException();
                    // A wrong password or a damaged file makes Import throw, which ends in the
                    // "Invalid file or password" message.
                    var plain = FeedVault.Import(File.ReadAllBytes(dialog.FileName), password.Text);
                    object root;
                    // The decrypted bytes are cleared after parsing and applying, even when either
                    // step throws.
                    try { root = Program.Json.DeserializeObject(Encoding.UTF8.GetString(plain)); ApplyImportedSources(root); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                    // Reached only after ApplyImportedSources returned, so the list has been saved
                    // and rebuilt.
                    status.Text = T("Importado. Atualizando…", "Imported. Refreshing…", "読み込みました。更新中…");
                }
            }
            catch { status.Text = T("Arquivo ou senha inválidos", "Invalid file or password", "ファイルまたはパスワードが無効です"); }
        });
    }

    void SharePanel(RectangleF anchor)
    {
        // The panel is 520 logical units wide, wider than the default, so the share rows fit.
        var p = Popover(anchor, 520);
        // The share panel object carries the session and the form controls its handlers read.
        var share = new ReadSharePanel { owner = this, p = p, session = BeginReadShare(p), anchor = anchor };
        Caption(p, T("Compartilhamentos somente leitura", "Read-only shares", "読み取り専用の共有"));
        // Without a stored admin address and token, only the connection form and the technical
        // share block are shown, and the share form is left out.
        if (adminUrl.Length == 0 || adminToken.Length == 0)
        {
            Caption(p, T("Configurar gestão do feed", "Configure feed management", "フィード管理を設定"));
            var url = Input(p, "https://feed.example/machines/v1/shares"); var token = Input(p, "", true); var status = new Label { AutoSize = true }; p.Controls.Add(status);
            // ManagementApply returns the click handler, which reads the URL, token and status
            // controls passed to it here.
            ActionButton(p, T("Conectar", "Connect", "接続"), share.ManagementApply(url, token, status));
            AddTechnicalShare(p, share.session);
            return;
        }
        // The name box starts with a default name that the user can overwrite.
        Caption(p, T("Nome do compartilhamento", "Share name", "共有名")); share.name = Input(p, "IxvoMex");
        // Index 0 is basic and index 1 is detailed. The handlers read the checked state by index.
        share.level = ShareChoices(p, T("Nível de acesso", "Access level", "アクセスレベル"), new[] { T("Básico · máquinas e contagens", "Basic · machines and counts", "基本 · マシンと件数"), T("Detalhado · tarefas e contas de IA", "Detailed · tasks and AI accounts", "詳細 · タスクとAIアカウント") });
        // The options are in the order 7 days, 30 days, no expiry; the create handler relies on
        // that order.
        share.days = ShareChoices(p, T("Validade", "Expiry", "有効期限"), new[] { T("7 dias", "7 days", "7日"), T("30 dias", "30 days", "30日"), T("Sem validade", "No expiry", "無期限") });
        share.statusText = new Label { AutoSize = true, MaximumSize = new Size(p.Width - 40, 0) }; p.Controls.Add(share.statusText);
        ActionButton(p, T("Criar e copiar link + token", "Create and copy link + token", "作成・リンクとトークンをコピー"), share.CreateShare);
        // A refresh clears the old status first, so only this refresh's failure is shown.
        ActionButton(p, T("Atualizar links ativos", "Refresh active links", "有効なリンクを更新"), async delegate { share.statusText.Text = ""; try { await ShareList(p); } catch { share.statusText.Text = T("Não foi possível atualizar", "Could not refresh", "更新できません"); } });
        AddTechnicalShare(p, share.session);
        // The first list load is posted so it starts after the panel has been built and shown. Its
        // failure is ignored; the refresh button reports failures.
        BeginInvoke((Action)(async delegate { try { await ShareList(p); } catch { } }));
    }

    /// <summary>
    /// The older share popover, set aside: it creates shares for the "windows-widget" grantee with
    /// expires_in_days and copies the returned share_url.
    /// </summary>
    void SharePanelWithGrantee(RectangleF anchor)
    {
        var p = Popover(anchor, 520);
        var session = BeginReadShare(p);
        Caption(p, T("Compartilhamentos somente leitura", "Read-only shares", "読み取り専用の共有"));
        if (adminUrl.Length == 0 || adminToken.Length == 0)
        {
            Caption(p, T("Configurar gestão do feed", "Configure feed management", "フィード管理を設定"));
            var url = Input(p, "https://feed.example/machines/v1/shares"); var token = Input(p, "", true); var status = new Label { AutoSize = true }; p.Controls.Add(status);
            ActionButton(p, T("Conectar", "Connect", "接続"), async delegate
            {
                try
                {
                    // StoreAdmin keeps the token only after the shares index accepted it. Save
                    // then writes it to storage.
                    await StoreAdmin(AdminIndex(url.Text), token.Text); Save();
                    // On success the panel is rebuilt as SharePanel, now with the share form, at
                    // the same anchor clamped to non-negative coordinates.
                    SharePanel(new RectangleF(Math.Max(0, anchor.X), Math.Max(0, anchor.Y), 1, 1));
                }
                catch { status.Text = T("Não foi possível entrar com este token", "Could not sign in with this token", "このトークンでログインできません"); }
            });
            AddTechnicalShare(p, session);
            return;
        }
        Caption(p, T("Nome do compartilhamento", "Share name", "共有名")); var name = Input(p, "IxvoMex");
        var level = ShareChoices(p, T("Nível de acesso", "Access level", "アクセスレベル"), new[] { T("Básico · máquinas e contagens", "Basic · machines and counts", "基本 · マシンと件数"), T("Detalhado · tarefas e contas de IA", "Detailed · tasks and AI accounts", "詳細 · タスクとAIアカウント") });
        var days = ShareChoices(p, T("Validade", "Expiry", "有効期限"), new[] { T("7 dias", "7 days", "7日"), T("30 dias", "30 days", "30日"), T("Sem validade", "No expiry", "無期限") });
        var statusText = new Label { AutoSize = true, MaximumSize = new Size(p.Width - 40, 0) }; p.Controls.Add(statusText);
        ActionButton(p, T("Criar e copiar link + token", "Create and copy link + token", "作成・リンクとトークンをコピー"), async delegate
        {
            statusText.Text = "";
            try
            {
                // choice ends as the last checked index. It maps 0 to 7, 1 to 30 and 2 to 0, so
                // "No expiry" sends expires_in_days 0. With nothing checked, null is sent.
                int choice = -1; for (int i = 0; i < days.Length; i++) if (days[i].Checked) choice = i; int? pickedDays = choice < 0 ? (int?)null : new[] { 7, 30, 0 }[choice];
                Dictionary<string, object> response;
                // The request is disposed as soon as the response has been read, which aborts it.
                using (var request = new HttpReq("POST", adminUrl, adminToken, new
                {
                    name = name.Text,
                    level = level[1].Checked ? "detailed" : "basic",
                    expires_in_days = pickedDays,
                    grantee = "windows-widget"
                })) response = await GetResponse(request, 15000);
                // The pairing text is the share URL with the token added after "#token=". This is
                // the single string copied for the user.
                string pairing = G(response, "share_url") + "#token=" + G(response, "token");
                // In test mode the pairing is copied directly and the result is written to the
                // status. Otherwise a confirmation shows it, and its Copy action throws when the
                // clipboard refuses.
                if (test)
                    statusText.Text = TryCopy(pairing)
                        ? T("Token exibido uma única vez; link + token copiados.", "Token shown only once; link + token copied.", "トークンは一度のみ表示。リンクとトークンをコピーしました。")
                        : T("Token exibido uma única vez; copie agora.", "Token shown only once; copy it now.", "トークンは一度のみ表示。今すぐコピーしてください。");
                else SourceConfirmation(new RectangleF(anchor.X, anchor.Y, 180, 44), T("Link e token criados", "Link and token created", "リンクとトークンを作成しました"), T("Token exibido uma única vez:", "Token shown only once:", "トークンは一度のみ表示："), T("Copiar", "Copy", "コピー"), () => { if (!TryCopy(pairing)) throw new InvalidOperationException(); return Task.FromResult(0); });
                // The confirmation replaces and disposes this popover, so the list is refreshed
                // only while the panel still exists.
                if (!p.IsDisposed) await ShareList(p);
            }
            catch (Exception ex) { statusText.Text = test ? T("Não foi possível criar", "Could not create", "作成できません") + " " + ex.Message : T("Não foi possível criar", "Could not create", "作成できません"); }
        });
        // Same refresh behaviour as in SharePanel: the status is cleared, then any failure is
        // written to it.
        ActionButton(p, T("Atualizar links ativos", "Refresh active links", "有効なリンクを更新"), async delegate { statusText.Text = ""; try { await ShareList(p); } catch { statusText.Text = T("Não foi possível atualizar", "Could not refresh", "更新できません"); } });
        AddTechnicalShare(p, session);
        // Posted first load. Its errors are ignored, as in SharePanel.
        BeginInvoke((Action)(async delegate { try { await ShareList(p); } catch { } }));
    }

    /// <summary>
    /// Once the list has arrived, every control tagged "share-row" is removed, so a refresh replaces
    /// the listed rows instead of appending to them and the form above the list stays. Removing and
    /// adding run without an await between them, so overlapping refreshes cannot double the rows.
    /// </summary>
    async Task ShareList(FlowLayoutPanel p)
    {
        // Up to 100 shares are requested, but only the first 8 are listed. The request is awaited
        // before any row is touched.
        var list = await GetObject(adminUrl + "?limit=100", 15000);
        // The loop walks backward because disposing a control removes it from Controls and shifts
        // every later index.
        for (int i = p.Controls.Count - 1; i >= 0; i--) if (p.Controls[i].Tag as string == "share-row") p.Controls[i].Dispose();
        var shares = Arr(Get(list, "shares")); int count = 0;
        foreach (object raw in shares)
        {
            // count reaches 8 only on the ninth share, so shares 0 to 7 are listed and the loop
            // stops there.
            if (count++ == 8) break;
            // Any last_seen_at that parses counts as "used recently", whatever its age. A missing
            // or unparsable value reads "never used".
            string id = G(raw, "id"), level = G(raw, "level") == "detailed" ? T("Detalhado", "Detailed", "詳細") : T("Básico", "Basic", "基本"), used = ParseFlex(Get(raw, "last_seen_at")) == null ? T("nunca usado", "never used", "未使用") : T("usado recentemente", "used recently", "最近使用");
            p.Controls.Add(new Label { Text = G(raw, "name") + "\n" + level + " · " + used + " · " + T("criado ", "created ", "作成 ") + RelTime(ParseDate(Get(raw, "created_at"))), AutoSize = true, Margin = new Padding(3, 6, 3, 8), Tag = "share-row" });
            // The button row is at least 30 device pixels high, and higher when scale is above 1.
            int rowHeight = Math.Max(30, (int)(30 * scale));
            // Both the text label and this row carry the "share-row" tag, so the next refresh
            // removes them.
            var row = new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=Padding.Empty,Height=rowHeight,Tag="share-row"};
            var revoke = new Button { Text = T("Revogar", "Revoke", "取り消す"), AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = cyan, BackColor = Color.FromArgb(34, 48, 65), Margin = new Padding(3,0,4,3) }; row.Controls.Add(revoke);
            var renew = new Button { Text = T("+30 dias", "+30 days", "+30日"), AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = cyan, BackColor = Color.FromArgb(34, 48, 65), Margin = new Padding(3,0,4,3) }; row.Controls.Add(renew);
            var renameButton = new Button { Text = T("Renomear", "Rename", "名前を変更"), AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = cyan, BackColor = Color.FromArgb(34, 48, 65), Margin = new Padding(3,0,4,3) }; row.Controls.Add(renameButton); p.Controls.Add(row);
            // Rename swaps the row for a name box and a Save button in place, which post the typed
            // name. Like revoke and renew, a failed rename is ignored.
            renameButton.Click += delegate { string currentName = G(raw, "name");
                // The row's index is read before the row is disposed. The name box and Save button
                // are appended and then moved to that index and the one after it, where the row
                // was. A successful save reloads the list, and the reload removes both because
                // they are tagged.
                int index = p.Controls.IndexOf(row); row.Dispose(); var field = Input(p, currentName); field.Tag = "share-row"; p.Controls.Add(field); var save = SourceButton(p, T("Salvar", "Save", "保存")); save.Tag = "share-row"; save.Height = rowHeight; p.Controls.Add(save); save.Click += async delegate { try { using (var req = new HttpReq("POST", adminUrl + "/" + id + "/rename", adminToken, new { name = field.Text })) await Check(req, 15000); await ShareList(p); } catch { } }; p.Controls.SetChildIndex(field, index); p.Controls.SetChildIndex(save, index + 1); };
            // Revoke posts an empty JSON object. On success the list is reloaded; any failure
            // leaves the list as it is.
            revoke.Click += async delegate { try { using (var req = new HttpReq("POST", adminUrl + "/" + id + "/revoke", adminToken, new { })) await Check(req, 15000); await ShareList(p); } catch { } };
            // Renew asks for 30 days each time; the current expiry is not read.
            renew.Click += async delegate { try { using (var req = new HttpReq("POST", adminUrl + "/" + id + "/renew", adminToken, new { expires_in_days = 30 })) await Check(req, 15000); await ShareList(p); } catch { } };
        }
        // When more than 8 shares came back, a tagged footer gives the total. For example, 12
        // shares shows "Showing 8 of 12".
        if (shares.Count > 8) p.Controls.Add(new Label { Text = T("Mostrando 8 de ", "Showing 8 of ", "8件を表示「全") + shares.Count + T(". Gerencie os demais no feed.", ". Manage the rest in the feed.", "件。残りはフィードで管理してください。"), AutoSize = true, Tag = "share-row" });
    }

    /// <summary>
    /// A share-management request (ShareList's rename, revoke and renew, SharePanelWithGrantee's
    /// create): built here, sent by GetResponse or Check.
    /// Disposing aborts it, which releases a connection whose answer was never read.
    /// </summary>
    sealed class HttpReq : IDisposable
    {
        /// <summary>
        /// Body is null for requests without JSON, such as GetObject's GET.
        /// </summary>
        internal readonly HttpWebRequest Request; internal readonly byte[] Body;
        internal HttpReq(string method, string url, string bearer, object jsonBody)
        {
            // The bearer is passed through FeedClient.Token before FeedClient.Create builds the
            // web request.
            Request = FeedClient.Create(new Uri(url), FeedClient.Token(bearer), method, "");
            Body = jsonBody == null ? null : Encoding.UTF8.GetBytes(Program.Json.Serialize(jsonBody));
        }
        public void Dispose() => Request.Abort();
    }

    /// <summary>
    /// A reply that is not a JSON object, for example an array, throws
    /// InvalidDataException("json"), which SourceError turns into "Response is not JSON".
    /// </summary>
    async Task<Dictionary<string, object>> GetResponse(HttpReq r, int ms) => Program.Json.DeserializeObject(await FeedClient.Send(r.Request, r.Body, ms)) as Dictionary<string, object> ?? throw new InvalidDataException("json");

    // Any 2xx passes; anything else throws.
    Task Check(HttpReq r, int ms) => FeedClient.Send(r.Request, r.Body, ms);

    // A GET with the admin token; the URL may carry a query.
    async Task<object> GetObject(string url, int ms) { using (var r = new HttpReq("GET", url, adminToken, null)) return Program.Json.DeserializeObject(await FeedClient.Send(r.Request, null, ms)); }

    /// <summary>
    /// Shorthand used by the share code: the value under key, passed through S.
    /// </summary>
    string G(object o, string key) => S(Get(o, key));

    /// <summary>
    /// Share dates come as epoch seconds or as ISO 8601 text, and anything else gives null. The
    /// result is UTC.
    /// </summary>
    DateTime? ParseFlex(object o)
    {
        // Zone-less text is taken as UTC and zoned text is converted to UTC. Text that cannot be
        // parsed gives null and is never tried as a number.
        if (o is string text) return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed) ? parsed : (DateTime?)null;
        double seconds = N(o, 0);
        // Null, booleans, zero or negative seconds and anything above 4102444800 give null. Other
        // numbers become a UTC time through UnixUtc.
        return o == null || o is bool || seconds <= 0 || seconds > 4102444800d ? (DateTime?)null : UnixUtc(seconds);
    }

    // An unknown date becomes DateTime.MinValue, which RelTime shows as "—".
    DateTime ParseDate(object o) => ParseFlex(o) ?? DateTime.MinValue;

    /// <summary>
    /// Each unit is truncated. For example, 90 minutes gives TotalHours 1.5 and reads "1 h ago",
    /// and 59 seconds reads "just now".
    /// </summary>
    string RelTime(DateTime t)
    {
        if (t == DateTime.MinValue) return "—";
        TimeSpan age = DateTime.UtcNow - t;
        if (age.TotalMinutes < 1) return T("agora", "just now", "たった今");
        if (age.TotalHours < 1) return T("há " + (int)age.TotalMinutes + " min", (int)age.TotalMinutes + " min ago", (int)age.TotalMinutes + "分前");
        if (age.TotalDays < 1) return T("há " + (int)age.TotalHours + " h", (int)age.TotalHours + " h ago", (int)age.TotalHours + "時間前");
        return T("há " + (int)age.TotalDays + " d", (int)age.TotalDays + " d ago", (int)age.TotalDays + "日前");
    }

    /// <summary>
    /// The admin address is the shares index; anything that does not normalise to one is refused.
    /// </summary>
    string AdminIndex(string url)
    {
        // FeedClient.Endpoint normalises the trimmed text, and the test flag is passed to it.
        string index = FeedClient.Endpoint(url.Trim(), test).AbsoluteUri;
        // The ordinal suffix check fails with code "url", which SourceError turns into the
        // https/query message.
        if (!index.EndsWith("/machines/v1/shares", StringComparison.Ordinal)) throw new InvalidDataException("url");
        return index;
    }

    // The token is kept only after the shares index answered it.
    async Task StoreAdmin(string url, string token) { string normalized = FeedClient.Token(token); await FeedClient.Request(url, normalized, "GET", null, test, ""); adminUrl = url; adminToken = normalized; }

    /// <summary>
    /// Alias used by the management sign-in; it writes the sources and share settings through
    /// SaveSources.
    /// </summary>
    void Save() => SaveSources();

    // The normalised feed link in the text, or null when it holds anything else.
    string TryNormalize(string text) { try { return FeedClient.Endpoint((text ?? "").Trim(), test).AbsoluteUri; } catch (InvalidDataException) { return null; } }

    /// <summary>
    /// The clipboard can be held by another process. Any failure returns false so the caller can
    /// tell the user to copy by hand.
    /// </summary>
    bool TryCopy(string text) { try { Clipboard.SetText(text); return true; } catch { return false; } }

    /// <summary>
    /// Maps the account states a feed may send, trimmed and in any letter case, to one canonical
    /// state. For example, " Limited " becomes "estourada", and null or unknown text becomes
    /// "desconhecido".
    /// </summary>
    static string NormalizeAccountState(string value)
    {
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "exhausted": case "limited": case "limitado": case "estourada": return "estourada";
            case "near_limit": case "perto_limite": return "perto_limite";
            case "credits": case "creditos": return "creditos";
            case "active": case "ok": return "ok";
            case "stale": case "desatualizado": return "desatualizado";
            default: return "desconhecido";
        }
    }

    /// <summary>
    /// Draws the form once per source, with the filter set to that source, into a PNG named
    /// widget-source-&lt;id&gt;.png in the given directory. Compact mode writes nothing.
    /// </summary>
    void CaptureSourceViews(string directory)
    {
        if (compact) return;
        // The view state is saved here and put back in the finally block, even when drawing or
        // writing a file throws.
        string oldFilter = sourceFilter, oldSelected = selected, oldView = houseView;
        int oldNav = navScroll, oldHouse = houseScroll; bool oldSettings = settingsOpen;
        try
        {
            // Every capture uses the summary view with settings closed and scrolling at the top,
            // so the images match one another.
            settingsOpen = false; houseView = "summary"; houseScroll = 0;
            foreach (var s in sources)
            {
                // The rebuild is needed so the form draws only this source's groups before
                // DrawToBitmap runs.
                sourceFilter = s.Id; navScroll = 0; RebuildGroups();
                using (var bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    // The source id becomes part of the file name as it is.
                    bitmap.Save(Path.Combine(directory, "widget-source-" + s.Id + ".png"), ImageFormat.Png);
                }
            }
        }
        finally
        {
            sourceFilter = oldFilter; selected = oldSelected; houseView = oldView; settingsOpen = oldSettings; houseScroll = oldHouse;
            // navScroll is set after RebuildGroups, and InvalidateTelemetry is called last.
            RebuildGroups(); navScroll = oldNav; InvalidateTelemetry();
        }
    }

    string SourceError(Exception failure)
    {
        // The code comes from an InvalidDataException message. Other exceptions start with an
        // empty code, which ends in the generic connection message.
        string code = failure is InvalidDataException ? failure.Message : "";
        var response = (failure as WebException)?.Response as HttpWebResponse;
        // An HTTP error response replaces the code with "http:<status>" and is disposed once its
        // status has been read.
        if (response != null) { code = "http:" + (int)response.StatusCode; response.Dispose(); }
        if (code == "token") return T("Token em formato inválido. Cole o token ou Authorization: Bearer seguido do token.", "Invalid token format. Paste the token or Authorization: Bearer followed by the token.", "トークンの形式が無効です。トークン、または Authorization: Bearer とトークンを貼り付けてください。");
        if (code == "url") return T("URL precisa ser https sem ?query, usuário ou senha.", "URL must use https without ?query, username or password.", "URL は https を使用し、?query・ユーザー名・パスワードを含めないでください。");
        if (code == "duplicate") return T("Esta fonte já foi adicionada.", "This source has already been added.", "この接続先は追加済みです。");
        if (code == "limit") return T("Limite de 16 fontes atingido. Remova uma fonte antes de adicionar outra.", "The 16-source limit has been reached. Remove a source before adding another.", "接続先は最大16件です。追加する前に1件削除してください。");
        // The vault message also covers encryption and access-denied failures, whatever their
        // code.
        if (code == "vault" || failure is CryptographicException || failure is UnauthorizedAccessException) return T("Cofre do Windows indisponível. Não foi possível salvar a fonte.", "Windows vault unavailable. The source could not be saved.", "Windows の保管庫を利用できません。接続先を保存できませんでした。");
        if (code == "json") return T("Resposta não é JSON.", "Response is not JSON.", "応答は JSON ではありません。");
        if (code == "size") return T("Resposta excede o limite de 1 MB.", "Response exceeds the 1 MB limit.", "応答は1 MBの上限を超えています。");
        // Only statuses from 100 to 599 get an HTTP message. For example, 404 reads "Server
        // returned HTTP 404. Address not found.", 418 reads "Server returned HTTP 418.", and 503
        // adds the server-error hint.
        if (code.StartsWith("http:", StringComparison.Ordinal) && int.TryParse(code.Substring(5), out int status) && status >= 100 && status <= 599)
        {
            string prefix = T("Servidor respondeu HTTP ", "Server returned HTTP ", "サーバーの応答：HTTP ");
            string detail;
            if (status == 404) detail = T(". Endereço não encontrado.", ". Address not found.", "。アドレスが見つかりません。");
            else if (status == 403) detail = T(". Acesso negado pelo servidor.", ". Access denied by the server.", "。サーバーがアクセスを拒否しました。");
            else if (status == 401) detail = T(". Token inválido ou expirado.", ". Invalid or expired token.", "。トークンが無効または期限切れです。");
            else if (status < 500) detail = ".";
            else detail = T(". Falha no servidor; tente novamente.", ". Server error; try again.", "。サーバーエラーです。再試行してください。");
            return prefix + status + detail;
        }
        if (code.StartsWith("format:", StringComparison.Ordinal))
        {
            string field = code.Substring(7);
            // A field name outside the known list is shown as "version/schema", so only the listed
            // names can reach the message.
            if (Array.IndexOf(new[] { "version/schema", "level", "generated_at/at", "machines", "machines (max 100)", "machines.id", "machines.label", "source_at" }, field) < 0) field = "version/schema";
            return T("Formato do feed não reconhecido — confira o campo ", "Feed format not recognized — check field ", "フィード形式を認識できません。確認する項目：") + field + ".";
        }
        // Anything not matched above, including network errors with no response, gets the
        // connection message.
        return T("Não foi possível conectar ao servidor. Confira a conexão e tente novamente.", "Could not connect to the server. Check the connection and try again.", "サーバーに接続できません。接続を確認して再試行してください。");
    }

    /// <summary>
    /// The checks run in a fixed order: the vault error first, then a duplicate (same URL and
    /// token), then the 16-source limit. Each throws the code that SourceError translates.
    /// </summary>
    void CheckNewSource(string url, string token)
    {
        if (sourceStoreError) throw new InvalidDataException("vault");
        if (sources.Exists(x => x.Url == url && x.Token == token)) throw new InvalidDataException("duplicate");
        if (sources.Count >= 16) throw new InvalidDataException("limit");
    }
}
