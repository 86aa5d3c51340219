/*
 * Shows a modal grid of keyboard commands, grouped under headers, where each row edits a draft
 * held by a ShortcutsEditor. Every row event calls one editor method and then Refresh, which
 * repaints all rows from the editor's current state. The search box never rebuilds rows: it asks
 * the editor for filtered rows and only toggles the visibility of views built once at startup.
 * Closing with OK compares the editor's map with the stored overrides and writes only when they
 * differ. A separate settings group shows a count of overrides and refreshes it whenever the
 * stored shortcuts change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// The keyboard-shortcuts sheet, shown modally. Every key box, reset and Restore All Defaults
/// just edits the draft; nothing is written until OK, which writes the overrides. How a row is
/// used lives in ShortcutsEditor (the logic); this is the grid, which fills, refreshes and saves.
internal sealed class ShortcutsForm : SheetForm {
    // Colour of a warning note. Command rows are 30 px tall at 96 dpi.
    static Color Orange => Chrome.Hex(Theme.BuiltInHot[1].Item2);
    const int RowHeight = 30;

    readonly ShortcutsEditor _editor;
    readonly TextBox _search;
    readonly FlowLayoutPanel _list;
    readonly Label _count;
    readonly ToolTip _tips;
    /// <summary>
    /// Row views keyed by command id with ordinal comparison; Refresh and ApplyFilter find a row's
    /// view here.
    /// </summary>
    readonly Dictionary<string, RowView> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Header text is upper-cased for display, so the original group name is kept here for
    /// ApplyFilter to match against.
    /// </summary>
    readonly List<(Label Header, string Name)> _headers = [];

    ShortcutsForm(ShortcutsEditor editor) {
        _editor = editor;
        Text = "Keyboard Shortcuts";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9);
        // Sizes are given in 96-dpi logical units and scaled to the current device.
        ClientSize = new Size(LogicalToDeviceUnits(780), LogicalToDeviceUnits(640));
        MinimumSize = new Size(LogicalToDeviceUnits(560), LogicalToDeviceUnits(420));

        var heading = new Label {
            Text = "Keyboard Shortcuts", AutoSize = true, Font = new Font("Segoe UI Semibold", 13),
            Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, LogicalToDeviceUnits(4))
        };
        var hint = new Label {
            Text = "Click a key, then type the new shortcut. Esc cancels; Delete leaves the command" +
                   " without one. A key another command has waits for Reassign. Windows keeps Alt+F4," +
                   " Alt+Tab, Ctrl+Esc and its other system keys; Ctrl+Tab and Ctrl+Shift+Tab cycle the" +
                   " panes; Ctrl+Q, Ctrl+W and Ctrl+, are fixed. Nothing changes until OK.",
            AutoSize = false, Dock = DockStyle.Top, Height = LogicalToDeviceUnits(52), ForeColor = Chrome.TextMuted
        };
        _search = new TextBox { PlaceholderText = "Search commands or keys", Dock = DockStyle.Top };
        _list = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BorderStyle = BorderStyle.FixedSingle
        };
        _count = new Label {
            AutoSize = true, ForeColor = Chrome.TextMuted, Anchor = AnchorStyles.Left,
            Margin = Units.Pad(12, 8, 3, 3)
        };
        _tips = new ThemedToolTip();

        var header = new Panel { Dock = DockStyle.Top, AutoSize = true,
                                 Padding = new Padding(0, 0, 0, LogicalToDeviceUnits(8)) };
        _search.Margin = new Padding(0);
        // Top-docked controls are laid out in reverse order of adding, so the heading added last
        // sits on top and the search box sits just above the list.
        header.Controls.Add(_search);
        header.Controls.Add(hint);
        header.Controls.Add(heading);
        var restore = new Button { Text = "Restore All Defaults", AutoSize = true, Anchor = AnchorStyles.Left };
        _tips.SetToolTip(restore, "Every command back to its default keys (applies on OK)");
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, Anchor = AnchorStyles.Right };
        // Four cells: restore on the left, the count in the 100% column taking the spare width,
        // which pushes Cancel and OK to the right edge.
        var buttons = new TableLayoutPanel {
            Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4, RowCount = 1,
            Padding = new Padding(0, LogicalToDeviceUnits(10), 0, 0)
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.Controls.Add(restore, 0, 0);
        buttons.Controls.Add(_count, 1, 0);
        buttons.Controls.Add(cancel, 2, 0);
        buttons.Controls.Add(ok, 3, 0);

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(LogicalToDeviceUnits(14)) };
        // The fill-docked list is added first so it is docked last and takes only the room the
        // header and buttons leave.
        panel.Controls.Add(_list);
        panel.Controls.Add(header);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;

        // Views must exist before the Refresh below, because Refresh skips any row without a view
        // in _rows.
        BuildRows();
        _search.TextChanged += (_, _) => ApplyFilter();
        _list.SizeChanged += (_, _) => SizeChildren();
        // RestoreAll changes only the draft; the overrides are written only on OK.
        restore.Click += (_, _) => { _editor.RestoreAll(); Refresh(); };

        // Save on OK only.
        FormClosing += (_, e) => {
            // Cancelling the close keeps the sheet open when SaveKeys reports failure; Cancel
            // closes without any write.
            if (DialogResult == DialogResult.OK && !SaveKeys()) e.Cancel = true;
        };
        // The tooltip is not in Controls, so it is not disposed with the form and needs this
        // handler.
        Disposed += (_, _) => _tips.Dispose();
        Shown += (_, _) => _search.Focus();

        Refresh();
    }

    void BuildRows() {
        _list.SuspendLayout();
        // Rows are built once from the unfiltered list; later searches only hide or show these
        // views.
        foreach (ShortcutRowGroup group in _editor.Rows("")) {
            var header = new Label {
                Text = group.Name.ToUpperInvariant(), AutoSize = false,
                Height = LogicalToDeviceUnits(RowHeight), TextAlign = ContentAlignment.BottomLeft,
                ForeColor = Chrome.TextMuted, Font = new Font("Segoe UI Semibold", 8.5f),
                Margin = new Padding(0), Padding = new Padding(6, 0, 0, 3)
            };
            _headers.Add((header, group.Name));
            _list.Controls.Add(header);
            foreach (ShortcutRow row in group.Rows) {
                string id = row.Command.Id;
                // The row height is scaled here and passed in device pixels.
                var view = new RowView(id, LogicalToDeviceUnits(RowHeight));
                view.Title.Text = row.Command.RowTitle;
                view.Title.AccessibleName = row.Command.RowTitle;
                view.Key.AccessibleName = row.Command.DisplayTitle + " shortcut";
                _tips.SetToolTip(view.Title, row.Command.IsTool
                    ? "Tool ▸ " + row.Command.DisplayTitle : row.Command.Menu + " ▸ " + row.Command.Title);
                _tips.SetToolTip(view.Reset, "Restore the default (" + (row.Command.DefaultKey?.Display ?? "none") + ")");
                view.Reset.AccessibleName = "Restore the default for " + row.Command.DisplayTitle + ", "
                    + (row.Command.DefaultKey?.Spoken ?? "none");
                // Each handler captures this row's id, so events from one key box edit only its
                // own command.
                view.Key.Recorded += spec => Record(id, spec);
                view.Key.Cleared += () => { _editor.Clear(id); Refresh(); };
                view.Key.Cancelled += () => { _editor.DropPending(id); Refresh(); };
                view.Reset.Click += (_, _) => { _editor.Reset(id); Refresh(); };
                view.Reassign.Click += (_, _) => { _editor.Reassign(id); Refresh(); };
                _rows[id] = view;
                _list.Controls.Add(view);
            }
        }
        _list.ResumeLayout();
        SizeChildren();
    }

    /// Row width = the list's client width (height is fixed at RowHeight).
    void SizeChildren() {
        // Leaves room for a vertical scrollbar so rows never force horizontal scrolling; e.g.
        // client width 700 with a 17 px bar gives 683, and the floor of 100 holds for tiny
        // windows.
        int width = Math.Max(100, _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
        _list.SuspendLayout();
        // Headers are children too, so they get the same width.
        foreach (Control child in _list.Controls) child.Width = width;
        _list.ResumeLayout(true);
    }

    void Record(string id, KeySpec spec) {
        EditResult result = _editor.Record(id, spec);
        // A refused or fixed key beeps; a key another command owns moves focus to Reassign.
        if (result == EditResult.Refused || result == EditResult.Fixed) System.Media.SystemSounds.Beep.Play();
        Refresh();
        // Refresh has just made Reassign visible for a Waiting row; focusing it before that would
        // fail on a hidden button.
        if (result == EditResult.Waiting && _rows.TryGetValue(id, out RowView view))
            view.Reassign.Focus();
    }

    /// Repaint every box from the editor's rows.
    public new void Refresh() {
        foreach (ShortcutRowGroup group in _editor.Rows("")) {
            foreach (ShortcutRow row in group.Rows) {
                if (!_rows.TryGetValue(row.Command.Id, out RowView view)) continue;
                // The box is marked changed when it differs from the default or has a pending key,
                // and warned when the note warns or a key is pending.
                view.Key.Apply(row.KeyText, row.Changed || row.Pending != null,
                    row.Note?.Warning == true || row.Pending != null, row.Fixed);
                view.Key.AccessibleDescription = row.Key?.Spoken ?? "none";
                view.Note.Text = row.Note?.Text ?? "";
                view.Note.ForeColor = row.Note?.Warning == true ? Orange : Chrome.TextMuted;
                view.Reassign.Visible = row.Pending != null;
                if (row.Pending != null)
                    _tips.SetToolTip(view.Reassign, "Take the key from "
                        + (_editor.Catalog.Command(row.Pending.OtherId)?.DisplayTitle ?? "the other command"));
                // Reset is offered only on non-fixed rows that differ from the default or hold a
                // pending key.
                view.Reset.Visible = !row.Fixed && (row.Changed || row.Pending != null);
                // OnLayout computes the note's width from which buttons are visible, so it must
                // run again after their visibility changes.
                view.PerformLayout();   // note/key geometry tracks the visibility above
            }
        }
        _count.Text = _editor.Summary();
        base.Refresh();
    }

    void ApplyFilter() {
        var visible = _editor.Rows(_search.Text)
            .SelectMany(g => g.Rows).Select(r => r.Command.Id).ToHashSet(StringComparer.Ordinal);
        // A header stays visible only when its group still has matching rows in the filtered
        // result.
        var groups = _editor.Rows(_search.Text).Select(g => g.Name).ToHashSet(StringComparer.Ordinal);
        _list.SuspendLayout();
        foreach ((string id, RowView view) in _rows) view.Visible = visible.Contains(id);
        foreach ((Label header, string name) in _headers) header.Visible = groups.Contains(name);
        _list.ResumeLayout(true);
        // Jumps back to the top so matches are not left scrolled out of view.
        _list.AutoScrollPosition = Point.Empty;
    }

    /// Save on OK only. True when the save went through.
    bool SaveKeys() {
        IReadOnlyDictionary<string, string> now = AppSettings.ShortcutOverrides;
        IReadOnlyDictionary<string, string> next = _editor.Map;
        // Equal counts plus every new entry matching the stored value means the maps are the same;
        // e.g. stored {a:x} and draft {a:x} skip the write, while draft {a:y} writes.
        if (next.Count == now.Count && next.All(kv => now.TryGetValue(kv.Key, out string? v) && v == kv.Value))
            return true;          // nothing changed to write
        AppSettings.SetShortcuts(next);
        return true;
    }

    /// Open the sheet modally, over the owner when one is given; the open main frame, if any,
    /// supplies its sheet info to the editor.
    public static void ShowSheet(IWin32Window? owner) {
        // The most recent undisposed main window, if any, supplies the sheet info; with none, both
        // values stay null for the editor.
        MainForm? frame = Application.OpenForms.OfType<MainForm>().LastOrDefault(f => !f.IsDisposed);
        (IReadOnlyList<string>? ids, Func<KeySpec, string>? count) =
            frame?.ShortcutSheetInfo() ?? (null, null);
        // ShowDialog does not dispose the form, so the using statement disposes it once the dialog
        // returns.
        using var form = new ShortcutsForm(new ShortcutsEditor(
            KeyCatalog.Shared, AppSettings.ShortcutOverrides, ids, count));
        if (owner != null) form.ShowDialog(owner);
        else form.ShowDialog();
    }

    // ---- one command's line of the grid -----------------------------------------------------

    /// Fixed-height line: title, key box and note, with Reassign and reset at the right edge;
    /// a hidden button takes no room and the note widens into it.
    sealed class RowView : Panel {
        public readonly Label Title;
        public readonly KeyBox Key;
        public readonly Label Note;
        public readonly Button Reassign;
        public readonly Button Reset;
        public readonly string Id;
        /// <summary>
        /// scale is the row's height in device pixels.
        /// </summary>
        public RowView(string id, int scale) {
            Title = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight };
            Key = new KeyBox();
            Note = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            Reassign = new Button { Text = "Reassign", Visible = false, FlatStyle = FlatStyle.System };
            Reset = new Button { Text = "↺", Visible = false, FlatStyle = FlatStyle.System };
            Id = id;
            Height = scale;
            Margin = new Padding(0);
            Controls.AddRange([Title, Key, Note, Reassign, Reset]);
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Example at w=700, h=30: title 301 wide, key box 140 wide at 311, note starting at
            // 459.
            int w = ClientSize.Width, h = ClientSize.Height, pad = 6;
            int titleW = Math.Max(120, (int)(w * 0.43));
            int keyLeft = titleW + 10, keyW = Math.Max(120, (int)(w * 0.20));
            // A visible reset button is square at the row's height, e.g. 30 wide when h=30.
            int resetW = Reset.Visible ? h : 0;       // hidden = takes no room
            int reassignW = Reassign.Visible ? Math.Max(70, TextRenderer.MeasureText("Reassign", Font).Width + 18) : 0;
            Title.SetBounds(0, 0, titleW, h);
            Key.SetBounds(keyLeft, 3, keyW, h - 6);
            int noteLeft = keyLeft + keyW + 8;
            Reset.SetBounds(w - resetW - pad, 2, resetW, h - 4);
            // Reassign sits left of reset with a 4 px gap only when reset takes room; with reset
            // 30 wide and Reassign 80 wide, Reassign starts at 700-30-6-80-4=580.
            Reassign.SetBounds(w - resetW - pad - reassignW - (resetW > 0 ? 4 : 0), 2, reassignW, h - 4);
            // The note stops 6 px before the leftmost visible button: 580-6=574 in the example, or
            // 688 when both buttons are hidden.
            int noteRight = Math.Min(Reassign.Visible ? Reassign.Left : w - pad,
                                     Reset.Visible ? Reset.Left : w - pad) - 6;
            // Clamped to zero so a very narrow row never gets a negative width.
            Note.SetBounds(noteLeft, 0, Math.Max(0, noteRight - noteLeft), h);
        }
    }
}

/// The Shortcuts group of the in-app settings dialog: one summary line plus the button that
/// edits the map.
internal static class ShortcutsSettingsRows {
    /// <summary>
    /// Adds a caption and a holder panel as the grid's next two cells.
    /// </summary>
    public static void Add(TableLayoutPanel grid) {
        var summary = new Label {
            AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3)
        };
        var manage = new Button { Text = "Shortcuts…", AutoSize = true };
        var holder = new FlowLayoutPanel {
            AutoSize = true, WrapContents = false, Margin = new Padding(0)
        };
        holder.Controls.AddRange([summary, manage]);
        // The grid's form becomes the owner; when none is found ShowSheet opens the sheet without
        // an owner.
        manage.Click += (_, _) => ShortcutsForm.ShowSheet(grid.FindForm());
        AppSettings.ShortcutsChanged += Changed;
        // The static event would keep the label reachable and keep calling into it, so the handler
        // is removed when the grid is disposed.
        grid.Disposed += (_, _) => AppSettings.ShortcutsChanged -= Changed;
        Fill();
        grid.Controls.Add(new Label {
            Text = "Keyboard:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3)
        });
        grid.Controls.Add(holder);

        void Fill() {
            if (summary.IsDisposed) return;
            // Shows the count of overrides that the shared catalog keeps after cleaning, not the
            // raw stored count.
            summary.Text = ShortcutsEditor.Summary(KeyCatalog.Shared.Clean(AppSettings.ShortcutOverrides).Count);
        }

        // The summary is refilled later on the label's own thread.
        void Changed() {
            // BeginInvoke needs a window handle, so the update is skipped until one exists; Fill
            // checks disposal again because the label can be disposed before the queued call runs.
            if (!summary.IsDisposed && summary.IsHandleCreated) summary.BeginInvoke(new Action(Fill));
        }
    }
}
