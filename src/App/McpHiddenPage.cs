/*
 * Hosts the viewer page in a WebView2 control inside a window kept off screen, so assistant
 * requests can run script in the page and read or write registered files through intercepted web
 * requests. The constructor shows the form, then starts initialization and a 30-second timeout
 * side by side; whichever settles the ready task first decides what WhenReadyAsync reports. Files
 * get ids from DocumentStore, and the page fetches them from the document host, where
 * ServeDocument answers GET and HEAD with byte ranges and PUT for exports or batches. CallAsync
 * runs a script that posts its result back as a web message, which PageCalls matches to the
 * waiting call by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

// The window is parked at -32000,-32000 and ShowWithoutActivation is forced
// true, so showing it does not activate it. It is placed on screen only when
// the loaded page reports `visibilityState: "hidden"` (CheckVisibilityAsync).
internal sealed class McpHiddenPage : IMcpHiddenPage
{
    /// <summary>
    /// Set by the timeout, by a caught initialization error or by a browser or render process exit;
    /// once true, CallAsync and WhenReadyAsync refuse without touching the view.
    /// </summary>
    public bool Failed { get; private set; }

    private readonly OffscreenForm _form;
    private readonly WebView2 _web =
        new() { Dock = System.Windows.Forms.DockStyle.Fill, AccessibleName = "AI assistants' page", AccessibleDescription = "Never shown; reads set files for assistants" };
    private readonly DocumentStore _docs = new();
    private readonly PageCalls _calls = new();
    /// <summary>
    /// Maps full paths to DocumentStore ids, compared with SetPaths.Comparer, so registering the
    /// same file again returns the same URL instead of a new id.
    /// </summary>
    private readonly Dictionary<string, string> _ids =
        new(SetPaths.Comparer);
    /// <summary>
    /// Settled true by the page's "ready" message and false by failure, timeout or Dispose.
    /// RunContinuationsAsynchronously keeps awaiters from running inline inside the handler that
    /// settles it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _disposed;
    /// <summary>
    /// Gates batch PUTs only and is switched by SetWritable; export PUTs do not check it.
    /// </summary>
    private bool _writable;

    public McpHiddenPage()
    {
        _form = new OffscreenForm();
        _form.Controls.Add(_web);
        // The form is shown before InitAsync runs, so the control sits in a created window;
        // ShowWithoutActivation keeps focus where it was.
        _form.Show();
        // Neither task is awaited; their outcome is seen only through Failed and _ready.
        _ = InitAsync();
        _ = TimeoutAsync();
    }

    private async Task TimeoutAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        // Fails only if nothing settled _ready within 30 seconds; a "ready" message arriving later
        // cannot undo this, because TrySetResult then has no effect and Failed stays true.
        if (!_ready.Task.IsCompleted) { Failed = true; _ready.TrySetResult(false); }
    }

    private async Task InitAsync()
    {
        try
        {
            // A null browser folder selects the installed runtime, and the user data folder is the
            // one MainForm uses.
            var env = await CoreWebView2Environment.CreateAsync(
                null, MainForm.WebViewDataFolder);
            await _web.EnsureCoreWebView2Async(env);
            // Dispose may have run during the awaits, so setup stops before touching CoreWebView2.
            if (_disposed) return;
            var core = _web.CoreWebView2;
            var s = core.Settings;
            // The page is never seen, so dialogs, menus, accelerator keys, zoom, autofill and dev
            // tools are all turned off.
            s.AreDefaultScriptDialogsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreDevToolsEnabled = false;
            // Cancels any navigation outside the resource host, so the page cannot leave the
            // viewer; new-window requests are marked handled and open nothing.
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://allelin-res.local/", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.ProcessFailed += OnProcessFailed;
            // Both hosts are answered in OnWebResourceRequested rather than from the network, so
            // both need a filter.
            AddFilter(core, "https://allelin-res.local/*");
            AddFilter(core, "https://allelin-doc.local/*");
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            // Registered before Navigate so the script runs in the viewer document as it is
            // created.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                ShellScripts.DocumentCreated(Tools.PageKeyMap()));
            core.Navigate("https://allelin-res.local/viewer.html?mcp=1");
        }
        catch (Exception ex) when (ex is COMException
                                or WebView2RuntimeNotFoundException
                                or InvalidOperationException)
        {
            // Ends setup for a missing runtime or a failing environment; other exception types are
            // not caught here and leave _ready for the timeout to settle.
            Failed = true;
            _ready.TrySetResult(false);
        }
    }

    // Falls back to the overload without source kinds where the runtime refuses it.
    private static void AddFilter(CoreWebView2 core, string uri)
    {
        try
        {
            core.AddWebResourceRequestedFilter(
                uri, CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidCastException or COMException or ArgumentException)
        {
            core.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All);
        }
    }

    private void OnProcessFailed(object? sender,
                                 CoreWebView2ProcessFailedEventArgs e)
    {
        // Only an exit of the browser or render process marks the page failed; other failure kinds
        // leave it running.
        if (e.ProcessFailedKind
            is CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited)
        {
            Failed = true;
            // Pending CallAsync awaiters get this message instead of waiting out their timeout.
            _calls.FailAll("The page stopped working.");
            _ready.TrySetResult(false);
        }
    }

    private void OnWebMessageReceived(object? sender,
                                      CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages from https://allelin-res.local/ are taken; a document
        // served from the other host never reaches this handler's logic.
        if (!e.Source.StartsWith("https://allelin-res.local/", StringComparison.OrdinalIgnoreCase)) return;
        // A message that is not valid JSON is dropped without a reply.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }
        using (doc)
        {
            var msg = doc.RootElement;
            // Message types not listed here are ignored.
            switch (PageMessage.Type(msg))
            {
                case "ready":
                    // Passes the author setting to the page once it exists, guarded in case the
                    // function is absent; the trailing 0 makes the script's result a plain number.
                    _ = _web.CoreWebView2.ExecuteScriptAsync(
                        "if (window.allelin && window.allelin.setAuthor) window.allelin.setAuthor("
                        + Js.Arg(AppSettings.Author) + "); 0");
                    _ready.TrySetResult(true);
                    // Visibility is checked only once the page reports ready.
                    _ = CheckVisibilityAsync();
                    break;
                case "shellAsync":
                        // Replies to CallAsync, matched by PageCalls to the waiting task through
                        // the id they carry.
                        _calls.Complete(msg);
                    break;
                case "mcpProgress":
                case "mcpLog":
                    // Forwarded to the running host under the same type name; dropped when no host
                    // is running.
                    McpApp.Host?.PageMessage(PageMessage.Type(msg), msg);
                    break;
            }
        }
    }

    private async Task CheckVisibilityAsync()
    {
        // A page that reports "hidden" while parked off screen is moved onto
        // the screen as a 1x1, nearly transparent window.
        try
        {
            // ExecuteScriptAsync returns JSON: `"hidden"`.
            var raw = await _web.CoreWebView2.ExecuteScriptAsync("document.visibilityState");
            // The result is a JSON string, so the quotes are trimmed: a raw value of "hidden" with
            // quotes becomes hidden. The disposed check follows the await, since closing may
            // happen meanwhile.
            if (raw.Trim('"') != "hidden" || _disposed) return;
            _form.MoveOnScreen();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// A disposed or failed page answers false without awaiting; otherwise the ready outcome
    /// decides.
    /// </summary>
    public async Task<bool> WhenReadyAsync() =>
        !_disposed && !Failed && await _ready.Task;

    public string RegisterFile(string path)
    {
        // Normalizing to a full path lets relative and absolute spellings of one file share a
        // single id.
        var full = Path.GetFullPath(path);
        if (!_ids.TryGetValue(full, out var id))
            _ids[full] = id = _docs.Register(full);
        return "https://allelin-doc.local/" + id;
    }

    /// <summary>
    /// The flag is true for any extension but .pdf, ignoring case: "out.PDF" gives false, "out.png"
    /// gives true.
    /// </summary>
    public string RegisterExport(string path) =>
        "https://allelin-doc.local/" + _docs.RegisterExport(
            path, !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase));

    public void UnregisterExport(string url)
    {
        // Only URLs on the document host are unregistered; the id is what follows the host prefix.
        if (url.StartsWith("https://allelin-doc.local/", StringComparison.Ordinal))
            _docs.Unregister(url["https://allelin-doc.local/".Length..]);
    }

    public void SetWritable(bool on) => _writable = on;

    public async Task<PageCallResult> CallAsync(string body, System.Text.Json.Nodes.JsonObject args,
                                                TimeSpan timeout)
    {
        // Refuses before allocating a call id.
        if (_disposed || Failed || _web.CoreWebView2 == null)
            return PageCallResult.Failed("The page isn't available.");
        // Begin gives the id embedded in the script and the task that completes with the page's
        // reply.
        var (id, answer) = _calls.Begin();
        string? started = null;
        // The script posts its result back through postMessage; the value returned here only shows
        // whether the script was run.
        try { started = await _web.CoreWebView2.ExecuteScriptAsync(
                SyncScripts.Async(id, body, args, "window.chrome.webview.postMessage")); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        // If the script could not run, the id is failed at once so no one waits for a reply that
        // cannot come.
        if (started == null) _calls.Fail(id, "The page isn't available.");
        // Races the reply against the timeout; on timeout the id is failed and answer is then
        // awaited for its result.
        if (await Task.WhenAny(answer, Task.Delay(timeout)) != answer)
            _calls.Fail(id, "The page didn't answer.");
        return await answer;
    }

    // Serves a registered document: GET and HEAD with byte ranges, PUT only
    // for the kinds this id allows, OPTIONS for the preflight.
    private CoreWebView2WebResourceResponse ServeDocument(CoreWebView2Environment env, string id,
                                                          CoreWebView2WebResourceRequest request)
    {
        // Ids reach here from both routes, sometimes with slashes: "/abc/" becomes "abc".
        id = id.Trim('/');
        // The page runs on the resource host and reads from the document host, a different origin,
        // so these CORS headers let its script read the responses and the range headers.
        const string headers = "Access-Control-Allow-Origin: *\r\n"
            + "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges";
        var method = request.Method.ToUpperInvariant();
        switch (method)
        {
            case "OPTIONS":
                // Preflight answer with no body; the browser may cache it for 600 seconds.
                return env.CreateWebResourceResponse(null, 204, "No Content",
                    headers + "\r\n"
                    + "Access-Control-Allow-Methods: GET, HEAD, PUT, OPTIONS\r\n"
                    + "Access-Control-Allow-Headers: Range, Content-Type\r\n"
                    + "Access-Control-Max-Age: 600");
            case "PUT":
                // An export may be written only to an export id, a batch only to a
                // registered document and only while writing is allowed.
                var query = System.Uri.TryCreate(request.Uri, UriKind.Absolute, out var u) ? u.Query : "";
                var kind = Exports.KindOf(query);
                // Two combinations are allowed: an export PUT to an export-only id, or a batch PUT
                // to a normal id while writing is allowed. Anything else, such as a batch while
                // not writable, gets 403.
                if ((kind == PutKind.Export && _docs.IsExportOnly(id))
                    || (kind == PutKind.Batch && _writable && !_docs.IsExportOnly(id)))
                    return Write(env, id, kind, request.Content);
                return Refused(env, "Assistants read documents only.");
            case "GET":
            case "HEAD":
                break;
            default:
                return Refused(env, "Assistants read documents only.");
        }
        // An unknown id, or a registered path that cannot be read, gives 404.
        var source = _docs.SourceOf(id);
        long length;
        try { length = source is null ? -1 : new FileInfo(source).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            length = -1; // The registered path is unreadable.
        }
        if (source is null || length < 0)
            return env.CreateWebResourceResponse(null, 404, "Not Found", headers);
        // A missing Range header is passed as empty. TryParse reports whether a range applies and
        // its bounds; an unsatisfiable range gets 416 with the total length.
        var ranged = ByteRange.TryParse(
            request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : "",
            length, out var offset, out var end, out var acceptable);
        if (!acceptable)
            return env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable",
                headers + "\r\nContent-Range: bytes */" + length);
        // Inclusive bounds: offset 100 and end 199 give a count of 100; an end below offset gives
        // 0.
        var count = Math.Max(0, end - offset + 1);
        // A fresh FileSegmentStream per response.
        var head = $"Content-Type: application/pdf\r\nContent-Length: {count}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n{headers}";
        if (ranged) head += $"\r\nContent-Range: bytes {offset}-{end}/{length}";
        // HEAD gets the same headers with no body.
        Stream? stream = method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
            ? null : new FileSegmentStream(source, offset, count);
        // 206 with Content-Range when a range was parsed, else 200 for the whole file.
        return env.CreateWebResourceResponse(stream, ranged ? 206 : 200,
            ranged ? "Partial Content" : "OK", head);
    }

    /// <summary>
    /// The reason goes back as UTF-8 text so the page can show it.
    /// </summary>
    private static CoreWebView2WebResourceResponse Refused(CoreWebView2Environment env, string reason) =>
        env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(reason)), 403, "Forbidden",
            "Content-Type: text/plain; charset=utf-8\r\n"
            + "Access-Control-Allow-Origin: *\r\n"
            + "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges");

    // Writes a PUT body to the target registered for this id and kind.
    private CoreWebView2WebResourceResponse Write(CoreWebView2Environment env, string id, PutKind kind, Stream? body)
    {
        const string headers = "Access-Control-Allow-Origin: *\r\n"
            + "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges";
        // Null when this id has no target for the requested kind, which gives 404.
        var source = _docs.PutTargetOf(id, kind);
        if (source == null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", headers);
        if (body == null)
            return Reject(env, 400, "Bad Request", "The drawing view sent no data.");
        try
        {
            // The body is disposed once written. A batch goes through DocumentStore.Save; an
            // export is written as-is when ExportIsRaw says so, otherwise through WriteCopy,
            // overwriting.
            using (body)
                if (kind == PutKind.Batch) DocumentStore.Save(source, body);
                else if (_docs.ExportIsRaw(id)) DocumentStore.WriteFile(source, body);
                else DocumentStore.WriteCopy(source, body, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidDataException
                                   or NotSupportedException)
        {
            // An InvalidDataException keeps its own message; other errors are described by
            // SafeWriter for the target. Batches prefix the file name, as in "plan.pdf: reason".
            var reason = ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, source);
            return Reject(env, 500, "Not Written",
                kind == PutKind.Batch ? Path.GetFileName(source) + ": " + reason : reason);
        }
        // Reached only after a successful write; a saved batch drops that file's autosave entry.
        if (kind == PutKind.Batch) AutosaveStore.Shared.Remove(source);
        return env.CreateWebResourceResponse(null, 200, "OK", headers + "\r\nContent-Length: 0");
    }

    private static CoreWebView2WebResourceResponse Reject(CoreWebView2Environment env, int code, string phrase, string reason) =>
        env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(reason)), code, phrase,
            "Content-Type: text/plain; charset=utf-8\r\n"
            + "Access-Control-Allow-Origin: *\r\n"
            + "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges");

    private void OnWebResourceRequested(object? sender,
                                        CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The sender's Environment is needed to build responses.
        if (sender is not CoreWebView2 core) return;
        var env = core.Environment;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var u)) return;
        // Decoded, without the leading slash: "/doc/ab%20c" becomes "doc/ab c".
        var path = Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
        if (u.Host.Equals("allelin-doc.local", StringComparison.OrdinalIgnoreCase))
        {
            e.Response = ServeDocument(env, path, e.Request);
            return;
        }
        // Other hosts are left unanswered here.
        if (!u.Host.Equals("allelin-res.local", StringComparison.OrdinalIgnoreCase)) return;
        // On the resource host, a doc/ prefix serves the same documents from the page's own
        // origin; any other path is an app resource from MainForm.
        if (path.StartsWith("doc/", StringComparison.Ordinal))
            e.Response = ServeDocument(env, path["doc/".Length..], e.Request);
        else
            e.Response = MainForm.ServeResource(env, path);
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        // Waiters are released before the control goes away.
        _calls.FailAll("The page was closed.");
        _ready.TrySetResult(false);
        try { _web.Dispose(); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        _form.Close();
        _form.Dispose();
    }

    // WS_EX_TOOLWINDOW keeps it out of the taskbar and off alt-tab, and
    // WS_EX_NOACTIVATE keeps it from being activated.
    private sealed class OffscreenForm : System.Windows.Forms.Form
    {
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;

        public OffscreenForm()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // Far off screen, at a size that still gives the page a full layout.
            Bounds = new System.Drawing.Rectangle(-32000, -32000, 1280, 900);
            Text = "JalneTro assistants' page";
            AccessibleName = "AI assistants' page";
            AccessibleRole = System.Windows.Forms.AccessibleRole.None;
        }

        protected override bool ShowWithoutActivation => true;

        public void MoveOnScreen()
        {
            // Opacity, not Visible = false.
            Opacity = 0.01;
            ShowInTaskbar = false;
            var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Location ?? System.Drawing.Point.Empty;
            Bounds = new System.Drawing.Rectangle(screen, new System.Drawing.Size(1, 1));
        }

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Added to the base styles rather than replacing them.
                cp.ExStyle |= WsExToolWindow | WsExNoActivate;
                return cp;
            }
        }
    }
}
