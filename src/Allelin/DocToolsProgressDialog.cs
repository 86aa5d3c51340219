namespace Allelin;

/// <summary>
/// The modal of a long document tool (Combine, Reduce, Rasterize, Split, Sheets as Images): what is being done,
/// one bar, and Stop. The page reports progress as <c>docToolsProgress</c> messages, which
/// <see cref="DocToolsProgressModel"/> turns into the caption and the bar's fill; the run itself lives elsewhere,
/// and this only watches its task and closes when it finishes.
/// </summary>
internal sealed class DocToolsProgressDialog : SheetForm
{
    private readonly Label _label = new() { AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
    private readonly FlatProgress _bar = new() { Style = ProgressBarStyle.Marquee, Maximum = 1000 };
    private readonly Button _stop = new() { Text = "Stop", AutoSize = true };
    private readonly DocToolsProgressModel _model;
    private readonly Func<Task> _cancel;
    private bool _finished;

    /// <summary><paramref name="verb"/> opens the caption ("Combining"); <paramref name="cancel"/> asks the page
    /// to stop the run, which then ends with its own answer.</summary>
    public DocToolsProgressDialog(string verb, Func<Task> cancel)
    {
        _model = new DocToolsProgressModel(verb);
        _cancel = cancel;
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _label.Width = _bar.Width = LogicalToDeviceUnits(380);
        _label.Height = LogicalToDeviceUnits(20);
        _bar.Height = LogicalToDeviceUnits(14);
        _bar.AccessibleName = verb;
        _stop.AccessibleName = "Stop " + verb.ToLowerInvariant();
        _stop.Click += (_, _) => Stop();
        CancelButton = _stop;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_stop);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.Controls.AddRange([_label, _bar, buttons]);
        Controls.Add(layout);
        ShowProgress();
    }

    /// <summary>Folds one progress report in. Reports that come before the dialog shows are kept, so it opens
    /// on the latest; after Stop they no longer change it.</summary>
    public void Update(DocToolsProgressMessage p)
    {
        if (_finished || IsDisposed) return;
        _model.Apply(p);
        ShowProgress();
    }

    /// <summary>Shows the dialog over <paramref name="owner"/> until <paramref name="work"/> finishes. ShowDialog
    /// pumps the messages that carry the page's answer and its progress.</summary>
    public void Run(IWin32Window owner, Task work)
    {
        if (work.IsCompleted) return;
        Shown += (_, _) => work.ContinueWith(_ =>
        {
            if (!IsDisposed) BeginInvoke(new Action(Finish));
        }, TaskScheduler.Default);
        ShowDialog(owner);
    }

    /// <summary>The model's caption, and its fill once a report gave a count; until then the bar glides.</summary>
    private void ShowProgress()
    {
        _label.Text = _model.Label;
        if (!_model.Determinate) return;
        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Value = (int)Math.Round(_model.Fraction * _bar.Maximum);
    }

    /// <summary>Asks the page to stop; the caption says so until the run's answer closes the dialog.</summary>
    private void Stop()
    {
        if (_model.Stopping) return;
        _model.Stop();
        _stop.Enabled = false;
        ShowProgress();
        _ = _cancel();
    }

    private void Finish()
    {
        _finished = true;
        Close();
    }

    // Escape and any close before the run ends act as Stop; only Finish closes.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_finished)
        {
            e.Cancel = true;
            Stop();
            return;
        }
        base.OnFormClosing(e);
    }
}
