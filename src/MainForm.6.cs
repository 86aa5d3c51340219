/*
 * Runs the main form's search results list and its sequence tools. Selection is kept off header
 * rows, and a chosen hit becomes navigation: inside the open file through the page script, or by
 * opening another file and running a script once it loads. Replacing text in markups is a dry run
 * that fills a confirmation, then a real run. The rows are owner-drawn, and the page script is
 * probed for sequence and count functions that gate commands. `_syncingSearchList` blocks re-entry
 * while the code sets `SelectedIndex` itself, and `_searchPreviousRow` holds the last selectable
 * row.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Media;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void SearchRowChanged(object? sender, EventArgs e)
    {
        // The flag is set around every `SelectedIndex` write in this handler, so those writes
        // return here at once instead of recursing.
        if (_syncingSearchList) return;

        var row = _searchResults.SelectedIndex;
        // `SelectedIndex` is -1 when nothing is selected, and the list may briefly hold more rows
        // than `_searchItems`.
        if (row < 0 || row >= _searchItems.Count) return;

        var item = _searchItems[row];
        if (!item.Selectable)
        {
            // A click on a header snaps back; the keyboard skips over it.
            if (!_searchKeyMove && Control.MouseButtons != MouseButtons.None)
            {
                _syncingSearchList = true;
                try { _searchResults.SelectedIndex = _searchPreviousRow; }
                finally { _syncingSearchList = false; }
                return;
            }

            // The search direction follows the move: going from previous row 3 onto a header at 5
            // gives +1, so the nearest selectable row below is tried first, then the one above. If
            // neither exists, -1 clears the selection.
            var direction = row >= _searchPreviousRow ? 1 : -1;
            var next = NextSelectableRow(row, direction) ?? NextSelectableRow(row, -direction) ?? -1;
            _syncingSearchList = true;
            try { _searchResults.SelectedIndex = next; }
            finally { _syncingSearchList = false; }
            _searchPreviousRow = next;
            // The recursive call handles the newly chosen row as a normal selection. That row is
            // selectable, so the recursion never comes back into this branch.
            if (next >= 0) SearchRowChanged(sender, e);
            return;
        }

        _searchPreviousRow = row;
        if (item.Kind == SearchItemKind.Hit)
        {
            _search.Select(item.HitIndex);
            _searchCount.Text = _search.CountText;
            // A keyboard move onto a hit in the open file jumps to it straight away. Mouse clicks
            // only select, and arrowing onto hits in other files never opens those files.
            if (_searchKeyMove && item.Hit != null && IsOpenFileKey(item.Hit.Key))
            {
                JumpToHit(item.HitIndex);
                return;
            }
        }
        else
        {
            _search.Deselect();
        }
    }

    private int? NextSelectableRow(int from, int dir)
    {
        // Walks one row at a time in direction `dir`, starting next to `from` and stopping at
        // either end of the list. It returns null when no selectable row is found.
        for (var row = from + dir; row >= 0 && row < _searchItems.Count; row += dir)
            if (_searchItems[row].Selectable) return row;
        return null;
    }

    private bool IsOpenFileKey(string key)
    {
        // A hit with an empty key always counts as belonging to the open file.
        if (key.Length == 0) return true;
        // `OpenKey` takes precedence over `_path`. If both are null, no non-empty key matches.
        var open = OpenKey ?? _path;
        return open != null && SetPaths.Comparer.Equals(key, open);
    }

    private void ActivateSearchItem(int row)
    {
        if (row < 0 || row >= _searchItems.Count) return;

        var item = _searchItems[row];
        switch (item.Kind)
        {
            case SearchItemKind.Hit:
                JumpToHit(item.HitIndex);
                return;

            case SearchItemKind.ModelHit:
                // A model hit with a bookmark follows that bookmark. Otherwise it only changes
                // sheet when the hit is on a different page.
                if (item.Bookmark is { } bookmark)
                {
                    FollowBookmark(bookmark);
                    return;
                }
                if (item.Page != _pageIndex) GoToSheet(item.Page);
                return;
        }
    }

    private void FindStep(int delta)
    {
        // When the panel is shown and `Step` yields an index, that hit is shown. Otherwise a
        // forward step falls back to the go-to-sheet prompt and a backward step beeps.
        if (_search.Shown && _search.Step(delta) is { } index)
        {
            JumpToHit(index);
            return;
        }

        if (delta > 0)
        {
            AskGoToSheet();
            return;
        }

        SystemSounds.Beep.Play();
    }

    private void JumpToHit(int index)
    {
        // Out-of-range indexes are ignored, so a stale index from a finished search does nothing.
        if (index < 0 || index >= _search.Hits.Count) return;

        _search.Jump(index);
        SelectHitRow(index);
        _searchCount.Text = _search.CountText;

        var hit = _search.Hits[index];
        if (IsOpenFileKey(hit.Key))
        {
            // If the page script offers `goToHit`, the hit is passed to it as JSON. Otherwise
            // navigation falls back to showing the hit's sheet.
            if (HasPageFunction("goToHit"))
            {
                Call("goToHit", new object[] { hit.ToJson() });
                return;
            }
            GoToSheet(hit.Page);
            return;
        }

        // The task is discarded, so the list handler returns while the other file opens.
        _ = OpenHitInOtherFileAsync(hit);
    }

    private async Task OpenHitInOtherFileAsync(TextHit hit)
    {
        // The target file's hits are gathered before any await, while the current search still
        // holds them.
        var same = _search.HitsOf(hit.Key);
        // Unsaved changes are saved first. A failed or cancelled save stops the open.
        if (_dirty && !await SaveAsync(null)) return;

        // `_afterOpen` pairs the target key with a callback that runs the show-after-open script.
        // It is set before opening so it is in place when the open finishes, and cleared on
        // failure so it can't fire on a later open.
        _afterOpen = (hit.Key, () => { _ = ExecAsync(SearchScripts.ShowAfterOpen(same, hit)); });
        if (!await OpenSetFileAsync(hit.Key)) _afterOpen = null;
    }

    private async Task ReplaceInMarkupsAsync()
    {
        if (!_ready || _docId == null || !RequirePro()) return;

        var query = _searchBox.Text.Trim();
        if (query.Length == 0)
        {
            ShowSearch();
            Alert.Show(this, "Type the text to replace in the search field first.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }

        if (!HasPageFunction("replaceInMarkups"))
        {
            Alert.Show(this, "This version of Allelin PDF can't replace text in markups.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }

        // The options are captured once, so the preview and the real run use identical settings
        // even if they change in between.
        var options = _searchOptions;
        var replacement = InputDialog.Ask(this, SearchText.ReplaceTitle(query),
            SearchText.ReplaceInfo(DisplayName, options.Regex) + "\n\nReplace with:", "", false);
        // A null reply means the dialog was cancelled. The form may also have closed while the
        // dialog was up.
        if (replacement == null || IsDisposed) return;

        // The dry run supplies the replacement and markup counts for the confirmation, and an
        // error or a zero count ends the flow before anything is asked.
        var preview = await ReplaceCallAsync(query, replacement, options, dryRun: true);
        if (IsDisposed) return;

        if (preview.Error.Length > 0)
        {
            Alert.Show(this, "Couldn't replace\n\n" + preview.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return;
        }

        if (preview.Replacements == 0)
        {
            Alert.Show(this, SearchText.ReplaceNoneTitle(query)
                    + "\n\nReplace changes subjects, comments and replies (not the drawing's text, measurements or stamps).",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }

        var replace = new TaskDialogButton("Replace", true, true);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = SearchText.ReplaceConfirmTitle(preview.Replacements, preview.Markups),
            Text = SearchText.ReplaceConfirmBody(query, replacement),
            Icon = TaskDialogIcon.Information,
            Buttons = { replace, TaskDialogButton.Cancel },
            DefaultButton = replace,
            AllowCancel = true,
        };
        if (Alert.ShowDialog(this, page) != replace || IsDisposed) return;

        var result = await ReplaceCallAsync(query, replacement, options, dryRun: false);
        // The form can close during either await, so each await is followed by a disposal check.
        if (IsDisposed) return;

        if (result.Error.Length > 0)
        {
            Alert.Show(this, "Couldn't replace\n\n" + result.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }

        // A shown search is re-run to reflect the edited text, even when the replace reported an
        // error.
        if (_search.Shown) RunSearch(null);
    }

    private async Task<ReplaceResult> ReplaceCallAsync(string query, string replacement, SearchOptions options, bool dryRun)
    {
        var result = await PageAsync("return window.allelin.replaceInMarkups(q, w, o)",
            SearchScripts.ReplaceArgs(query, replacement, options, dryRun), null);
        // A failed page call becomes a result with zero counts and the error text, so callers only
        // need to check `Error`.
        return result.Ok ? ReplaceResult.Parse(result.Value) : new ReplaceResult(0, 0, result.Error);
    }

    private void MeasureSearchItem(object? sender, MeasureItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _searchItems.Count) return;

        var item = _searchItems[e.Index];
        // Markup hits get 36 logical units for two text lines, other hits 24, and headers 22, all
        // scaled to the current DPI.
        e.ItemHeight = LogicalToDeviceUnits(
            item.Kind == SearchItemKind.Hit && item.IsMarkup ? 36
            : item.Kind is SearchItemKind.Hit or SearchItemKind.ModelHit ? 24
            : 22);
    }

    private void DrawSearchItem(object? sender, DrawItemEventArgs e)
    {
        int Dp(int value) => LogicalToDeviceUnits(value);

        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        var g = e.Graphics;

        // The background is cleared first for every index, including out-of-range ones, so stale
        // pixels never remain.
        using (var back = new SolidBrush(_searchResults.BackColor))
            g.FillRectangle(back, e.Bounds);

        if (e.Index < 0 || e.Index >= _searchItems.Count) return;

        var item = _searchItems[e.Index];
        var bounds = e.Bounds;
        var inset = Dp(6);
        // The right margin is the 6-unit inset plus 8 more, leaving room beside the count or text
        // end.
        var right = bounds.Right - inset - Dp(8);

        if (!item.Selectable)
        {
            var isFile = item.Kind == SearchItemKind.FileHeader;
            var count = item.Count.ToString(CultureInfo.InvariantCulture);
            var countSize = TextRenderer.MeasureText(g, count, _searchSmall, Size.Empty, line);
            TextRenderer.DrawText(g, count, _searchSmall,
                new Rectangle(right - countSize.Width, bounds.Y, countSize.Width, bounds.Height), Chrome.TextFaint, line);

            // Sheet and model headers sit 4 units further right than file headers.
            var left = bounds.X + inset + Dp(8 + (isFile ? 0 : 4));
            var title = item.Kind is SearchItemKind.SheetHeader or SearchItemKind.ModelHeader
                ? Theme.Caption(item.Title)
                : item.Title + (item.Open ? " (open)" : "");
            // The title stops 6 units short of the count and is clamped at zero width when space
            // runs out.
            var titleBounds = new Rectangle(left, bounds.Y, Math.Max(0, right - countSize.Width - Dp(6) - left), bounds.Height);

            if (isFile)
            {
                TextRenderer.DrawText(g, title, _searchBold, titleBounds, Chrome.Text, line | TextFormatFlags.PathEllipsis);
                return;
            }

            TextRenderer.DrawText(g, title, Chrome.CaptionFont, titleBounds, Chrome.TextMuted, line | TextFormatFlags.EndEllipsis);
            return;
        }

        var selected = e.Index == _searchResults.SelectedIndex;
        var gap = Dp(1);
        if (selected)
        {
            // The selection pill is inset 6 units at each side and 1 unit at top and bottom, with
            // the accent selection bar drawn over it.
            var pill = new RectangleF(bounds.X + inset, bounds.Y + gap, bounds.Width - 2 * inset, bounds.Height - 2 * gap);
            Chrome.FillRounded(g, Chrome.AccentTint, pill, Chrome.Radius(DeviceDpi, 6));
            Chrome.FillSelectionBar(g, pill, DeviceDpi);
        }

        var x = bounds.X + inset + Dp(12);
        if (item.Kind == SearchItemKind.ModelHit)
        {
            TextRenderer.DrawText(g, item.Title, _searchResults.Font,
                new Rectangle(x, bounds.Y, Math.Max(0, right - x), bounds.Height),
                selected ? Chrome.Accent : Chrome.Text, line | TextFormatFlags.EndEllipsis);
            return;
        }

        var hit = item.Hit;
        var markup = hit.IsMarkup;
        // A markup row puts its first line in an 18-unit band 3 units below the top. Its detail
        // line sits at 19 with a height of 14, inside the 36-unit row.
        var top = markup ? bounds.Y + Dp(3) : bounds.Y;
        var height = markup ? Dp(18) : bounds.Height;

        if (markup)
        {
            // The icon is centred vertically in the first-line band, and the text shifts right by
            // 19 units to make room for it.
            DrawBubble(g, new Rectangle(x, top + (height - Dp(10)) / 2, Dp(13), Dp(10)), selected ? Chrome.Accent : Chrome.TextFaint);
            x += Dp(19);
        }
        else if (hit.IsVisual)
        {
            DrawViewfinder(g, new Rectangle(x, top + (height - Dp(12)) / 2, Dp(12), Dp(12)), selected ? Chrome.Accent : Chrome.TextFaint);
            x += Dp(19);
        }

        var (before, match, after) = SearchText.Split(hit);
        // Line endings become spaces so that every piece of the snippet stays on a single line.
        before = before.ReplaceLineEndings(" ");
        match = match.ReplaceLineEndings(" ");
        after = after.ReplaceLineEndings(" ");

        var textBounds = new Rectangle(x, top, Math.Max(0, right - x), height);
        var clip = g.Clip;
        // Clipping to the text bounds stops the before and match pieces, drawn at their full
        // measured widths, from spilling past the right edge. The old clip is restored afterwards.
        g.SetClip(textBounds, CombineMode.Intersect);

        var muted = selected ? Chrome.Accent : Chrome.TextMuted;
        var strong = selected ? Chrome.Accent : Chrome.Text;
        var at = textBounds.X;
        // The before and match pieces are laid end to end at their measured widths. The after
        // piece takes whatever room remains and ends in an ellipsis.
        foreach (var (text, font, colour) in new[] { (before, _searchResults.Font, muted), (match, _searchBold, strong) })
        {
            if (text.Length == 0) continue;
            var size = TextRenderer.MeasureText(g, text, font, Size.Empty, line);
            TextRenderer.DrawText(g, text, font, new Rectangle(at, textBounds.Y, size.Width, textBounds.Height), colour, line);
            at += size.Width;
        }

        // The after piece is skipped when the earlier pieces have already reached the right edge.
        if (after.Length > 0 && at < textBounds.Right)
        {
            TextRenderer.DrawText(g, after, _searchResults.Font,
                new Rectangle(at, textBounds.Y, textBounds.Right - at, textBounds.Height), muted, line | TextFormatFlags.EndEllipsis);
        }

        g.Clip = clip;

        if (markup)
        {
            var detail = SearchText.Detail(hit);
            TextRenderer.DrawText(g, detail, _searchSmall,
                new Rectangle(x, bounds.Y + Dp(19), Math.Max(0, right - x), Dp(14)),
                selected ? Chrome.Alpha(Chrome.Accent, 0.8) : Chrome.TextFaint, line | TextFormatFlags.EndEllipsis);
        }
    }

    private static void DrawViewfinder(Graphics g, Rectangle r, Color colour)
    {
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Sizes are designed for a 12-unit box and never shrink below it. At width 24 the scale is
        // 2, giving 8-unit arms and a 2.4 pen.
        var scale = Math.Max(1f, r.Width / 12f);
        var arm = 4f * scale;
        // Half-pixel offsets centre the strokes on pixel rows so that the thin lines stay crisp.
        var left = r.X + 0.5f;
        var top = r.Y + 0.5f;
        var right = r.Right - 0.5f;
        var bottom = r.Bottom - 0.5f;

        using (var pen = new Pen(colour, 1.2f * scale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        })
        {
            // Four L-shaped brackets are drawn, one per corner, each with arms of length `arm`.
            g.DrawLines(pen, new[] { new PointF(left, top + arm), new PointF(left, top), new PointF(left + arm, top) });
            g.DrawLines(pen, new[] { new PointF(right - arm, top), new PointF(right, top), new PointF(right, top + arm) });
            g.DrawLines(pen, new[] { new PointF(left, bottom - arm), new PointF(left, bottom), new PointF(left + arm, bottom) });
            g.DrawLines(pen, new[] { new PointF(right - arm, bottom), new PointF(right, bottom), new PointF(right, bottom - arm) });

            using var dot = new SolidBrush(colour);
            g.FillEllipse(dot, (left + right) / 2f - 1.2f * scale, (top + bottom) / 2f - 1.2f * scale, 2.4f * scale, 2.4f * scale);
        }

        // The caller's smoothing mode is restored so later drawing with the same `Graphics` isn't
        // affected.
        g.SmoothingMode = smoothing;
    }

    private static void DrawBubble(Graphics g, Rectangle r, Color colour)
    {
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The body leaves `3 * scale` at the bottom for the tail. At width 13 and height 10 the
        // scale is 1 and the body is 7 tall.
        var scale = Math.Max(1f, r.Width / 13f);
        var body = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 3f * scale);

        using (var pen = new Pen(colour, 1.1f * scale) { LineJoin = LineJoin.Round })
        using (var path = Chrome.RoundedRect(body, 2.5f * scale))
        {
            g.DrawPath(pen, path);
            // The tail is a small V that drops below the body's bottom edge near its left corner.
            g.DrawLines(pen, new[]
            {
                new PointF(body.X + 2.5f * scale, body.Bottom),
                new PointF(body.X + 2f * scale, body.Bottom + 2.5f * scale),
                new PointF(body.X + 5.5f * scale, body.Bottom),
            });
        }

        g.SmoothingMode = smoothing;
    }

    private async Task DetectSequenceFeaturesAsync()
    {
        // The script returns a JSON array of booleans: one per function pair checked under
        // `window.allelin`, plus one for `renumber`. `ParseDetect` turns this into three flags.
        var (sequences, selectAll, renumber) = Sequences.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], ['sequence', 'set'], ['sequence', 'members'], ['count', 'selectAll']].map(function (p) { return !!(window.allelin && window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); }).concat([!!(window.allelin && typeof window.allelin.renumber === 'function')]))")));

        // Only `sequence.attach` is recorded for the sequence feature, and later code tests that
        // one name, for example in `RefreshSequencesAsync`.
        if (sequences) _pageFunctions.Add("sequence.attach");
        if (selectAll) _pageFunctions.Add("count.selectAll");
        if (renumber) _pageFunctions.Add("renumber");
        // Commands are refreshed so that items depending on these page functions update their
        // state.
        UpdateCommands();
    }

    private void AddSequenceItem(ToolStripMenuItem tools)
    {
        // The menu item is wrapped by `Feature` (tied to `sequence.attach`), then `Doc`, then
        // `Gate` with `Command.Sequences`.
        tools.DropDownItems.Add(this.Gate(this.Doc(this.Feature(
            Item("Se&quence…", Keys.None, (_, _) => CreateSequence(), null), "sequence.attach")), Command.Sequences));
    }

    private void CreateSequence()
    {
        if (!_ready || !RequirePro()) return;

        var request = SequenceDialog.Ask(this);
        if (request == null) return;

        var preset = Sequences.NewEntry(request, ToolStyle(request.Type));
        if (preset == null) return;

        // With `Keep`, the preset's JSON is saved to the tool chest settings before it is used.
        if (request.Keep) AppSettings.AddToolChestEntry(preset.Json);
        UsePreset(preset, true);
    }

    private void OnSequenceGap(SequenceGap gap)
    {
        if (!gap.Offer || !Allowed(Command.Sequences)) return;

        // `BeginInvoke` posts the dialog to the UI message loop rather than showing it inside the
        // current callback.
        BeginInvoke(new Action(() =>
        {
            var renumber = new TaskDialogButton("Renumber", true, true);
            var leave = new TaskDialogButton("Leave the Gap", true, true);
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = Sequences.GapTitle(gap),
                Text = Sequences.GapBody(gap),
                Icon = TaskDialogIcon.Information,
                Buttons = { renumber, leave },
                DefaultButton = renumber,
                AllowCancel = true,
            };
            // `_ready` is checked again after the modal dialog, since the document may have
            // changed while it was open.
            if (Alert.ShowDialog(this, page) == renumber && _ready)
                _ = ExecAsync(Sequences.GapRenumberScript(gap));
        }));
    }

    private async Task RefreshSequencesAsync()
    {
        if (!_ready || !HasPageFunction("sequence.attach")) return;

        // Every call bumps `_sequenceAsk`. A reply is used only if it is still the latest request,
        // the form is alive, and the decoded JSON is not null.
        var ask = ++_sequenceAsk;
        var json = Js.DecodeString(await ExecAsync("window.allelin.sequence.list()"));
        if (IsDisposed || ask != _sequenceAsk || json == null) return;

        // The inspector is refreshed only when `SetSequences` reports a change.
        if (_model.SetSequences(json)) UpdateInspector();
    }

    private void AddSequenceRows()
    {
        // Rows are added in display order. An empty label gives a row to a control that needs no
        // caption.
        AddRow("Spacing:", _spacingBox);
        AddRow("", _numberedBox);
        AddRow("Prefix:", _seqPrefixBox);
        AddRow("Suffix:", _seqSuffixBox);
        AddRow("Format:", _seqFormatBox);
        AddRow("Next:", new PillHost(_seqNextBox, 64));
        AddRow("Step:", _seqStepRow);
        AddRow("", _renumberButton);
    }

    private void AddCountRows()
    {
        AddRow("Symbol:", _countShapeBox);
        AddRow("Size:", new PillHost(_countSizeBox, 64));
        AddRow("", _countNumbersBox);
        AddRow("Total:", _countTotalRow);
    }
}
