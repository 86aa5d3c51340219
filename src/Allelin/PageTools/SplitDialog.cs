/*
 * Collects split options and previews the files they would produce. The change handlers call
 * Replan, which disables the Split button and restarts a 250 ms timer; when the timer fires,
 * PlanAsync checks the options locally, then awaits the plan callback, and Show fills the table
 * and summary and sets the Split button. A generation counter throws away results of plans that
 * were overtaken while awaiting. OnFormClosing refuses an OK close unless the Split button is
 * enabled and the plan has files.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// How a document is broken apart at pages. The dialog shows the files a split would write
/// as a table, planned again whenever an option or the folder changes.
sealed class SplitDialog : PageToolDialog
{
    readonly Func<JsonObject, Task<PageCallResult>> _plan;
    readonly string _document;
    readonly int _pageCount;
    readonly ComboBox _mode;
    readonly TextBox _ranges, _every, _base;
    readonly ListView _table = new()
    {
        View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
    };
    readonly Label _summary = new() { AutoSize = true };
    readonly Button _split;
    readonly System.Windows.Forms.Timer _debounce = new() { Interval = 250 };
    readonly Label _rangesCaption, _everyCaption;
    readonly Label _folderPath;
    /// <summary>
    /// Bumped by Replan and PlanAsync; a plan result counts only if the counter hasn't moved since
    /// its request.
    /// </summary>
    int _generation;

    public string? Folder { get; private set; }
    public SplitPlan Plan { get; private set; } = SplitPlan.Empty;
    /// <summary>
    /// Rebuilt from the controls on every read; a SelectedIndex of -1 maps to mode 0.
    /// </summary>
    public SplitOptions Options => new()
    {
        Mode = (SplitMode)Math.Max(0, _mode.SelectedIndex),
        Ranges = _ranges.Text,
        Every = SplitOptions.ParseEvery(_every.Text),
        Base = _base.Text,
    };

    void UpdateRows()
    {
        var opts = Options;
        _rangesCaption.Visible = _ranges.Visible = opts.ShowsRanges;
        // _every is hidden through its parent, so anything sharing its line hides with it.
        _everyCaption.Visible = _every.Parent!.Visible = opts.ShowsEvery;
    }

    void Replan()
    {
        _split.Enabled = false;   // the old plan no longer matches the options
        // Invalidates any plan request still in flight.
        _generation++;
        _debounce.Stop();         // typing restarts the wait
        _debounce.Start();
    }

    async Task PlanAsync()
    {
        // For example, a request takes generation 3; if the user types before it returns, Replan
        // makes it 4 and the older result is dropped.
        var mine = ++_generation;
        var opts = Options;
        // A locally detected problem is shown without calling the planner.
        if (opts.LocalProblem(_pageCount) is { } problem)
        {
            Show(SplitPlan.Empty, problem, error: true);
            return;
        }
        var result = await _plan(opts.ToPage());
        // The dialog may have closed, or newer options may exist, while awaiting.
        if (IsDisposed || mine != _generation) return;
        if (!result.Ok)
        {
            Show(SplitPlan.Empty, result.Error, error: true);
            return;
        }
        var plan = SplitPlan.Parse(result.Value);
        // Summary gets the folder, the document, a file-exists check and the page count, and
        // returns the text plus whether it is an error.
        var (summary, bad) = plan.Summary(Folder, _document, File.Exists, _pageCount);
        Show(plan, summary, bad);
    }

    void Show(SplitPlan plan, string text, bool error)
    {
        Plan = plan;
        _table.BeginUpdate();
        _table.Items.Clear();
        foreach (var f in plan.Files)
            _table.Items.Add(new ListViewItem([f.Name, f.SheetsText]));
        _table.EndUpdate();
        _summary.Text = text;
        _summary.ForeColor = error ? Chrome.Hex(Theme.BuiltInHot[6].Item2) : Chrome.TextMuted;
        // Split is enabled only with no error, at least one file and a chosen folder.
        _split.Enabled = !error && plan.Files.Count > 0 && Folder != null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Keeps the dialog open for an OK close while the plan is stale, failed or empty.
        if (DialogResult == DialogResult.OK && (!_split.Enabled || Plan.Files.Count == 0))
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed here along with the form.
        if (disposing) _debounce.Dispose();
        base.Dispose(disposing);
    }

    void OnChooseFolder(object? sender, EventArgs e)
    {
        var folder = AskFolder("The split files are written into this folder.", Folder);
        // Cancelling the folder picker keeps the previous folder and plan.
        if (folder == null) return;
        Folder = folder;
        ShowFolder(_folderPath, Folder);
        Replan();
    }

    void OnModeChanged(object? sender, EventArgs e)
    {
        UpdateRows();
        Replan();
    }

    void OnRangesChanged(object? sender, EventArgs e)
    {
        Replan();
    }

    async void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so each pause in typing gives one plan, not a repeat every 250 ms.
        _debounce.Stop();
        await PlanAsync();
    }

    void OnBaseChanged(object? sender, EventArgs e)
    {
        Replan();
    }
}
