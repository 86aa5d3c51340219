namespace Allelin;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// The list as ROWS, at the bottom of the window: one row per markup, a column per
/// property, so you sort, filter and arrange the columns.
/// </summary>
sealed partial class MainForm : Form
{
    void BuildMarkupsTable()
    {
        _dockTable = new MarkupsTableView(_tableState) { Dock = DockStyle.Fill };
        _popTable = new MarkupsTableView(_tableState) { Dock = DockStyle.Fill, Visible = false };
        foreach (var t in new[] { _dockTable, _popTable })
        {
            t.RowsChosen += OnTableRowsChosen;
            t.RowActivated += EditMarkup;
            t.DeleteRequested += rows => DeleteMarkupIds(
                [.. rows.Select(r => r.Id)], rows.All(r => SetRows.IsOpenFile(r, OpenKey)));
            t.RowMenuRequested += ShowTableRowMenu;
            t.EditsInPlace = (row, id) => _ready && Allowed(Command.EditListComments)
                && SetRows.IsOpenFile(row, OpenKey) && MarkupsTable.EditsInPlace(row, id);
            t.CommentEdited += (row, text) => EditMarkupsAsync([row.Id],
                m => MarkupTable.SetCell(m, "comments", text));
            t.StatusEditRequested += ShowTableStatusMenu;
        }
        _dockTable.RowsChanged += UpdateTableCaption;

        _tableBar.Height = LogicalToDeviceUnits(ToolButtonSize);
        _tableBar.Padding = new Padding(LogicalToDeviceUnits(10), 0, LogicalToDeviceUnits(6), 0);
        _tableCaption.Font = Chrome.CaptionFont;
        _tableClose.Size = new Size(LogicalToDeviceUnits(22), LogicalToDeviceUnits(22));
        _tableClose.Dock = DockStyle.Right;
        _tableClose.Backdrop = () => Chrome.Canvas;
        _tableClose.Click += (_, _) => SetTableShown(false);
        _tableTips.SetToolTip(_tableClose, "Hide the Markups Table (Ctrl+Shift+M)");
        _tableBar.Controls.Add(_tableCaption);
        _tableBar.Controls.Add(_tableClose);          // Right-docked, laid out first
        _tableHost.Controls.Add(_dockTable);
        _tableHost.Controls.Add(_tableBar);
        _tableSplitter.Height = LogicalToDeviceUnits(5);
        _tableSplitter.MinSize = LogicalToDeviceUnits(120);
        _tableSplitter.MinExtra = LogicalToDeviceUnits(160);
        _tableSplitter.Paint += (_, e) =>
        {
            // The splitter's fill, a top line and a notch in the middle.
            var r = _tableSplitter.ClientRectangle;
            using var fill = new SolidBrush(Chrome.Canvas);
            e.Graphics.FillRectangle(fill, r);
            using var pen = new Pen(Chrome.Border);
            e.Graphics.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
            Chrome.DrawNotch(e.Graphics, r, false, Chrome.BorderStrong, _tableSplitter.DeviceDpi);
        };
        _tableSplitter.SplitterMoved += (_, _) =>
        {
            if (_tableSlide is null && _tableHost.Visible)
                AppSettings.MarkupsTableHeight = Logical(_tableHost.Height);
        };
        _tableSlideTimer.Tick += (_, _) => StepTableSlide();
        _listPanel.Controls.Add(_popTable);          // a float shows the text table too
        _popTable.BringToFront();
        _listPanel.ParentChanged += (_, _) => UpdateListBody();
        _tableShown = AppSettings.MarkupsTableVisible;
        FormClosed += (_, _) => { _tableSlideTimer.Dispose(); _tableTips.Dispose(); };
        ApplyTableChrome();
    }

    /// <summary>The Markups region of a column: the splitter, then the table.</summary>
    void AddMarkupsTableDock(Control column)
    {
        column.Controls.Add(_tableSplitter);
        column.Controls.Add(_tableHost);
    }

    ToolStripMenuItem BuildMarkupsTableItem()
    {
        _tableMenuItem = Item("Markups &Table", Keys.Control | Keys.Shift | Keys.M,
            (_, _) => SetTableShown(!_tableShown), "Ctrl+Shift+M");
        _tableMenuItem.ToolTipText = "A wide table of the markups along the bottom of the window: "
            + "sort, filter and arrange its columns";
        _tableMenuItem.Checked = _tableShown;
        return _tableMenuItem;
    }

    /// <summary>After a rebuild: a shown table is sized, made visible and populated.</summary>
    void ApplyTableLayout()
    {
        if (!_tableShown)
            return;
        _tableHost.Height = TableHeight();
        _tableHost.Visible = _tableSplitter.Visible = true;
        RefreshList(true);
    }

    /// <summary>The table's height: the saved height, clamped to the room its parent
    /// has.</summary>
    int TableHeight()
    {
        int available = Logical(Math.Max(_tableSplitter.MinSize, _tableHost.Parent?.ClientSize.Height ?? 0));
        int wanted = available > 0
            ? MarkupsTable.ClampHeight(AppSettings.MarkupsTableHeight, available)
            : AppSettings.MarkupsTableHeight;
        return LogicalToDeviceUnits(wanted);
    }

    void SetTableShown(bool shown)
    {
        _tableShown = shown;
        AppSettings.MarkupsTableVisible = shown;
        _tableMenuItem.Checked = shown;
        SlideTable(shown);
        if (shown)
        {
            RefreshList(true);          // rows come from the CURRENT sheet, not the stale ones
            _dockTable.FocusTable();
        }
        else if (_dockTable.TableFocused)
            _webView.Focus();           // focus left inside: hand the keys back
    }

    void SlideTable(bool show)
    {
        _tableSlideTimer.Stop();
        int target = show ? TableHeight() : 0;
        if (show && !_tableHost.Visible)   // unfold from the line, not from last height
        {
            _tableHost.Height = 0;
            _tableHost.Visible = _tableSplitter.Visible = true;
        }
        if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
        {
            _tableSlide = null;
            FinishTableSlide(show, target);
            return;
        }
        _tableSlide = (_tableHost.Height, target, show);
        _tableSlideClock.Restart();
        _tableSlideTimer.Start();
    }

    void StepTableSlide()
    {
        if (_tableSlide is not (var from, var to, var show))
        {
            _tableSlideTimer.Stop();    // never ticked without a slide; belt and braces
            return;
        }
        double t = Math.Min(1, _tableSlideClock.Elapsed.TotalMilliseconds / 140);
        _tableHost.Height = (int)Math.Round(from + (to - from) * Theme.Ease(t));
        if (t < 1)
            return;
        _tableSlideTimer.Stop();
        _tableSlide = null;
        FinishTableSlide(show, to);
    }

    void FinishTableSlide(bool show, int height)
    {
        if (show)
        {
            _tableHost.Height = height;
        }
        else
        {
            _tableHost.Visible = _tableSplitter.Visible = false;
        }
    }

    // --- Repaint paths ------------------------------------------------------

    /// <summary>The "Markups Table" float is shown right now.</summary>
    bool PopTableShown => AppSettings.ListDetached && _listShown && _listPanel.Parent is DetachedPanelForm;

    /// <summary>Updates the markups tables from the current rows: the dock when it is
    /// shown, the float only when it is showing.</summary>
    void RefreshTables()
    {
        if (_dockTable is null)
            return;
        if (_tableShown)
            _dockTable.SetRows(_list.All, _columns);
        if (PopTableShown)
            _popTable.SetRows(ListTextRows(), _columns);
        UpdateTableCaption();
        SyncTableSelection();
    }

    /// <summary>The rows the float's table shows - the SAME filtered rows as the
    /// list.</summary>
    IReadOnlyList<MarkupRow> ListTextRows()
    {
        // No filter: every row is shown, so the common case builds NOTHING.
        if (MarkupTable.FilterWords(_filterBox.Text).Length == 0)
            return _list.All;
        var shown = new HashSet<string>(_list.Rows.Select(r => r.Key), StringComparer.Ordinal);
        return [.. _list.All.Where(r => shown.Contains(r.Key))];
    }

    /// <summary>The list panel's body: the markups table when the float is open, the text
    /// list otherwise.</summary>
    void UpdateListBody()
    {
        if (_popTable is null)
            return;
        bool floatOpen = _listPanel.Parent is DetachedPanelForm;
        _popTable.Visible = floatOpen;
        _markupList.Visible = !floatOpen;
        if (floatOpen)
            RefreshTables();
    }

    void UpdateTableCaption()
    {
        if (_dockTable is null)
            return;
        _tableCaption.Text = Theme.Caption(MarkupsTableText.CaptionText(
            _dockTable.ShownCount, _dockTable.TotalCount, CultureInfo.CurrentCulture));
        _tableHost.AccessibleDescription = _tableCaption.Text;     // what a screen reader names the pane
    }

    /// <summary>The visible tables that don't hold the focus reflect the drawing
    /// selection.</summary>
    void SyncTableSelection()
    {
        if (_dockTable is null)
            return;
        var wanted = new HashSet<string>(_selection, StringComparer.Ordinal);
        string open = OpenKey;
        foreach (var t in new[] { _dockTable, _popTable })
            if (t.Visible && !t.TableFocused)
                t.Select(r => SetRows.IsOpenFile(r, open) && wanted.Contains(r.Id), true);
    }

    /// <summary>Table rows were picked: the ones on the open file show on the
    /// drawing.</summary>
    void OnTableRowsChosen(IReadOnlyList<MarkupRow> rows)
    {
        if (!_ready)
            return;
        string open = OpenKey;
        var ids = rows.Where(r => SetRows.IsOpenFile(r, open)).Select(r => r.Id).ToList();
        if (ids.Count > 0)
            ShowRows(ids);
    }

    /// <summary>Show / Edit… and the row commands, for the ROWS the right-click was
    /// on.</summary>
    void ShowTableRowMenu(IReadOnlyList<MarkupRow> rows, Point screen)
    {
        if (rows.Count == 0 || IsDisposed)
            return;
        string open = OpenKey;
        bool here = rows.All(r => SetRows.IsOpenFile(r, open));       // drawn on the open file
        var ids = rows.Where(r => SetRows.IsOpenFile(r, open)).Select(r => r.Id).ToList();
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        menu.Items.Add(new ToolStripMenuItem("&Show on Sheet", null,
            (_, _) => { if (here) ShowRows(ids); else ActivateSetRow(rows[0]); }));
        menu.Items.Add(new ToolStripMenuItem("&Edit…", null, (_, _) => EditMarkup(rows[0])) { Enabled = rows.Count == 1 });
        if (here && _ready)
        {
            var req = new ContextRequest(0, 0, ids, "", null, null, null);
            bool locked = rows.All(r => r.Locked);
            menu.Items.Add(new ToolStripSeparator());
            foreach (var entry in MarkupsTable.RowMenu(Edition.IsPro))
            {
                if (entry is not Command cmd)
                { if (menu.Items[^1] is not ToolStripSeparator) menu.Items.Add(new ToolStripSeparator()); continue; }
                if (cmd == Command.Lock && locked || cmd == Command.Unlock && !locked)
                    continue;       // the toggle never offers what it already is
                ToolStripItem? item = cmd switch
                {
                    Command.Delete => new ToolStripMenuItem("De&lete", null, (_, _) => DeleteMarkupIds(ids, true)),
                    Command.Lock or Command.Unlock => new ToolStripMenuItem(cmd == Command.Lock ? "Loc&k" : "&Unlock", null,
                        (_, _) =>
                        {
                            if (Allowed(cmd))
                                EditMarkupsAsync(ids, m => m["locked"] = cmd == Command.Lock);
                        }),
                    _ => ContextItem(cmd, req, true),
                };
                if (item is not null)
                    menu.Items.Add(item);
            }
            if (menu.Items[^1] is ToolStripSeparator trailing)
                menu.Items.Remove(trailing);
        }
        WatchMenu(menu, "context");
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(screen);
    }

    /// <summary>The Status chooser over the clicked rows, the first row's status
    /// ticked.</summary>
    void ShowTableStatusMenu(IReadOnlyList<MarkupRow> rows, Point screen)
    {
        if (rows.Count == 0 || IsDisposed)
            return;
        var ids = rows.Select(r => r.Id).ToList();
        string current = rows[0].Status.Length > 0 ? rows[0].Status : "None";
        var menu = new ContextMenuStrip();
        foreach (string name in StatusNames)
        {
            string value = name;
            menu.Items.Add(new ToolStripMenuItem(name, null, (_, _) => SetStatusAsync(ids, value)) { Checked = name == current });
        }
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(screen);
    }

    /// <summary>The bar's chrome from the current <c>Chrome</c> colours; the tables
    /// recolour too.</summary>
    void ApplyTableChrome()
    {
        if (_dockTable is null)
            return;
        _tableHost.BackColor = Chrome.Canvas;
        _tableBar.BackColor = Chrome.Canvas;
        _tableCaption.ForeColor = Chrome.TextFaint;
        _tableCaption.BackColor = Chrome.Canvas;
        _tableClose.Invalidate();
        _tableSplitter.Invalidate();
        _dockTable.ApplyColors();
        _popTable.ApplyColors();
    }
}
