/*
 * The dialog turns the user's rasterize choices into a RasterizeModel, asks the plan callback what
 * they would produce, and enables the action button only after the latest plan succeeds. Each
 * control change runs Changed, which copies the controls into the model, refreshes the dependent
 * rows and restarts a 150 ms debounce timer. Each timer tick runs PlanAsync, and a generation
 * counter drops any answer that a newer change has overtaken. ShowModel works the other way,
 * pushing model values into the controls. Find Heavy Sheets and Draw Region hand work back to the
 * callers, Draw Region by closing with Retry.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Rasterize Sheets: the chosen sheets' drawing becomes a picture so they open and pan
/// at once. The plan line shows what the current choices would produce.
/// </summary>
internal sealed class RasterizeDialog : PageToolDialog
{
    readonly RasterizeModel _model;
    readonly Func<JsonObject, Task<PageCallResult>> _plan;
    readonly Func<IWin32Window, Task<PageCallResult>> _findHeavy;
    readonly ComboBox _sheets;
    readonly ComboBox _area, _dpi, _quality, _result;
    readonly TextBox _range;
    readonly Button _findHeavyButton, _drawRegion;
    readonly Label _heavyLine, _regionLine, _planLine, _undoNote;
    readonly Button _ok;
    readonly System.Windows.Forms.Timer _debounce;
    /// <summary>
    /// Every Replan and every plan start increments this counter. A plan answer is shown only if
    /// the counter still equals the value that plan took.
    /// </summary>
    int _generation;
    /// <summary>
    /// _loading keeps events raised by ShowModel from reading back into the model, _planOk gates
    /// the action button, and _busy marks a heavy-sheet search in progress.
    /// </summary>
    bool _loading, _planOk, _busy;

    public RasterizeDialog(RasterizeModel model, Func<JsonObject, Task<PageCallResult>> plan,
        Func<IWin32Window, Task<PageCallResult>> findHeavy)
        : base("Rasterize Sheets", "The chosen sheets' drawing becomes a picture, so they open and pan at once in any viewer. Text stays searchable under the picture; markups, links, bookmarks and scales stay as they are. Layers in the rasterized area are merged as they are shown now.", 520)
    {
        _model = model;
        _plan = plan;
        _findHeavy = findHeavy;
        _sheets = Popup("Sheets", model.SheetChoices.Select(c => c.Text), 0);
        _range = new TextBox { PlaceholderText = "1-2, 5", AccessibleName = "Sheet range" };
        _findHeavyButton = new Button { Text = "Find Heavy Sheets", AutoSize = true };
        _area = Popup("Area", ["Whole Sheet", "A Region I Drag"], 0);
        _drawRegion = new Button { Text = "Draw Region…", AutoSize = true };
        _heavyLine = Muted("");
        _regionLine = Muted("");
        _dpi = Popup("Resolution", RasterizeText.Dpis.Select(RasterizeText.DpiTitle), 0);
        _planLine = Muted("");
        _quality = Popup("Quality", RasterizeText.Qualities.Select(q => q.Title), 0);
        _result = Popup("Result", ["Save a Rasterized Copy", "Replace the Sheets in This Document"], 0);
        _undoNote = Muted("Edit ▸ Undo brings their drawing back.");
        _range.Width = Dp(150);
        _result.Width = Dp(260);
        foreach (var line in new[] { _heavyLine, _regionLine, _planLine, _undoNote })
            line.MaximumSize = new Size(Dp(360), 0);
        Tips.SetToolTip(_range, "Sheet positions in the document, such as 1-2, 5");
        Tips.SetToolTip(_findHeavyButton, "Count every sheet's drawing operations and choose the very dense ones");
        Tips.SetToolTip(_drawRegion, "Close this dialog and drag a rectangle on the sheet");
        Tips.SetToolTip(_quality, "Sharp Lines keeps every line exactly; photographs on the sheet are stored as high-quality JPEG. Smaller File also lets areas of many colours be JPEG.");

        Row("Sheets:", Line(_sheets, _range));
        Value(Line(_findHeavyButton, _heavyLine));
        Row("Area:", Line(_area, _drawRegion));
        Value(_regionLine);
        Row("Resolution:", _dpi);
        Value(_planLine);
        Row("Quality:", _quality);
        Row("Result:", _result);
        Value(_undoNote);

        _ok = new Button { AutoSize = true };
        Build(_ok);
        ShowModel();

        _ok.Click += (_, _) => Finish(DialogResult.OK);
        // Retry closes the dialog without the plan checks that OK needs, so a region can be
        // dragged on the sheet.
        _drawRegion.Click += (_, _) => Finish(DialogResult.Retry);
        _findHeavyButton.Click += async (_, _) => await FindHeavyAsync();
        foreach (var popup in new[] { _sheets, _area, _dpi, _quality, _result })
            popup.SelectedIndexChanged += (_, _) => Changed();
        _range.TextChanged += (_, _) => Changed();
        _debounce = new System.Windows.Forms.Timer { Interval = 150 };
        // The timer stops itself before planning, so a burst of edits yields one plan call 150 ms
        // after the last change.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await PlanAsync(); };

        // The current choices plan as soon as the dialog opens.
        Shown += (_, _) => Replan();
        Disposed += (_, _) => _debounce.Dispose();
    }

    void Read()
    {
        // An unselected combo reports -1. Math.Max and the clamps below turn that into the first
        // entry.
        _model.Sheets = _model.SheetKindAt(Math.Max(0, _sheets.SelectedIndex));
        _model.Range = _range.Text;
        _model.UseRegion = _area.SelectedIndex == 1;
        _model.Dpi = RasterizeText.Dpis[Math.Clamp(_dpi.SelectedIndex, 0, RasterizeText.Dpis.Count - 1)];
        _model.Quality = RasterizeText.Qualities[Math.Clamp(_quality.SelectedIndex, 0, RasterizeText.Qualities.Count - 1)].Id;
        _model.Replace = _result.SelectedIndex == 1;
    }

    void ShowModel()
    {
        // Setting SelectedIndex and Text raises the change events, and _loading makes Changed
        // return at once so a half-loaded state is never read back.
        _loading = true;
        _sheets.SelectedIndex = _model.SheetIndex(_model.Sheets);
        _range.Text = _model.Range;
        _area.SelectedIndex = _model.UseRegion ? 1 : 0;
        _dpi.SelectedIndex = _model.DpiIndex;
        _quality.SelectedIndex = _model.QualityIndex;
        _result.SelectedIndex = _model.Replace ? 1 : 0;
        _loading = false;
        UpdateRows();
    }

    void UpdateRows()
    {
        _range.Visible = _model.ShowsRange;
        _heavyLine.Text = _model.HeavyLine;
        _heavyLine.Visible = _model.HeavyLine.Length > 0;
        _drawRegion.Visible = _regionLine.Visible = _model.UseRegion;
        _regionLine.Text = _model.RegionLine;
        _undoNote.Visible = _model.Replace;
        _ok.Text = _model.ActionTitle;
        _ok.AccessibleName = _model.ActionTitle;
        // The action stays disabled until a plan succeeds and while a heavy-sheet search runs.
        _ok.Enabled = _planOk && !_busy;
        _findHeavyButton.Enabled = !_busy;
    }

    void Changed()
    {
        if (_loading) return;
        Read();
        UpdateRows();
        Replan();
    }

    void Replan()
    {
        // Clearing _planOk disables the action until the debounced plan returns ok. The generation
        // bump orphans any plan still awaiting.
        _planOk = false;
        _generation++;
        UpdateRows();
        _debounce.Stop();
        _debounce.Start();
    }

    async Task PlanAsync()
    {
        // For example, a tick takes generation 4, and the user edits during the await, so Replan
        // makes it 5. The answer for 4 is then ignored.
        var mine = ++_generation;
        var page = _model.ToPage(out var issue);
        if (page is null)
        {
            // The model's own check fails before the planner is called. A null issue shows an
            // empty line but still marks the plan as failed.
            ShowPlan(issue ?? "", false);
            return;
        }
        var result = await _plan(page);
        // The dialog may have closed, or the choices changed, while the plan was running.
        if (IsDisposed || mine != _generation) return;
        if (!result.Ok)
        {
            ShowPlan(result.Error, false);
            return;
        }
        var plan = RasterizePlan.Parse(result.Value);
        ShowPlan(plan.Line, plan.Ok);
    }

    void ShowPlan(string text, bool ok)
    {
        _planLine.Text = text;
        // A failed plan is drawn in a theme colour instead of the muted text colour.
        _planLine.ForeColor = ok ? Chrome.TextMuted : Chrome.Hex(Theme.BuiltInHot[6].Hex);
        _planOk = ok;
        UpdateRows();
    }

    /// <summary>
    /// Count each sheet's drawing operations and pick the very dense ones. Cancelling
    /// keeps the current choice.
    /// </summary>
    async Task FindHeavyAsync()
    {
        _busy = true;
        UpdateRows();
        var result = await _findHeavy(this);
        // If the dialog closed during the search, no control is touched.
        if (IsDisposed) return;
        _busy = false;
        if (result.Ok)
            _model.ApplyHeavy(RasterizeHeavy.Parse(result.Value));
        else if (!result.Error.Contains("Cancelled", StringComparison.Ordinal))
            _model.HeavyLine = result.Error;
        // ShowModel pushes any choice made by ApplyHeavy into the controls while Changed is
        // suppressed, so a replan has to be requested explicitly.
        ShowModel();
        Replan();
    }

    void Finish(DialogResult result)
    {
        Read();
        // OK re-reads the controls and is ignored unless the last plan succeeded and the model
        // still converts to a page.
        if (result == DialogResult.OK && (!_planOk || _model.ToPage(out _) is null))
            return;
        DialogResult = result;
        Close();
    }
}
