/*
 * Draws the owner-drawn markup list and handles its interaction: group headers and markup rows,
 * tooltips, header clicks, selection, scrolling, editing a markup's fields, menu command state and
 * CSV export. Each entry in _list.Items is either a markup row or a group header, and drawing
 * branches on that. HeaderLayout computes header geometry once, and drawing, tooltips and click
 * hit-testing all use it, so clickable areas match what is painted. Code that changes the list
 * selection itself sets _syncingList while it does so. Rows chosen in the list are sent to the
 * page as one script, built by ShowRows.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Sizes the totals box to fit its word-wrapped text at the current width. The height never
    /// drops below 22 logical pixels and adds 6 pixels of padding. For example, text that needs 40
    /// pixels at 96 DPI gives a height of max(22, 46) = 46.
    /// </summary>
    private void FitTotals()
    {
        var width = _listTotals.ClientSize.Width - _listTotals.Padding.Horizontal;
        // A zero or negative width means the box is collapsed, so wrapping cannot be measured.
        if (width <= 0) return;
        var needed = TextRenderer.MeasureText(_listTotals.Text, _listTotals.Font,
            new Size(width, 0), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        var height = Math.Max(LogicalToDeviceUnits(22), needed + LogicalToDeviceUnits(6));
        // Leaving early when the height is unchanged avoids a resize and relayout on every call.
        if (_listTotals.Height == height) return;
        _listTotals.Height = height;
        // The panel relayout is posted to the message queue rather than run inside the current
        // call. It is skipped if the form is disposed by the time it runs.
        BeginInvoke(new Action(() => { if (!IsDisposed) _listPanel.PerformLayout(); }));
    }

    private int Px(int logical) => LogicalToDeviceUnits(logical);
    /// <summary>
    /// Horizontal inset of 10 logical pixels shared by row text, the selection fill and header
    /// hairlines.
    /// </summary>
    private int ListEdge => LogicalToDeviceUnits(10);

    private void DrawListItem(object? sender, DrawItemEventArgs e)
    {
        var g = e.Graphics;
        var b = e.Bounds;
        // The background is painted before the index check, so out-of-range indexes such as -1 on
        // an empty list still get a clean background.
        using (var background = new SolidBrush(_markupList.BackColor)) g.FillRectangle(background, b);
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var item = _list.Items[e.Index];
        // Only headers after the first item get a separator hairline above them.
        if (item.Row is { } row) DrawMarkupRow(g, b, row, (e.State & DrawItemState.Selected) != 0);
        else DrawGroupHeader(g, b, item.Group, e.Index > 0);
    }

    private void DrawMarkupRow(Graphics g, Rectangle b, MarkupRow row, bool selected)
    {
        // The selection fill is inset by ListEdge on both sides and 1 pixel top and bottom,
        // leaving a gap between adjacent selected rows.
        if (selected)
        {
            var mark = Px(1);
            var fill = new RectangleF(b.X + ListEdge, b.Y + mark, b.Width - 2 * ListEdge, b.Height - 2 * mark);
            Chrome.FillRounded(g, Chrome.AccentTint, fill, Chrome.Radius(DeviceDpi, 6));
            Chrome.FillSelectionBar(g, fill, DeviceDpi);
        }

        // The same inset is used on the left before the swatch and on the right before the sheet
        // text.
        var text = ListEdge + Px(8);
        var gap = Px(6);
        var swatch = Px(14);
        var r = new Rectangle(b.X + text, b.Y + (b.Height - swatch) / 2, swatch, swatch);
        DrawSwatch(g, r, row.Stroke, row.Fill);
        // The presence dot is drawn only for rows belonging to the open file.
        if (SetRows.IsOpenFile(row, OpenKey))
        {
            DrawPresenceDot(g, b, row.Id);
        }
        var x = r.Right + gap;
        var right = b.Right - text;

        // The sheet number is the least matchable part, so it is set apart at the right.
        var sheet = MarkupList.Trailing(row, _listShowSheet);
        if (sheet.Length > 0)
        {
            // The sheet text may use at most two fifths of the space left. For example, with 200
            // pixels free, a 120-pixel sheet label is cut to 80 pixels and ends in an ellipsis.
            var w = Math.Min(TextRenderer.MeasureText(g, sheet, _rowSmallFont, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter).Width, (right - x) * 2 / 5);
            TextRenderer.DrawText(g, sheet, _rowSmallFont, new Rectangle(right - w, b.Y, w, b.Height), Chrome.TextFaint,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            // The sheet's width plus a gap is reserved before the title and detail are placed.
            right -= w + gap;
        }

        var title = MarkupList.Title(row);
        // The title width is clamped to what remains, and never below zero, so a crowded row draws
        // an empty title instead of overlapping the sheet text.
        var titleWidth = Math.Min(TextRenderer.MeasureText(g, title, _rowTitleFont, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter).Width, Math.Max(0, right - x));
        TextRenderer.DrawText(g, title, _rowTitleFont, new Rectangle(x, b.Y, titleWidth, b.Height), selected ? Chrome.Accent : Chrome.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        x += titleWidth + Px(5);

        var detail = MarkupList.Detail(row, _columns);
        // The detail is drawn only when more than 12 pixels remain after the title.
        if (detail.Length > 0 && right - x > Px(12))
            TextRenderer.DrawText(g, detail, _rowFont, new Rectangle(x, b.Y, right - x, b.Height), Chrome.TextMuted,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    // The markup's own colors, so the list shows which colors carry which kind of markup.
    private void DrawSwatch(Graphics g, Rectangle r, string? stroke, string? fill)
    {
        // The caller's smoothing mode is saved here and restored at the end, so other drawing
        // keeps its mode.
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float inset = Px(1);
        using var path = Chrome.RoundedRect(RectangleF.Inflate(r, -inset, -inset), Px(4));

        if (fill != null)
        {
            // An alpha of 153 out of 255 fills at 60 percent opacity, so the stroke color stays
            // distinct from the fill.
            using var brush = new SolidBrush(Color.FromArgb(153, Chrome.Hex(fill)));
            g.FillPath(brush, path);
        }

        // The pen width scales with DPI: 1.5 pixels at 96 DPI, 2.25 at 144. A markup with no
        // stroke color gets the strong border color.
        using var pen = new Pen(stroke != null ? Chrome.Hex(stroke) : Chrome.BorderStrong, 1.5f * DeviceDpi / 96f);
        g.DrawPath(pen, path);
        g.SmoothingMode = mode;
    }

    // Where a group header's parts go, measured with the font that draws them.
    private (Rectangle Chevron, Rectangle Title, Rectangle Count, Rectangle Totals) HeaderLayout(
        Graphics? g, Rectangle b, int group)
    {
        // Caption sizes get 2 extra pixels of width so measured text is not clipped when drawn.
        Size Measure(string s) => Chrome.CaptionSize(s, Chrome.CaptionFont, DeviceDpi) + new Size(Px(2), 0);
        var header = _list.Groups[group];
        var left = ListEdge + Px((int)Look.GroupChevronLeft);
        var right = b.Right - ListEdge - Px(8);
        // The chevron is a 10-pixel square, vertically centred and nudged down 1 pixel to line up
        // with the caption text.
        var chevron = new Rectangle(b.X + left, b.Y + (b.Height - Px(10)) / 2 + Px(1), Px(10), Px(10));
        var x = chevron.Right + Px(8);
        var title = header.Title;
        var count = MarkupList.CountText(header, CultureInfo.CurrentCulture);
        var countWidth = Measure(count).Width;
        // The count always keeps its full width, and the title shrinks to leave room for it plus a
        // 4-pixel gap. For example, with 150 pixels from x to the right edge and a 30-pixel count,
        // the title gets at most 116 pixels.
        var titleWidth = Math.Max(0, Math.Min(Measure(title).Width, right - x - countWidth - Px(4)));
        var titleRect = new Rectangle(x, b.Y + Px(1), titleWidth, b.Height);
        var countRect = new Rectangle(titleRect.Right + Px(4), b.Y + Px(1), countWidth, b.Height);
        var tx = countRect.Right + Px(10);
        // The totals area runs from 10 pixels after the count to the right edge. It has zero width
        // when nothing is left.
        var totals = new Rectangle(tx, b.Y + Px(1), Math.Max(0, right - tx), b.Height);
        return (chevron, titleRect, countRect, totals);
    }

    private void DrawGroupHeader(Graphics g, Rectangle b, int group, bool hairline)
    {
        // An invalid group index draws nothing beyond the background already painted by
        // DrawListItem.
        if (group < 0 || group >= _list.Groups.Count) return;
        var header = _list.Groups[group];

        if (hairline)
        {
            using var ink = new Pen(Chrome.Border);
            var inset = ListEdge + Px(8);
            g.DrawLine(ink, b.X + inset, b.Y, b.Right - inset, b.Y);
        }

        var (chevron, title, count, totals) = HeaderLayout(g, b, group);
        var open = _list.IsOpen(group);

        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Chrome.TextFaint, 1.5f * DeviceDpi / 96f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            var cx = chevron.X + chevron.Width / 2f;
            var cy = chevron.Y + chevron.Height / 2f;
            var d = chevron.Width / 4f;
            // d is a quarter of the chevron width, for example 2.5 for a 10-pixel chevron. An open
            // group draws a V pointing down, 2.8d wide. A closed group draws the same shape turned
            // to point right.
            var chevronShape = open
                ? new PointF[] { new(cx - d * 1.4f, cy - d * 0.7f), new(cx, cy + d * 0.7f), new(cx + d * 1.4f, cy - d * 0.7f) }
                : new PointF[] { new(cx - d * 0.7f, cy - d * 1.4f), new(cx + d * 0.7f, cy), new(cx - d * 0.7f, cy + d * 1.4f) };
            g.DrawLines(pen, chevronShape);
        }
        g.SmoothingMode = mode;

        Chrome.DrawCaption(g, header.Title, Chrome.CaptionFont, title, Chrome.TextMuted, true, DeviceDpi, ContentAlignment.MiddleLeft);
        Chrome.DrawCaption(g, MarkupList.CountText(header, CultureInfo.CurrentCulture), Chrome.CaptionFont, count, Chrome.TextFaint, false, DeviceDpi, ContentAlignment.MiddleLeft);
        var totalsText = MeasureTotals.Line(_list.GroupTotals(group));
        // Totals are drawn right-aligned, and only when there is text and the area is wider than
        // 16 pixels.
        if (totalsText.Length > 0 && totals.Width > Px(16))
            TextRenderer.DrawText(g, totalsText, _rowSmallFont, totals, Chrome.TextMuted,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
    }

    // Show the hovered row's author, since nothing else in the row is a name.
    private void ShowListTip(Point? p)
    {
        string? tip = null;
        // A null point means no position, and the tip is cleared.
        if (p is { } screen)
        {
            var point = screen;
            var index = _markupList.IndexFromPoint(point);
            // The item rectangle is checked as well, because the index returned for a point below
            // the last item is not guaranteed to be an item under the pointer.
            if (index >= 0 && index < _list.Items.Count && _markupList.GetItemRectangle(index).Contains(point))
            {
                var item = _list.Items[index];
                if (item.Row is { } row)
                {
                    // Over a row, the presence dot's own tip takes priority, then the author, and
                    // otherwise no tip.
                    tip = PresenceDotTip(_markupList.GetItemRectangle(index), row.Id, point) ?? (row.Author.Length > 0 ? row.Author : null);
                }
                else
                {
                    var group = _list.Groups[item.Group];
                    var r = HeaderLayout(null, _markupList.GetItemRectangle(index), item.Group);
                    var totals = MeasureTotals.Line(_list.GroupTotals(item.Group));
                    // Over a header, the count area shows the count tip, and the totals area shows
                    // the totals when there are any. Anywhere else shows the general header tip,
                    // which depends on whether the group is open.
                    tip = r.Count.Contains(point) ? MarkupList.CountTip(group)
                        : r.Totals.Contains(point) && totals.Length > 0 ? totals
                        : MarkupList.HeaderTip(group, _list.IsOpen(item.Group));
                }
            }
        }
        // The tooltip is set only when its text changes, so mouse moves over the same part do not
        // reset it. A null tip is passed as an empty string, which clears it.
        if (tip == _listTip) return;
        _listTip = tip;
        _listTips.SetToolTip(_markupList, tip ?? "");
    }

    private void OnHeaderClicked(int index, Point p)
    {
        if (index < 0 || index >= _list.Items.Count || !_list.Items[index].IsHeader) return;
        var group = _list.Items[index].Group;
        // The count area is enlarged by 4 pixels on every side, so clicks just outside the count
        // still select the group instead of toggling it.
        if (Rectangle.Inflate(HeaderLayout(null, _markupList.GetItemRectangle(index), group).Count,
            Px(4), Px(4)).Contains(p))
        {
            SelectGroup(group);
            return;
        }
        // Clicking any other part of the header toggles the group open or closed and rebuilds the
        // list.
        _list.Toggle(group);
        FillList();
    }

    // Select one group's markups, across all its pages. They are not necessarily
    // contiguous in the displayed order, so each is selected separately.
    private void SelectGroup(int group)
    {
        // The group is opened and the list refilled first, so its rows exist as items before they
        // are selected.
        _list.Open(group);
        FillList();
        var keys = new HashSet<string>(_list.GroupKeys(group), StringComparer.Ordinal);
        var first = -1;
        _syncingList = true;
        try
        {
            _markupList.ClearSelected();
            for (var i = 0; i < _list.Items.Count; i++)
            {
                var row = _list.Items[i].Row;
                // Rows are matched by Key with ordinal comparison, and header items are skipped
                // because their Row is null.
                if (row is not null && keys.Contains(row.Key))
                {
                    _markupList.SetSelected(i, true);
                    if (first < 0) first = i;
                }
            }
            if (first >= 0) _markupList.Caret = first;
        }
        finally { _syncingList = false; }
        // Scrolling and showing on the page happen after the flag is cleared, once the whole
        // selection is in place.
        if (first >= 0) ScrollListTo(first);
        ShowSelectedRows();
    }

    private void OnListSelectionChanged()
    {
        // Headers cannot stay selected. Any selected header is deselected under the flag, and the
        // remaining rows are then shown on the page.
        var headers = _markupList.SelectedIndices.Cast<int>().Where(i => i < _list.Items.Count && _list.Items[i].IsHeader).ToList();
        if (headers.Count > 0)
        {
            _syncingList = true;
            try { foreach (var i in headers) _markupList.SetSelected(i, false); }
            finally { _syncingList = false; }
        }
        ShowSelectedRows();
    }

    private void SelectRows(IReadOnlyList<string> ids)
    {
        var set = new HashSet<string>(ids, StringComparer.Ordinal);

        // The previous flag value is restored instead of false, so a call made while another sync
        // is running leaves that outer state set.
        var syncing = _syncingList;
        _syncingList = true;
        int firstIndex = -1;
        try
        {
            // The other files' selection is read before ClearSelected, because clearing would
            // otherwise lose it.
            var other = OtherFileSelection();
            _markupList.ClearSelected();
            for (int i = 0; i < _list.Items.Count; i++)
            {
                var row = _list.Items[i].Row;
                if (row is null) continue;
                if (!SetRows.IsOpenFile(row, OpenKey))
                {
                    // Rows from other files keep their selection by Key, while open-file rows are
                    // matched by Id against the requested ids.
                    if (other.Contains(row.Key)) _markupList.SetSelected(i, true);
                    continue;
                }
                if (!set.Contains(row.Id)) continue;
                _markupList.SetSelected(i, true);
                // Only open-file rows decide the caret and the scroll target.
                if (firstIndex < 0) firstIndex = i;
            }
            if (firstIndex >= 0) _markupList.Caret = firstIndex;
        }
        finally { _syncingList = syncing; }

        // Bring the first selected row into view.
        if (firstIndex >= 0) ScrollListTo(firstIndex);
    }

    private void ScrollListTo(int index)
    {
        // Counts the visible rows, with both divisor and result at least 1. If the target row is
        // off screen, it is placed one third of the way down. For example, a 400-pixel list with
        // 20-pixel rows shows 20 rows, and index 50 gives TopIndex 44.
        var visible = Math.Max(1, _markupList.ClientSize.Height / Math.Max(1, LogicalToDeviceUnits((int)RightColumnRules.ListRowHeight(AppSettings.RowPitch))));
        if (index < _markupList.TopIndex || index >= _markupList.TopIndex + visible)
            _markupList.TopIndex = Math.Max(0, index - visible / 3);
    }

    private void SyncListSelection()
    {
        // The list is synced only when it is shown, but the table is always synced.
        if (!ListHidden) SelectRows(_selection);
        SyncTableSelection();
    }

    private void ShowSelectedRows()
    {
        if (!_ready) return;
        ShowRows(SelectedOpenFileIds());
    }

    private void ShowRows(IReadOnlyList<string> ids)
    {
        // The first id decides the page. Ids on other pages are dropped, so only markups sharing a
        // page with the first are revealed.
        if (!_ready || ids.Count == 0) return;
        var first = _model.Find(ids[0]);
        if (first is null) return;

        var page = Markup.Page(first);
        var onPage = ids.Where(id =>
        {
            var row = _model.Find(id);
            return row is not null && Markup.Page(row) == page;
        }).ToArray();

        var sb = new StringBuilder();
        // A page change is added to the script only when the target page differs from the current
        // one.
        if (page != _pageIndex) sb.Append(Js.Statement("goTo", page));
        sb.Append(Js.Statement("reveal", new JsonArray(onPage.Select(id => (JsonNode)id).ToArray())));

        // The select-all statement is added only for a single markup, and only when the page
        // provides that function.
        if (onPage.Length == 1 && HasPageFunction("count.selectAll"))
        {
            var selectAll = Counts.SelectAllStatement(Markup.Type(first), onPage[0]);
            if (selectAll is not null) sb.Append(selectAll);
        }

        ExecAsync(sb.Append(" 0").ToString());
    }

    private void EditMarkup(MarkupRow row)
    {
        // Rows handled by ActivateSetRow are not edited here.
        if (ActivateSetRow(row)) return;
        if (!Allowed(Command.EditListComments)) return;
        var ann = _model.Find(row.Id);
        if (ann is null || Markup.Locked(ann)) return;

        var culture = CultureInfo.CurrentCulture;
        // Comments use a monospace font for measure types.
        var fields = new List<(string Key, string Label, string Value, bool Wide, bool Monospace)>
        {
            ("subject", "Subject", row.Subject, false, false),
            ("comments", "Comments", row.Comments, true, Measure.IsMeasureType(row.Type)),
        };
        // Formula columns show their computed text in monospace. Other custom columns show the
        // stored text under the key with its "col:" prefix removed.
        fields.AddRange(_columns.Where(c => c.Custom).Select(c => c.Type == "formula"
            ? (c.Key, c.Title, row.Text(c.Key, culture), false, true)
            : (c.Key, c.Title, row.StoredText(c.Key["col:".Length..]), false, false)));

        var changes = MarkupEditDialog.Ask(this, MarkupList.Title(row), fields);
        // Permission is checked again once the dialog returns. Cancelling yields null and changes
        // nothing.
        if (changes is null || !Allowed(Command.EditListComments)) return;

        // Only what was actually changed.
        var changed = changes
            .Where(kv => kv.Value != EditedText(row, kv.Key, culture).Replace("\r\n", "\n"))
            .ToList();
        if (changed.Count == 0) return;

        // All changed cells are applied in one edit of this single markup.
        EditMarkupsAsync(new[] { row.Id }, x =>
        {
            foreach (var (key, value) in changed) MarkupTable.SetCell(x, key, value);
        });
    }

    private static string EditedText(MarkupRow row, string key, CultureInfo culture) =>
        key.StartsWith("col:", StringComparison.Ordinal) ? row.StoredText(key["col:".Length..]) : row.Text(key, culture);

    private void UpdateListCommands()
    {
        // Returns until the menu items exist. The remaining lines set check marks, enabled state
        // and tooltips from permission, readiness and the open document.
        if (_groupHeadersItem is null) return;
        foreach (var (item, sort) in _sortItems) item.Checked = sort == _list.Sort;
        _groupHeadersItem.Checked = _list.ShowGroups;
        var columns = Allowed(Command.ManageColumns);
        var csv = Allowed(Command.ExportList);
        _customColumnsItem.Enabled = columns && _ready && _docId != null && HasPageFunction("setColumns");
        _customColumnsItem.ToolTipText = columns ? "Add, rename or remove the document's custom columns" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        _exportCsvItem.Enabled = csv && _ready && _docId != null;
        _exportCsvItem.ToolTipText = csv ? "Save the listed markups, with every column, as a CSV file" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        UpdateExcelItems();
        UpdateScopeItems();
    }

    private void ManageColumns()
    {
        if (_docId == null || !Allowed(Command.ManageColumns) || !HasPageFunction("setColumns")) return;
        ShowColumnsDialog();
    }

    private void ExportCsv()
    {
        _ = ExportCsvAsync();
    }

    private async Task ExportCsvAsync()
    {
        // The list is refreshed before the dialog opens. The default file name depends on the
        // list, and the list is refreshed again after a pending load finishes.
        if (_docId == null || !Allowed(Command.ExportCsv)) return;
        RefreshList(true, null);
        using var dialog = new SaveFileDialog
        {
            Title = "Export Markups",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = ListCsvName(),
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        if (_model.Loading is not null)
        {
            await WhenModelLoadedAsync();
            // The form may close, or the document change, while waiting for the load. Either case
            // ends the export.
            if (IsDisposed || _docId == null) return;
            RefreshList(true, null);
        }

        // The list data is captured before awaiting totals, so the CSV reflects the list as it was
        // when the export began.
        var rows = _list.CsvRows;
        var groups = _list.CsvGroups;
        var sort = _list.Sort;
        var columns = _columns;
        var totalsSets = _list.CsvTotalsSets();
        var file = dialog.FileName;
        // Per-set totals are fetched only when the page provides a totals function. Otherwise the
        // CSV is built without them.
        var totalsBySet = HasPageFunction("totals")
            ? await BatchTotalsAsync(totalsSets)
            : null;
        if (IsDisposed) return;
        try
        {
            File.WriteAllText(file, MarkupListModel.Csv(rows, groups, sort, columns, CultureInfo.CurrentCulture, totalsBySet), MarkupTable.CsvEncoding);
            Telemetry.Capture("export_completed", new Dictionary<string, object?> { ["export_kind"] = "csv", ["file_count"] = 1 });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportFailure("export", ex);
            Alert.Show(this, "The markups couldn't be exported.\n\n" + ex.Message, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
    }
}
