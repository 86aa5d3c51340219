/*
 * Runs the second WebView2 pane of Split View: opening, loading, syncing and closing it. The
 * second pane fetches its PDF through intercepted requests to two local hosts, answered from
 * _splitDocs either as a file segment or as in-memory snapshot bytes, with Range support. Loading
 * goes through LoadSecondPane, which takes a generation token from _secondLoad; each await in
 * LoadSecondPaneBody is followed by a Stale check, so closing the split, a newer load or a
 * replaced view drops the result. Messages from both panes pass through SplitIntercept, which
 * updates _split and schedules debounced reloads on a 400 ms timer. CloseSplit stops the timers
 * and restores the first pane; TearDownSplit disposes them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void UpdateSplitBand()
    {
        // Does nothing until _splitSyncButton exists.
        if (_splitSyncButton == null) return;
        bool open = _split.IsOpen;
        _splitSyncButton.Visible = _splitSheetsButton.Visible = open;
        _splitSyncButton.On = open && _split.Sync;
        _splitSheetsButton.On = open && _split.SyncSheets;
        // SplitText.Offset may return empty text; an empty offset, like a closed split, hides the
        // offset button.
        string offset = open ? SplitText.Offset(_split.OffsetX, _split.OffsetY) : "";
        _splitOffsetButton.Visible = offset.Length > 0;
        _splitOffsetButton.Text = offset;
        _splitOffsetButton.ForeColor = Chrome.BarForeground;
        if (_bandStrongFont != null) _splitOffsetButton.Font = _bandStrongFont;
        BandLayout();
    }

    /// <summary>
    /// Toggles the split. Opening passes null for the file, whereas ChooseFileForSecondPane passes
    /// the chosen file.
    /// </summary>
    private void ToggleSplit()
    {
        if (_split.IsOpen)
        {
            CloseSplit();
            return;
        }
        OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), null);
    }

    /// <summary>
    /// Locks down the second pane's browser features and attaches its handlers. DisposeSecondView
    /// detaches the named handlers by the same names, so a handler added here should also be
    /// removed there.
    /// </summary>
    private void ConfigureSecondView(CoreWebView2 core)
    {
        CoreWebView2Settings settings = core.Settings;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDevToolsEnabled = false;
        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.ProcessFailed += OnSecondProcessFailed;
        core.NavigationCompleted += (_, _) => ApplyShades();
        // Requests under these two hosts are the ones OnSecondWebResourceRequested answers.
        AddFilter(core, "https://allelin-res.local/*");
        AddFilter(core, "https://allelin-doc.local/*");
        core.WebResourceRequested += OnSecondWebResourceRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        // Not awaited; the script applies to documents created after it is registered.
        core.AddScriptToExecuteOnDocumentCreatedAsync(ShellScripts.DocumentCreated(Tools.PageKeyMap()));
    }

    private void CloseSplit()
    {
        if (!_split.IsOpen) return;
        // Read before _split.Reset clears it. It decides whether the first pane re-announces its
        // view at the end.
        bool focusedSecond = _split.FocusedSecond;
        WebView2 web2 = _web2;
        // _web2 is cleared before disposal so that any pending LoadSecondPaneBody sees a different
        // view in its Stale check.
        _web2 = null;
        _secondReloadTimer?.Stop();
        _splitFocusTimer?.Stop();
        _secondRefitTimer?.Stop();
        // Raising the generation makes in-flight loads return at their next Stale check, and keeps
        // their finally block from clearing a later _secondLoading.
        _secondLoad++;
        _secondLoading = _secondWaitsForSave = false;
        _splitHost.End();
        if (web2 != null) DisposeSecondView(web2);
        _split.Reset();
        _splitDocs.Clear();
        _secondTab = null;
        _secondRestoreView = null;
        _secondTakesFocus = false;
        _splitHost.SetBadges(null, null, null);
        _group?.Refresh();
        SetMinimum(() => _docSplit.Panel1MinSize = LogicalToDeviceUnits(320));
        // Puts the first page back as the sole primary pane with mirroring and view sync off. The
        // trailing 0 gives each script a plain result.
        ExecOn(FirstCore, "window.allelin.viewsync.setRole({ \"pane\": 1, \"role\": \"primary\", \"mirror\": false }); window.allelin.setViewSync({ \"on\": false }); 0");
        _webView.Focus();
        if (focusedSecond) ExecOn(FirstCore, "window.allelin.viewsync.announce(); 0");
        UpdateSplitCommands();
        ApplyShades();
    }

    private void DisposeSecondView(WebView2 web2)
    {
        try
        {
            // The catch covers a view whose core is already shutting down. Dispose below runs in
            // either case.
            CoreWebView2 core = web2.CoreWebView2;
            if (core != null)
            {
                core.WebMessageReceived -= OnWebMessageReceived;
                core.WebResourceRequested -= OnSecondWebResourceRequested;
                core.ProcessFailed -= OnSecondProcessFailed;
                core.NavigationStarting -= OnNavigationStarting;
                core.NewWindowRequested -= OnNewWindowRequested;
                core.Stop();
            }
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
        {
            // The view is already going away; disposing it below is all that's left.
        }
        web2.Dispose();
    }

    /// <summary>
    /// Final cleanup. It disposes the three timers, which CloseSplit only stops, and the view. It
    /// leaves split state and the first pane alone.
    /// </summary>
    private void TearDownSplit()
    {
        _secondReloadTimer?.Dispose();
        _secondReloadTimer = null;
        _splitFocusTimer?.Dispose();
        _splitFocusTimer = null;
        _secondRefitTimer?.Dispose();
        _secondRefitTimer = null;
        WebView2 web2 = _web2;
        if (web2 != null)
        {
            _web2 = null;
            DisposeSecondView(web2);
        }
    }

    private void OnSecondProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Only a render-process exit is handled; other failure kinds are ignored here.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited) return;
        CrashLog.RecordError("split pane", $"WebView2 {e.ProcessFailedKind}, reason {e.Reason}, exit code {e.ExitCode}");
        // With SecondReady false, LoadSecondPane does nothing until the reloaded page reports
        // ready again through SplitIntercept.
        _split.SecondReady = false;
        _split.Seeded = false;
        // The restart decision is deferred with BeginInvoke. It then checks that the form and the
        // split still exist.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed || !_split.IsOpen) return;
            // If CrashLogText.TooMany judges there have been too many restarts, the split is
            // closed and a warning is shown. Otherwise the page is reloaded, and a reload that
            // throws also closes the split.
            if (CrashLogText.TooMany(_secondRestarts, DateTime.UtcNow))
            {
                CloseSplit();
                Alert.Show(this, SecondPaneGaveUp, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            try
            {
                SecondCore?.Reload();
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
            {
                CloseSplit();
            }
        }));
    }

    private void OnSecondWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Requests to any other host get no Response, so this handler does not answer them.
        if (sender is not CoreWebView2 core) return;
        CoreWebView2Environment env = core.Environment;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri uri)) return;
        // The path is unescaped and stripped of leading slashes. For example, "/a%20b" becomes "a
        // b".
        string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (uri.Host.Equals(DocumentHost, StringComparison.OrdinalIgnoreCase))
        {
            e.Response = ServeSecondDocument(env, path, e.Request);
            return;
        }
        if (!uri.Host.Equals(ResourceHost, StringComparison.OrdinalIgnoreCase)) return;
        // On the resource host, paths under the SameOriginDocuments prefix are documents too. The
        // prefix is cut off, and the rest is the document id.
        if (path.StartsWith(SameOriginDocuments, StringComparison.Ordinal))
        {
            e.Response = ServeSecondDocument(env, path[SameOriginDocuments.Length..], e.Request);
            return;
        }
        e.Response = ServeResource(env, path);
    }

    private CoreWebView2WebResourceResponse ServeSecondDocument(CoreWebView2Environment env, string id, CoreWebView2WebResourceRequest request)
    {
        id = id.Trim('/');
        // SplitDocuments.StatusFor picks the answer from the request method. A 204 answer carries
        // the CORS headers, and a 403 answer explains in plain text that the second pane never
        // saves. All other methods serve the document.
        switch (SplitDocuments.StatusFor(request.Method))
        {
            case 204:
                return env.CreateWebResourceResponse(null, 204, "No Content",
                    Cors + "\r\nAccess-Control-Allow-Methods: GET, HEAD, PUT, OPTIONS\r\nAccess-Control-Allow-Headers: Range, Content-Type\r\nAccess-Control-Max-Age: 600");
            case 403:
                return env.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes("The second pane of Split View never writes the file; save from the first pane.")),
                    403, "Forbidden", "Content-Type: text/plain; charset=utf-8\r\n" + Cors);
            default:
                // Ids that _splitDocs does not know get 404. A resolved entry is either a file
                // path with null bytes or an in-memory snapshot.
                if (_splitDocs.Resolve(id) is not { } doc)
                    return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
                var (file, bytes) = doc;

                long length;
                try
                {
                    // The length comes from disk for file-backed documents and from the array for
                    // snapshots. IO or access errors set it to -1, which leads to 404 below.
                    length = bytes == null ? new FileInfo(file).Length : bytes.Length;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    length = -1L;
                }
                // A file that is missing from disk also gets 404.
                if (length < 0L || bytes == null && !File.Exists(file))
                    return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);

                string range = request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : "";
                // An unsatisfiable range gets 416, with the full length in Content-Range. If
                // TryParse gives start 0 and end 99 for a 1000-byte file, count is 100 and the
                // answer is 206 with "bytes 0-99/1000".
                bool partial = ByteRange.TryParse(range, length, out long start, out long end, out bool satisfiable);
                if (!satisfiable)
                    return env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", $"{Cors}\r\nContent-Range: bytes */{length}");

                // Math.Max keeps count at zero if end falls below start.
                long count = Math.Max(0L, end - start + 1L);
                string headers = $"Content-Type: application/pdf\r\nContent-Length: {count}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n{Cors}";
                if (partial) headers += $"\r\nContent-Range: bytes {start}-{end}/{length}";

                // HEAD gets headers with no body. File documents stream only the requested
                // segment. Snapshots are wrapped in a read-only MemoryStream over the same array.
                Stream content = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? null
                    : bytes == null ? new FileSegmentStream(file, start, count)
                    : new MemoryStream(bytes, (int)start, (int)count, false);
                return env.CreateWebResourceResponse(content, partial ? 206 : 200, partial ? "Partial Content" : "OK", headers);
        }
    }

    /// <summary>
    /// The id is one that _splitDocs registered. It is appended to DocumentBase.
    /// </summary>
    private string SecondDocumentUrl(string id) => DocumentBase + id;

    private async Task<string> ExecOn(CoreWebView2 core, string script)
    {
        // Returns null if there is no core, the form is disposed, or the call throws
        // InvalidOperationException or COMException. Callers treat null as failure, and many
        // discard the task.
        if (core == null || IsDisposed) return null;
        try
        {
            return await PageScripts.Resume(core.ExecuteScriptAsync(script));
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false while the split is closed. Otherwise SplitRouting decides whether the second
    /// pane also runs the script, and the return value is true when the primary should not run it.
    /// </summary>
    private bool RouteToSecond(string script)
    {
        if (!_split.IsOpen) return false;
        SplitDelivery delivery = SplitRouting.Deliver(script, _split);
        if (delivery.Second) ExecOn(SecondCore, script);
        return !delivery.Primary;
    }

    private async Task<PageCallResult> PageAsyncOn(CoreWebView2 core, string body, JsonObject args, TimeSpan? timeout = null)
    {
        // Begins a call tracked by _pageCalls. The injected script posts the outcome back through
        // window.chrome.webview.postMessage under that id.
        if (core == null) return PageCallResult.Failed("The drawing view isn't available.");
        var (id, answer) = _pageCalls.Begin();
        // A null result means the script could not be injected, so the call is marked failed at
        // once.
        if (await ExecOn(core, SyncScripts.Async(id, body, args, "window.chrome.webview.postMessage")) == null)
            _pageCalls.Fail(id, "The drawing view isn't available.");
        // If the answer does not arrive within the timeout (PageCallTimeout unless given), the
        // call is marked failed before the final await.
        if (await Task.WhenAny(answer, Task.Delay(timeout ?? PageCallTimeout)) != answer)
            _pageCalls.Fail(id, "The drawing view didn't answer.");
        return await answer;
    }

    private void OnSecondPaneReady()
    {
        // Marks the pane ready and sends it the settings, wheel rules and touch rules. The load
        // starts only after these scripts are issued.
        if (!_split.IsOpen) return;
        _split.SecondReady = true;
        bool other = _split.OtherFile != null;
        ExecOn(SecondCore, SplitScripts.SecondReady(other, Edition.IsPro, AppSettings.Author, AppSettings.Snap, AppSettings.SnapSources,
            AppSettings.InvertDrawing, Js.Arg(AppSettings.DefaultScaleValue.ToJson()), AppSettings.VolumeDepth, AppSettings.VolumeDepthUnit,
            AppSettings.ShowCollaborators, Standards.PageCall()));
        ExecOn(SecondCore, WheelRules.Script(AppSettings.WheelMode));
        ExecOn(SecondCore, TouchRules.Script(AppSettings.TouchPlacing, AppSettings.TouchLoupePen));
        LoadSecondPane();
    }

    private async void LoadSecondPane()
    {
        // Needs an open split, a ready second pane and a primary document path.
        if (!_split.IsOpen || !_split.SecondReady || _path == null) return;
        CoreWebView2 core2 = SecondCore;
        if (core2 == null) return;

        // Each load takes a new generation token. Older loads see a different _secondLoad and
        // abandon their work.
        int token = ++_secondLoad;
        WebView2 pane2 = _web2;
        string docPath = _path;
        _split.BeginLoad();
        _secondLoading = true;
        _secondWaitsForSave = false;
        try
        {
            await LoadSecondPaneBody(token, pane2, docPath, core2);
        }
        finally
        {
            // Only the current load clears the flag, so a superseded load finishing late cannot
            // clear a newer load's _secondLoading.
            if (token == _secondLoad) _secondLoading = false;
        }
    }

    private async Task LoadSecondPaneBody(int token, WebView2 pane2, string docPath, CoreWebView2 core2)
    {
        // A newer load, a closed split or a disposed form makes this one's results worthless.
        bool Stale() => IsDisposed || token != _secondLoad || _web2 != pane2;

        // If the second pane last showed another path, or none, it opens on the primary's current
        // page. When it reloads the same path, keepPage is null and it keeps the page it was on.
        int? keepPage = _split.DocPath == null || !AppSettings.SamePath(_split.DocPath, docPath) ? _pageIndex : null;
        string otherFile = _split.OtherFile;
        string id, name;
        // The document comes from one of three sources: another file registered by path; a
        // snapshot from the first pane when the structure is stale or a recovered document is
        // dirty; or the primary's file on disk.
        if (otherFile != null)
        {
            id = _splitDocs.RegisterFile(otherFile);
            name = Path.GetFileName(otherFile);
        }
        else if (_split.StructureStale || _recoveredOpen && _dirty)
        {
            // Files over SnapshotLimit are not snapshotted. The pane is held read-only and
            // _secondWaitsForSave is set, so a later SavedClean message in SplitIntercept
            // schedules the reload. FileLength returns 0 on error, so an unreadable file takes the
            // snapshot path.
            if (FileLength(docPath) > SnapshotLimit)
            {
                _secondWaitsForSave = true;
                if (_split.BeginReloadHold(true)) _ = ExecOn(core2, SplitScripts.SecondReadOnly(true));
                return;
            }
            PageCallResult snapshot = await PageAsyncOn(FirstCore, "return await window.allelin.viewsync.snapshot()", new JsonObject(), TimeSpan.FromMinutes(5d));
            if (Stale()) return;
            byte[] bytes;
            try
            {
                // A failed call, a non-string value, bad base64 or running out of memory all give
                // an empty array. The load then stops, and the pane keeps what it had.
                bytes = snapshot.Ok && snapshot.Value.ValueKind == JsonValueKind.String
                    ? Convert.FromBase64String(snapshot.Value.GetString())
                    : Array.Empty<byte>();
            }
            catch (Exception ex) when (ex is FormatException || ex is OutOfMemoryException)
            {
                bytes = Array.Empty<byte>();
            }
            if (bytes.Length == 0) return;
            id = _splitDocs.RegisterBytes(bytes);
            name = Path.GetFileName(docPath);
        }
        else
        {
            id = _splitDocs.RegisterFile(docPath);
            name = Path.GetFileName(docPath);
        }

        // Opens the URL in the second pane. The script returns the pane's page index from before
        // the open; a non-numeric result counts as page 0.
        PageCallResult opened = await PageAsyncOn(core2,
            "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before",
            SplitScripts.OpenArgs(SecondDocumentUrl(id), name));
        if (Stale()) return;
        if (!opened.Ok) return;
        int before = opened.Value.ValueKind == JsonValueKind.Number && opened.Value.TryGetInt32(out int index) ? index : 0;
        int page = keepPage ?? before;

        // When the other file is open in another tab, the pane is seeded from that tab. An
        // explicit false from SeedFromTab falls back to reopening from a snapshot of the tab. The
        // tab's current view is captured once into _secondRestoreView.
        string tabFile = _split.OtherFile;
        if (tabFile != null)
        {
            MainForm tab = SecondTabFor(tabFile);
            if (tab != null)
            {
                bool? seeded = await SeedFromTab(tab, core2, Stale);
                if (seeded == false)
                {
                    if (Stale()) return;
                    byte[] snapshot = await SnapshotOfTab(tab);
                    if (snapshot != null && snapshot.Length > 0)
                    {
                        if (Stale()) return;
                        await PageAsyncOn(core2,
                            "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before",
                            SplitScripts.OpenArgs(SecondDocumentUrl(_splitDocs.RegisterBytes(snapshot)), name));
                        if (Stale()) return;
                    }
                }
                if (Stale()) return;
                if (_secondRestoreView == null)
                    _secondRestoreView = ViewJson(await tab.ExecOn(tab.FirstCore, "JSON.stringify(window.allelin.viewsync.current())"));
                if (Stale()) return;
            }
        }

        if (_split.OtherFile == null)
        {
            // For the same document, the first pane becomes the mirroring primary and hands its
            // seed data to the second pane.
            PageCallResult seedData = await PageAsyncOn(FirstCore,
                "window.allelin.viewsync.setRole({ pane: 1, role: 'primary', mirror: true }); return window.allelin.viewsync.seedData()",
                new JsonObject());
            if (Stale()) return;
            if (!seedData.Ok || seedData.Value.ValueKind != JsonValueKind.String) return;
            string data = seedData.Value.GetString();
            PageCallResult seeded = await PageAsyncOn(core2, "return window.allelin.viewsync.seed(data)", SplitScripts.SeedArgs(data), TimeSpan.FromMinutes(5d));
            if (Stale()) return;
            if (!seeded.Ok) return;
            // Coverage read from the seed data is recorded in _split.Book.
            if (SplitScripts.SeedCoverage(data) is { } coverage)
                _split.Book.Covered(coverage.Item1, coverage.Item2);
            // DocPath is set only after a successful seed. It is the path that keepPage compares
            // on the next load.
            _split.DocPath = docPath;
        }
        FinishSecondLoad(core2, page);
    }

    /// <summary>
    /// Returns 0 when the length cannot be read.
    /// </summary>
    private static long FileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            return 0L;
        }
    }

    private void FinishSecondLoad(CoreWebView2 core2, int page)
    {
        // Marks the pane seeded and ends any reload hold. The hold ends with the pane read-only
        // for another file or a non-Pro edition, otherwise editable.
        _split.Seeded = true;
        if (_split.EndReloadHold())
            ExecOn(core2, SplitScripts.SecondReadOnly(_split.OtherFile != null || !Edition.IsPro));
        // Scripts held in _split.Book while the pane was loading are replayed now, before the view
        // is restored and sync is applied.
        foreach (string script in _split.Book.Drain())
            ExecOn(core2, script);
        FinishSecondPaneView(core2, page);
        ApplySplitSync();
        if (_split.FocusedSecond) ExecOn(core2, "window.allelin.viewsync.announce(); 0");
    }

    private void SplitDocumentLoading()
    {
        // Runs when the primary starts loading, and only for a same-document split. It invalidates
        // in-flight loads and clears DocPath, so the next load opens on the primary's page. It
        // holds the second pane read-only until the primary's next "page" message, which
        // _awaitingPrimaryOpen marks for a reload.
        if (!_split.IsOpen || _split.OtherFile != null) return;
        _secondReloadTimer?.Stop();
        _secondLoad++;
        _secondLoading = _secondWaitsForSave = false;
        _split.Seeded = false;
        _split.DocPath = null;
        _split.FocusedSecond = false;
        _splitHost.FocusedSecond = false;
        if (_split.BeginReloadHold(true) && SecondCore is { } core2)
            ExecOn(core2, SplitScripts.SecondReadOnly(true));
        _awaitingPrimaryOpen = true;
    }

    private void ScheduleSecondReload()
    {
        if (!_split.IsOpen) return;
        // Debounce. Removing the handler before adding it keeps one subscription, and Stop then
        // Start restarts the 400 ms wait, so a burst of changes leads to a single LoadSecondPane.
        _secondReloadTimer ??= new Timer { Interval = 400 };
        _secondReloadTimer.Tick -= OnSecondReloadTick;
        _secondReloadTimer.Tick += OnSecondReloadTick;
        _secondReloadTimer.Stop();
        _secondReloadTimer.Start();
    }

    private void OnSecondReloadTick(object sender, EventArgs e)
    {
        _secondReloadTimer?.Stop();
        LoadSecondPane();
    }

    private void ChooseFileForSecondPane()
    {
        // Needs a ready form with a document. The dialog starts in the primary document's folder
        // when that folder exists.
        if (!_ready || _path == null) return;
        using OpenFileDialog dialog = Program.MakeOpenDialog();
        dialog.Title = "Open in Second Pane";
        dialog.Multiselect = false;
        string folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileName.Length == 0) return;
        // If the split is open, the file is shown in the second pane. Otherwise the split opens
        // with it.
        if (_split.IsOpen)
        {
            ShowInSecondPane(dialog.FileName);
            return;
        }
        OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), dialog.FileName);
    }

    private void ShowInSecondPane(string file)
    {
        if (!_split.IsOpen) return;
        // Drops the _secondTab link unless the new file is that tab's document.
        if (_secondTab != null && (file == null || _secondTab.DocumentPath is not { } tabPath || !AppSettings.SamePath(file, tabPath)))
            _secondTab = null;
        // When ShowOther reports a change, focus goes back to the first pane, which announces its
        // view.
        if (_split.ShowOther(file, _path, AppSettings.SamePath))
        {
            _splitHost.FocusedSecond = false;
            _webView.Focus();
            ExecOn(FirstCore, "window.allelin.viewsync.announce(); 0");
        }
        UpdateSplitBadges();
        _group?.Refresh();
        UpdateSplitCommands();
        // If the pane is not ready yet, OnSecondPaneReady will load it later.
        if (!_split.SecondReady) return;
        ExecOn(SecondCore, SplitScripts.SecondRole(_split.OtherFile != null, Edition.IsPro));
        LoadSecondPane();
    }

    /// <summary>
    /// Returns whether the message is swallowed. Messages from any other sender are swallowed.
    /// </summary>
    private bool SplitIntercept(object sender, JsonElement m)
    {
        CoreWebView2 second = SecondCore;
        bool fromSecond = second != null && sender == second;
        if (!fromSecond && sender != FirstCore) return true;
        // Structure notes from the first pane are recorded even while the split is closed.
        if (!fromSecond) _split.NoteStructure(PageMessage.Type(m), PageMessage.Str(m, "reason"), PageMessage.Bool(m, "dirty"));
        if (!_split.IsOpen) return false;

        string type = PageMessage.Type(m);
        if (!fromSecond)
        {
            // A "ready" followed by the first "page" means the primary reloaded. The second pane
            // then reloads (same document) or re-applies sync (other file).
            if (type == "ready")
            {
                _awaitingPrimaryPage = true;
            }
            else if (type == "page" && _awaitingPrimaryPage)
            {
                _awaitingPrimaryPage = false;
                _split.StructureStale = true;
                if (_split.OtherFile == null) ScheduleSecondReload();
                else ApplySplitSync();
            }
            else if (type == "page" && _awaitingPrimaryOpen)
            {
                _awaitingPrimaryOpen = false;
                _split.StructureStale = false;
                if (_split.OtherFile == null) ScheduleSecondReload();
            }
        }

        // True when the second pane last loaded a different path than the primary now shows.
        bool otherDocument = _split.DocPath != null && _path != null && !AppSettings.SamePath(_split.DocPath, _path);
        SplitRoute route = SplitMessages.Route(type, PageMessage.Str(m, "reason"), PageMessage.Bool(m, "dirty"), fromSecond, _split, otherDocument);
        switch (route.Action)
        {
            case SplitAction.RelayMirror:
                RelayMirror(m, fromSecond);
                break;
            case SplitAction.RelayView:
                RelayView(m, fromSecond);
                break;
            case SplitAction.SecondReady:
                OnSecondPaneReady();
                break;
            case SplitAction.SecondActed:
                FocusSecondPane();
                break;
            case SplitAction.StructureChanged:
                _split.StructureStale = true;
                if (_split.OtherFile == null)
                {
                    // A pages change that renumbers pages, as judged by SplitMessages.Renumbers,
                    // holds the second pane read-only until the reload finishes.
                    if (type == "pages")
                    {
                        PagesChanged pages = PageOps.Parse(m);
                        if (_split.BeginReloadHold(SplitMessages.Renumbers(pages.Count, pages.Order)) && SecondCore is { } core2)
                            ExecOn(core2, SplitScripts.SecondReadOnly(true));
                    }
                    ScheduleSecondReload();
                }
                break;
            case SplitAction.SavedClean:
                _split.StructureStale = false;
                // A large file that was waiting for a save can now be reloaded from disk.
                if (_secondWaitsForSave && _split.OtherFile == null)
                {
                    _secondWaitsForSave = false;
                    ScheduleSecondReload();
                }
                break;
            // The primary switched files, so the second pane loses focus and reloads.
            case SplitAction.PrimaryOpenedAnotherFile:
                _split.FocusedSecond = false;
                _splitHost.FocusedSecond = false;
                _split.StructureStale = false;
                ScheduleSecondReload();
                break;
            case SplitAction.PrimaryActed:
                FocusPrimaryPane();
                break;
        }
        return route.Swallow;
    }
}
