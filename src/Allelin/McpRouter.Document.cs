using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class McpRouter
{
    /// <summary>The hidden page, made on first need; a page that failed is
    /// replaced, and its gate dropped.</summary>
    private IMcpHiddenPage HiddenPage()
    {
        if (_hidden is { Failed: true })
        {
            _gates.Remove(_hidden);
            _hidden.Dispose();
            _hidden = null;
        }
        return _hidden ??= _shell.CreateHiddenPage();
    }

    /// <summary>Re-day the idle disposal: many steady calls stay one page
    /// load, and the heap goes once they stop.</summary>
    private void ScheduleHiddenIdle()
    {
        _hiddenIdle?.Cancel();
        var cts = _hiddenIdle = new CancellationTokenSource();
        var ctx = SynchronizationContext.Current;
        _ = Task.Delay(HiddenIdle, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            if (ctx != null) ctx.Post(_ => DisposeHiddenIfIdle(), null);
            else DisposeHiddenIfIdle();
        }, TaskScheduler.Default);
    }

    private void DisposeHiddenIfIdle()
    {
        if (_hidden == null) return;
        // A page with a held plan or a call in its gate is not idle: look
        // again later.
        var gateHeld = _gates.TryGetValue(_hidden, out var g) && g.CurrentCount == 0;
        if (_hiddenHolds > 0 || gateHeld)
        {
            ScheduleHiddenIdle();
            return;
        }
        _gates.Remove(_hidden);
        _hidden.Dispose();
        _hidden = null;
    }

    /// <summary>The per-page gate: one page serves one call at a time, since
    /// every target (visible document or hidden page) has a single wasm
    /// engine behind it.</summary>
    private SemaphoreSlim Gate(IMcpPage page) =>
        _gates.TryGetValue(page, out var g) ? g : _gates[page] = new SemaphoreSlim(1, 1);

    /// <summary>Some page to ask for the definitions and prompts: a ready
    /// window's, else the hidden one's (created on first need), waited for
    /// until it loads.</summary>
    private async Task<IMcpPage> AnyPageAsync()
    {
        if (_shell.Windows.FirstOrDefault(w => w.IsReady) is { } window) return window;
        var h = HiddenPage();
        var ready = await h.WhenReadyAsync();
        ScheduleHiddenIdle();
        return ready ? h : null;
    }

    /// <summary>A page call's parsed answer, or null when the call failed.</summary>
    private async Task<JsonNode> CallPageAsync(IMcpPage page, string body, JsonObject args)
    {
        var result = await page.CallAsync(body, args, PageTimeout);
        return result.Ok ? McpRpc.Parse(result.Value) : null;
    }

    /// <summary>The definitions, cached for the process: the first caller
    /// loads them, later callers await the same load (coalesced). A load
    /// that returned nothing is not cached, so a later request can try
    /// again; a load that returned them is, for the life of the application.</summary>
    public Task<JsonArray> ToolDefinitionsAsync() =>
        _defs != null
            ? Task.FromResult(_defs)
            : _defsTask ??= LoadDefinitionsAsync();

    private async Task<JsonArray> LoadDefinitionsAsync()
    {
        try
        {
            var page = await AnyPageAsync();
            if (page == null) return null;
            var raw = await CallPageAsync(page,
                "const r = await window.allelin.mcp.tools(); return typeof r === 'string' ? r : JSON.stringify(r);", new JsonObject());
            if (raw is not JsonArray list) return null;
            // Recon fronts every other tool's ids: added here when the
            // page's definitions lack it, so it is offered regardless.
            var hasRecon = list.OfType<JsonObject>().Any(d =>
                d["name"] is JsonValue v && v.TryGetValue<string>(out var n) && n == "list_documents");
            if (!hasRecon) list.Insert(0, ListDocumentsDefinition());
            return _defs = list;
        }
        finally
        {
            _defsTask = null;
        }
    }

    /// <summary>The app's prompts with their outlines; any open document's
    /// page answers, without taking the write seam.</summary>
    public async Task<JsonArray> PromptsAsync()
    {
        var page = await AnyPageAsync();
        if (page == null) return null;
        var raw = await CallPageAsync(page,
            "const r = await window.allelin.mcp.prompts(); return typeof r === 'string' ? r : JSON.stringify(r);", new JsonObject());
        return raw as JsonArray ?? (raw as JsonObject)?["prompts"] as JsonArray;
    }

    /// <summary>A prompt's messages, rendered with the arguments; nothing
    /// (the handler maps it to a protocol error) for an unknown name.</summary>
    public async Task<JsonObject> PromptAsync(string name, JsonObject args)
    {
        var page = await AnyPageAsync();
        if (page == null) return null;
        var raw = await CallPageAsync(page,
            "const r = await window.allelin.mcp.prompt(name, JSON.parse(argsText)); return typeof r === 'string' ? r : JSON.stringify(r);",
            new JsonObject { ["name"] = name, ["argsText"] = McpRpc.Text(args) });
        return raw is JsonObject o && o["messages"] != null ? o : null;
    }
}
