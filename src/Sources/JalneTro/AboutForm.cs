namespace Allelin;

/// <summary>
/// Help ▸ About: the program's name and the version that is running, with its build where the build
/// tells two builds of one version apart. One window for the whole app: choosing the item again brings
/// the open one forward.
/// </summary>
internal sealed class AboutForm : SheetForm
{
    private static AboutForm? _shared;

    public static void ShowShared(IWin32Window? owner)
    {
        if (_shared is null || _shared.IsDisposed) _shared = new AboutForm();
        if (!_shared.Visible) _shared.Show(owner);
        if (_shared.WindowState == FormWindowState.Minimized) _shared.WindowState = FormWindowState.Normal;
        _shared.Activate();
    }

    /// <summary>The version running: the assembly's, every part present, as the updater reads it.</summary>
    private static Version CurrentVersion =>
        UpdateFeed.Normalize(typeof(AboutForm).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>"Version 1.2", and the build after it where it isn't the version, as the bug report writes them.</summary>
    private static string VersionText()
    {
        var version = UpdateFeed.Label(CurrentVersion);
        var build = Application.ProductVersion.Split('+')[0];
        return "Version " + version + (build.Length == 0 || build == version ? "" : " (" + build + ")");
    }

    private readonly Label _name = new() { AutoSize = true, UseMnemonic = false };
    private readonly Label _version = new() { AutoSize = true, UseMnemonic = false };
    private readonly Button _close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };

    private AboutForm()
    {
        Text = "About " + Brand.Name;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Ui();
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        _name.Font = new Font("Segoe UI Semibold", 13F);
        _name.Text = Brand.Name;
        _version.Text = VersionText();
        _version.Tag = Chrome.MutedTag;
        _version.Margin = new Padding(3, LogicalToDeviceUnits(4), 3, 0);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(16), 0, 0),
        };
        buttons.Controls.Add(_close);

        var column = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(16)),
            MinimumSize = new Size(LogicalToDeviceUnits(320), 0),
        };
        foreach (var control in new Control[] { _name, _version, buttons })
            column.Controls.Add(control);
        Controls.Add(column);
        AcceptButton = _close;
        CancelButton = _close;

        _close.Click += (_, _) => Close();
        FormClosed += (_, _) => _name.Font.Dispose();
    }
}
