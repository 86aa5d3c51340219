using System.Globalization;
using System.Media;

namespace Allelin;

// The Layers panel: where markup layers are made, shown, locked and moved.
// Modeless and hidden rather than closed, so a mutation ships and the reply
// repaints. Layout is one FlowLayoutPanel stack.
internal sealed class LayersPanelForm : SlimPanelForm {
    /// <summary>The panel opened or closed, so the caller updates its check.</summary>
    public event Action? ShownChanged;
    // Logical width of the rows and of the text inside the margins.
    const int ContentWidth = 300;
    const int RowHeight = 28;                // logical pixels per layer row
    const int MaxListHeight = 252;           // logical; nine rows, then scroll

    private readonly Func<string, Task<string>> _exec;
    private readonly Action _refocus;
    private readonly Func<bool> _allowed;
    private readonly Func<bool> _hasSelection;
    private readonly FlowLayoutPanel _root = new() {
        FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
    };
    private readonly Button _add = new() { Text = "+ New Layer", AutoSize = true, AccessibleName = "New Layer" };
    private readonly Label _empty = new() {
        Text = "No markup layers yet. New Layer adds one; what you draw next goes on it.",
        AutoSize = true, Tag = Chrome.MutedTag,
    };
    private readonly Panel _list = new() {
        AutoScroll = true, Margin = new Padding(0, 4, 0, 4),
        AccessibleName = "Markup layers", AccessibleRole = AccessibleRole.List,
    };
    private readonly Button _rename = new() { Text = "Rename…", AutoSize = true },
        _delete = new() { Text = "Delete…", AutoSize = true },
        _drawHere = new() { Text = "Draw on This Layer", AutoSize = true },
        _moveHere = new() { Text = "Move Selected Here", AutoSize = true };
    private readonly Label _hint = new() { AutoSize = true, Tag = Chrome.MutedTag, UseMnemonic = false };
    private readonly ToolTip _tips = new ThemedToolTip { ShowAlways = true };
    private readonly System.Windows.Forms.Timer _noteTimer = new() { Interval = 6000 };  // not System.Threading
    private IReadOnlyList<LayerInfo> _layers = Array.Empty<LayerInfo>();
    private string? _chosen;   // the row under the keyboard: "" is the no-layer row
    private string? _note;     // the transient line under the buttons; null shows the steady hint
    private string _rowsKey = "";
    private bool _placed;    // positioned over the window once
    private bool _built;     // set after Build(); ApplyColors can run inside its own base call

    public LayersPanelForm(Func<string, Task<string>> exec, Action refocus,
            Func<bool> allowed, Func<bool> hasSelection) : base("Layers", false) {
        _exec = exec;
        _refocus = refocus;
        _allowed = allowed;
        _hasSelection = hasSelection;
        Controls.Add(_root);
        Build();
        _built = true;
        _noteTimer.Tick += (_, _) => { _noteTimer.Stop(); _note = null; Render(); };
        // Hidden, not closed, since the form always exists: a user close is
        // canceled into Hide.
        FormClosing += (_, e) => {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true; Hide();
        };
        CloseRequested += Hide;
        Disposed += (_, _) => { _tips.Dispose(); _noteTimer.Dispose(); };
        ApplyColors();   // before the first paint
    }

    private void Build() {
        int sidePad = LogicalToDeviceUnits(8);
        int width = LogicalToDeviceUnits(ContentWidth);
        _root.Padding = new Padding(sidePad, LogicalToDeviceUnits(4),
                                    sidePad, LogicalToDeviceUnits(8));

        _tips.SetToolTip(_add, "Add a markup layer; what you draw next goes on it");
        _add.Click += (_, _) => _ = AskNewLayerAsync();
        _root.Controls.Add(_add);

        _empty.MaximumSize = new Size(width, 0);   // wraps; AutoSize height
        _empty.Margin = new Padding(2, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(4));
        _root.Controls.Add(_empty);

        _list.Width = width;
        _root.Controls.Add(_list);

        var editRow = Row();
        foreach (var b in new[] { _rename, _delete }) {
            b.Margin = new Padding(0, 0, LogicalToDeviceUnits(4), 0);
            editRow.Controls.Add(b);
        }
        _root.Controls.Add(editRow);
        _rename.Click += (_, _) => { if (_chosen != null && _chosen.Length > 0) _ = RenameAsync(_chosen); };
        _delete.Click += (_, _) => { if (_chosen != null && _chosen.Length > 0) _ = DeleteAsync(_chosen); };

        var targetRow = Row();
        foreach (var b in new[] { _drawHere, _moveHere }) {
            b.Margin = new Padding(0, 0, LogicalToDeviceUnits(4), 0);
            targetRow.Controls.Add(b);
        }
        _root.Controls.Add(targetRow);
        _tips.SetToolTip(_drawHere, "New markups go on the chosen layer (No layer: on none)");
        _drawHere.Click += (_, _) => { if (_chosen != null) _ = SetCurrentAsync(_chosen!); };
        _moveHere.Click += (_, _) => { if (_chosen != null) _ = MoveSelectedAsync(_chosen!); };

        _hint.MaximumSize = new Size(width, 0);
        _root.Controls.Add(_hint);
    }

    private FlowLayoutPanel Row() => new() {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
        Margin = new Padding(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(2)),
    };

    // Takes the current layers and repaints; the rows themselves rebuild only
    // on change. A chosen row that no longer exists is forgotten.
    public void Apply(IReadOnlyList<LayerInfo>? layers) {
        _layers = MarkupLayers.Rows(layers);
        if (_chosen is { Length: > 0 } c && !_layers.Any(l => l.Name == c))
            _chosen = null;
        Render();
    }

    private void Render() {
        if (!_built) return;
        // SuspendLayout across the whole pass, so each change below does not
        // re-measure the stack on its own.
        SuspendLayout();
        _root.SuspendLayout();
        try {
            _empty.Visible = _layers.Count == 0;
            RebuildRows();
            bool active = _allowed();
            bool chosen = !string.IsNullOrEmpty(_chosen);
            bool hasSelection = _hasSelection();
            _add.Enabled = active;
            _rename.Enabled = _delete.Enabled = active && chosen;   // nothing to edit on the no-layer row
            _drawHere.Enabled = active && _chosen != null;          // drawing on no layer always works
            _moveHere.Enabled = active && _chosen != null && hasSelection;
            _tips.SetToolTip(_moveHere, hasSelection
                ? "Put the selected markups on the chosen layer"
                : "Select markups on the drawing first");
            // The note wins while it runs; otherwise the steady hint.
            string line = _note ??
                (_chosen == null && _layers.Count > 0 ? "Choose a layer to rename, delete or draw on it." : "");
            _hint.Text = line;
            _hint.Visible = line.Length > 0;
        } finally {
            _root.ResumeLayout(performLayout: true);
            ResumeLayout(performLayout: true);
        }
        Relayout();
    }

    // The rows are rebuilt only when their content changes: re-creating the
    // controls under the pointer between two clicks would make the second
    // one land on a different control. Every input the row factory reads is
    // in the key.
    private void RebuildRows() {
        string key = string.Join("\n", _layers.Select(l => $"{l.Name}\t{l.Visible}\t{l.Locked}\t{l.Current}\t{l.Count}"))
            + "\n" + _chosen + "\n" + _allowed();
        if (key == _rowsKey) return;
        _rowsKey = key;
        foreach (var c in _list.Controls.Cast<Control>().ToList()) { _list.Controls.Remove(c); c.Dispose(); }
        int y = 0, width = LogicalToDeviceUnits(ContentWidth), rowH = LogicalToDeviceUnits(RowHeight);
        // No layer is a row of its own, first.
        var none = LayerRow(null, width, rowH);
        none.Location = new Point(0, y); _list.Controls.Add(none); y += rowH;
        foreach (var layer in _layers) {
            var row = LayerRow(layer, width, rowH);
            row.Location = new Point(0, y); _list.Controls.Add(row); y += rowH;
        }
        _list.Height = Math.Min(y + 2, LogicalToDeviceUnits(MaxListHeight));
    }

    // A layer is a Panel that paints its own chosen and focus state, with the
    // labels and checkboxes as its children; a click on any of them chooses
    // the row. The layer's color is not applied here.
    private Control LayerRow(LayerInfo? layer, int width, int height) {
        string key = layer?.Name ?? "";
        bool chosen = _chosen == key;
        bool current = layer?.Current ?? MarkupLayers.CurrentName(_layers) == null;
        var row = new ChosenRow(chosen) {
            Size = new Size(width, height),
            TabStop = true,
            AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = layer == null
                ? "No layer" + (current ? ", new markups go here" : "")
                : MarkupLayers.RowName(layer),
        };
        var children = new List<Control>();
        if (layer != null) {
            var visible = new CheckBox {
                Checked = layer.Visible, Size = new Size(LogicalToDeviceUnits(22), height),
                Location = new Point(LogicalToDeviceUnits(4), 0),
                AccessibleName = MarkupLayers.ShowTip(layer.Name, layer.Visible),
                Text = "",
            };
            _tips.SetToolTip(visible, MarkupLayers.ShowTip(layer.Name, layer.Visible));
            visible.Click += (_, _) => RunAsync(MarkupLayers.SetVisibleScript(layer.Name, visible.Checked));

            var locked = new CheckBox {
                Checked = layer.Locked, Appearance = Appearance.Button,
                Text = layer.Locked ? "🔒" : "🔓", FlatStyle = FlatStyle.Flat,
                Size = new Size(LogicalToDeviceUnits(24), LogicalToDeviceUnits(22)),
                Location = new Point(LogicalToDeviceUnits(RowHeight), (height - LogicalToDeviceUnits(22)) / 2),
                AccessibleName = MarkupLayers.LockTip(layer.Name, layer.Locked),
                Enabled = layer.Count > 0 && _allowed(),   // nothing to lock on an empty layer
            };
            locked.FlatAppearance.BorderSize = 0;
            _tips.SetToolTip(locked, MarkupLayers.LockTip(layer.Name, layer.Locked));
            locked.Click += (_, _) => _ = SetLockedAsync(layer.Name, !layer.Locked);
            children.Add(visible); children.Add(locked);
        }
        var count = new Label {
            Text = layer?.Count is int n ? n.ToString(CultureInfo.CurrentCulture) : "",
            AutoSize = false, Width = LogicalToDeviceUnits(40), Height = height,
            TextAlign = ContentAlignment.MiddleRight, Tag = Chrome.MutedTag,
            UseMnemonic = false, Location = new Point(width - LogicalToDeviceUnits(44), 0),
        };
        // The name is ellipsized to the fixed row width rather than auto-sized,
        // so the panel does not resize under the pointer.
        var current_ = new Label {
            Text = current ? "✎" : "", AutoSize = false, Width = LogicalToDeviceUnits(20),
            Height = height, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
            Location = new Point(count.Left - LogicalToDeviceUnits(20), 0),
            ForeColor = Chrome.Accent,    // the writing marker, not decoration
        };
        if (current) _tips.SetToolTip(current_, "New markups go here");
        var name = new Label {
            Text = layer?.Name ?? "No layer", AutoSize = false, AutoEllipsis = true,
            Height = height, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
            Location = new Point(LogicalToDeviceUnits(RowHeight * 2), 0),
            Tag = layer == null || !layer.Visible ? Chrome.MutedTag : null,
            Font = chosen ? new Font(Font, FontStyle.Bold) : Font,
        };
        name.Width = current_.Left - name.Left;
        _tips.SetToolTip(name, layer == null
            ? "Markups on no layer. Choose it, then Draw on This Layer, to draw on no layer."
            : "Double-click to rename. Right-click for more.");
        children.AddRange(new Control[] { name, current_, count });
        row.Controls.AddRange(children.ToArray());

        var menu = RowMenu(layer);
        void Open() { Choose(key); }
        foreach (var c in new Control[] { row, name, current_, count }) {
            c.Click += (_, _) => Open();
            if (layer != null) c.DoubleClick += (_, _) => _ = RenameAsync(layer.Name);
            c.ContextMenuStrip = menu;
            c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) Open(); };
        }
        row.KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) { e.SuppressKeyPress = true; Open(); } };
        return row;
    }

    // The context menu repeats the row's actions, the buttons' way: one set
    // of handlers, two surfaces.
    private ContextMenuStrip RowMenu(LayerInfo? layer) {
        var m = new ContextMenuStrip { Renderer = Chrome.Renderer };
        bool active = _allowed();
        string key = layer?.Name ?? "";
        m.Items.Add("Draw on This Layer", null, (_, _) => _ = SetCurrentAsync(key)).Enabled = active;
        m.Items.Add("Move Selected Here", null, (_, _) => _ = MoveSelectedAsync(key)).Enabled = active && _hasSelection();
        if (layer != null) {
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(layer.Visible ? "Hide" : "Show", null,
                (_, _) => RunAsync(MarkupLayers.SetVisibleScript(layer.Name, !layer.Visible)));
            m.Items.Add(layer.Locked ? "Unlock Markups" : "Lock Markups", null,
                (_, _) => _ = SetLockedAsync(layer.Name, !layer.Locked)).Enabled = active && layer.Count > 0;
            m.Items.Add("Rename…", null, (_, _) => _ = RenameAsync(layer.Name)).Enabled = active;
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Delete…", null, (_, _) => _ = DeleteAsync(layer.Name)).Enabled = active;
        }
        return m;
    }

    // Repaints only when the choice moved.
    private void Choose(string key) {
        if (_chosen == key) return;
        _chosen = key;
        Render();
    }

    // A one-line report under the buttons, back to the hint after a beat.
    private void Note(string text) {
        _note = text;
        _noteTimer.Stop();
        _noteTimer.Start();
        Render();
    }

    // Ships the script and parses the reply; a refused change sounds and
    // names itself. Returns null when it was refused or the panel closed
    // mid-flight (the result is moot).
    private async Task<LayerResult?> RunAsync(string script) {
        var result = LayerResult.Parse(await _exec(script));
        if (IsDisposed) return null;   // the window closed during the round trip
        if (!result.Ok) { SystemSounds.Beep.Play(); Note(result.Message); return null; }
        return result;
    }

    // Asks for the name, explaining what the new layer will hold; a cancel
    // returns without shipping anything.
    public async Task AskNewLayerAsync() {
        if (!_allowed()) return;
        string? name = MarkupLayers.Clean(InputDialog.Ask(Owner ?? (IWin32Window)this, "New Layer",
            "What you draw next goes on this layer. Draw on This Layer in the Layers panel changes that.",
            MarkupLayers.NextName(_layers), preselect: false));
        if (name == null) return;
        var result = await RunAsync(MarkupLayers.AddScript(name));
        if (result != null) {
            _chosen = result.Name.Length > 0 ? result.Name : name;   // for a dup name, the one that carries the marks
            Note(MarkupLayers.CurrentNote(_chosen));
        }
        _refocus();
    }

    private async Task RenameAsync(string from) {
        if (!_allowed()) return;
        string? to = MarkupLayers.Clean(InputDialog.Ask(Owner ?? (IWin32Window)this, "Rename Layer",
            MarkupLayers.RenameBody(from), from, preselect: false));
        if (to == null || to == from) return;
        var result = await RunAsync(MarkupLayers.RenameScript(from, to));
        if (result != null) { _chosen = result.Name.Length > 0 ? result.Name : to; Render(); }
    }

    private async Task DeleteAsync(string name) {
        if (!_allowed()) return;
        int count = _layers.FirstOrDefault(l => l.Name == name)?.Count ?? 0;
        bool withMarkups = false;   // an empty layer deletes without a fork
        if (count > 0) {
            var keep = new TaskDialogButton("Keep Markups", enabled: true, allowCloseDialog: true);
            var delete = new TaskDialogButton("Delete Markups", enabled: true, allowCloseDialog: true);
            var cancel = TaskDialogButton.Cancel;
            var page = new TaskDialogPage {
                Caption = Edition.DisplayName, Heading = MarkupLayers.DeleteTitle(name),
                Text = MarkupLayers.DeleteBody(count), Icon = TaskDialogIcon.None,
                Buttons = { keep, delete, cancel }, DefaultButton = keep,
            };
            var pressed = Alert.ShowDialog(this, page);
            if (pressed == cancel) return;
            withMarkups = pressed == delete;
        }
        var result = await RunAsync(MarkupLayers.RemoveScript(name, withMarkups));
        if (result != null) {
            _chosen = null;
            if (count > 0) Note(MarkupLayers.DeleteNote(result));
            else Render();   // no note for an empty layer; repaint the row away
        }
        _refocus();
    }

    private async Task SetLockedAsync(string name, bool locked) {
        if (!_allowed()) return;
        var result = await RunAsync(MarkupLayers.SetLockedScript(name, locked));
        if (result is { Changed: > 0 }) Note(MarkupLayers.LockNote(name, locked, result.Changed));
    }

    private async Task SetCurrentAsync(string name) {
        if (!_allowed()) return;
        if (await RunAsync(MarkupLayers.SetCurrentScript(name)) != null)
            Note(MarkupLayers.CurrentNote(name));   // choosing a layer always reports it
        _refocus();
    }

    private async Task MoveSelectedAsync(string name) {
        if (!_allowed()) return;
        var result = await RunAsync(MarkupLayers.MoveSelectionScript(name));
        if (result != null) {
            if (result.Selected == 0) SystemSounds.Beep.Play();
            Note(MarkupLayers.MoveNote(name, result));
        }
        _refocus();
    }

    // Repacked after every visible change: the form grows and shrinks with
    // the stack.
    const int PanelWidth = ContentWidth + 16;

    private void Relayout() {
        int width = LogicalToDeviceUnits(PanelWidth);
        _root.Width = width;
        var preferred = _root.GetPreferredSize(new Size(width, 0));
        var target = FrameFor(new Size(width, preferred.Height));
        if (ClientSize != target) ClientSize = target;
        _root.Bounds = new Rectangle(ContentBounds.Location, new Size(width, preferred.Height));
    }

    // Placed near the owner's top-right corner the first time it shows.
    public void ShowOver(Form owner) {
        if (!ReferenceEquals(Owner, owner)) Owner = owner;
        if (!_placed) {
            _placed = true;
            var area = owner.Bounds;
            Location = new Point(Math.Max(area.Left, area.Right - Width - LogicalToDeviceUnits(40)),
                                 area.Top + LogicalToDeviceUnits(180));
        }
        Relayout();
        if (!Visible) Show(owner);
        Render();    // up to date the moment it appears
    }

    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        ShownChanged?.Invoke();
    }

    public override void ApplyColors() {
        base.ApplyColors();
        if (!_built) return;   // the base constructor can call this before Build
        Chrome.Style(_root, PanelBack);
        _rowsKey = "";   // the rows rebuild with the new colors
        Render();
    }

    protected override Color PanelBack => Chrome.Canvas;

    protected override void OnDpiChanged(DpiChangedEventArgs e) {
        base.OnDpiChanged(e);
        if (!_built) return;
        _rowsKey = "";
        Render();
    }

    // A layer row: a Panel tinted with the accent when chosen, with a 2 px
    // accent stripe, and a focus ring while it has the keyboard.
    private sealed class ChosenRow : Panel {
        private readonly bool _chosen;
        public ChosenRow(bool chosen) {
            _chosen = chosen;
            DoubleBuffered = true;
            BackColor = chosen ? Chrome.AccentTint : Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (_chosen) using (var bar = new SolidBrush(Chrome.Accent))
                e.Graphics.FillRectangle(bar, 0, 0, Math.Max(2, DeviceDpi / 48), Height);
            if (Focused) Chrome.DrawFocusRing(e.Graphics,
                new RectangleF(1, 1, Width - 2, Height - 2), DeviceDpi);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override bool IsInputKey(Keys keyData)
            => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    }
}
