/*
 * Builds a fixed column of controls once and then mirrors whatever TraceState is passed to Apply:
 * the sheet list, the active sheet's tint, opacity, dim, position and clip controls, and the
 * export mode. The panel never changes sheets itself. Each user action becomes a script string
 * from the TracePaper or TraceSheets helpers, is handed to the run callback, and is usually
 * followed by the refocus callback. The result shows up only when the next Apply arrives. While
 * Apply writes control values it sets _syncing, and the handlers check that flag so programmatic
 * changes do not echo back as scripts. Opacity changes are debounced by a timer, list rows support
 * drag reordering, and closing by the user only hides the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

/// <summary>
/// The Trace Paper panel: the page's sheets, the chosen sheet's settings and how sheets appear in exports.
/// </summary>
internal sealed class TracePaperPanelForm : SlimPanelForm
{
    /// <summary>
    /// Logical pixels. Every use goes through LogicalToDeviceUnits, so the panel scales with the
    /// monitor's DPI.
    /// </summary>
    const int ContentWidth = 300;
    const int RowHeight = 28;
    /// <summary>
    /// The list grows to six rows (168 logical pixels) and then scrolls.
    /// </summary>
    const int MaxListHeight = RowHeight * 6;

    /// <summary>
    /// Receives script text built by the TracePaper and TraceSheets helpers. It is the panel's only
    /// way to change sheets.
    /// </summary>
    readonly Action<string> _run;
    readonly Action _refocus;

    readonly FlowLayoutPanel _root;
    readonly Button _add;
    readonly Label _empty;
    readonly Panel _list;
    readonly Button _sheet;
    readonly Label _drawingOn;
    readonly Button _up, _down, _rename, _remove;
    readonly ContextMenuStrip _sheetMenu;
    readonly RadioButton _white, _yellow;
    readonly FlatSlider _opacity;
    readonly Label _percent, _hint;
    readonly CheckBox _dim;
    readonly CheckBox _adjust;
    readonly Button _reset;
    readonly Button _clip;
    readonly ContextMenuStrip _clipMenu;
    readonly ComboBox _export;
    readonly Timer _opacityTimer;
    readonly ToolTip _tips;
    /// <summary>
    /// Controls that make sense only with an active sheet. Apply enables or disables them as a
    /// group. _sheet and _export are not in this list, so they stay usable when no sheet is active.
    /// </summary>
    readonly List<Control> _sheetControls = [];

    /// <summary>
    /// The last state given to Apply. The sheet menu, the drag code and WithActive all read it
    /// instead of querying anything else.
    /// </summary>
    TraceState _state = TraceState.Empty;
    /// <summary>
    /// A built key always contains at least one newline, so resetting this to the empty string
    /// makes the next RebuildRows rebuild every row.
    /// </summary>
    string _rowsKey = "";
    /// <summary>
    /// _syncing is true only inside Apply. _placed records that ShowOver has placed the window
    /// once. _built stays false until BuildRows has created the rows.
    /// </summary>
    bool _syncing, _placed, _built;
    /// <summary>Raised when the panel is shown or hidden.</summary>
    public event Action ShownChanged;

    public TracePaperPanelForm(Action<string> run, Action refocus) : base("Trace Paper", false)
    {
        _run = run;
        _refocus = refocus;

        _root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
        _add = new Button { Text = "+ Add Trace Paper", AutoSize = true, AccessibleName = "Add Trace Paper" };
        _empty = new Label { Text = "No trace paper on this page.", AutoSize = true, Tag = Chrome.MutedTag };
        _list = new Panel { AutoScroll = true, Margin = new Padding(0, 4, 0, 4), AccessibleName = "Trace sheets", AccessibleRole = AccessibleRole.List };
        _up = new Button { Text = "Move Up", AutoSize = true };
        _down = new Button { Text = "Move Down", AutoSize = true };
        _rename = new Button { Text = "Rename…", AutoSize = true };
        _remove = new Button { Text = "Remove", AutoSize = true };
        _white = new RadioButton { Text = "White", AutoSize = true };
        _yellow = new RadioButton { Text = "Yellow", AutoSize = true };
        _opacity = new FlatSlider { Minimum = 10, Maximum = 100, AccessibleName = "Opacity", AutoSize = false };
        _percent = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
        _dim = new CheckBox { Text = "Dim the drawing", AutoSize = true };
        _adjust = new CheckBox { Text = "Move / Turn", AutoSize = true };
        _reset = new Button { Text = "Reset", AutoSize = true };
        _clip = new Button { Text = "Clip ▾", AutoSize = true, AccessibleName = "Clip" };
        _clipMenu = new ContextMenuStrip { Renderer = Chrome.Renderer };
        _export = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, AccessibleName = "In exports" };
        _opacityTimer = new Timer { Interval = 300 };
        _tips = new ThemedToolTip { ShowAlways = true };
        _sheet = new Button { Text = "Sheet ▾", AutoSize = true, AccessibleName = "Sheet" };
        _sheetMenu = new ContextMenuStrip { Renderer = Chrome.Renderer, ShowItemToolTips = true };
        _drawingOn = new Label { AutoSize = true, UseMnemonic = false, AccessibleName = "Drawing on" };
        _hint = new Label { AutoSize = true, UseMnemonic = false, Tag = Chrome.MutedTag };

        Controls.Add(_root);
        // BuildRows runs before _built is set, so any Apply that arrives during construction only
        // stores the state.
        BuildRows();
        _built = true;

        _opacityTimer.Tick += (_, _) => SendOpacity();
        FormClosing += (_, e) =>
        {
            // Only a user close is turned into a hide, which keeps the panel and its controls
            // alive to be shown again. Closes for any other reason go ahead normally.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
        CloseRequested += Hide;
        // The timer, tooltip and menus are never added to Controls, so the form's own disposal
        // would not reach them.
        Disposed += (_, _) => { _opacityTimer.Dispose(); _tips.Dispose(); _clipMenu.Dispose(); _sheetMenu.Dispose(); };
        // Runs after _built is set, so it styles the rows and calls Apply with the current state.
        ApplyColors();
    }

    /// <summary>Runs a command chosen from the sheet menu.</summary>
    public Action<TraceSheetCommand> Command { get; init; }

    /// <summary>Whether the clipboard holds a sheet to paste, for the menu's enabled state.</summary>
    public Func<bool> ClipboardHasSheet { get; init; }

    /// <summary>Whether a command is allowed; a disallowed one is greyed and its tooltip says why.</summary>
    public Func<TraceSheetCommand, bool> Allowed { get; init; }

    void BuildRows()
    {
        // Device-pixel width of the list and its rows at the panel's current DPI.
        int width = LogicalToDeviceUnits(ContentWidth);
        _root.Padding = new Padding(LogicalToDeviceUnits(8), LogicalToDeviceUnits(4), LogicalToDeviceUnits(8), LogicalToDeviceUnits(8));

        _tips.SetToolTip(_add, "Add trace paper over this page");
        _add.Click += (_, _) => { _run(TracePaper.Add()); _refocus(); };
        _root.Controls.Add(_add);

        _empty.Margin = new Padding(2, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8));
        _root.Controls.Add(_empty);

        // Only the width is set here. RebuildRows sets the height from the number of rows.
        _list.Width = width;
        _root.Controls.Add(_list);
        _drawingOn.Margin = new Padding(2, 0, 0, LogicalToDeviceUnits(4));
        _root.Controls.Add(_drawingOn);

        FlowLayoutPanel sheetRow = Row();
        foreach (Button edit in new[] { _up, _down, _rename, _remove })
        {
            edit.Margin = new Padding(0, 0, LogicalToDeviceUnits(4), 0);
            sheetRow.Controls.Add(edit);
        }
        _root.Controls.Add(sheetRow);

        FlowLayoutPanel menuRow = Row();
        menuRow.Controls.Add(_sheet);
        _root.Controls.Add(menuRow);
        _tips.SetToolTip(_sheet, "Merge, copy, move, lock or export the chosen sheet");
        // Opens the menu just below the button. The menu is rebuilt each time it opens.
        _sheet.Click += (_, _) => ShowSheetMenu(_sheet, new Point(0, _sheet.Height));

        // The buttons stay clickable only where Apply found CanMoveUp or CanMoveDown true for the
        // active sheet.
        _up.Click += (_, _) => WithActive(s => _run(TracePaper.Reorder(s.Id, "up")));
        _down.Click += (_, _) => WithActive(s => _run(TracePaper.Reorder(s.Id, "down")));
        _rename.Click += (_, _) => WithActive(AskRename);
        _remove.Click += (_, _) => WithActive(RemoveSheet);

        FlowLayoutPanel tintRow = Row();
        tintRow.Controls.Add(Lab("Tint", 64));
        tintRow.Controls.Add(_white);
        tintRow.Controls.Add(_yellow);
        _yellow.Margin = _white.Margin = new Padding(0, 0, LogicalToDeviceUnits(12), 0);
        _root.Controls.Add(tintRow);
        // Click fires for user clicks but not when Apply sets Checked. SetTint also returns early
        // while syncing.
        _white.Click += (_, _) => SetTint("white");
        _yellow.Click += (_, _) => SetTint("yellow");

        FlowLayoutPanel opacityRow = Row();
        opacityRow.Controls.Add(Lab("Opacity", 64));
        _opacity.Size = new Size(LogicalToDeviceUnits(170), LogicalToDeviceUnits(RowHeight));
        _opacity.TickFrequency = 10;
        _opacity.SmallChange = 5;
        _opacity.LargeChange = 10;
        _percent.Size = new Size(LogicalToDeviceUnits(46), LogicalToDeviceUnits(RowHeight));
        opacityRow.Controls.Add(_opacity);
        opacityRow.Controls.Add(_percent);
        _root.Controls.Add(opacityRow);

        // The label always follows the slider. User changes restart the 300 ms timer, so only the
        // value left 300 ms after the last change is sent. For example, a keyboard run of 50→55→60
        // sends one script for 60.
        _opacity.ValueChanged += (_, _) =>
        {
            _percent.Text = $"{_opacity.Value} %";
            if (_syncing) return;
            _opacityTimer.Stop();
            _opacityTimer.Start();
        };
        // Releasing the mouse sends a pending value at once instead of waiting for the timer.
        _opacity.MouseUp += (_, _) => { if (_opacityTimer.Enabled) SendOpacity(); };

        _dim.Margin = new Padding(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(4));
        _tips.SetToolTip(_dim, "Off: the tint multiplies and the drawing stays at full strength");
        _root.Controls.Add(_dim);
        // Click fires after the box toggles, so Checked already holds the new value to send.
        _dim.Click += (_, _) => WithActive(s => { if (!_syncing) _run(TracePaper.SetDim(s.Id, _dim.Checked)); });

        FlowLayoutPanel placeRow = Row();
        placeRow.Controls.Add(Lab("Position", 64));
        _adjust.Margin = new Padding(0, 0, LogicalToDeviceUnits(12), 0);
        placeRow.Controls.Add(_adjust);
        placeRow.Controls.Add(_reset);
        _root.Controls.Add(placeRow);
        _tips.SetToolTip(_adjust, "Drag the sheet with its markups; the round handle above it turns it (Shift snaps to 15°); the arrow keys nudge; Return finishes");
        _tips.SetToolTip(_reset, "Put the sheet back where it was added");
        _adjust.Click += (_, _) =>
        {
            if (_syncing) return;
            // A sheet id starts moving or turning that sheet, and null ends it. With no active
            // sheet nothing is sent, but focus is still returned.
            WithActive(s => _run(TracePaper.Adjust(_adjust.Checked ? s.Id : null)));
            _refocus();
        };
        _reset.Click += (_, _) => WithActive(s => _run(TracePaper.ResetPosition(s.Id)));

        FlowLayoutPanel clipRow = Row();
        clipRow.Controls.Add(Lab("Clip", 64));
        clipRow.Controls.Add(_clip);
        _root.Controls.Add(clipRow);
        _clipMenu.Items.Add("Clip to Rectangle", null, (_, _) => ClipDraw(false));
        _clipMenu.Items.Add("Clip to Polygon", null, (_, _) => ClipDraw(true));
        _clipMenu.Items.Add("Clip to Selection", null, (_, _) => { WithActive(s => _run(TracePaper.ClipSelectionScript(s.Id))); _refocus(); });
        _clipMenu.Items.Add(new ToolStripSeparator());
        _clipMenu.Items.Add("Whole Page", null, (_, _) => { WithActive(s => _run(TracePaper.ClipPageScript(s.Id))); _refocus(); });
        _clip.Click += (_, _) => _clipMenu.Show(_clip, new Point(0, _clip.Height));

        FlowLayoutPanel exportRow = Row();
        exportRow.Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0);
        exportRow.Controls.Add(Lab("In exports:", 64));
        // The items keep the order of ExportModes, so a SelectedIndex maps straight back to its
        // mode key in the handler below.
        foreach ((string _, string label) in TracePaper.ExportModes)
            _export.Items.Add(label);
        _export.Width = LogicalToDeviceUnits(150);
        exportRow.Controls.Add(_export);
        _root.Controls.Add(exportRow);
        // SelectionChangeCommitted is raised by user choices, not by Apply setting SelectedIndex,
        // so syncing cannot send a script from here.
        _export.SelectionChangeCommitted += (_, _) =>
        {
            if (_export.SelectedIndex >= 0)
                _run(TracePaper.SetExportMode(TracePaper.ExportModes[_export.SelectedIndex].Item1));
            _refocus();
        };

        // Width is capped at the content width so long text wraps. A height of zero leaves the
        // height unlimited.
        _hint.MaximumSize = new Size(LogicalToDeviceUnits(ContentWidth), 0);
        _hint.Margin = new Padding(2, LogicalToDeviceUnits(6), 0, 0);
        _root.Controls.Add(_hint);

        _sheetControls.AddRange([_up, _down, _rename, _remove, _white, _yellow, _opacity, _dim, _adjust, _reset, _clip]);
    }

    /// <summary>
    /// A horizontal, non-wrapping, auto-sized row with a small vertical margin, used for each
    /// labelled line of the panel.
    /// </summary>
    FlowLayoutPanel Row() => new()
    {
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(2))
    };

    /// <summary>
    /// A fixed-width muted caption. With equal widths, the controls after each caption line up in
    /// one column.
    /// </summary>
    Label Lab(string text, int width) => new Label
    {
        Text = text,
        AutoSize = false,
        Width = LogicalToDeviceUnits(width),
        Height = LogicalToDeviceUnits(RowHeight - 4),
        TextAlign = ContentAlignment.MiddleLeft,
        Tag = Chrome.MutedTag,
        UseMnemonic = false
    };

    /// <summary>
    /// Stores the state, then refreshes every control from it under _syncing and suspended layout.
    /// Finally it resizes the window to fit. Apply can be called repeatedly with the same state,
    /// and the rows are rebuilt only when their content changed.
    /// </summary>
    public void Apply(TraceState state)
    {
        _state = state;
        if (!_built) return;
        _syncing = true;
        SuspendLayout();
        _root.SuspendLayout();
        try
        {
            bool any = state.Sheets.Count > 0;
            _empty.Visible = !any;
            _list.Visible = any;
            RebuildRows();

            // A null active sheet means the drawing itself is chosen.
            TraceSheet active = state.ActiveSheet;
            foreach (Control c in _sheetControls)
                c.Enabled = active != null;
            // Narrows the general enable: the first sheet cannot move up and the last cannot move
            // down.
            _up.Enabled = active != null && state.CanMoveUp(active.Id);
            _down.Enabled = active != null && state.CanMoveDown(active.Id);
            _white.Checked = active?.IsWhite == true;
            _yellow.Checked = active?.IsYellow == true;
            // While a send is pending, the slider keeps the user's value rather than snapping back
            // to the older state.
            if (active != null && !_opacityTimer.Enabled)
                _opacity.Value = active.Percent;
            if (active == null) _percent.Text = "";
            _dim.Checked = active?.Dim == true;
            _adjust.Checked = state.Adjusting && active != null;
            // FindIndex gives −1 for a mode not in the list, and Math.Max then falls back to the
            // first entry.
            _export.SelectedIndex = Math.Max(0, TracePaper.ExportModes.ToList().FindIndex(e => e.Item1 == state.ExportMode));
            _drawingOn.Text = TraceSheets.DrawingOnText(state);
            _drawingOn.Visible = any;
            // Accent colour when the drawing goes onto a sheet, muted when it goes onto the
            // drawing.
            _drawingOn.ForeColor = state.DrawingOnSheet != null ? Chrome.Accent : Chrome.TextMuted;
            _hint.Text = active?.Locked == true ? TraceSheets.LockedText(active.Name) : "";
            _hint.Visible = _hint.Text.Length > 0;
        }
        finally
        {
            // The finally block ensures layout resumes and _syncing is cleared even if a step
            // above throws.
            _root.ResumeLayout(true);
            ResumeLayout(true);
            _syncing = false;
        }
        // Runs after layout has resumed, so the preferred size reflects the new visibility of the
        // list, hint and labels.
        Relayout();
    }

    /// <summary>One row per sheet, with the drawing's own row beneath them.</summary>
    void RebuildRows()
    {
        // Only rebuild when the rows have something new in them.
        string key = string.Join("\n", _state.Sheets.Select(s => $"{s.Id}\t{s.Name}\t{s.Visible}\t{s.Colour}\t{s.Markups}\t{s.Locked}")) + "\n" + _state.Active;
        // Only what the rows display goes into the key. For example, an opacity change leaves the
        // rows alone, while a rename or a change of active sheet rebuilds them.
        if (key == _rowsKey) return;
        _rowsKey = key;
        // The children are copied first because removing them changes the collection. Removed
        // controls are disposed here because the list no longer owns them.
        foreach (Control child in _list.Controls.Cast<Control>().ToList())
        {
            _list.Controls.Remove(child);
            child.Dispose();
        }
        // Rows are stacked by hand at multiples of the row height, with no layout panel.
        int top = 0, width = LogicalToDeviceUnits(ContentWidth), height = LogicalToDeviceUnits(RowHeight);
        foreach (TraceSheet sheet in _state.Sheets)
        {
            Control row = SheetRow(sheet, sheet.Id == _state.Active, width, height);
            row.Location = new Point(0, top);
            _list.Controls.Add(row);
            top += height;
        }
        // The drawing row always comes last and is marked active when no sheet is active.
        Control drawing = DrawingRow(_state.Active == null, width, height);
        drawing.Location = new Point(0, top);
        _list.Controls.Add(drawing);
        top += height;
        // The height is capped at six rows. At 96 DPI, three sheets plus the drawing give 4×28+2 =
        // 114 pixels. Seven sheets would give 226, capped to 168, and AutoScroll supplies the
        // scrollbar.
        _list.Height = Math.Min(top + 2, LogicalToDeviceUnits(MaxListHeight));
    }

    Control SheetRow(TraceSheet sheet, bool active, int width, int height)
    {
        // The accessible name reads out the name, the markup count, and the locked and active
        // flags, because the row's visuals are not text.
        TraceRow row = new(active) { Size = new Size(width, height), TabStop = true, AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = $"{sheet.Name}, {TracePaper.CountText(sheet.Markups)}{(sheet.Locked ? ", locked" : "")}{(active ? ", active" : "")}" };
        CheckBox visible = new() { Checked = sheet.Visible, Size = new Size(LogicalToDeviceUnits(22), height), Location = new Point(LogicalToDeviceUnits(4), 0),
            AccessibleName = $"Show {sheet.Name}", Text = "" };
        // The visibility box is left out of the mouse wiring below, so clicking it toggles
        // visibility without choosing or dragging the row.
        visible.Click += (_, _) => { if (!_syncing) _run(TracePaper.SetVisible(sheet.Id, visible.Checked)); };
        SwatchPanel swatch = new(Chrome.Hex(sheet.Colour)) { Size = new Size(LogicalToDeviceUnits(14), LogicalToDeviceUnits(14)), Location = new Point(LogicalToDeviceUnits(30), (height - LogicalToDeviceUnits(14)) / 2) };
        Label name = new() { Text = TraceSheets.RowName(sheet), AutoSize = false, AutoEllipsis = true, Height = height, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Location = new Point(LogicalToDeviceUnits(52), 0) };
        Label count = new() { Text = TracePaper.CountText(sheet.Markups), AutoSize = false, Width = LogicalToDeviceUnits(70), Height = height, TextAlign = ContentAlignment.MiddleRight, Tag = Chrome.MutedTag, UseMnemonic = false, Location = new Point(width - LogicalToDeviceUnits(74), 0) };
        // The name fills the gap up to the right-aligned count. AutoEllipsis trims long names, and
        // the tooltip shows them in full.
        name.Width = count.Left - name.Left;
        row.Controls.AddRange([visible, swatch, name, count]);

        // Every visible part shares the same mouse handlers. Positions are converted to screen
        // coordinates because each part has its own origin.
        Control[] parts = [row, swatch, name, count];
        foreach (Control control in parts)
        {
            control.DoubleClick += (_, _) => AskRename(sheet);
            control.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _drag = (sheet.Id, control.PointToScreen(e.Location), false); };
            control.MouseMove += (_, e) => DragMove(control.PointToScreen(e.Location));
            // A right-click chooses the sheet before opening the menu, so the menu acts on this
            // sheet. Any other release ends a drag or counts as a click.
            control.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) { Choose(sheet.Id); ShowSheetMenu(control, e.Location); return; } DragEnd(sheet.Id, control.PointToScreen(e.Location)); };
        }
        _tips.SetToolTip(row, "Drag to reorder; double-click to rename");
        // Lets the keyboard choose a row, since rows can take focus.
        row.KeyDown += (_, e) => RowKey(e, sheet.Id);
        _tips.SetToolTip(name, sheet.Name);
        return row;
    }

    /// <summary>
    /// The drawing's row has no visibility box, swatch or count. Clicking it chooses the drawing
    /// (null) and never starts a drag.
    /// </summary>
    Control DrawingRow(bool active, int width, int height)
    {
        TraceRow row = new(active) { Size = new Size(width, height), TabStop = true, AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = "Drawing" + (active ? ", active" : "") };
        Label name = new() { Text = "Drawing", AutoSize = false, Height = height, Width = width - LogicalToDeviceUnits(52),
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Location = new Point(LogicalToDeviceUnits(52), 0) };
        row.Controls.Add(name);
        _tips.SetToolTip(name, "Draw on the drawing itself");
        foreach (Control control in new Control[] { row, name })
            control.Click += (_, _) => Choose(null);
        row.KeyDown += (_, e) => RowKey(e, null);
        return row;
    }

    void RowKey(KeyEventArgs e, string id)
    {
        // Suppressing the key press stops Return or Space from also reaching KeyPress after the
        // choice is made.
        if (e.KeyCode is Keys.Return or Keys.Space)
        {
            e.SuppressKeyPress = true;
            Choose(id);
        }
    }

    (string Id, Point At, bool Moved)? _drag;

    /// <summary>
    /// A drag counts as moved only after the pointer travels more than 5 logical pixels vertically,
    /// and only when there are at least two sheets. After that the method does nothing until
    /// DragEnd.
    /// </summary>
    void DragMove(Point screen)
    {
        if (_drag is not { } dragging || dragging.Moved || _state.Sheets.Count < 2) return;
        if (Math.Abs(screen.Y - dragging.At.Y) > LogicalToDeviceUnits(5))
        {
            _drag = dragging with { Moved = true };
            Cursor = Cursors.SizeNS;
        }
    }

    void DragEnd(string id, Point screen)
    {
        (string Id, Point At, bool Moved)? dragging = _drag;
        _drag = null;
        Cursor = Cursors.Default;
        // With no press recorded, no movement, or a different sheet, the release is treated as a
        // click.
        if (dragging == null || !dragging.Value.Moved || dragging.Value.Id != id)
        {
            Choose(id);   // A click, which chooses
            return;
        }
        // Converts the drop point to the list's scrolled content. AutoScrollPosition.Y is zero or
        // negative, so subtracting it adds the scrolled distance. At 96 DPI with no scroll, a drop
        // 70 pixels down gives 70/28 = row 2 from the top. Math.Max prevents division by zero.
        int at = (_list.PointToClient(screen).Y - _list.AutoScrollPosition.Y) / Math.Max(1, LogicalToDeviceUnits(RowHeight));
        // The top-down row index and the sheet count go through BottomFirst before the reorder
        // script is built.
        _run(TraceSheets.ReorderTo(id, TraceSheets.BottomFirst(at, _state.Sheets.Count)));
        _refocus();
    }

    /// <summary>The sheet commands, greyed where they don't apply or aren't allowed.</summary>
    void ShowSheetMenu(Control at, Point where)
    {
        // The menu is rebuilt on each opening, so titles, enabled and checked states reflect the
        // current state and clipboard.
        _sheetMenu.Items.Clear();
        bool pasting = ClipboardHasSheet?.Invoke() ?? false;
        foreach (TraceSheetCommand cmd0 in TraceSheets.Commands)
        {
            // Null entries in the command list mark separators.
            if (cmd0 == null) { _sheetMenu.Items.Add(new ToolStripSeparator()); continue; }
            TraceSheetCommand cmd = cmd0;
            // Missing callbacks count as allowed. A disallowed command is disabled, and its
            // tooltip is replaced with a purchase notice.
            bool paid = Allowed?.Invoke(cmd) ?? true;
            ToolStripMenuItem item = new(TraceSheets.Title(cmd, _state), null, (_, _) => Command?.Invoke(cmd))
            {
                Enabled = paid && TraceSheets.Enabled(cmd, _state, pasting),
                Checked = TraceSheets.Checked(cmd, _state),
                ToolTipText = paid ? cmd.Tip : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
            };
            _sheetMenu.Items.Add(item);
        }
        _sheetMenu.Show(at, where);
    }

    /// <summary>
    /// Does nothing for the sheet that is already active, so clicks on it send nothing. A null id
    /// chooses the drawing.
    /// </summary>
    void Choose(string id)
    {
        if (id == _state.Active) return;
        _run(TracePaper.SetActive(id));
        _refocus();
    }
    /// <summary>
    /// Silently does nothing when no sheet is active.
    /// </summary>
    void WithActive(Action<TraceSheet> act)
    {
        if (_state.ActiveSheet is { } s) act(s);
    }

    void SetTint(string tint)
    {
        if (_syncing) return;
        WithActive(s => _run(TracePaper.SetTint(s.Id, tint)));
    }

    void SendOpacity()
    {
        // Stopping the timer first clears Enabled, so the next Apply may sync the slider again.
        // The script is sent only if the value differs from the state's percent.
        _opacityTimer.Stop();
        WithActive(s =>
        {
            if (_opacity.Value != s.Percent)
                _run(TracePaper.SetOpacity(s.Id, TracePaper.OpacityOf(_opacity.Value)));
        });
    }

    void ClipDraw(bool polygon)
    {
        WithActive(s => _run(TracePaper.ClipDraw(s.Id, polygon)));
        _refocus();
    }

    void AskRename(TraceSheet sheet)
    {
        // The dialog result goes through CleanName. A null or unchanged name sends nothing.
        string name = TracePaper.CleanName(InputDialog.Ask(this, "Rename Trace Paper", "The name of this sheet (it is also its layer's name).", sheet.Name, false));
        if (name != null && name != sheet.Name)
            _run(TracePaper.RenameScript(sheet.Id, name));
    }

    void RemoveSheet(TraceSheet sheet)
    {
        bool keepMarkups = false;
        // The dialog appears only when NeedsConfirm says so; otherwise the sheet is removed with
        // its markups. Cancel is the default and returns without sending or refocusing, and Keep
        // Markups sets keepMarkups.
        if (TracePaper.NeedsConfirm(sheet))
        {
            TaskDialogButton remove = new("Remove", true, true);
            TaskDialogButton keep = new("Keep Markups", true, true);
            TaskDialogButton cancel = TaskDialogButton.Cancel;
            TaskDialogPage page = new()
            {
                Caption = Edition.DisplayName,
                Heading = TracePaper.RemoveTitle(sheet.Markups),
                Icon = TaskDialogIcon.None
            };
            page.Buttons.Add(remove);
            page.Buttons.Add(keep);
            page.Buttons.Add(cancel);
            page.DefaultButton = cancel;
            TaskDialogButton chosen = Alert.ShowDialog(this, page);
            if (chosen == cancel) return;
            keepMarkups = chosen == keep;
        }
        _run(TracePaper.RemoveScript(sheet.Id, keepMarkups));
        _refocus();
    }

    void Relayout()
    {
        // The content width plus the 8 pixels of root padding on each side.
        int width = LogicalToDeviceUnits(ContentWidth + 16);
        _root.Width = width;
        Size preferred = _root.GetPreferredSize(new Size(width, 0));
        // The preferred height for that width goes through FrameFor to get the client size.
        // ClientSize is set only when it differs, to avoid a needless resize.
        Size client = FrameFor(new Size(width, preferred.Height));
        if (ClientSize != client)
            ClientSize = client;
        _root.Bounds = new Rectangle(ContentBounds.Location, new Size(width, preferred.Height));
    }

    /// <summary>
    /// Sets the owner if it changed. The first call places the panel 40 pixels in from the owner's
    /// right edge, never left of its left edge, and 140 pixels below its top. Later calls keep
    /// wherever the panel was moved to.
    /// </summary>
    public void ShowOver(Form owner)
    {
        if (Owner != owner)
            Owner = owner;
        if (!_placed)
        {
            _placed = true;
            Rectangle frame = owner.Bounds;
            Location = new Point(Math.Max(frame.Left, frame.Right - Width - LogicalToDeviceUnits(40)), frame.Top + LogicalToDeviceUnits(140));
        }
        Relayout();
        if (!Visible)
            Show(owner);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Raised for both showing and hiding, since it fires on every visibility change.
        ShownChanged?.Invoke();
    }

    public override void ApplyColors()
    {
        base.ApplyColors();
        if (!_built) return;
        Chrome.Style(_root, PanelBack, null);
        // Rows capture colours when they are created, for example TraceRow's background, so
        // clearing the key forces Apply to rebuild them in the new colours.
        _rowsKey = "";
        Apply(_state);
    }

    protected override Color PanelBack => Chrome.Canvas;

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        if (!_built) return;
        // Rows are sized in device pixels at creation, so a DPI change needs a full rebuild.
        _rowsKey = "";
        Apply(_state);
    }

    /// <summary>A sheet's colour swatch in its list row.</summary>
    sealed class SwatchPanel : Panel
    {
        readonly Color _colour;
        public SwatchPanel(Color colour)
        {
            _colour = colour;
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.Graphic;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // The border is drawn one pixel inside the width and height because DrawRectangle
            // covers one pixel beyond the rectangle it is given.
            using (SolidBrush brush = new(_colour)) e.Graphics.FillRectangle(brush, 0, 0, Width, Height);
            using Pen edge = new(Chrome.BorderStrong);
            e.Graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// A list row with a keyboard focus ring and, when it is the active one, a tinted background and an accent rail.
    /// </summary>
    sealed class TraceRow : Panel
    {
        readonly bool _active;

        public TraceRow(bool active)
        {
            _active = active;
            DoubleBuffered = true;
            // Inactive rows are transparent and show the list's own background.
            BackColor = active ? Chrome.AccentTint : Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The rail width scales with DPI at one pixel per 48 DPI, never below 2: 2 at 96 DPI,
            // 4 at 192.
            if (_active)
                using (SolidBrush rail = new(Chrome.Accent))
                    e.Graphics.FillRectangle(rail, 0, 0, Math.Max(2, DeviceDpi / 48), Height);
            if (Focused)
                Chrome.DrawFocusRing(e.Graphics, new RectangleF(1, 1, Width - 2f, Height - 2f), DeviceDpi);
        }

        /// <summary>
        /// Repaints so the focus ring appears when the row gains focus; OnLostFocus repaints to
        /// remove it.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// Marks Return and Space as input keys, so they reach the row's KeyDown handler rather
        /// than being taken as dialog keys.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) =>
            keyData is Keys.Return or Keys.Space || base.IsInputKey(keyData);
    }
}
