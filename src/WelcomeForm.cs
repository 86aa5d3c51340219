namespace Allelin;

/// <summary>
/// The welcome window, shown when no document is open. Its left column opens a PDF or a folder
/// as a set, takes a drop of either and keeps the "show at launch" setting; its panel holds the
/// recent documents and sets, the samples while there are any to try, and the way to a sync
/// server, the guide and the release notes. What is picked on it opens through
/// <see cref="MultiWindowContext.OpenFromWelcome"/>; the window goes once the document is up.
/// </summary>
internal sealed partial class WelcomeForm : Form
{
    private readonly MultiWindowContext _context;
    private readonly WelcomeFonts _fonts;
    private readonly Bitmap? _glyph;
    private readonly string? _samples; // the bundled samples' folder; null in a build without them

    private readonly WelcomeButton _openPdf;
    private readonly WelcomeButton _openFolder;
    private readonly CheckBox _showAtLaunch;
    private readonly WelcomeLink _sampleDrawing;
    private readonly WelcomeLink _sampleSet;
    private readonly WelcomeLink _hideSamples;
    private readonly RecentGrid _recents;
    private readonly WelcomeLink _joinSync;
    private readonly WelcomeLink _userGuide;
    private readonly WelcomeLink _releaseNotes;

    private bool _dropping; // something that can be opened is being dragged over the window

    public WelcomeForm(MultiWindowContext context)
    {
        _context = context;
        _fonts = new WelcomeFonts(DeviceDpi);
        _samples = SampleSet.BundledRoot(AppContext.BaseDirectory);

        Text = WelcomeText.Title;
        AccessibleName = WelcomeText.Title;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(LogicalToDeviceUnits((int)WelcomeLayout.Width), LogicalToDeviceUnits((int)WelcomeLayout.Height));
        Font = _fonts.Small;
        DoubleBuffered = true;
        AllowDrop = true;
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
            var side = LogicalToDeviceUnits(72);
            using var large = new Icon(Icon, side, side);
            _glyph = large.ToBitmap();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }

        _openPdf = new WelcomeButton(WelcomeButton.Kind.Primary, "\uE8E5", WelcomeText.OpenPdf, WelcomeText.OpenPdfShortcut) { Fonts = _fonts };
        _openFolder = new WelcomeButton(WelcomeButton.Kind.Secondary, "\uE838", WelcomeText.OpenFolder, WelcomeText.OpenFolderShortcut) { Fonts = _fonts };
        _showAtLaunch = new CheckBox
        {
            Text = WelcomeText.ShowAtLaunch,
            Checked = AppSettings.ShowWelcomeAtLaunch,
            AutoSize = false,
            UseMnemonic = false,
            Font = _fonts.Small,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _sampleDrawing = new WelcomeLink(SampleSet.DrawingTitle, "\uE8A5") { Fonts = _fonts };
        _sampleSet = new WelcomeLink(SampleSet.SetTitle, "\uE8B7") { Fonts = _fonts };
        _hideSamples = new WelcomeLink("Hide Samples", "\uE711") { Fonts = _fonts };
        _recents = new RecentGrid { Fonts = _fonts };
        _joinSync = new WelcomeLink(WelcomeText.JoinSync, "\uE895") { Fonts = _fonts };
        _userGuide = new WelcomeLink(WelcomeText.UserGuide, "\uE897") { Fonts = _fonts };
        _releaseNotes = new WelcomeLink(WelcomeText.ReleaseNotes, "\uE789") { Fonts = _fonts };

        // In tab order.
        Controls.AddRange([_openPdf, _openFolder, _showAtLaunch, _sampleDrawing, _sampleSet, _hideSamples,
            _recents, _joinSync, _userGuide, _releaseNotes]);
        for (var i = 0; i < Controls.Count; i++) Controls[i].TabIndex = i;
        ActiveControl = _openPdf;

        _openPdf.Click += (_, _) => OpenPdf();
        _openFolder.Click += (_, _) => OpenFolder();
        _showAtLaunch.CheckedChanged += (_, _) =>
        {
            if (AppSettings.ShowWelcomeAtLaunch != _showAtLaunch.Checked) AppSettings.ShowWelcomeAtLaunch = _showAtLaunch.Checked;
        };
        _sampleDrawing.Click += (_, _) => OpenSample(set: false);
        _sampleSet.Click += (_, _) => OpenSample(set: true);
        _hideSamples.Click += (_, _) =>
        {
            var focused = _hideSamples.Focused;
            AppSettings.SampleCardHidden = true;
            Arrange();
            Invalidate();
            if (focused) _recents.Focus(); // focus goes on to the list rather than nowhere
        };
        _recents.OpenItem += OpenRecent;
        _recents.RemoveItem += RemoveRecent;
        _joinSync.Click += (_, _) => _context.JoinSyncFromWelcome(this);
        _userGuide.Click += (_, _) => OpenExternal(UserGuideTarget());
        _releaseNotes.Click += (_, _) => OpenExternal(WelcomeText.ReleaseNotesTarget(AppContext.BaseDirectory));

        // A drop anywhere on the window is a drop on the zone.
        foreach (Control c in Controls)
        {
            c.AllowDrop = true;
            c.DragEnter += (_, e) => OnDragEnter(e);
            c.DragOver += (_, e) => OnDragOver(e);
            c.DragLeave += (_, e) => OnDragLeave(e);
            c.DragDrop += (_, e) => OnDragDrop(e);
        }

        RecentsStore.Shared.Changed += OnRecentsChanged;
        Edition.Changed += OnEditionChanged;
        CaptionTheme.Apply(this);
        ShowEdition(); // places the controls too: the badge widens its link
        ShowRecents();
    }

    /// <summary>
    /// Shows the window in the middle of the screen the user is working on, with the list and
    /// the settings read afresh; when it is already up, brings it forward.
    /// </summary>
    public void ShowCentered()
    {
        RecentsStore.Shared.Reload(); // another Allelin sharing the list may have changed it
        ShowRecents();
        _showAtLaunch.Checked = AppSettings.ShowWelcomeAtLaunch;
        Arrange();
        if (!Visible)
        {
            var screen = (ActiveForm is { } front ? Screen.FromControl(front) : Screen.FromPoint(Cursor.Position)).WorkingArea;
            Location = new Point(screen.X + Math.Max(0, (screen.Width - Width) / 2), screen.Y + Math.Max(0, (screen.Height - Height) / 2));
            Show();
        }
        MultiWindowContext.BringForward(this);
    }

    private float S => DeviceDpi / 96f;

    private int Px(double points) => (int)Math.Round(points * S);

    /// <summary>Whether the samples header shows: only where the build carries them, until hidden.</summary>
    private bool ShowsSamples => SampleSet.ShowsCard(AppSettings.SampleCardHidden, _samples is not null);

    /// <summary>Puts every control where <see cref="WelcomeLayout"/> has it.</summary>
    private void Arrange()
    {
        var s = S;
        _openPdf.Bounds = Rectangle.Round(Px(WelcomeLayout.OpenPdf, s));
        _openFolder.Bounds = Rectangle.Round(Px(WelcomeLayout.OpenFolder, s));
        _showAtLaunch.Bounds = Rectangle.Round(Px(WelcomeLayout.ShowAtLaunch, s));

        var panel = WelcomeLayout.Panel;
        var sample = ShowsSamples;
        _recents.Bounds = Rectangle.Round(Px(new LookRect(panel.X + 1, panel.Y + WelcomeLayout.GridTop + WelcomeLayout.Shift(sample),
            panel.Width - 2, WelcomeLayout.GridHeightFor(sample)), s));

        // The footer: joining a server on the left, the guide and the notes on the right.
        var top = Px(panel.Bottom - WelcomeLayout.FooterHeight + WelcomeLayout.FooterLinkTop);
        var height = Px(WelcomeLayout.FooterLinkHeight);
        _joinSync.Bounds = new Rectangle(Px(panel.X + WelcomeLayout.FooterInset - WelcomeLayout.LinkTextX), top, _joinSync.PreferredWidth, height);
        var right = Px(panel.Right - WelcomeLayout.FooterInset + WelcomeLayout.LinkTextX);
        _releaseNotes.Bounds = new Rectangle(right - _releaseNotes.PreferredWidth, top, _releaseNotes.PreferredWidth, height);
        _userGuide.Bounds = new Rectangle(_releaseNotes.Left - Px(4) - _userGuide.PreferredWidth, top, _userGuide.PreferredWidth, height);

        // The samples header: its two links stacked at the right, left of the hide button in the corner.
        foreach (var link in new[] { _sampleDrawing, _sampleSet, _hideSamples }) link.Visible = sample;
        var card = WelcomeLayout.SampleCard;
        var corner = Px(24);
        _hideSamples.Bounds = new Rectangle(Px(card.Right - WelcomeLayout.SampleLinksX) - corner, Px(card.Y + WelcomeLayout.SampleLinksX), corner, corner);
        var linkHeight = Px(WelcomeLayout.CardLinkHeight);
        var linkRight = _hideSamples.Left - Px(WelcomeLayout.SampleLinksX);
        var linkWidth = Math.Max(_sampleDrawing.PreferredWidth, _sampleSet.PreferredWidth);
        var linkTop = Px(card.Y) + (Px(card.Height) - 2 * linkHeight) / 2;
        _sampleDrawing.Bounds = new Rectangle(linkRight - linkWidth, linkTop, linkWidth, linkHeight);
        _sampleSet.Bounds = new Rectangle(linkRight - linkWidth, linkTop + linkHeight, linkWidth, linkHeight);
    }

    /// <summary>Gives the controls the colours of what they sit on, so a change of appearance shows at the next paint.</summary>
    private void Recolour()
    {
        static void Back(Control c, Color colour)
        {
            if (c.BackColor != colour) c.BackColor = colour;
        }
        Back(this, Chrome.Canvas);
        Back(_openPdf, Chrome.Canvas);
        Back(_openFolder, Chrome.Canvas);
        Back(_showAtLaunch, Chrome.Canvas);
        if (_showAtLaunch.ForeColor != Chrome.TextMuted) _showAtLaunch.ForeColor = Chrome.TextMuted;
        foreach (var link in new[] { _sampleDrawing, _sampleSet, _hideSamples }) Back(link, SampleFill);
        foreach (var c in new Control[] { _recents, _joinSync, _userGuide, _releaseNotes }) Back(c, Chrome.Surface);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Recolour();
        var g = e.Graphics;
        var s = S;
        var dark = Chrome.IsDark;
        g.Clear(Chrome.Canvas);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        PaintAtmosphere(g, s, dark);
        if (_glyph is not null) g.DrawImage(_glyph, Px(WelcomeLayout.Icon, s));
        TextRenderer.DrawText(g, WelcomeText.AppName, _fonts.Name, Rectangle.Round(Px(WelcomeLayout.Name, s)), Chrome.Text, Line);
        var pill = WelcomeText.EditionPill(Edition.IsLicensed, Edition.InTrial);
        var version = typeof(WelcomeForm).Assembly.GetName().Version;
        PaintEdition(g, s, _fonts, pill,
            WelcomeText.Version(version is null ? "?" : $"{version.Major}.{version.Minor}", Application.ProductVersion.Split('+')[0],
                Edition.DeveloperBuild, pill),
            quiet: !Edition.IsLicensed && !Edition.InTrial);
        PaintDropZone(g, s, _fonts, WelcomeText.DropTitle, WelcomeText.DropSubtitle, _dropping);
        if (ProfileText.WelcomeLabel(AppSettings.ActiveProfile, AppSettings.ProfileFirm) is { } profile)
            TextRenderer.DrawText(g, profile, _fonts.Small, Rectangle.Round(Px(WelcomeLayout.Profile, s)), Chrome.TextMuted, Line);

        PaintPanel(g, s, dark);
        var sample = ShowsSamples;
        if (sample) PaintSampleCard(g, s, _fonts, SampleSet.Title, SampleSet.Detail, _sampleDrawing.Left - Px(8));

        // The list's caption, and how many it holds.
        var panel = WelcomeLayout.Panel;
        var caption = Rectangle.Round(Px(WelcomeLayout.Caption.Offset(panel.X, panel.Y + WelcomeLayout.Shift(sample)), s));
        TextRenderer.DrawText(g, WelcomeText.Recent, _fonts.Strong, caption, Chrome.Text, Line | TextFormatFlags.NoClipping);
        var count = RecentCard.CountText(_recents.Count);
        if (count.Length > 0)
        {
            var x = caption.X + TextRenderer.MeasureText(g, WelcomeText.Recent, _fonts.Strong, Size.Empty, Letter).Width + Px(6);
            TextRenderer.DrawText(g, count, _fonts.Count, new Rectangle(x, caption.Y, caption.Right - x, caption.Height),
                Chrome.TextFaint, Line | TextFormatFlags.NoClipping);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // The File menu's own shortcuts for its two verbs.
        Action? verb = keyData switch
        {
            Keys.Control | Keys.O => OpenPdf,
            Keys.Control | Keys.Shift | Keys.O => OpenFolder,
            _ => null,
        };
        if (verb is null) return base.ProcessCmdKey(ref msg, keyData);
        verb();
        return true;
    }

    private void OpenPdf()
    {
        var files = _context.AskForFiles();
        if (files.Count > 0) _context.OpenFromWelcome(files, this);
    }

    private void OpenFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder of sheets to open as a set",
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) _context.OpenFromWelcome([dialog.SelectedPath], this);
    }

    /// <summary>Copies the sample drawing or set out of the program's folder, where it isn't yet, and opens it.</summary>
    private void OpenSample(bool set)
    {
        if (_samples is not { } root) return;
        var destination = SampleSet.Destination(SampleSet.DocumentsFolder(), Environment.GetEnvironmentVariable("ALLELIN_SAMPLES_DEST"));
        string path;
        try
        {
            path = set ? SampleSet.InstallSet(root, destination) : SampleSet.InstallDrawing(root, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            path = "";
        }
        if (set ? Directory.Exists(path) : File.Exists(path))
            _context.OpenFromWelcome([path], this);
        else
            Alert.Show(this, $"The sample couldn't be copied to “{destination}”.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Opens a recent card. One that is gone stays on the list, marked, until it is removed: a
    /// share that is offline now may be back later.
    /// </summary>
    private void OpenRecent(RecentItem item)
    {
        if (!item.Exists)
        {
            Alert.Show(this, RecentCard.MissingTitle(item) + ". " + RecentCard.MissingBody(item), Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Telemetry.Count("recent", "opened", 1, true);
        _context.OpenFromWelcome([item.Path], this);
    }

    private static void RemoveRecent(RecentItem item)
    {
        RecentsStore.Shared.Remove(item);
        if (!item.IsSet) AppSettings.RemoveRecent(item.Path);
    }

    private void ShowRecents()
    {
        _recents.SetItems(RecentsStore.Shared.Items);
        Invalidate();
    }

    private void ShowEdition()
    {
        // Joining a server is for a licensed copy; without one the link says so.
        _joinSync.Badge = Edition.IsPro ? null : WelcomeText.LicenseBadge;
        Arrange();
        Invalidate();
    }

    private void OnRecentsChanged() => OnUiThread(ShowRecents);

    private void OnEditionChanged() => OnUiThread(ShowEdition);

    private void OnUiThread(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>The guide bundled beside the program, or the online one.</summary>
    private static string UserGuideTarget() =>
        WelcomeText.UserGuideFiles.Select(f => Path.Combine(AppContext.BaseDirectory, f)).FirstOrDefault(File.Exists)
        ?? WelcomeText.UserGuideUrl;

    private static void OpenExternal(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // No browser or viewer to hand it to; there is nothing more to tell the user.
        }
    }

    // ---- Dropping -------------------------------------------------------

    private static string[]? Dropped(IDataObject? data) =>
        data?.GetDataPresent(DataFormats.FileDrop) == true ? data.GetData(DataFormats.FileDrop) as string[] : null;

    private void Light(bool dropping)
    {
        if (_dropping == dropping) return;
        _dropping = dropping;
        Invalidate(Rectangle.Round(Px(WelcomeLayout.DropZone, S)));
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        e.Effect = Dropped(e.Data) is { Length: > 0 } ? DragDropEffects.Copy : DragDropEffects.None;
        Light(e.Effect != DragDropEffects.None);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effect = Dropped(e.Data) is { Length: > 0 } ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        Light(false);
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        Light(false);
        // Posted, so the program the drag came from is let go before anything opens.
        if (Dropped(e.Data) is { Length: > 0 } paths) BeginInvoke(() => _context.OpenFromWelcome(paths, this));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        RecentsStore.Shared.Changed -= OnRecentsChanged;
        Edition.Changed -= OnEditionChanged;
        _glyph?.Dispose();
        _fonts.Dispose();
    }
}
