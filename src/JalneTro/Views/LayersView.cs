/*
 * Shows the markup layers of the open image as a scrolling list of rows, a "No layer" row first
 * and then one row per layer, with buttons and a right-click menu that act on whichever row is
 * chosen. Apply is the only place the layer list is replaced; Render then updates button states
 * and the hint line, and RebuildRows recreates the row controls only when a key built from the
 * visible state has changed. Every action builds a script, sends it through the injected exec
 * function via RunAsync, and on success reports on the hint line; the list itself changes only
 * when the owner calls Apply again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Markup layers: what markups are grouped into, which layer the current drawing
/// tool writes to, and per-layer Show and Lock.
/// </summary>
sealed class LayersView : UserControl
{
    /// <summary>A compact row, close to a menu item, so four layers still show
    /// without scrolling.</summary>
    private const int RowHeight = 28;

    /// <summary>Run a json IPC action; the awaited reply, "" when failed.</summary>
    private readonly Func<string, Task<string>> _exec;
    /// <summary>
    /// Called at the end of the add, delete, draw-here and move actions, unless they return early
    /// before a script is sent.
    /// </summary>
    private readonly Action _refocus;

    /// <summary>Editable: the session exists and is not read only or reviewing.</summary>
    private readonly Func<bool> _allowed;

    /// <summary>Something on the drawing is selected.</summary>
    private readonly Func<bool> _hasSelection;

    /// <summary>
    /// Docked to the top; holds the New Layer button and the empty-list label.
    /// </summary>
    private readonly FlowLayoutPanel _top;
    /// <summary>
    /// Docked to the bottom; holds the two button rows and the hint label.
    /// </summary>
    private readonly FlowLayoutPanel _bottom;
    private readonly Button _add;
    private readonly Label _empty;
    /// <summary>
    /// Fills the space between the top and bottom panels; its children are placed by hand at fixed
    /// offsets, not by docking.
    /// </summary>
    private readonly Panel _list;

    private readonly Button _rename;
    private readonly Button _delete;
    private readonly Button _drawHere;
    private readonly Button _moveHere;
    private readonly Label _hint;

    /// <summary>One tooltip for the whole host, pointed at whichever control the
    /// mouse is over.</summary>
    private readonly ToolTip _tips;
    /// <summary>
    /// One-shot in effect: its Tick stops it, clears the note and re-renders.
    /// </summary>
    private readonly System.Windows.Forms.Timer _noteTimer;

    /// <summary>
    /// Empty until the first Apply.
    /// </summary>
    private IReadOnlyList<LayerInfo> _layers = Array.Empty<LayerInfo>();

    /// <summary>The layer the next row action acts on. A name, not a row
    /// position: the list re-sorts and gains rows under it.</summary>
    private string? _chosen;

    /// <summary>The hint line overriding the chosen layer's explanation: a name,
    /// a count, an error. Fades back after six seconds.</summary>
    private string? _note;

    /// <summary>The last row set put on screen; RebuildRows compares this before
    /// tearing the rows down, so an unchanged list is not rebuilt.</summary>
    private string _rowsKey = "";

    /// <summary>
    /// Set only after Build, so Render and the DPI handler do nothing while the constructor is
    /// still adding controls and firing layout events.
    /// </summary>
    private readonly bool _built;

    public LayersView(Func<string, Task<string>> exec, Action refocus,
        Func<bool> allowed, Func<bool> hasSelection)
    {
        _exec = exec;
        _refocus = refocus;
        _allowed = allowed;
        _hasSelection = hasSelection;

        _top = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, Dock = DockStyle.Top };
        _bottom = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, Dock = DockStyle.Bottom };
        _add = new Button { Text = "+ New Layer", AutoSize = true, AccessibleName = "New Layer" };
        _empty = new Label { Text = MarkupLayers.Empty, AutoSize = true, Tag = Chrome.MutedTag };
        _list = new Panel { AutoScroll = true, Dock = DockStyle.Fill, AccessibleName = "Markup layers",
            AccessibleRole = AccessibleRole.List };
        _rename = new Button { Text = "Rename…", AutoSize = true };
        _delete = new Button { Text = "Delete…", AutoSize = true };
        _drawHere = new Button { Text = "Draw on This Layer", AutoSize = true };
        _moveHere = new Button { Text = "Move Selected Here", AutoSize = true };
        _hint = new Label { AutoSize = true, Tag = Chrome.MutedTag, UseMnemonic = false };
        _tips = new ThemedToolTip { ShowAlways = true };
        _noteTimer = new() { Interval = 6000 };

        AccessibleName = "Layers";
        AccessibleRole = AccessibleRole.Pane;

        Build();
        _built = true;

        _noteTimer.Tick += (_, _) => { _noteTimer.Stop(); _note = null; Render(); };
        _list.Resize += (_, _) => Render();
        _list.HorizontalScroll.Enabled = false;
        _list.HorizontalScroll.Visible = false;
        // Keeps room for the top and bottom panels plus three rows; at 96 DPI that is 84 px of
        // list, at 144 DPI 126 px.
        Layout += (_, _) => MinimumSize = new(0, Padding.Vertical + _top.Height + _bottom.Height + 3 * LogicalToDeviceUnits(RowHeight));
        Resize += (_, _) => FitText();
        Disposed += (_, _) => { _tips.Dispose(); _noteTimer.Dispose(); };
    }

    private void Build()
    {
        Padding = new(LogicalToDeviceUnits(8), LogicalToDeviceUnits(4), LogicalToDeviceUnits(8), LogicalToDeviceUnits(8));

        _tips.SetToolTip(_add, "Add a markup layer; what you draw next goes on it");
        // The discard starts the async action without awaiting it; the click handler returns at
        // once.
        _add.Click += (_, _) => _ = AskNewLayerAsync();
        _top.Controls.Add(_add);

        _empty.Margin = new(2, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(4));
        _top.Controls.Add(_empty);

        _list.Margin = Padding.Empty;

        var chosenRow = Row();
        foreach (var b in new[] { _rename, _delete })
        {
            b.Margin = new(0, 0, LogicalToDeviceUnits(4), 0);
            chosenRow.Controls.Add(b);
        }
        _bottom.Controls.Add(chosenRow);
        // The empty key is the "No layer" row, which cannot be renamed or deleted, so these need a
        // non-empty name.
        _rename.Click += (_, _) => { if (!string.IsNullOrEmpty(_chosen)) _ = RenameAsync(_chosen); };
        _delete.Click += (_, _) => { if (!string.IsNullOrEmpty(_chosen)) _ = DeleteAsync(_chosen); };

        var colourRow = Row();
        foreach (var b in new[] { _drawHere, _moveHere })
        {
            b.Margin = new(0, 0, LogicalToDeviceUnits(4), 0);
            colourRow.Controls.Add(b);
        }
        _bottom.Controls.Add(colourRow);

        _tips.SetToolTip(_drawHere, "New markups go on the chosen layer (No layer: on none)");
        // Only null is refused here, so "" (the "No layer" row) is a valid target: drawing then
        // goes on no layer.
        _drawHere.Click += (_, _) => { if (_chosen is not null) _ = SetCurrentAsync(_chosen); };
        _moveHere.Click += (_, _) => { if (_chosen is not null) _ = MoveSelectedAsync(_chosen); };

        _bottom.Controls.Add(_hint);
        // The Fill panel is added first because docking is processed from the last-added control
        // back, so the top and bottom panels claim their edges before the list takes what remains.
        Controls.Add(_list);
        Controls.Add(_bottom);
        Controls.Add(_top);
        FitText();
    }

    private FlowLayoutPanel Row() => new()
    {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(2))
    };

    /// <summary>Wrap the descriptive texts to the panel width: the dock panels are
    /// user-sized.</summary>
    private void FitText()
    {
        // Example at 96 DPI: a 300 px client with 8 px side padding gives 300 - 16 - 4 = 280; very
        // narrow panels still get at least 80 logical px.
        int wide = Math.Max(LogicalToDeviceUnits(80), ClientSize.Width - Padding.Horizontal - LogicalToDeviceUnits(4));
        // A zero height leaves the height free, so AutoSize labels wrap at this width and grow
        // downward.
        var cap = new Size(wide, 0);
        // Each cap is set only when it differs, so a resize that keeps the width causes no extra
        // layout.
        if (_empty.MaximumSize != cap) _empty.MaximumSize = cap;
        if (_hint.MaximumSize != cap) _hint.MaximumSize = cap;
        foreach (var c in _bottom.Controls)
            if (c is FlowLayoutPanel p && p.MaximumSize != cap) p.MaximumSize = cap;
    }

    /// <summary>The layers on the open image, main first, for Apply and the rows.</summary>
    public void Apply(IReadOnlyList<LayerInfo> layers)
    {
        _layers = MarkupLayers.Rows(layers);

        // A chosen layer that is gone (deleted, or renamed) drops the choice.
        if (_chosen is { Length: > 0 } chosen && !_layers.Any(l => l.Name == chosen))
            _chosen = null;

        Render();
    }

    private void Render()
    {
        // Guards construction and any late timer tick or resize after disposal.
        if (!_built || IsDisposed) return;
        SuspendLayout();
        try
        {
            _empty.Visible = _layers.Count == 0;

            bool editable = _allowed();
            bool chosen = !string.IsNullOrEmpty(_chosen);
            bool selection = _hasSelection();

            _add.Enabled = editable;

            // Rename and Delete need a real layer; Draw on This Layer also accepts the "No layer"
            // row; Move also needs a selection on the drawing.
            _rename.Enabled = _delete.Enabled = editable && chosen;
            _drawHere.Enabled = editable && _chosen is not null;
            _moveHere.Enabled = editable && _chosen is not null && selection;
            _tips.SetToolTip(_moveHere, selection
                ? "Put the selected markups on the chosen layer"
                : "Select markups on the drawing first");

            // A pending note wins; otherwise the prompt shows only when layers exist and no row is
            // chosen, and an empty hint hides the label.
            string hint = _note ?? (_chosen is null && _layers.Count > 0 ? "Choose a layer to rename, delete or draw on it." : "");
            _hint.Text = hint;
            _hint.Visible = hint.Length > 0;
        }
        finally
        {
            ResumeLayout(true);
        }

        // Runs after ResumeLayout so the list's client size reflects the docked panels before row
        // widths are worked out.
        RebuildRows();
    }

    private void RebuildRows()
    {
        int height = LogicalToDeviceUnits(RowHeight);
        // The extra row is "No layer".
        int rows = _layers.Count + 1;
        // Example: four layers give five rows of 28 px, 140 px; in a 120 px list that scrolls, so
        // the row width leaves room for the vertical scroll bar.
        bool scrolls = rows * height > _list.ClientSize.Height;

        int width = Math.Max(1, _list.ClientSize.Width
            - (scrolls ? SystemInformation.VerticalScrollBarWidth : 0));

        // Every value a row displays goes into the key, along with the choice, the editable flag
        // and the width; colour and DPI changes are handled by clearing the key instead.
        string key = string.Join("\n", _layers.Select(l => $"{l.Name}\t{l.Visible}\t{l.Locked}\t{l.Current}\t{l.Count}"))
            + $"\n{_chosen}\n{_allowed()}\n{width}";
        if (key == _rowsKey) return;
        _rowsKey = key;

        // Read before the rows are disposed, since disposing them takes the focus away.
        bool hadFocus = _list.ContainsFocus;
        _list.SuspendLayout();
        try
        {
            // A copy is iterated because removing controls changes the collection being walked.
            foreach (var c in _list.Controls.Cast<Control>().ToList())
            {
                _list.Controls.Remove(c);
                c.Dispose();
            }

            // AutoScrollPosition.Y is zero or negative; starting there keeps the current scroll
            // offset, e.g. scrolled down 28 px the first row is placed at -28, just above view.
            int y = _list.AutoScrollPosition.Y;
            var none = LayerRow(null, width, height);
            none.Location = new(0, y);
            _list.Controls.Add(none);
            y += height;

            foreach (var l in _layers)
            {
                var row = LayerRow(l, width, height);
                row.Location = new(0, y);
                _list.Controls.Add(row);
                y += height;
            }
        }
        finally
        {
            _list.ResumeLayout(true);
        }

        // Put keyboard focus back on the chosen row after the rebuild.
        if (hadFocus)
        {
            // Restores focus only when a row is chosen; otherwise focus is not placed anywhere.
            var chosen = _list.Controls.OfType<Control>().FirstOrDefault(c => c is ChosenRow { Chosen: true });
            chosen?.Focus();
        }
    }

    /// <param name="layer">null: the "No layer" row.</param>
    private Control LayerRow(LayerInfo? layer, int width, int height)
    {
        // "" keys the "No layer" row, so _chosen == "" selects it while null means nothing chosen.
        string key = layer?.Name ?? "";
        bool chosen = _chosen == key;
        // The `is` binds tighter than `??`: a real layer uses its own Current flag, and the "No
        // layer" row is current when CurrentName finds no current layer.
        bool current = layer?.Current ?? MarkupLayers.CurrentName(_layers) is null;

        var row = new ChosenRow(chosen) { Size = new(width, height), TabStop = true, AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = layer is null
                ? "No layer" + (current ? ", new markups go here" : "")
                : MarkupLayers.RowName(layer) };

        var kids = new List<Control>();
        if (layer is not null)
        {
            var visible = new CheckBox { Checked = layer.Visible, Size = new(LogicalToDeviceUnits(22), height),
                Location = new(LogicalToDeviceUnits(4), 0), AccessibleName = MarkupLayers.ShowTip(layer.Name, layer.Visible),
                Text = "" };
            _tips.SetToolTip(visible, MarkupLayers.ShowTip(layer.Name, layer.Visible));
            // A CheckBox flips Checked before raising Click, so this sends the new state.
            visible.Click += (_, _) => _ = RunAsync(MarkupLayers.SetVisibleScript(layer.Name, visible.Checked));

            // Disabled for empty layers and when editing is not allowed; its click sends the
            // opposite of the lock state captured when the row was built.
            var locked = new CheckBox { Checked = layer.Locked, Appearance = Appearance.Button,
                Text = layer.Locked ? "🔒" : "🔓", FlatStyle = FlatStyle.Flat,
                Size = new(LogicalToDeviceUnits(24), LogicalToDeviceUnits(22)),
                Location = new(LogicalToDeviceUnits(RowHeight), (height - LogicalToDeviceUnits(22)) / 2),
                AccessibleName = MarkupLayers.LockTip(layer.Name, layer.Locked),
                Enabled = layer.Count > 0 && _allowed(), ForeColor = Chrome.Text };
            locked.FlatAppearance.BorderSize = 0;
            _tips.SetToolTip(locked, MarkupLayers.LockTip(layer.Name, layer.Locked));
            locked.Click += (_, _) => _ = SetLockedAsync(layer.Name, !layer.Locked);

            kids.Add(visible);
            kids.Add(locked);
        }

        // Right-aligned column 44 px in from the right edge, with the pencil mark just left of it
        // and the name filling the rest from 56 px.
        var count = new Label { Text = layer is null ? "" : layer.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
            AutoSize = false, Width = LogicalToDeviceUnits(40), Height = height, TextAlign = ContentAlignment.MiddleRight,
            Tag = Chrome.MutedTag, UseMnemonic = false, Location = new(width - LogicalToDeviceUnits(44), 0),
            ForeColor = Chrome.TextMuted, BackColor = Color.Transparent };

        var mark = new Label { Text = current ? "✎" : "", AutoSize = false, Width = LogicalToDeviceUnits(20), Height = height,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
            Location = new(count.Left - LogicalToDeviceUnits(20), 0), ForeColor = Chrome.Accent,
            BackColor = Color.Transparent };
        if (current) _tips.SetToolTip(mark, "New markups go here");

        // Hidden layers and the "No layer" row are drawn in the muted colour.
        bool muted = layer is null || !layer.Visible;
        var name = new Label { Text = layer?.Name ?? "No layer", AutoSize = false, AutoEllipsis = true, Height = height,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Location = new(LogicalToDeviceUnits(56), 0),
            Tag = muted ? Chrome.MutedTag : null,
            Font = chosen ? new Font(Font, FontStyle.Bold) : Font,
            ForeColor = muted ? Chrome.TextMuted : Chrome.Text, BackColor = Color.Transparent };
        // Example at 96 DPI, width 260: count at 216, mark at 196, so the name gets 196 - 56 = 140
        // px, ellipsised if longer.
        name.Width = Math.Max(0, mark.Left - name.Left);
        _tips.SetToolTip(name, layer is null
            ? "Markups on no layer. Choose it, then Draw on This Layer, to draw on no layer."
            : "Double-click to rename. Right-click for more.");

        kids.AddRange(new Control[] { name, mark, count });
        row.Controls.AddRange(kids.ToArray());

        // One menu per row, shared by the row and its three labels; its enabled states are fixed
        // when the row is built.
        var menu = RowMenu(layer);
        foreach (var c in new Control[] { row, name, mark, count })
        {
            // A right-click chooses the row it lands on, so the menu acts on it.
            c.Click += (_, _) => Choose(key);
            if (layer is not null)
                c.DoubleClick += (_, _) => _ = RenameAsync(layer.Name);
            c.ContextMenuStrip = menu;
            c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) Choose(key); };
        }

        // A keyboard reach into the row: Return and Space choose it.
        row.KeyDown += (_, e) =>
        {
            // ChosenRow.IsInputKey lets these keys reach KeyDown; suppressing the key press stops
            // a second handling.
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                e.SuppressKeyPress = true;
                Choose(key);
            }
        };
        return row;
    }

    private ContextMenuStrip RowMenu(LayerInfo? layer)
    {
        var menu = new ContextMenuStrip { Renderer = Chrome.Renderer };
        bool editable = _allowed();
        // "" here sends the "No layer" choice to the set-current and move scripts.
        string key = layer?.Name ?? "";

        menu.Items.Add("Draw on This Layer", null, (_, _) => _ = SetCurrentAsync(key))
            .Enabled = editable;
        menu.Items.Add("Move Selected Here", null, (_, _) => _ = MoveSelectedAsync(key))
            .Enabled = editable && _hasSelection();

        if (layer is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            // Sends the opposite of the visibility captured when the menu was built.
            menu.Items.Add(layer.Visible ? "Hide" : "Show", null,
                (_, _) => _ = RunAsync(MarkupLayers.SetVisibleScript(layer.Name, !layer.Visible)));
            menu.Items.Add(layer.Locked ? "Unlock Markups" : "Lock Markups", null,
                (_, _) => _ = SetLockedAsync(layer.Name, !layer.Locked))
                .Enabled = editable && layer.Count > 0;
            menu.Items.Add("Rename…", null, (_, _) => _ = RenameAsync(layer.Name)).Enabled = editable;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Delete…", null, (_, _) => _ = DeleteAsync(layer.Name)).Enabled = editable;
        }
        return menu;
    }

    private void Choose(string key)
    {
        // Rechoosing the same row skips the render; a new choice rebuilds rows because _chosen is
        // part of the row key.
        if (_chosen == key) return;
        _chosen = key;
        Render();
    }

    /// <summary>Show a passing message on the hint line; it fades back after six seconds.</summary>
    private void Note(string text)
    {
        _note = text;
        // Stop then Start restarts the countdown, so each new note gets the full six seconds.
        _noteTimer.Stop();
        _noteTimer.Start();
        Render();
    }

    /// <summary>The chosen row, else the first row, else the New Layer button.</summary>
    public Control FirstRow =>
        _list.Controls.OfType<Control>().FirstOrDefault(c => c is ChosenRow { Chosen: true })
        ?? (_list.Controls.Count > 0 ? _list.Controls[0] : _add);

    /// <summary>The owner every dialog this panel opens is modal to: the wide
    /// layout's floating dock form, else the session window that presents it.</summary>
    private IWin32Window DialogOwner => (IWin32Window?)FindForm() ?? this;

    /// <summary>Run one script: the parsed reply, or null after a beep and the
    /// editor's own message for it.</summary>
    private async Task<LayerResult?> RunAsync(string script)
    {
        var r = LayerResult.Parse(await _exec(script));
        // The await may end after the panel is gone; returning null keeps later notes and renders
        // off a disposed control.
        if (IsDisposed) return null;
        if (!r.Ok)
        {
            System.Media.SystemSounds.Beep.Play();
            // The failure text replaces the hint until the note timer clears it.
            Note(r.Message);
            return null;
        }
        return r;
    }

    public async Task AskNewLayerAsync()
    {
        // Rechecked because menu items and buttons keep the enabled state from when they were last
        // rendered.
        if (!_allowed()) return;
        string? name = MarkupLayers.Clean(InputDialog.Ask(DialogOwner, "New Layer",
            "What you draw next goes on this layer. Draw on This Layer in the Layers panel changes that.",
            MarkupLayers.NextName(_layers)));
        // A null from Clean ends the action with no script sent and no refocus.
        if (name is null) return;

        var r = await RunAsync(MarkupLayers.AddScript(name));
        if (r is not null)
        {
            // Prefers the name in the reply when it is non-empty, otherwise the typed name; Note
            // performs the render.
            _chosen = r.Name.Length > 0 ? r.Name : name;
            Note(MarkupLayers.CurrentNote(_chosen));
        }
        _refocus();
    }

    private async Task RenameAsync(string from)
    {
        if (!_allowed()) return;
        string? to = MarkupLayers.Clean(InputDialog.Ask(DialogOwner, "Rename Layer",
            MarkupLayers.RenameBody(from), from));
        // Keeping the old name sends nothing.
        if (to is null || to == from) return;

        var r = await RunAsync(MarkupLayers.RenameScript(from, to));
        if (r is not null)
        {
            _chosen = r.Name.Length > 0 ? r.Name : to;
            Render();
        }
    }

    private async Task DeleteAsync(string name)
    {
        if (!_allowed()) return;
        // A layer missing from the list counts as empty, which skips the dialog and deletes with
        // no markups flag.
        int count = _layers.FirstOrDefault(l => l.Name == name)?.Count ?? 0;
        bool withMarkups = false;

        if (count > 0)
        {
            var keep = new TaskDialogButton("Keep Markups", enabled: true, allowCloseDialog: true);
            var delete = new TaskDialogButton("Delete Markups", enabled: true, allowCloseDialog: true);
            var cancel = TaskDialogButton.Cancel;
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = MarkupLayers.DeleteTitle(name),
                Text = MarkupLayers.DeleteBody(count),
                Icon = TaskDialogIcon.None,
                Buttons = { keep, delete, cancel },
                DefaultButton = keep,
            };
            var choice = Alert.ShowDialog(DialogOwner, page);
            if (choice == cancel) return;
            // Keep Markups leaves withMarkups false.
            withMarkups = choice == delete;
        }

        var r = await RunAsync(MarkupLayers.RemoveScript(name, withMarkups));
        if (r is not null)
        {
            // The deleted layer cannot stay chosen; Apply would also drop it once the new list
            // arrives.
            _chosen = null;

            if (count > 0)
                Note(MarkupLayers.DeleteNote(r));
            else
                Render();
        }
        _refocus();
    }

    private async Task SetLockedAsync(string name, bool locked)
    {
        if (!_allowed()) return;
        var r = await RunAsync(MarkupLayers.SetLockedScript(name, locked));
        // Only reports when the script says markups actually changed lock state.
        if (r is not null && r.Changed > 0) Note(MarkupLayers.LockNote(name, locked, r.Changed));
    }

    private async Task SetCurrentAsync(string name)
    {
        if (!_allowed()) return;
        if (await RunAsync(MarkupLayers.SetCurrentScript(name)) is not null) Note(MarkupLayers.CurrentNote(name));
        _refocus();
    }

    private async Task MoveSelectedAsync(string name)
    {
        if (!_allowed()) return;
        var r = await RunAsync(MarkupLayers.MoveSelectionScript(name));
        if (r is not null)
        {
            // A move with nothing selected still reports, but beeps first.
            if (r.Selected == 0) System.Media.SystemSounds.Beep.Play();
            Note(MarkupLayers.MoveNote(name, r));
        }
        _refocus();
    }

    /// <summary>Paint the host and the rows with the live palette.</summary>
    public void ApplyColors(Color back)
    {
        Chrome.Style(this, back);
        // Colours are not part of the row key, so clearing it forces the rows to be rebuilt with
        // the new palette.
        _rowsKey = "";
        Render();
    }

    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        if (!_built) return;
        // Row sizes are computed in device units when built, so the key is cleared to rebuild them
        // at the new DPI.
        _rowsKey = "";
        Render();
    }

    /// <summary>A layer row: the chosen one is tinted with an accent bar, and
    /// keyboard focus draws the palette's focus ring (Chrome.DrawFocusRing).</summary>
    private sealed class ChosenRow : Panel
    {
        public bool Chosen { get; }

        public ChosenRow(bool chosen)
        {
            Chosen = chosen;
            // Reduces flicker when the row is repainted for focus changes.
            DoubleBuffered = true;
            BackColor = chosen ? Chrome.AccentTint : Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Chosen)
            {
                using var brush = new SolidBrush(Chrome.Accent);
                // The bar scales with DPI: 2 px at 96 DPI, 4 px at 192 DPI, never under 2.
                e.Graphics.FillRectangle(brush, 0, 0, Math.Max(2, DeviceDpi / 48), Height);
            }
            if (Focused)
                Chrome.DrawFocusRing(e.Graphics, new RectangleF(1, 1, Width - 2, Height - 2), DeviceDpi);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Repaints so the focus ring appears or disappears.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// Without this Enter and Space would not reach the row's KeyDown handler.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) =>
            keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    }
}
