namespace Allelin;

/// <summary>A small themed window that holds a note on screen while a job runs off the UI thread — the print queue's
/// "Preparing print ... to send to the printer" says what a person is waiting for. It closes itself the moment the
/// job finishes.</summary>
internal sealed class BusyDialog : SheetForm
{
    private BusyDialog(string text, Task task)
    {
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Scale with the monitor (see AppWindow.cs::PerMonitorScale).
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.Controls.Add(new Label { Text = text, AutoSize = true });
        // An indeterminate bar drawn by FlatProgress rather than the system's own marquee.
        layout.Controls.Add(new FlatProgress
        {
            Style = ProgressBarStyle.Marquee,
            Width = LogicalToDeviceUnits(240),
            Height = LogicalToDeviceUnits(14),
        });
        Controls.Add(layout);

        Shown += (_, _) =>
        {
            task.ContinueWith(_ => BeginInvoke(new Action(Close)), TaskScheduler.Default);
        };
    }

    /// <summary>Shows the note on <paramref name="owner"/> until <paramref name="task"/> finishes.</summary>
    public static void Run(IWin32Window owner, string text, Task task)
    {
        using var dialog = new BusyDialog(text, task);
        dialog.ShowDialog(owner);
    }
}
