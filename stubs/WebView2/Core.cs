// Stands in for Microsoft.Web.WebView2.Core (the WebView2 browser runtime), which does not run off
// Windows: the shell's scripts run in Jint, the page is the plain stand-in page (viewer.js), and the
// page's requests to the two virtual hosts go to the shell's WebResourceRequested handlers.
// Only the types and members the program uses are here.
using System.Runtime.InteropServices;

namespace Microsoft.Web.WebView2.Core;

/// <summary>The environment a view runs in: it only makes responses and lists the one process.</summary>
public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    public string? UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment(userDataFolder));

    /// <summary>A response with the body, status and "Name: value" header lines joined by CR LF.</summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);

    /// <summary>The processes of the view: the page runs inside this one.</summary>
    public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        => [new CoreWebView2ProcessInfo(CoreWebView2ProcessKind.Browser, System.Diagnostics.Process.GetCurrentProcess().Id)];
}

/// <summary>Options for an environment; never built by the program.</summary>
public sealed class CoreWebView2EnvironmentOptions;

public sealed class CoreWebView2ProcessInfo(CoreWebView2ProcessKind kind, int processId)
{
    public CoreWebView2ProcessKind Kind { get; } = kind;
    public int ProcessId { get; } = processId;
}

/// <summary>What the browser lets the page do; the stand-in page has none of these features, so the values are only kept.</summary>
public sealed class CoreWebView2Settings
{
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    internal Stream? Content { get; } = content;
    internal int StatusCode { get; } = statusCode;
    internal string ReasonPhrase { get; } = reasonPhrase;
    internal string Headers { get; } = headers;
}

public sealed class CoreWebView2HttpRequestHeaders
{
    private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);

    internal CoreWebView2HttpRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers)
    {
        foreach (var header in headers) _headers[header.Key] = header.Value;
    }

    public bool Contains(string name) => _headers.ContainsKey(name);

    public string GetHeader(string name) => _headers.TryGetValue(name, out var value) ? value : throw new ArgumentException("No such header.", nameof(name));
}

public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, string method, CoreWebView2HttpRequestHeaders headers, Stream? content)
    {
        Uri = uri;
        Method = method;
        Headers = headers;
        Content = content;
    }

    public string Uri { get; }
    public string Method { get; }
    public CoreWebView2HttpRequestHeaders Headers { get; }
    /// <summary>The body of a PUT or POST, or null.</summary>
    public Stream? Content { get; }
}

/// <summary>Holds a request open until Complete is called, so its response can be set later.</summary>
public sealed class CoreWebView2Deferral
{
    private readonly TaskCompletionSource<bool> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Completed => _done.Task;

    public void Complete() => _done.TrySetResult(true);
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

    internal CoreWebView2Deferral? Deferral { get; private set; }

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }

    public CoreWebView2Deferral GetDeferral() => Deferral ??= new();
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    /// <summary>The URL of the page that posted the message.</summary>
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

/// <summary>Raised when the browser's processes fail: never, as the page runs in this process.</summary>
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    public CoreWebView2ProcessFailedReason Reason { get; }
    public int ExitCode { get; }
}

public enum CoreWebView2WebResourceContext { All }

[Flags]
public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }

public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }

public enum CoreWebView2ProcessKind { Browser, Renderer, Utility, SandboxHelper, Gpu, PpapiPlugin, PpapiBroker }

public enum CoreWebView2PrintDialogKind { Browser, System }

/// <summary>Thrown where the WebView2 runtime is missing; the stand-in is always there.</summary>
public sealed class WebView2RuntimeNotFoundException(string message) : COMException(message);
