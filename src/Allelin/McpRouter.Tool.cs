using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class McpRouter
{
    public async Task<JsonObject> CallAsync(string name, JsonObject args, string requestId,
        McpSession session, bool progress)
    {
        var scope = await McpScope.LoadAsync(_shell, _settings);
        return await RouteAsync(scope, name, args, requestId, session, progress, null, null);
    }


    /// <summary>Who a change is by and through: the author name from the
    /// settings (else the system's user name), then the client's shown name
    /// or the session's.</summary>
    public string By(McpSession s, string shown = null)
    {
        var author = _settings.AuthorName.Trim();
        return (author.Length > 0 ? author : Environment.UserName) + " via " + (string.IsNullOrEmpty(shown) ? s.Name : shown);
    }

    /// <summary>A mutating tool's first phase: route the call as a plan and
    /// hand back the page's answer with the placed plan (its page and export
    /// handle), which the caller then applies or discards. The placed plan is
    /// null when the route refused before placing it.</summary>
    public async Task<(JsonObject Result, McpPlanned Placed)> PlanAsync(string name, JsonObject args,
        string rid, McpSession s, McpScope scope, McpPlanOptions options)
    {
        McpPlanned placed = null;
        var result = await RouteAsync(scope, name, args, rid, s, false, options, p => placed = p);
        return (result, placed);
    }

    /// <summary>Apply a held plan on its page, behind the page's gate:
    /// "busy" when the wait times out, "internal" when the call itself
    /// fails.</summary>
    public async Task<JsonObject> ApplyAsync(string token, string by, McpPlanned p,
        IEnumerable<string> open = null, bool draft = false)
    {
        var gate = Gate(p.Page);
        if (!await gate.WaitAsync(QueueWait)) return McpRpc.ToolError("busy", null);
        try
        {
            if (p.Hidden)
            {
                // The hidden page stays alive while it writes.
                _hiddenIdle?.Cancel();
                p.Page.SetWritable(true);
            }
            var raw = await p.Page.CallAsync(
                "const r = await window.allelin.mcp.apply(t, JSON.parse(o)); return typeof r === 'string' ? r : JSON.stringify(r);",
                new JsonObject { ["t"] = token, ["o"] = McpRpc.Text(ApplyOptions(by, open, draft)) }, PageTimeout);
            if (!raw.Ok) return McpRpc.ToolError("internal", "JalneTro could not make that change.");
            return McpRpc.Parse(raw.Value) is JsonObject o && o["content"] != null
                ? o
                : McpRpc.ToolError("internal", "JalneTro could not make that change.");
        }
        finally
        {
            if (p.Hidden) p.Page.SetWritable(false);
            gate.Release();
            if (p.Hidden) ScheduleHiddenIdle();
        }
    }

    /// <summary>The apply payload: the attribution, the draft flag, and the
    /// files opened before.</summary>
    internal static JsonObject ApplyOptions(string by, IEnumerable<string> open, bool draft = false)
    {
        var args = new JsonObject { ["by"] = by };
        if (draft) args["draft"] = true;
        if (open != null)
        {
            var arr = new JsonArray();
            foreach (var p in open) arr.Add(p);
            args["open"] = arr;
        }
        return args;
    }

    /// <summary>Drop a held plan, and free the export handle and the hidden
    /// page's hold.</summary>
    public void Discard(string token, McpPlanned p)
    {
        _ = p.Page.CallAsync("return window.allelin.mcp.discard(t);",
            new JsonObject { ["t"] = token }, TimeSpan.FromSeconds(10));
        Release(p);
    }

    /// <summary>The placed plan's release, for the transport's own aborts
    /// between placed and held: the export handle over every page, and the
    /// hidden page's hold on its idle disposal.</summary>
    public void Release(McpPlanned p)
    {
        if (p.ExportUrl != null) p.Page.UnregisterExport(p.ExportUrl);
        if (p.Hidden)
        {
            _hiddenHolds = Math.Max(0, _hiddenHolds - 1);
            ScheduleHiddenIdle();
        }
    }

    /// <summary>Resolve the document and set ids a call names, check them
    /// against the scope, and run the tool on a page: the named document's
    /// open window, else the hidden page. The other files ride along as
    /// siblings; the page's context (document, files, sets, request id,
    /// client, mode, attribution) is built here. With `plan`, the call is a
    /// plan and `placed` receives what the caller must later release.</summary>
    private async Task<JsonObject> RouteAsync(McpScope scope, string name, JsonObject args,
        string rid, McpSession s, bool progress, McpPlanOptions plan, Action<McpPlanned> placed)
    {
        IMcpWindow page = null;
        JsonObject document = null;
        var filePaths = new List<(string Path, string Key)>();
        var sets = new List<McpScope.SetEntry>();

        void AddSet(McpScope.SetEntry e)
        {
            if (!sets.Any(x => string.Equals(x.Path, e.Path, McpScope.Compare))) sets.Add(e);
        }
        bool HasSibling(string path) =>
            filePaths.Any(f => string.Equals(f.Key, path, McpScope.Compare));

        foreach (var key in new[] { "document", "previous_document" })
        {
            if (!args.TryGetPropertyValue(key, out var node) || node == null) continue;
            if (node is not JsonValue dv || !dv.TryGetValue<string>(out var id))
                return McpRpc.ToolError("bad_args", null);
            var path = PathForDoc(id);
            if (path == null) return McpRpc.ToolError("not_found", null);
            if (!scope.Contains(path)) return McpRpc.ToolError("out_of_scope", null);
            var open = scope.OpenWindow(path);
            if (open == null && !await Task.Run(() => File.Exists(path)))
                return McpRpc.ToolError("not_found", null);
            var owner = scope.SetContaining(path);
            if (owner != null) AddSet(owner);
            if (key == "document" && open != null)
            {
                page = open;
                document = new JsonObject { ["id"] = id, ["key"] = path, ["name"] = Path.GetFileName(path) };
            }
            else if (!HasSibling(path))
            {
                // the set's own spelling of the file's path when it has one
                var idx = owner == null
                    ? -1
                    : owner.FilePaths.ToList().FindIndex(f => string.Equals(f, path, McpScope.Compare));
                filePaths.Add((idx >= 0 ? owner.Files[idx].Path : path, path));
            }
        }

        foreach (var key in new[] { "set", "previous_set" })
        {
            if (!args.TryGetPropertyValue(key, out var node) || node == null) continue;
            if (node is not JsonValue sv || !sv.TryGetValue<string>(out var id))
                return McpRpc.ToolError("bad_args", null);
            var path = PathForSet(id);
            if (path == null) return McpRpc.ToolError("not_found", null);
            var entry = scope.Set(path);
            if (entry == null) return McpRpc.ToolError("out_of_scope", null);
            AddSet(entry);
            if (key == "set") { page = null; document = null; }
            for (var i = 0; i < entry.Files.Count; i++)
            {
                if (HasSibling(entry.FilePaths[i])) continue;
                // files the plan excludes are left out
                if (plan?.Exclude.Contains(entry.FilePaths[i]) == true) continue;
                filePaths.Add((entry.Files[i].Path, entry.FilePaths[i]));
            }
        }
        if (page != null && document?["key"] is JsonValue kv && kv.TryGetValue<string>(out var ownPath))
        {
            // the open document is the page itself; only the other files
            // ride along as siblings
            filePaths.RemoveAll(f => string.Equals(f.Key, ownPath, McpScope.Compare));
        }
        if (page == null && args["document"] is JsonValue pv && pv.TryGetValue<string>(out var docId))
        {
            var path = PathForDoc(docId);
            if (path != null && !HasSibling(path)) filePaths.Add((path, path));
        }

        var target = page ?? (IMcpPage)HiddenPage();
        var files = new JsonArray();
        foreach (var (sib, key) in filePaths)
        {
            var set = scope.SetContaining(key);
            files.Add(new JsonObject
            {
                ["id"] = DocId(key), ["key"] = key, ["name"] = Path.GetFileName(sib),
                ["url"] = target.RegisterFile(sib),
                ["setId"] = set != null ? SetId(set.Path) : null,
            });
        }
        var indexes = await Task.Run(() => sets.Select(e => SetDefinition.StoredIndex(e.Folder)).ToList());
        JsonObject Folder(McpScope.SetEntry e, int i)
        {
            var set = new JsonObject
            {
                ["id"] = SetId(e.Path), ["name"] = Path.GetFileName(e.Folder.TrimEnd('\\', '/')),
                ["folder"] = e.Folder,
            };
            if (indexes[i] is { } ix) set["index"] = ix;
            return set;
        }
        var jsonContext = new JsonObject
        {
            ["requestId"] = rid,
            ["client"] = new JsonObject { ["name"] = s.Name, ["version"] = s.ClientVersion },
            ["mode"] = _settings.Mode,
            ["pictures"] = _settings.Pictures,
            ["licence"] = _settings.Licensed,
            ["by"] = By(s),
            ["files"] = files,
            ["sets"] = new JsonArray(sets.Select(Folder).ToArray()),
        };
        if (document != null) jsonContext["document"] = document;
        if (progress) jsonContext["progress"] = true;
        // The committed styles and presets go only to plans and to the tools
        // that touch markups; the rest keep their context bare.
        if (plan != null || LookTools.Contains(name))
        {
            jsonContext["styles"] = _settings.ToolStyles();
            jsonContext["presets"] = _settings.ToolPresets();
        }
        // A plan may be a part of a batch, and may carry an export handle
        // the page writes its answer to.
        string exportUrl = null;
        if (plan != null)
        {
            if (plan.Part) jsonContext["part"] = true;
            if (plan.Export != null)
            {
                exportUrl = target.RegisterExport(plan.Export);
                jsonContext["export"] = new JsonObject { ["url"] = exportUrl, ["file"] = plan.ExportFile };
            }
            placed?.Invoke(new McpPlanned
            {
                Page = target, ExportUrl = exportUrl, Hidden = target is IMcpHiddenPage, Window = page,
            });
            // the hold keeps the hidden page from its idle disposal until
            // the plan is released
            if (target is IMcpHiddenPage) _hiddenHolds++;
        }
        var jsArgs = new JsonObject
        {
            ["tool"] = name,
            ["argsText"] = McpRpc.Text(args),
            ["ctxText"] = McpRpc.Text(jsonContext),
        };
        const string CallBody =
            "const r = await window.allelin.mcp.call(tool, JSON.parse(argsText), JSON.parse(ctxText)); " + AsJson;

        var cell = page ?? (IMcpPage)target;
        // a call supersedes the hidden page's idle wind-down, whoever holds
        // the slot: the heap must not be torn down under the next call
        _hiddenIdle?.Cancel();
        var gate = Gate(cell);
        if (!await gate.WaitAsync(QueueWait)) return McpRpc.ToolError("busy", null);
        PageCallResult outcome;
        try
        {
            if (_cancelledBeforeStart.Remove(rid)) return McpRpc.ToolError("cancelled", null);
            // A window that is not ready answers "busy"; a hidden page that
            // fails to load, "internal".
            if (page != null)
            {
                if (!await page.WhenReadyAsync()) return McpRpc.ToolError("busy", null);
            }
            else if (!await target.WhenReadyAsync()) return McpRpc.ToolError("internal", null);
            _running[rid] = cell;
            var release = _releases[rid] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The page call races the release the transport fires at its
            // deadline.
            var call = cell.CallAsync(plan == null ? CallBody : PlanBody, jsArgs, PageTimeout);
            if (await Task.WhenAny(call, release.Task) != call)
                return McpRpc.ToolError("internal", "The call timed out.");
            outcome = await call;
            if (!outcome.Ok) return McpRpc.ToolError("internal", null);
            if (McpRpc.Parse(outcome.Value) is JsonObject o && (o["content"] != null || (plan != null && o["token"] != null))) return o;
            return McpRpc.ToolError("internal", null);
        }
        finally
        {
            _running.Remove(rid);
            _releases.Remove(rid);
            gate.Release();
            // a hidden call re-days the idle disposal once the gate is free
            if (page == null) ScheduleHiddenIdle();
        }
    }

    /// <summary>The transport's deadline for a request: ask the page to
    /// cancel, then release the waiting call so it answers at once and frees
    /// the gate.</summary>
    public void TimedOut(string rid)
    {
        Cancel(rid);
        if (_releases.TryGetValue(rid, out var release)) release.TrySetResult();
    }

    /// <summary>Fire one request's cancel (a transport notification or a
    /// timeout): a running call is asked to stop on its page; any other is
    /// remembered, so it is refused as "cancelled" when it starts.</summary>
    public void Cancel(string rid)
    {
        if (_running.TryGetValue(rid, out var page))
            page.CallAsync("window.allelin.mcp.cancel(rid); return null;",
                new JsonObject { ["rid"] = rid }, TimeSpan.FromSeconds(10));
        else
            _cancelledBeforeStart.Add(rid);
    }

    public void Shutdown()
    {
        _hiddenIdle?.Cancel();
        _hidden?.Dispose();
        _hidden = null;
    }

    /// <summary>The page's tools that touch the committed styles and presets:
    /// these get them in their context, the rest keep their context bare.</summary>
    internal static readonly HashSet<string> LookTools = new(StringComparer.Ordinal)
        { "add_markups", "update_markups", "list_presets" };

    /// <summary>When a file last changed, for the listing (ISO 8601 UTC). A
    /// file that is missing or cannot be stat'ed answers null.</summary>
    internal static JsonNode Modified(string path)
    {
        try
        {
            return File.Exists(path) ? McpRpc.Iso(new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
