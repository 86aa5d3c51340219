// Stands in for Microsoft.Web.WebView2.Core.CoreWebView2, the browser behind the drawing view, which does
// not run off Windows. Scripts run in Jint (a JavaScript interpreter); the page at
// https://allelin-res.local/viewer.html is the plain stand-in page viewer.js; every request the page makes
// to a filtered URL is handed to WebResourceRequested, and nothing else is reachable. Script results,
// posted messages and responses are delivered on the thread the view was made on, as WebView2 does.
using System.Reflection;
using System.Text;
using Jint;
using Jint.Native;
using Jint.Runtime;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    private static readonly string BrowserScript = Resource("browser.js");
    private static readonly string PageScript = Resource("viewer.js");

    private readonly SynchronizationContext _ui;
    private readonly List<string> _filters = [];
    private readonly List<string> _documentCreated = [];
    private readonly object _gate = new();
    private Engine? _engine;
    private string _url = "about:blank";
    private int _navigation;

    internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui)
    {
        Environment = environment;
        _ui = ui;
    }

    /// <summary>Raised when the page shows a document: its name and page count, for the control to paint.</summary>
    internal event Action<string?, int?>? Shown;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public CoreWebView2Settings Settings { get; } = new();

    public CoreWebView2Environment Environment { get; }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _documentCreated.Add(javaScript);
        return Task.FromResult("script" + _documentCreated.Count);
    }

    /// <summary>Requests whose URL matches the pattern (<c>*</c> for any run of characters) go to WebResourceRequested.</summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filters.Add(uri);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
        CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) => _filters.Add(uri);

    /// <summary>Runs the script in the page and answers its completion value as JSON: "null" for undefined and when the script throws.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() => answer.SetResult(Evaluate(javaScript)));
        return answer.Task;
    }

    /// <summary>Loads the URL: the stand-in page for the viewer, an empty page for anything else.</summary>
    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        lock (_gate)
        {
            _navigation++;
            _url = uri;
            _engine = new Engine();
            _engine.SetValue("__shell", new PageHost(this, _navigation));
            Run(BrowserScript);
            foreach (var script in _documentCreated) Run(script);
            if (uri.StartsWith("https://allelin-res.local/", StringComparison.OrdinalIgnoreCase)) Run(PageScript);
        }
        Shown?.Invoke(uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(new Uri(uri).LocalPath) : null, null);
        _ui.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true)), null);
    }

    public void Reload() => Navigate(_url);

    /// <summary>Stops loading: the stand-in loads nothing in the background, so there is nothing to stop.</summary>
    public void Stop()
    {
    }

    /// <summary>The browser's print dialog is not rebuilt: the request is written to standard error.</summary>
    public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        => Console.Error.WriteLine($"[drawing view] print dialog ({printDialogKind}) for {_url}");

    private void OnUi(Action action)
    {
        if (SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    private string Evaluate(string script)
    {
        lock (_gate)
        {
            if (_engine is null) return "null";
            try
            {
                var value = _engine.Evaluate(script);
                _engine.Advanced.ProcessTasks();
                return _engine.Invoke("__json", value).AsString();
            }
            catch (Exception e) when (e is JavaScriptException or JintException)
            {
                return "null";
            }
        }
    }

    private void Run(string script)
    {
        try
        {
            _engine!.Execute(script);
            _engine.Advanced.ProcessTasks();
        }
        catch (Exception e) when (e is JavaScriptException or JintException)
        {
            PageError(e.Message);
        }
    }

    /// <summary>Calls back into the page, unless it has been navigated away from since.</summary>
    private void Callback(int navigation, JsValue function, params object?[] arguments) => OnUi(() =>
    {
        lock (_gate)
        {
            if (navigation != _navigation || _engine is null) return;
            try
            {
                _engine.Invoke(function, arguments);
                _engine.Advanced.ProcessTasks();
            }
            catch (Exception e) when (e is JavaScriptException or JintException)
            {
                PageError(e.Message);
            }
        }
    });

    /// <summary>An error in the page goes to its error listeners, as a browser's uncaught error does.</summary>
    private void PageError(string message)
    {
        try { _engine!.Invoke("__error", message); }
        catch (Exception e) when (e is JavaScriptException or JintException) { }
    }

    private bool Filtered(string url) => _filters.Any(pattern =>
        System.Text.RegularExpressions.Regex.IsMatch(url,
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase));

    /// <summary>Hands a request of the page to WebResourceRequested and its response back to the page;
    /// a request that no filter or handler takes fails, as there is no network here.</summary>
    private async Task ServeAsync(int navigation, string method, string url, string headers, object? body, JsValue callback)
    {
        CoreWebView2WebResourceResponse? response = null;
        if (Filtered(url) && WebResourceRequested is { } handlers)
        {
            var content = body switch
            {
                PageBytes bytes => new MemoryStream(bytes.Bytes),
                string text => new MemoryStream(Encoding.UTF8.GetBytes(text)),
                _ => null,
            };
            var lines = headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split([':'], 2))
                .Where(parts => parts.Length == 2)
                .Select(parts => new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()));
            var e = new CoreWebView2WebResourceRequestedEventArgs(
                new CoreWebView2WebResourceRequest(url, method, new CoreWebView2HttpRequestHeaders(lines), content));
            handlers(this, e);
            if (e.Deferral is { } deferral) await deferral.Completed;
            response = e.Response;
        }
        if (response is null)
        {
            Callback(navigation, callback, 0, "", "", null);
            return;
        }
        byte[]? data = null;
        if (response.Content is { } stream)
        {
            using (stream)
            {
                var copy = new MemoryStream();
                await stream.CopyToAsync(copy);
                data = copy.ToArray();
            }
        }
        Callback(navigation, callback, response.StatusCode, response.ReasonPhrase, response.Headers, data is null ? null : new PageBytes(data));
    }

    private static string Resource(string name)
    {
        using var stream = typeof(CoreWebView2).Assembly.GetManifestResourceStream("WebView2." + name)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Bytes held for the page: a body fetched or to be sent, passed around the page whole.</summary>
    public sealed class PageBytes(byte[] bytes)
    {
        internal byte[] Bytes { get; } = bytes;

        public int length => Bytes.Length;
    }

    /// <summary>What the page's browser code (browser.js) calls on the host, as <c>__shell</c>.</summary>
    public sealed class PageHost
    {
        private readonly CoreWebView2 _view;
        private readonly int _navigation;
        private int _timers;
        private readonly HashSet<int> _cancelled = [];

        internal PageHost(CoreWebView2 view, int navigation)
        {
            _view = view;
            _navigation = navigation;
        }

        /// <summary>window.chrome.webview.postMessage: the message as JSON, delivered later on the view's thread.</summary>
        public void post(string json)
        {
            var source = _view._url;
            _view._ui.Post(_ =>
            {
                if (_navigation == _view._navigation)
                    _view.WebMessageReceived?.Invoke(_view, new CoreWebView2WebMessageReceivedEventArgs(source, json));
            }, null);
        }

        /// <summary>A request of the page; the callback gets the status (0 when it failed), reason, header lines and body.</summary>
        public void request(string method, string url, string headers, object? body, JsValue callback)
            => _view._ui.Post(_ => _ = _view.ServeAsync(_navigation, method, url, headers, body, callback), null);

        /// <summary>setTimeout: the callback runs once after the delay, unless cancelled.</summary>
        public int later(double milliseconds, JsValue callback)
        {
            int id = ++_timers;
            _ = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds))).ContinueWith(_ =>
            {
                if (!_cancelled.Remove(id)) _view.Callback(_navigation, callback);
            }, TaskScheduler.Default);
            return id;
        }

        public void cancel(int id) => _cancelled.Add(id);

        /// <summary>The bytes as a string of one character per byte, for the page to read a PDF's structure.</summary>
        public string latin1(PageBytes bytes)
        {
            var chars = new char[bytes.Bytes.Length];
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes.Bytes[i];
            return new string(chars);
        }

        /// <summary>A string as UTF-8 text.</summary>
        public string text(PageBytes bytes) => Encoding.UTF8.GetString(bytes.Bytes);

        /// <summary>What the view shows: the document's name and page count.</summary>
        public void show(string? name, int count) => _view.Shown?.Invoke(name, count);

        /// <summary>A line on standard error: console output, and the calls the page only records.</summary>
        public void log(string line) => Console.Error.WriteLine(line);
    }
}
