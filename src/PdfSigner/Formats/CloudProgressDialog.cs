using System;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// A cloud open in progress gets a window with Cancel: the read can take minutes on a big drive, and
/// Cancel has to stop it (the download polls a token bound to this window). Main thread only; matches the modal
/// bridge style ([SheetForm]).
/// </summary>
internal sealed class CloudProgressDialog : SheetForm
{
    readonly Label _label = new() { AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
    readonly FlatProgress _bar = new();
    readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    readonly System.Threading.CancellationTokenSource _cts;
    bool _finished;

    public CloudProgressDialog(string title, string first, System.Threading.CancellationTokenSource cts)
    {
        _cts = cts;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _label.Width = LogicalToDeviceUnits(380);
        _label.Height = LogicalToDeviceUnits(20);
        _label.Text = first;
        _bar.Width = LogicalToDeviceUnits(380);
        _bar.Height = LogicalToDeviceUnits(14);
        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Maximum = 1000;
        _bar.AccessibleName = title;
        _cancel.AccessibleName = "Cancel";
        _cancel.AccessibleDescription = "Stop; what was downloaded stays";
        _cancel.Click += (_, _) => Cancel();
        CancelButton = _cancel;
        Controls.Add(new TableLayoutPanel {
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(16)),
            Controls = { _label, _bar, new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                Dock = DockStyle.Fill, Controls = { _cancel } } }
        });
    }

    /// <summary>Updates the line (and the bar, when the total is known).</summary>
    public void Show(string line, double? fraction)
    {
        if (_finished || IsDisposed || !_cancel.Enabled) return; // a late progress beat mustn't overwrite the stopping line
        _label.Text = line;
        if (fraction is { } f) _bar.Value = (int)Math.Round(Math.Clamp(f, 0, 1) * 1000);
    }

    void Cancel()
    {
        if (!_cancel.Enabled) return;
        _cancel.Enabled = false;
        _label.Text = "Stopping after this file…";
        _cts.Cancel();
    }

    /// <summary>Shows modal over the owner until the task finishes. ShowDialog pumps the messages a cloud read
    ///   needs, so the bridge's posted work still runs while we wait.</summary>
    /// <remarks>The window is closed from the UI thread once the task has finished.</remarks>
    public void Run(IWin32Window owner, System.Threading.Tasks.Task task)
    {
        if (task.IsCompleted) return;
        Shown += (_, _) => task.ContinueWith(_ => { if (!IsDisposed) BeginInvoke(Finish); },
            System.Threading.Tasks.TaskScheduler.Default);
        ShowDialog(owner);
    }

    void Finish()
    {
        _finished = true;
        Close();
    }

    // Escape and any other close before Finish act like the Cancel button. Once Finish has run the close is the
    // real one.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_finished)
        {
            e.Cancel = true;
            Cancel();
            return;
        }
        base.OnFormClosing(e);
    }
}
