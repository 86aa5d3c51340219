/*
 * Shows an available update with its notes and three choices, and runs the download-then-install
 * path on the UI thread. The constructor asks Updater once whether an in-place install is blocked.
 * If it is, the install button only opens the download URL in the shell and closes. Otherwise
 * InstallAsync keeps a cancellation source in _download, which both the Cancel button and closing
 * the form cancel. It reports progress back onto the form and then passes the file to
 * InstallAndRestart, while SetBusy swaps the idle buttons for Cancel and the progress bar.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Allelin;

// The software update window: what the update is, its notes, and the choices — skip this version,
// remind me later, or download and install (after which the app restarts).
internal sealed class UpdateForm : SheetForm
{
    private readonly Updater _updater;
    private readonly UpdateInfo _update;
    private readonly Label _heading, _status;
    private readonly TextBox _notes;
    private readonly FlatProgress _progress;
    private readonly Button _skip, _later, _install, _cancel;
    private CancellationTokenSource? _download;
    /// <summary>
    /// Null allows an in-place install; otherwise it is text appended to the status, and the
    /// install button becomes a link to the download page.
    /// </summary>
    private readonly string? _blocker;

    public UpdateForm(Updater updater, UpdateInfo update)
    {
        _updater = updater;
        _update = update;
        _blocker = Updater.InstallBlocker(update.UsesInstaller);
        Text = "Software Update";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }
        ClientSize = new Size(LogicalToDeviceUnits(520), LogicalToDeviceUnits(380));
        MinimumSize = new Size(LogicalToDeviceUnits(420), LogicalToDeviceUnits(300));

        // This font is created here and disposed when the form closes.
        _heading = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 12F), Text = $"A new version of {Edition.DisplayName} is available" };
        var current = Updater.CurrentVersion;
        _status = new Label
        {
            AutoSize = true,
            ForeColor = Chrome.TextMuted,
            Text = $"Version {update.VersionText} is ready to download — you have {current.ToString(current.Build > 0 ? 3 : 2)}.",
        };
        _notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            BackColor = Chrome.Surface,
            Text = update.Notes.Length > 0
                ? global::System.Text.RegularExpressions.Regex.Replace(update.Notes, @"\*\*|__|`", "").Replace("\r\n", "\n").Replace("\n", "\r\n")
                : "No release notes.",
            TabStop = false,
        };
        _progress = new FlatProgress { Dock = DockStyle.Fill, Visible = false };

        _skip = new Button { Text = "Skip This Version", AutoSize = true };
        _later = new Button { Text = "Remind Me Later", AutoSize = true };
        _install = new Button { Text = "Install Update", AutoSize = true };
        _cancel = new Button { Text = "Cancel", AutoSize = true, Visible = false };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(LogicalToDeviceUnits(14)),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the notes row stretches; the other rows size to their content.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _status.Margin = new Padding(3, LogicalToDeviceUnits(4), 3, LogicalToDeviceUnits(8));
        _status.MaximumSize = new Size(LogicalToDeviceUnits(490), 0); // the status wraps — keep it a column's width
        _progress.Height = LogicalToDeviceUnits(16);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0) };
        // The flow runs right to left, so _install, added first, sits at the right edge and _skip
        // ends up leftmost.
        buttons.Controls.AddRange([_install, _later, _cancel, _skip]);

        // With one column, the controls fill rows in the order they are added, matching the five
        // RowStyles above.
        layout.Controls.Add(_heading);
        layout.Controls.Add(_status);
        layout.Controls.Add(_notes);
        layout.Controls.Add(_progress);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // The wrap width tracks the form — the notes box is dock-sized, don't guess its width.
        layout.Resize += (_, _) =>
            _status.MaximumSize = new Size(Math.Max(100, layout.ClientSize.Width - layout.Padding.Horizontal - 6), 0);

        if (_blocker != null)
        {
            _install.Text = "Download…";
            _status.Text += " " + _blocker;
        }

        AcceptButton = _install;
        // Escape means remind me later; SetBusy points it at Cancel during a download.
        CancelButton = _later;

        _skip.Click += (_, _) => { AppSettings.SkippedUpdateVersion = update.VersionText; Close(); };
        _later.Click += (_, _) => Close();
        _cancel.Click += (_, _) => _download?.Cancel();
        _install.Click += async (_, _) => await InstallAsync();

        // Cancels a running download, and the pending InstallAsync then stops at its IsDisposed
        // checks.
        FormClosing += (_, _) => _download?.Cancel();
        FormClosed += (_, _) => _heading.Font.Dispose();
    }

    private void SetBusy(bool busy)
    {
        _install.Visible = _later.Visible = _skip.Visible = !busy;
        _cancel.Visible = busy;
        _progress.Visible = busy;
        CancelButton = busy ? _cancel : _later;
    }

    private async Task InstallAsync()
    {
        if (_blocker != null)
        {
            // Nothing to install from — take them to the page such an install runs from.
            try { Process.Start(new ProcessStartInfo(_update.Download.Url.AbsoluteUri) { UseShellExecute = true }); }
            catch (Win32Exception) { }
            Close();
            return;
        }
        // The local copy lets the finally block dispose this exact source after _download has been
        // cleared.
        var cts = _download = new CancellationTokenSource();
        SetBusy(true);
        _progress.Style = ProgressBarStyle.Marquee;
        _status.Text = "Downloading…";
        var culture = CultureInfo.CurrentCulture;
        // Created on the UI thread, so each report is posted back to it. For example, 5 MB of 20
        // MB gives 5242880*1000/20971520 = 250 per mille, and the clamp holds byte counts above
        // the total at 1000.
        var progress = new Progress<(long Bytes, long? Total)>(p =>
        {
            // Without a known total, the bar stays marquee and only the byte count is shown.
            if (IsDisposed) return; // a late tick after teardown
            if (p.Total is { } total && total > 0)
            {
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = (int)Math.Clamp(p.Bytes * 1000 / total, 0, 1000);
                _status.Text = string.Format(culture, "Downloading… {0:N1} of {1:N1} MB", p.Bytes / 1048576.0, total / 1048576.0);
            }
            else _status.Text = string.Format(culture, "Downloading… {0:N1} MB", p.Bytes / 1048576.0);
        });
        // The bar runs in per mille, matching the scale used in the progress callback.
        _progress.Maximum = 1000;
        try
        {
            var downloaded = await Updater.DownloadAsync(_update, progress, cts.Token);
            if (IsDisposed) return;
            _progress.Style = ProgressBarStyle.Marquee;
            _status.Text = "Installing… the app will restart.";
            // Once installing begins, cancelling is disabled.
            _cancel.Enabled = false;
            // On true, nothing more is shown here.
            if (_updater.InstallAndRestart(downloaded)) return; // the installer's relaunching us
            if (IsDisposed) return;
            _status.Text = "The update wasn't installed (a document stayed open). Click Install Update to try again.";
        }
        catch (OperationCanceledException)
        {
            if (IsDisposed) return;
            // If the token was never requested, the cancellation came from inside the download, so
            // it is reported as a stall.
            _status.Text = cts.IsCancellationRequested ? "Download cancelled." : "The download stalled. Try again later.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or InvalidDataException or UpdateVerificationException or global::System.Security.Cryptography.CryptographicException)
        {
            if (IsDisposed) return;
            _status.Text = "The update couldn't be installed. " + ex.Message;
        }
        finally
        {
            // Clearing the field first keeps later Cancel clicks and closing from reaching a
            // disposed source.
            _download = null;
            cts.Dispose();
            if (!IsDisposed)
            {
                // Restores the Cancel button disabled before the install step, so a later attempt
                // can be cancelled again.
                _cancel.Enabled = true;
                SetBusy(false);
            }
        }
    }
}
