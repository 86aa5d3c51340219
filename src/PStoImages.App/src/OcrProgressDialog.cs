using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Says which sheet is being read, with a bar filling as the work goes on, and a cancel.</summary>
internal sealed class OcrProgressDialog : SheetForm
{
    readonly Label _label;
    readonly FlatProgress _bar;
    readonly Button _cancel;
    readonly Action _onCancel;
    bool _finished;

    public OcrProgressDialog(Action onCancel)
    {
        _label = new Label { AutoSize = false, AutoEllipsis = true, Text = "Reading the sheets…" };
        _bar = new FlatProgress { Style = ProgressBarStyle.Marquee, Maximum = 1000 };
        _cancel = new Button { Text = "Cancel", AutoSize = true };
        _onCancel = onCancel;
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _label.Width = _bar.Width = LogicalToDeviceUnits(380);
        _label.Height = LogicalToDeviceUnits(20);
        _bar.Height = LogicalToDeviceUnits(14);
        _bar.AccessibleName = "Recognize Text (OCR)…".TrimEnd('…');
        _cancel.AccessibleName = "Cancel";
        _cancel.Click += (_, _) => Cancel();

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_cancel);
        var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        panel.Controls.AddRange(new Control[] { _label, _bar, buttons });
        Controls.Add(panel);
        CancelButton = _cancel;
    }

    /// <summary>Shows how far the reading has got and what is being read, unless a cancel was asked for.</summary>
    public void Update(int done, int total, string text)
    {
        if (_finished || IsDisposed || !_cancel.Enabled) return;
        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Value = Math.Clamp((int)Math.Round(1000.0 * done / Math.Max(1, total)), 0, 1000);
        _label.Text = text;
    }

    void Cancel()
    {
        if (!_cancel.Enabled) return;
        _cancel.Enabled = false;
        _label.Text = "Stopping after this part of the sheet…";
        _onCancel();
    }

    /// <summary>Shows the dialog and returns once the task has finished.</summary>
    public void Run(IWin32Window owner, Task task)
    {
        Shown += (_, _) => task.ContinueWith(_ =>
        {
            if (!IsDisposed) BeginInvoke(new Action(Finish));
        }, TaskScheduler.Default);
        ShowDialog(owner);
    }

    void Finish()
    {
        _finished = true;
        Close();
    }

    // Closing before the task ends asks for a cancel instead; only Finish closes.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_finished) { e.Cancel = true; Cancel(); return; }
        base.OnFormClosing(e);
    }
}
