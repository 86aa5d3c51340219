/*
 * A modal dialog that edits an OverlayModel and hands it back as an OverlayChoice. Every control
 * handler writes into the model, then calls SourcesChanged, UpdateAlignControls or
 * SchedulePreview, which refresh the controls from the model and restart a debounce timer. When
 * the timer fires, the model's spec goes to the host for rendering. A generation counter keeps a
 * late reply from replacing a newer one. Ask is the entry point: it shows the form, returns Result
 * only on OK, and disposes the form, whose FormClosed handler releases the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The dialog: sheets in, overlaid preview out, two buttons.
/// Each sheet row picks a file, a page and a colour; alignment and
/// output are chosen below, and the form sizes itself to its content.
/// All its state lives in <see cref="OverlayModel"/>; this file only
/// lays it out and lets the user change it.  The preview re-renders
/// after a short pause in activity.</summary>
internal sealed class OverlayPagesDialog : SheetForm
{
    /// <summary>
    /// The host supplies the document context, sheet counting, preview rendering and the save-path
    /// prompt; FormClosed releases it once.
    /// </summary>
    private readonly OverlayHost _host;
    /// <summary>
    /// The model is built from the caller's initial sources and this document's sheet count.
    /// </summary>
    private readonly OverlayModel _model;

    /// <summary>
    /// Holds one line per model source; RebuildRows disposes and recreates its contents wholesale.
    /// </summary>
    private readonly FlowLayoutPanel _rows;
    private readonly Button _add;
    private readonly ComboBox _align;
    private readonly Button _pick;
    private readonly Label _pointsNote;
    private readonly RadioButton _insert;
    private readonly RadioButton _save;
    private readonly OverlayPreviewBox _preview;
    private readonly Label _previewLine;
    private readonly Button _ok;
    private readonly Button _cancel;
    private readonly ToolTip _tips;
    /// <summary>
    /// A one-shot debounce: the Tick handler stops it, so each SchedulePreview call yields at most
    /// one render.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;

    /// <summary>Which preview is current.  A reply that has waited out
    /// a new change is dropped rather than drawn over it.</summary>
    private int _generation;
    /// <summary>The engine's name for the overlaid document.</summary>
    private string _label = "";
    /// <summary>Programmatic changes to the controls don't fire
    /// events; this keeps a stray event from writing them back.</summary>
    private bool _loading;

    /// <summary>
    /// Set only by Accept; it stays null when the dialog is cancelled or closed any other way.
    /// </summary>
    public OverlayChoice? Result { get; private set; }

    private OverlayPagesDialog(OverlayHost host, IReadOnlyList<OverlaySource> initial)
    {
        _host = host;
        _model = new OverlayModel(initial, host.Context.SheetCount);

        _rows = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = Padding.Empty,
        };
        _add = new Button { Text = "+ Add Sheet", AutoSize = true };
        _align = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Units.X(130),
        };
        _pick = new Button { AutoSize = true };
        _pointsNote = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };
        // The two radio buttons share one group, so exactly one is ever
        // checked — turning one on turns the other off on its own.
        _insert = new RadioButton
        {
            Text = "Insert as New Sheet",
            AutoSize = true,
            Checked = true,
        };
        _save = new RadioButton { Text = "Save as PDF…", AutoSize = true };
        _preview = new OverlayPreviewBox();
        _previewLine = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = Chrome.TextMuted };
        _ok = new Button { Text = "Overlay", AutoSize = true };
        _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        _tips = new ThemedToolTip();
        // This interval is provisional, because SchedulePreview rewrites it on every restart.
        _timer = new System.Windows.Forms.Timer { Interval = (int)OverlayPages.PreviewDelay.TotalMilliseconds };

        Text = "Overlay Pages";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        // Size to content, and let the content change the size.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        try
        {
            // If the icon can't be extracted, the empty catch leaves the form's default icon in
            // place.
            Icon = Icon.ExtractAssociatedIcon(
                Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch
        {
        }

        _add.AccessibleName = "Add a sheet to the overlay (up to four)";
        _tips.SetToolTip(_add, "Add a sheet to the overlay (up to four)");
        // Rows and preview are refreshed only when AddSource reports that a source was added.
        _add.Click += (_, _) => { if (_model.AddSource()) SourcesChanged(); };

        // The items follow the order of OverlayPages.Alignments, so SelectedIndex converts through
        // AlignAt and AlignIndex.
        _align.Items.AddRange(
            OverlayPages.Alignments.Select(a => (object)a.Title).ToArray());
        _align.AccessibleName = "Alignment";
        _tips.SetToolTip(_align, "Automatic finds the offset between the sheets (plot shifts up to 48 pt); None lays the top left corners together; Pick Points lines up points you click on each sheet (two: move, turn and scale; three: also skew)");
        _align.SelectionChangeCommitted += (_, _) => AlignChosen();

        _pick.AccessibleName = "Pick matching points on each sheet";
        _tips.SetToolTip(_pick, "Pick matching points on each sheet");
        _pick.Click += (_, _) => PickPoints();

        _tips.SetToolTip(_insert, "A new sheet right after the first sheet, named “Overlay of …”; Edit ▸ Undo takes it out");
        // Only this button has a handler: checking Save unchecks Insert, and the resulting event
        // stores Save in the model.
        _insert.CheckedChanged += (_, _) =>
        {
            if (!_loading)
                _model.Output = _insert.Checked
                    ? OverlayOutput.InsertAfterFirst : OverlayOutput.Save;
        };

        // The label isn't auto-sized, so that AutoEllipsis can clip long text, and it therefore
        // needs an explicit height.
        _previewLine.Height = LogicalToDeviceUnits(18);

        _ok.Click += (_, _) => Accept();
        // The timer is stopped before awaiting, so a tick that arrives during the render can't
        // start a second one from the same schedule.
        _timer.Tick += async (_, _) =>
        {
            _timer.Stop();
            await RunPreviewAsync();
        };

        AcceptButton = _ok;
        CancelButton = _cancel;
        // Bumping the generation makes any RunPreviewAsync still awaiting the host drop its reply
        // when it resumes.
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            _generation++;   // a reply arriving late is discarded
            _host.Release();
        };

        // The layout must exist before rows are added to _rows; UpdateAlignControls then loads the
        // combo from the model, and the first preview is queued.
        BuildLayout();
        RebuildRows();
        UpdateAlignControls();
        SchedulePreview(TimeSpan.FromMilliseconds(30));
    }

    // --- Layout.  Designed at 96 dpi and scaled.

    private int Dp(int v) => LogicalToDeviceUnits(v);

    private static Label Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        AutoSize = true,
        ForeColor = Chrome.TextMuted,
        Font = new Font("Segoe UI Semibold", 8f),
        Margin = new Padding(0, 10, 0, 4),
    };

    /// <summary>
    /// Stacks everything in one top-down column; the preview, its status line and the description
    /// share a width of 620 logical pixels.
    /// </summary>
    private void BuildLayout()
    {
        _pointsNote.Margin = new Padding(Dp(6), Dp(6), 0, 0);
        var alignRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        alignRow.Controls.AddRange([_align, _pick, _pointsNote]);

        var outputRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        outputRow.Controls.AddRange([_insert, _save]);

        _preview.Size = new Size(Dp(620), Dp(250));
        _preview.Margin = Padding.Empty;
        _previewLine.Width = Dp(620);
        _previewLine.Margin = new Padding(0, Dp(6), 0, 0);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, Dp(12), 0, 0),
        };
        // In a right-to-left flow the first control added sits rightmost, so Cancel ends up on the
        // right with Overlay to its left.
        buttons.Controls.AddRange([_cancel, _ok]);

        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(Dp(16)),
        };
        column.Controls.AddRange(
        [
            new Label
            {
                Text = "Overlay Pages",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11f),
            },
            new Label
            {
                Text = "Draws the sheets on top of each other, each in its own colour. Ink that only one sheet has keeps its colour; where the sheets agree the colours multiply to black.",
                AutoSize = true,
                MaximumSize = new Size(Dp(620), 0),
                ForeColor = Chrome.TextMuted,
                Margin = new Padding(0, Dp(4), 0, 0),
            },
            Caption("Sheets"), _rows, _add,
            Caption("Alignment"), alignRow,
            Caption("Output"), outputRow,
            Caption("Preview"), _preview, _previewLine,
            buttons,
        ]);
        Controls.Add(column);
    }

    // --- Rows: one per sheet, including this document.

    private void RebuildRows()
    {
        // The rows are rebuilt from scratch, because each handler captures its row index at build
        // time and those indices go stale when sources are added or removed.
        _rows.SuspendLayout();
        foreach (Control old in _rows.Controls.Cast<Control>().ToList())
            old.Dispose();
        _rows.Controls.Clear();

        IReadOnlyList<string> others = _host.Context.Others;
        for (int i = 0; i < _model.Sources.Count; i++)
        {
            // A copy of i is needed because a for loop has a single variable; lambdas capturing i
            // would all see its final value.
            int row = i;
            OverlaySource source = _model.Sources[i];

            var index = new Label
            {
                Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                AutoSize = false,
                Width = Dp(16),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Chrome.TextMuted,
                Height = Dp(24),
                Margin = new Padding(0, 0, Dp(4), 0),
            };
            // The swatch's colour is parsed from the source's hex string.
            var color = new Button
            {
                Width = Dp(38),
                Height = Dp(24),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = ColorTranslator.FromHtml(source.Color),
                Margin = new Padding(0, 0, Dp(8), 0),
                AccessibleName = OverlayPages.ColorLabel(i),
            };
            color.FlatAppearance.BorderColor = Chrome.Border;
            _tips.SetToolTip(color, OverlayPages.ColorName(source.Color));
            color.Click += (_, _) => ChooseColour(row, color);

            var file = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = Dp(210),
                Margin = new Padding(0, 0, Dp(8), 0),
                AccessibleName = OverlayPages.FileLabel(i),
            };
            file.Items.AddRange(
                OverlayPages.FileItems(others).Select(t => (object)t).ToArray());
            // FileIndex maps a source's file to an item index, with null meaning this document;
            // FileChosen decodes indexes the same way.
            file.SelectedIndex = OverlayPages.FileIndex(source.File, others);
            // The tooltip shows the full path, or this document's name when the source's file is
            // null.
            _tips.SetToolTip(file, source.File ?? _host.Context.ThisName);
            file.SelectionChangeCommitted += (_, _) =>
                FileChosen(row, file.SelectedIndex);

            var sheet = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = Dp(260),
                Margin = new Padding(0, 0, Dp(8), 0),
                AccessibleName = OverlayPages.SheetLabel(i),
            };
            IReadOnlyList<string> labels = _host.Context.SheetItems(source.File);
            sheet.Items.AddRange(labels.Select(t => (object)t).ToArray());
            sheet.DropDownWidth = Dp(380);
            // If the stored page is past the end of the list, the sheet combo is left with no
            // selection.
            if (source.Page < labels.Count)
                sheet.SelectedIndex = source.Page;
            sheet.SelectionChangeCommitted += (_, _) =>
            {
                _model.SetPage(row, sheet.SelectedIndex);
                SourcesChanged(rebuild: false);   // same rows: alignment isn't stale
            };

            // Removal is enabled or disabled for all rows together, according to the model's
            // CanRemove.
            var remove = new Button
            {
                Text = "−",
                Width = Dp(28),
                Height = Dp(24),
                Enabled = _model.CanRemove,
                AccessibleName = OverlayPages.RemoveLabel(i),
                Margin = Padding.Empty,
            };
            _tips.SetToolTip(remove, OverlayPages.RemoveLabel(i));
            remove.Click += (_, _) => { if (_model.RemoveSource(row)) SourcesChanged(); };

            var line = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, Dp(6)),
            };
            line.Controls.AddRange([index, color, file, sheet, remove]);
            _rows.Controls.Add(line);
        }

        // Add follows the model's CanAdd, so it greys out once the model won't take more sources.
        _add.Enabled = _model.CanAdd;
        _rows.ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Opens the colour picker preset to the row's current colour and stores the choice as a hex
    /// string.
    /// </summary>
    private void ChooseColour(int row, Button button)
    {
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = ColorTranslator.FromHtml(_model.Sources[row].Color),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        string hex = Styles.Hex(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        _model.SetColor(row, hex);
        // The swatch is repainted from the model rather than from the dialog, so it shows whatever
        // SetColor actually stored.
        button.BackColor = ColorTranslator.FromHtml(_model.Sources[row].Color);
        _tips.SetToolTip(button, OverlayPages.ColorName(_model.Sources[row].Color));
        // A colour change leaves the rows and alignment as they are and only re-renders.
        SchedulePreview();
    }

    /// <summary>
    /// Decodes a file-combo index. With two other files, index 0 is this document, 1 and 2 are
    /// those files, and 3 is "Choose File…".
    /// </summary>
    private void FileChosen(int row, int index)
    {
        IReadOnlyList<string> others = _host.Context.Others;
        if (index <= 0)
        {
            _model.SetFile(row, null);
        }
        else if (index <= others.Count)
        {
            _model.SetFile(row, others[index - 1]);
        }
        else
        {
            // "Choose File…": the row keeps its old file until a new
            // one turns out to be readable.  Deferred out of the
            // ComboBox's own selection-commit handler: rebuilding rows
            // from inside it would dispose the combo mid-handler.
            BeginInvoke(new Action(async () => await ChooseFileAsync(row)));
            return;
        }
        // Rows are rebuilt here because the chosen file changes which sheets the row's sheet combo
        // lists.
        SourcesChanged();
    }

    /// <summary>"Choose File…": read the picked file's page count
    /// before it becomes a source — an unreadable one is refused here
    /// rather than at Overlay.</summary>
    private async Task ChooseFileAsync(int row)
    {
        // Runs later through BeginInvoke, so by the time it resumes the form may already have been
        // closed; IsDisposed is checked after each wait.
        string? path = null;
        using (var open = Program.MakeOpenDialog())
        {
            // The prompt text is reused as the dialog title, without its ellipsis.
            open.Title = "Choose File…".TrimEnd('…');
            open.Multiselect = false;
            if (_host.Context.ThisPath != null)
                open.InitialDirectory = Path.GetDirectoryName(_host.Context.ThisPath) ?? "";
            if (open.ShowDialog(this) == DialogResult.OK)
                path = open.FileName;
        }
        // On cancel the combo still shows "Choose File…", so rebuilding the rows restores the
        // row's previous file.
        if (path is null || IsDisposed)
        {
            if (!IsDisposed)
                RebuildRows();   // put the combo back on the previous row
            return;
        }
        // Picking this document's own file sets the row to this document at page 0, with no count
        // needed.
        bool sameFile = _host.Context.IsThisDocument(path);
        if (sameFile)
        {
            _model.SetFile(row, null, 0);
            SourcesChanged();
            return;
        }
        UseWaitCursor = true;
        (int pages, string? error) = await _host.CountSheets(path);
        UseWaitCursor = false;
        if (IsDisposed)
            return;
        // Zero or negative pages count as unreadable; any error text from the host is appended to
        // the warning.
        if (pages <= 0)
        {
            Alert.Show(this,
                "Couldn't read “" + Path.GetFileName(path) + "”"
                + (string.IsNullOrEmpty(error) ? "" : "\n\n" + error),
                Edition.DisplayName, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            RebuildRows();
            return;
        }
        // The page count is recorded with the context before the model starts referring to the
        // path.
        _host.Context.Learn(path, pages);
        // A newly chosen file always starts on its first page.
        _model.SetFile(row, path, 0);
        SourcesChanged();
    }

    // --- Alignment

    private void SourcesChanged(bool rebuild = true)
    {
        // Adding or removing a source renumbers the rows, and the
        // handlers that get here run inside a row's own controls —
        // rebuild after that unwinds, not during it.
        if (rebuild)
            BeginInvoke(new Action(RebuildRows));
        // Alignment controls and the OK button are refreshed even when the rows are kept, because
        // the model's alignment state may have changed.
        UpdateAlignControls();
        SchedulePreview();
    }

    /// <summary>
    /// When SetAlign returns true, the point picker opens instead of a plain refresh; PickPoints
    /// does that refresh itself afterwards.
    /// </summary>
    private void AlignChosen()
    {
        if (_loading)
            return;
        if (_model.SetAlign(OverlayPages.AlignAt(_align.SelectedIndex)))
        {
            // The modal picker is deferred until the combo's commit handler has returned.
            BeginInvoke(new Action(PickPoints));
            return;
        }
        UpdateAlignControls();
        SchedulePreview();
    }

    /// <summary>Picking points is a subdialog.</summary>
    private void PickPoints()
    {
        if (IsDisposed)
            return;
        // A null answer means the picker was dismissed; PickCancelled leaves it to the model what
        // alignment remains.
        var picked = OverlayPickForm.Ask(this, _host, _model);
        if (picked != null)
            _model.SetPoints(picked);
        else
            _model.PickCancelled();
        UpdateAlignControls();
        SchedulePreview();
    }

    private void UpdateAlignControls()
    {
        // The flag makes AlignChosen ignore any event raised while the combo is set from the
        // model.
        _loading = true;
        _align.SelectedIndex = OverlayPages.AlignIndex(_model.Align);
        _loading = false;
        _pick.Visible = _model.PickButtonVisible;
        _pick.Text = _model.PickButtonText;
        _pointsNote.Text = _model.PointsNote;
        _pointsNote.Visible = _model.Align == OverlayAlign.Points;
        // OK mirrors CanOverlay, and Accept checks it again before acting.
        _ok.Enabled = _model.CanOverlay;
    }

    // --- Preview

    /// <summary>Restarts the short wait.  <paramref name="delay"/> null
    /// means <see cref="OverlayPages.PreviewDelay"/>, the pause that
    /// keeps a run of changes from rendering at every step.  Opening
    /// the dialog passes 30 ms instead, so the first preview shows
    /// soon after the form is up.</summary>
    private void SchedulePreview(TimeSpan? delay = null)
    {
        // Stopping and starting again restarts the countdown, so a run of changes closer together
        // than the delay renders only once, after the last change.
        _timer.Stop();
        _timer.Interval = (int)(delay ?? OverlayPages.PreviewDelay).TotalMilliseconds;
        _timer.Start();
    }

    private async Task RunPreviewAsync()
    {
        if (IsDisposed)
            return;
        // Each run claims a new generation; once the await completes, only the run that still
        // matches may touch the controls.
        int generation = ++_generation;
        _preview.Busy = true;
        PageCallResult preview = await _host.Preview(_model.ToSpec(_host.UrlFor));
        // A superseded run returns without clearing Busy; the newer run that superseded it owns
        // that flag.
        if (IsDisposed || generation != _generation)
            return;
        _preview.Busy = false;
        if (!preview.Ok)
        {
            // A cancelled render leaves the previous image and status line as they were.
            if (OverlayPages.IsCancelled(preview.Error))
                return;
            SetPreview(null);
            // The label is cleared so that a later Save doesn't suggest a name from an earlier,
            // successful preview.
            _label = "";
            _previewLine.Text = OverlayPages.PreviewLine(null, preview.Error);
            return;
        }
        OverlayPreview parsed = OverlayPreview.Parse(preview.Value);
        SetPreview(parsed.Png);
        _label = parsed.Label;
        _previewLine.Text = OverlayPages.PreviewLine(parsed, null);
    }

    /// <summary>
    /// The new image is put in place before the old one is disposed, so the control never holds a
    /// disposed image.
    /// </summary>
    private void SetPreview(byte[]? png)
    {
        Image? old = _preview.Image;
        Image? image = null;
        if (png != null)
        {
            try
            {
                // The Bitmap copy outlives the stream it was decoded
                // from, so both can be disposed here.
                using var stream = new MemoryStream(png);
                using Image decoded = Image.FromStream(stream);
                image = new Bitmap(decoded);
            }
            catch (ArgumentException)
            {
            }
        }
        _preview.Image = image;
        old?.Dispose();
    }

    // --- Output

    /// <summary>Saving asks for a file name first; cancelling that
    /// keeps the dialog open and applies nothing.</summary>
    private void Accept()
    {
        // Acceptance needs CanOverlay; otherwise the dialog stays open.
        if (!_model.CanOverlay)
            return;
        string? savePath = null;
        if (_model.Output == OverlayOutput.Save)
        {
            // The suggested file name comes from the last preview's label, which is empty if no
            // preview has succeeded.
            savePath = _host.AskSavePath(this, OverlayPages.SaveFileName(_label));
            if (savePath is null)
                return;
        }
        // Setting DialogResult to OK closes the modal form, and Ask then returns this Result.
        Result = new OverlayChoice(_model, savePath);
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// The timer is stopped whether or not the close goes ahead; the preview bitmap is released
    /// only when it does.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        _timer.Stop();
        if (!e.Cancel)
            SetPreview(null);
    }

    public static OverlayChoice? Ask(IWin32Window owner, OverlayHost host,
        IReadOnlyList<OverlaySource> initial)
    {
        // The using statement disposes the form after ShowDialog returns; Result is read before
        // that happens.
        using var dialog = new OverlayPagesDialog(host, initial);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null;
    }
}
