using System.ComponentModel;

namespace Allelin;

/// <summary>Keeps every PDF window of the app in one ApplicationContext; a Pro install stays up in the tray after the last one closes.</summary>
internal sealed class MultiWindowContext : ApplicationContext
{
    private bool _quitting; // the user chose Quit - stop prompting per window
    private bool _exiting; // leaving the app: don't fall back to the tray
    private bool _holdOpen; // an update is about to install - keep the app alive across its windows closing
    private bool _choosingFiles; // a choice is in progress - it owns the front window
    private readonly Updater _updater;
    private NotifyIcon? _tray; // built the first time it's shown
    private int _offerTries; // how often the tour offer has already waited out a dialog somebody else opened
    private WelcomeForm? _welcome; // null when they're not looking at it
    private MainForm? _welcomeTabHost; // the window whose "New Tab" opened the welcome

    private readonly List<MainForm> _windows = new();
    // The trial is checked at launch, when a window's shown, and every ten
    // minutes in between.
    private readonly System.Windows.Forms.Timer _trialTimer = new() { Interval = 600 * 1000 };
    private bool _licensed = Edition.IsLicensed;
    // The UI thread's context.
    private readonly SynchronizationContext _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

    public MultiWindowContext()
    {
        _updater = new Updater(this);
        _trialTimer.Tick += (_, _) => CheckTrial();
        _trialTimer.Start();
    }

    // Brings the app up with nothing open: a Pro install waits in the tray.
    // False means nothing ran (not Pro).
    public bool Start()
    {
        if (_windows.Count > 0 || WelcomeOpen)
        {
            return true;
        }
        if (!Edition.IsPro)
        {
            return false;
        }
        ShowTray();
        _ui.Post(_ => CheckTrial(), null);
        return true;
    }

    public void OpenWindow(string? path)
    {
        if (path is not null && Refused(path))
        {
            return;
        }
        // With tabs on, a document opens as a tab of the front window.
        NewWindow(path, path is not null && AppSettings.OpenInTabs ? FrontDocumentWindow() : null);
    }

    /// <summary>A document in a tab of the given window, unless it's refused.</summary>
    public void OpenTab(string path, MainForm host)
    {
        if (!Refused(path))
        {
            NewWindow(path, host);
        }
    }

    /// <summary>
    /// A document linked from another window - as a tab of that window when
    /// tabs are on. Null when it's refused.
    /// </summary>
    public MainForm? OpenLinked(string path, MainForm from)
    {
        return Refused(path) ? null : NewWindow(path, AppSettings.OpenInTabs ? from : null);
    }

    /// <summary>
    /// True when MainForm refuses this picture. The first window is always
    /// allowed.
    /// </summary>
    private bool Refused(string path) => (_windows.Count > 0 || WelcomeOpen)
        && Allelin.MainForm.RefusesPicture(path, Form.ActiveForm);

    // A document that's already open brings its window forward instead of
    // opening a second copy. Otherwise it opens as a tab of the host, when
    // there's one of ours, or as a window of its own.
    private MainForm NewWindow(string? path, MainForm? host = null)
    {
        if (path is not null)
        {
            var open = _windows.Find(w => w.DocumentPath is { } d && AppSettings.SamePath(d, path));
            if (open is not null)
            {
                BringForward(open);
                return open;
            }
        }
        if (path is not null)
        {
            AppSettings.AddRecent(path);
        }
        var form = new MainForm(this, path);
        if (host is not null && !host.IsDisposed && _windows.Contains(host))
        {
            host.Group.Adopt(form);
        }
        Track(form);
        return form;
    }

    /// <summary>The document window in front: the active one if it's one of ours, else the last visible one.</summary>
    private MainForm? FrontDocumentWindow()
    {
        var active = Form.ActiveForm as MainForm;
        return active is not null && !active.IsDisposed && _windows.Contains(active)
            ? active.Group.Current ?? active
            : _windows.LastOrDefault(w => w.Visible && !w.IsDisposed);
    }

    // True while every window is being closed at once: Quit, or an update.
    public bool ClosingAll => _quitting || _holdOpen;

    /// <summary>
    /// Open the bundled sample and tour it. Without the sample, offers to
    /// tour the front document instead.
    /// </summary>
    public void StartTour(IWin32Window? from)
    {
        try
        {
            if (TourSample.Path() is { } path)
            {
                if (Refused(path))
                {
                    return;
                }
                var tab = NewWindow(path);
                BringForward(tab);
                DismissWelcome();
                tab.BeginTourWhenReady(false);
                return;
            }
            var window = FrontDocumentWindow();
            if (window?.DocumentPath is { } open)
            {
                var btn = new TaskDialogButton("Take the Tour", true);
                var dialog = new TaskDialogPage()
                {
                    Caption = Edition.DisplayName,
                    Heading = "The sample sheet isn't here",
                    Text = TourText.AskOwnDocument(Path.GetFileName(open)),
                    Buttons = { btn, new TaskDialogButton("Cancel", true) },
                    DefaultButton = btn
                };
                if (Alert.ShowDialog(from ?? window, dialog) == btn)
                {
                    window.BeginTourWhenReady(false);
                }
            }
            else
            {
                Alert.Show(from, "The sample sheet isn't in this copy of JalneTro. Open a drawing, then choose Help ▸ Take the Tour.");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Development hook: tours the named file, or the sample, without asking.
    /// The process exits after a minute and a half.
    /// </summary>
    public void StartTourForDevelopment(string? file)
    {
        var stop = new System.Windows.Forms.Timer { Interval = 90_000 }; // the renders behind a step can take a while, but never a minute and a half
        stop.Tick += (_, _) => { Console.Error.WriteLine("[tour] timed out"); Environment.Exit(2); };
        stop.Start();
        var path = file is { Length: > 0 } named && File.Exists(named) ? Path.GetFullPath(named) : TourSample.Path();
        if (path is null)
        {
            Console.Error.WriteLine("[tour] no sample and no file");
            Environment.Exit(1);
            return;
        }
        NewWindow(path).BeginTourWhenReady(true);
    }

    // The tour is offered once, a second after launch, when it hasn't been
    // answered yet and there are steps to show.
    public void OfferTourSoon(string[] args)
    {
        if (AppSettings.TourDone || !TourLaunch.Clear(args) || TourGuide.Shared.Steps(false).Count == 0)
        {
            return;
        }
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            try
            {
                OfferTour(args);
            }
            // The window to ask on went away in between. The offer stays
            // unrecorded, so the next launch asks again.
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        };
        timer.Start();
    }

    private void OfferTour(string[] args)
    {
        if (AppSettings.TourDone)
        {
            return;
        }
        // Another dialog is open: wait it out a few times before asking anyway.
        if (Application.OpenForms.Cast<Form>().Any(f => f.Modal))
        {
            if (++_offerTries < 5)
            {
                OfferTourSoon(args);
                return;
            }
        }
        // The welcome wins over a front window; with neither, there's no asking.
        System.Windows.Forms.IWin32Window? owner = WelcomeOpen ? _welcome : FrontDocumentWindow();
        if (owner is null)
        {
            return;
        }
        var (heading, body, yes, no) = TourGuide.Shared.Offer;
        if (body.Length == 0)
        {
            return;
        }
        var btn = new TaskDialogButton(yes, true);
        var dialog = new TaskDialogPage()
        {
            Caption = Edition.DisplayName,
            Heading = heading,
            Text = body,
            Buttons = { btn, new TaskDialogButton(no, true) },
            DefaultButton = btn
        };
        var pick = Alert.ShowDialog(owner, dialog);
        AppSettings.TourDone = true;
        if (pick == btn)
        {
            StartTour(owner);
        }
    }

    private bool WelcomeOpen => _welcome is { IsDisposed: false };

    /// <summary>The window whose "New Tab" opened the welcome - null when there's none, or it's gone.</summary>
    private MainForm? WelcomeTabHost =>
        _welcomeTabHost is { IsDisposed: false } host && _windows.Contains(host) ? host : null;

    /// <summary>
    /// The welcome, opened from a window's "New Tab": what's picked on it
    /// opens as tabs of that window.
    /// </summary>
    public void ShowWelcomeForNewTab(MainForm host)
    {
        ShowWelcome();
        _welcomeTabHost = host;
    }

    public void ShowWelcome()
    {
        _welcomeTabHost = null;
        if (!WelcomeOpen)
        {
            _welcome = new WelcomeForm(this);
            _welcome.FormClosed += (_, _) =>
            {
                _welcome = null;
                _welcomeTabHost = null;
                if (_windows.Count == 0 && !_holdOpen)
                {
                    LastWindowClosed();
                }
            };
        }
        HideTray(); // a welcome means the app's here, in a window
        _welcome!.ShowCentered();
    }

    /// <summary>
    /// Closes the welcome once a document window is open. Posted, so a window
    /// opening in the same beat is up before the welcome goes.
    /// </summary>
    public void DismissWelcome() => _ui.Post(_ =>
    {
        if (WelcomeOpen && _windows.Count > 0)
        {
            _welcome!.Close();
        }
    }, null);

    // A window with nothing of its own open yet: anything opened goes into it.
    private MainForm? EmptyWindow() => _windows.Find(w => w.IsEmpty && !w.IsDisposed);

    /// <summary>
    /// Opens what was picked on the welcome. A file already open comes
    /// forward; otherwise it goes to the window that opened the welcome, a
    /// blank window, or a new one. Folders holding PDFs open as sets; any
    /// other folder gets a notice.
    /// </summary>
    public void OpenFromWelcome(IEnumerable<string> paths, IWin32Window owner)
    {
        var (files, folders) = WelcomeText.Sort(paths, Directory.Exists);
        var noPdfs = new List<string>();
        foreach (var folder in folders)
        {
            if (WelcomeText.ContainsPdf(folder))
            {
                noPdfs.Add(folder); // opened as a set once the files are done
                continue;
            }
            var notice = new TaskDialogPage()
            {
                Caption = Edition.DisplayName,
                Heading = WelcomeText.NoPdfsTitle(folder),
                Text = "A set is a folder of PDFs and its subfolders, one level deep.",
                Icon = TaskDialogIcon.Information,
                Buttons = { TaskDialogButton.OK }
            };
            Alert.ShowDialog(owner is Form { IsDisposed: true } ? null : owner, notice);
        }
        var host = WelcomeTabHost; // the window whose "New Tab" opened this welcome - null when it wasn't one
        foreach (var file in files)
        {
            if (WindowFor(file) is { } open) // already open - nothing to open again
            {
                BringForward(open);
            }
            else if (host is not null)
            {
                // From its own "New Tab" welcome, every pick is a tab - the
                // first one fills the tab it opened from; the rest are real
                // tabs beside it.
                if (host.IsEmpty)
                {
                    host.OpenFromWelcome(file);
                }
                else
                {
                    OpenTab(file, host);
                }
            }
            else if (EmptyWindow() is { } blank) // fill the blank window with what was actually chosen
            {
                blank.OpenFromWelcome(file);
            }
            else
            {
                OpenWindow(file);
            }
        }
        foreach (var folder in noPdfs)
        {
            OpenSetFromWelcomeAsync(folder, host);
        }
    }

    /// <summary>
    /// Fire-and-forget: opens a set in the host when it's still empty, in a
    /// new tab of it otherwise, or - without a host - in a blank or new window.
    /// </summary>
    private async Task OpenSetFromWelcomeAsync(string folder, MainForm? host = null)
    {
        var target = (host is null || host.IsDisposed) ? EmptyWindow() ?? NewWindow(null) : host.IsEmpty ? host : NewWindow(null, host);
        await target.OpenSetAsync(folder);
    }

    // Joining a server from the welcome: Pro only, in the active window or a
    // new one.
    public void JoinSyncFromWelcome(IWin32Window owner)
    {
        if (!Edition.IsPro)
        {
            UpgradePrompt.Show(owner, "welcome");
            return;
        }
        var window = Form.ActiveForm as MainForm ?? (_windows.Count > 0 ? _windows[^1] : NewWindow(null));
        window.JoinServerFromWelcome();
        DismissWelcome();
    }

    // Every open window.
    public IReadOnlyList<MainForm> Windows => _windows;

    /// <summary>Closes a window's tab and opens another document in its place.</summary>
    public void Replace(MainForm dying, string? path)
    {
        var held = _holdOpen;
        _holdOpen = true; // a lone window can close here before the new one opens - never a flash of nothing
        try
        {
            if (!dying.IsDisposed)
            {
                dying.CloseTab();
            }
        }
        finally
        {
            _holdOpen = held;
        }
        if (path is not null && File.Exists(path))
        {
            OpenWindow(path);
        }
        if (_windows.Count == 0 && !_holdOpen)
        {
            LastWindowClosed();
        }
    }

    /// <summary>The open window showing this drawing, if any - a re-open brings it forward rather than opening a duplicate.</summary>
    public MainForm? WindowFor(string path) =>
        _windows.Find(w => w.DocumentPath is { } d && AppSettings.SamePath(d, path));

    // Selects the form's tab in its group, restores it when minimized, and
    // activates it.
    public static void BringForward(Form form)
    {
        if (form is MainForm { Group: { } g } main && g.Current != main)
        {
            g.Select(main);
        }
        if (form.WindowState == FormWindowState.Minimized)
        {
            form.WindowState = FormWindowState.Normal;
        }
        form.Activate();
    }

    /// <summary>
    /// Posted to the UI thread: opens each existing file, or - with none -
    /// brings the welcome or the front window forward, or asks what to open.
    /// </summary>
    public void OpenForwarded(IReadOnlyList<string> files) => _ui.Post(_ =>
    {
        var openable = files.Where(File.Exists).ToList();
        if (openable.Count > 0)
        {
            foreach (var file in openable)
            {
                OpenWindow(file);
            }
            return;
        }
        if (WelcomeOpen)
        {
            BringForward(_welcome!);
        }
        else if (_windows.Count > 0)
        {
            // The last visible window, else the last one made.
            BringForward(_windows.LastOrDefault(w => w.Visible) ?? _windows[^1]);
        }
        else
        {
            ChooseOrWelcome();
        }
    }, null);

    public IReadOnlyList<string> AskForFiles()
    {
        if (_choosingFiles)
        {
            return [];
        }
        _choosingFiles = true;
        try
        {
            using var dialog = Program.MakeOpenDocumentDialog();
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : [];
        }
        finally
        {
            _choosingFiles = false;
        }
    }

    private void ChooseAndOpen()
    {
        foreach (var file in AskForFiles())
        {
            OpenWindow(file);
        }
    }

    private void ChooseOrWelcome()
    {
        if (AppSettings.ShowWelcomeAtLaunch)
        {
            ShowWelcome();
        }
        else
        {
            ChooseAndOpen();
        }
    }

    // _windows is the one list of windows still open.
    private void Track(MainForm form)
    {
        _windows.Add(form);
        HideTray(); // it's a window again - no tray menu sitting behind it
        form.FormClosed += (_, _) =>
        {
            _windows.Remove(form);
            if (_windows.Count == 0 && !_holdOpen)
            {
                LastWindowClosed();
            }
        };
        // The trial is checked again once the window's shown.
        form.Shown += (_, _) => CheckTrial();
        form.Show();
    }

    /// <summary>Closing the last window doesn't end a Pro install: it waits in the tray. Otherwise, or when leaving, the app exits.</summary>
    private void LastWindowClosed()
    {
        if (Edition.IsPro && !_exiting) ShowTray(); else ExitThread();
    }

    private void ShowTray()
    {
        _tray ??= MakeTray();
        _tray.Visible = true;
    }

    private void HideTray()
    {
        if (_tray is not null) _tray.Visible = false;
    }

    /// <summary>Right-click menu: new window, open, welcome, recent files (missing ones dropped on the spot) and quit.</summary>
    private NotifyIcon MakeTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("&New Window", null, (_, _) => OpenWindow(null)));
        menu.Items.Add(new ToolStripMenuItem("&Open…", null, (_, _) => ChooseAndOpen()));
        menu.Items.Add(new ToolStripMenuItem("&Welcome", null, (_, _) => ShowWelcome()));
        var recent = new ToolStripMenuItem("Open &Recent");
        recent.DropDown.ShowItemToolTips = true; // long recents render cut off inside an ellipsis - the tooltip is the only way to read the whole thing at a glance
        recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        recent.DropDownOpening += (_, _) =>
        {
            foreach (ToolStripItem old in recent.DropDownItems.Cast<ToolStripItem>().ToList()) old.Dispose();
            var items = RecentsStore.Shared.ShownItems;
            foreach (var entry in items)
            {
                var item = new ToolStripMenuItem(RecentCard.MenuText(entry).Replace("&", "&&")) { ToolTipText = RecentCard.MenuTooltip(entry) };
                item.Click += (_, _) =>
                {
                    if (entry.Exists)
                    {
                        Telemetry.Count("recent", "opened", 1, true);
                        if (entry.IsSet)
                        {
                            OpenFromWelcome([entry.Path], menu); // welcome's open machinery - one folder, so same tab-or-window rules
                        }
                        else
                        {
                            OpenWindow(entry.Path);
                        }
                    }
                    else
                    {
                        RecentsStore.Shared.Remove(entry);
                        if (!entry.IsSet)
                        {
                            AppSettings.RemoveRecent(entry.Path);
                        }
                    }
                };
                recent.DropDownItems.Add(item);
            }
            if (items.Count == 0)
            {
                recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
            }
        };
        menu.Items.Add(recent);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("&Quit", null, (_, _) => QuitAll()));
        var tray = new NotifyIcon { Text = "JalneTro", ContextMenuStrip = menu };
        try { tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch (Exception ex) when (ex is ArgumentException or IOException) { tray.Icon = SystemIcons.Application; }
        tray.DoubleClick += (_, _) => ChooseOrWelcome();
        return tray;
    }

    // Re-reads the trial and licence state and tells every window when it
    // changed.
    private void CheckTrial()
    {
        RecheckLicense();
        var wasEnded = Edition.RefreshTrial();
        // A change in licensing since the last check redoes every window's
        // chrome, the same as a trial ending.
        bool licensed = Edition.IsLicensed;
        if (licensed != _licensed)
        {
            _licensed = licensed;
            wasEnded = true;
        }
        if (Edition.TrialEnded && !AppSettings.TrialEndNoticeShown && _windows.Count > 0)
        {
            AppSettings.TrialEndNoticeShown = true; // once per install
            UpgradePrompt.ShowTrialEnded(Form.ActiveForm ?? _windows[^1]);
        }
        if (wasEnded)
        {
            Edition.NotifyChanged();
        }
        // Without Pro, nothing open means nothing left to run.
        if (!Edition.IsPro && _windows.Count == 0 && !WelcomeOpen && !_holdOpen)
        {
            ExitThread();
        }
    }

    // A licence found invalid is reported on the front window; with no
    // window left, an app without Pro exits.
    private async void RecheckLicense()
    {
        if (await Edition.RecheckAsync(false) is LicenseResult.Invalid invalid)
        {
            _licensed = Edition.IsLicensed;
            if (_windows.Count > 0)
            {
                UpgradePrompt.ShowLicenseRevoked(Form.ActiveForm ?? _windows[^1], invalid.Reason);
            }
            else if (!Edition.IsPro && !WelcomeOpen && !_holdOpen)
            {
                ExitThread();
            }
        }
    }

    // Called by a window that's closing.
    public void WindowClosing(MainForm form, CloseReason reason)
    {
        // Any close the user didn't make themselves means the app is leaving.
        if (reason != CloseReason.UserClosing)
        {
            _exiting = true;
        }
        if (_quitting)
        {
            return;
        }
        // The user closing one window of several ends only that window - no
        // session to record.
        if (reason == CloseReason.UserClosing && _windows.Count > 1)
        {
            return;
        }
        _quitting = reason != CloseReason.UserClosing;
        RecordSession();
    }

    public void QuitAll()
    {
        _exiting = true;
        if (_windows.Count == 0)
        {
            ExitThread();
            return;
        }
        if (!CloseAll())
        {
            _exiting = false; // gave up - back to being someone's session
        }
    }

    private bool CloseAll()
    {
        // Asked once for all the windows.
        if (!Allelin.MainForm.ConfirmCloudQuit(_windows))
        {
            return false;
        }
        // Relaunch brings back what's open now.
        RecordSession();
        // A plain Quit closes every window without one confirmation per tab
        // - the user decided to quit once.
        _quitting = true;
        foreach (var open in _windows.ToList())
        {
            open.Close();
            if (!open.IsDisposed && open.Visible)
            {
                _quitting = false; // cancelled a save prompt - back to per-window
                Allelin.MainForm.CloudQuitCancelled();
                return false;
            }
        }
        return true;
    }

    /// <summary>Each open document's session path, in tab order.</summary>
    public IReadOnlyList<string> OpenDocuments => SessionOrder.Tabs(_windows.Where(w => !w.IsDisposed), w => w.Group?.Tabs)
        .Select(w => w.SessionPath).OfType<string>().ToList();

    private string? FrontDocument()
    {
        var window = Form.ActiveForm is MainForm main && !main.IsDisposed && _windows.Contains(main)
            ? main
            : _windows.FirstOrDefault(w => !w.IsDisposed);
        // The active TAB, not the window.
        return (window?.Group?.Current ?? window)?.SessionPath;
    }

    // Selects the tab showing this session path, on the UI thread.
    public void BringSessionFrontForward(string? path)
    {
        if (path is null)
        {
            return;
        }
        _ui.Post(_ =>
        {
            var window = _windows.Find(w => !w.IsDisposed && w.SessionPath is { } p && AppSettings.SamePath(p, path));
            if (window is not null && window.Group is { } g && g.Current != window)
            {
                g.Select(window);
            }
        }, null);
    }

    /// <summary>Closes every window for an update's install, keeping the app alive across those closes. False when a window stayed open.</summary>
    public bool CloseAllForUpdate()
    {
        _holdOpen = true;
        if (CloseAll())
        {
            return true;
        }
        _holdOpen = false;
        return false;
    }

    /// <summary>After an update: installing means leaving; otherwise the closed documents reopen.</summary>
    public void FinishUpdate(bool installing, IReadOnlyList<string> documents)
    {
        _holdOpen = false;
        if (installing)
        {
            _exiting = true;
        }
        else
        {
            _quitting = false;
            foreach (var file in documents.Where(File.Exists))
            {
                OpenWindow(file);
            }
        }
        if (_windows.Count == 0)
        {
            LastWindowClosed();
        }
    }

    public Task CheckForUpdatesAsync(Form? owner) => _updater.CheckAsync(owner);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updater.Dispose();
            _trialTimer.Dispose();
            _tray?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void RecordSession()
    {
        if (_windows.Count == 0) return; // nothing open - nothing to record
        AppSettings.SetSession(OpenDocuments, FrontDocument());
        AppSettings.SetSessionSplits(_windows.Where(w => !w.IsDisposed).Select(w => w.SessionSplit).OfType<AppSettings.SessionSplit>());
    }
}
