/*
 * Shows modal progress for an overlay task that runs elsewhere, and closes only once that task
 * ends. Run shows the dialog and, after it appears, attaches a continuation that marshals Finish
 * back to the UI thread, while Update feeds the label and bar. Cancel, Escape or any close attempt
 * becomes one cancel request through the supplied callback. The _finished and _stopping flags gate
 * later updates and closing.
 */
using System.ComponentModel;

namespace Allelin;

/// <summary>
/// The overlay maker's modal: label, one progress bar, and a Cancel button. The worker
/// lives elsewhere; this only watches its task and closes when it finishes.
/// </summary>
internal sealed class OverlayProgressDialog : SheetForm
{
    private readonly Label _label = new() { Text = "Making the overlay…", AutoSize = true };
    /// <summary>
    /// A range of 0–1000 gives the bar finer steps than whole percents.
    /// </summary>
    private readonly FlatProgress _bar = new() { Minimum = 0, Maximum = 1000 };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    private readonly Action _onCancel;
    private bool _finished, _stopping;
    /// <summary>
    /// Holds the last fraction shown, which is handed to each message so it can work out the next
    /// one.
    /// </summary>
    private double _fraction;

    public OverlayProgressDialog(OverlayProgressMessage? latest, Action onCancel)
    {
        _onCancel = onCancel;
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _bar.Width = LogicalToDeviceUnits(320);
        _bar.Height = LogicalToDeviceUnits(14);
        _bar.AccessibleName = "Overlay progress";
        _cancel.AccessibleName = "Cancel the overlay";
        _cancel.Click += (_, _) => Cancel();
        CancelButton = _cancel;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_cancel);

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.Controls.Add(_label);
        layout.Controls.Add(_bar);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // A message already in hand applies before the dialog is shown
        if (latest != null) Update(latest);
    }

    public void Update(OverlayProgressMessage p)
    {
        // Once the dialog is stopping or finished, late worker messages must not overwrite
        // "Stopping…".
        if (_finished || _stopping) return;
        _label.Text = p.Text;
        _fraction = p.Fraction(_fraction);
        // Scales the fraction to the bar's range and clamps it, so 0.4567 becomes 457 and 1.2
        // becomes 1000.
        _bar.Value = Math.Clamp((int)Math.Round(_fraction * _bar.Maximum), 0, _bar.Maximum);
    }

    /// <summary>Ask the worker to stop and say so; the dialog closes when the task does.</summary>
    private void Cancel()
    {
        // Repeated clicks or close attempts reach the callback only once.
        if (_stopping) return;
        _stopping = true;
        _cancel.Enabled = false;
        _label.Text = "Stopping…";
        _onCancel();
    }

    public void Run(IWin32Window owner, Task task)
    {
        // Attached on Shown so the window handle exists for BeginInvoke. The continuation runs on
        // the thread pool whatever the task's outcome, and IsDisposed skips a dialog already gone.
        Shown += (_, _) => task.ContinueWith(_ => { if (!IsDisposed) BeginInvoke(new Action(Finish)); }, TaskScheduler.Default);
        ShowDialog(owner);
    }

    private void Finish()
    {
        _finished = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_finished)
        {
            // Closing before the task ends is turned into a cancel request instead.
            e.Cancel = true;
            Cancel();
            return;
        }
        base.OnFormClosing(e);
    }
}
