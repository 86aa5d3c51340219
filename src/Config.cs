using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private async Task LoadSetModelsAsync()
    {
        // Whole-set operations share the webview, so two of them can't interleave:
        // a run waits out a background warm-up and the other way around.
        await _setGate.WaitAsync();
        _setBusy = true;
        try
        {
            if (IsDisposed || _setFolder is null) return;

            var files = _setFiles!.ToList();
            var paths = files.Select(f => f.Path).ToList();
            // Stamps once, up front: every page-side store guard compares against
            // this same plan, so a file that changes mid-load is never cached.
            var stamps = files.ToDictionary(f => f.Path, f => FileStamp.Of(f.Path), SetPaths.Comparer);
            var missing = _setCache.Stale(files, p => stamps[p]);
            if (missing.Count > 0)
            {
                // Chunked, so the caption and stale-result checks can advance and the
                // UI keeps receiving key input between chunks. The store runs inside
                // each page call, so a cancel (Esc) lands at the next chunk boundary.
                var started = Stopwatch.StartNew();
                var offset = 0;
                while (offset < missing.Count)
                {
                    var part = missing.Skip(offset).Take(25).ToList();
                    _setLoadBase = offset;
                    _setLoading = (offset, missing.Count);
                    var args = new JsonObject
                    {
                        ["files"] = SetBatch.FilesArg(part.Select(FileArg)),
                    };
                    var result = await PageAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })", args, timeout: SetBatch.Timeout);
                    var byKey = (result.Ok ? BatchResult.Parse(result.Value, out _) : [])
                        .Where(r => r.Key.Length > 0)
                        .GroupBy(r => r.Key, SetPaths.Comparer)
                        .ToDictionary(g => g.Key, g => g.First(), SetPaths.Comparer);
                    foreach (var f in part)
                    {
                        byKey.TryGetValue(f.Path, out var r);
                        var model = SetFileModel.From(f.Path, Path.GetFileName(f.Path), stamps[f.Path], r);
                        // INVALID files aren't cached: they may become readable.
                        if (r is { Ok: true }) _setCache.Put(model);
                    }
                    if (!result.Ok || IsDisposed) break;
                    offset += 25;
                }
                _setLoading = null;
            }

            await WriteSetIndexAsync();
        }
        finally
        {
            _setLoading = null;
            _setBusy = false;
            _setGate.Release();
            if (!IsDisposed) UpdateSetOpsCommands();
        }
    }

    /// <summary>Persists what the cache holds per file to the folder's index,
    /// refusing when the folder changed under us since this load started.</summary>
    private async Task WriteSetIndexAsync()
    {
        if (_setFolder is null) return;
        var folder = _setFolder;
        var models = _setCache.Ordered(_setFiles!);
        var script = SetTotals.IndexScript(models.Select(m =>
            (m.Path,
             (IEnumerable<string>)m.Listed.Select(Markup.Id))));
        var totals = SetTotals.ParseIndex(models.Count == 0 ? null : Js.DecodeString(await ExecAsync(script)),
            models.Count);
        if (IsDisposed || !string.Equals(folder, _setFolder, StringComparison.Ordinal)) return;
        var entries = models.Select((m, i) =>
            SetIndexEntry.From(folder, m, totals[i])).ToList();
        // The file-system work — the disk re-read this merge does, the serialization
        // and the tmp-file write behind it — belongs off the only thread that runs
        // UI messages: the whole-set pass above already hands the UI thread back at
        // every page call, and a synchronous merge here re-froze exactly that
        // return the moment the totals had parsed.
        var files = _setFiles!.ToList();
        var index = await Task.Run(() =>
        {
            var merged = SetIndex.Merge(folder, SetIndex.Read(folder), entries, files,
                FileStamp.Of, DateTimeOffset.UtcNow);
            merged.Write(folder);
            return merged;
        });
        if (IsDisposed) return;
        var counts = index.Counts(folder, files, FileStamp.Of);
        _setCounts = new Dictionary<string, int>(counts.ByPath, SetPaths.Comparer);
        ShowSetCounts();
        // Remember a complete whole-set total.
        if (counts.All) RecentsStore.Shared.NoteSetMarkups(folder, counts.Total);
    }

    private string ListTotalsScript(IReadOnlyList<IReadOnlyList<string>> sets)
    {
        if (_listScope != ListScope.Set || _setFolder is null)
            return MeasureTotals.BatchScript(sets);
        return SetTotals.Script(sets, _setFiles!.Select(f => f.Path), OpenKey);
    }

    private string ListCsvName()
    {
        if (_listScope != ListScope.Set || _setFolder is null)
            return Path.GetFileNameWithoutExtension(_path ?? "Markups") + " Markups.csv";
        return SetRows.CsvName(_setFolder);
    }

    private void OnBatchProgress(BatchProgressMessage p)
    {
        if (_setProgress is { } form) { form.Update(p); return; }
        // Warm-up: the same worker reports per-file progress; show overall
        // files loaded in the caption so an off-list set load is visible.
        if (_setLoading is (_, var total) && p.Total is { } batchTotal && p.Done is { } batchDone)
        {
            var done = _setLoadBase + batchDone;
            _setLoading = (done, total);
            if (_listScope == ListScope.Set)
                _listCaption.Text = Theme.Caption(SetText.LoadingCaption(done, total));
        }
    }

    /// <summary>Runs one whole-set operation on the page's batch worker: the page
    /// fetches every file once, runs the core passes there and saves only what
    /// changed, so no file is copied into or out of the webview.</summary>
    private async Task<SetRun?> RunSetOpAsync(
        SetOp op, string body, IReadOnlyList<JsonObject> files, JsonObject? args = null)
    {
        // The fetch reads the file from disk, so the open document's pending edits
        // have to land first — the same "save the open one" the summary prompted for.
        if (_dirty && _docId is not null && !await SaveAsync(null)) return null;

        await _setGate.WaitAsync();
        _setBusy = true;
        UpdateSetOpsCommands();
        try
        {
            if (IsDisposed) return null;
            var started = Stopwatch.StartNew();
            var input = new JsonObject
            {
                ["files"] = SetBatch.FilesArg(files),
                ["args"] = args ?? new JsonObject(),
            };
            var call = PageAsync(body, input, timeout: SetBatch.Timeout);
            PageCallResult result;
            using (var progress = new SetProgressDialog(op, files.Count,
                       () => ExecAsync("window.allelin.batch.cancel(); 0")))
            {
                _setProgress = progress;
                try
                {
                    progress.Run(this, call);
                }
                finally { _setProgress = null; }
            }
            result = await call;

            var extra = new JsonObject();
            var results = result.Ok ? BatchResult.Parse(result.Value, out extra) : [];
            // A failed Save among the copy switches adds its message to the run's error.
            var error = result.Ok ? null : result.Error + (_copyError is { Length: > 0 } save ? $" ({save})" : "");
            return new SetRun(results, extra, (int)started.ElapsedMilliseconds, error);
        }
        finally
        {
            _setBusy = false;
            _setGate.Release();
            if (!IsDisposed) UpdateSetOpsCommands();
        }
    }

    private async Task AfterSetRunAsync(SetRun run)
    {
        var saved = run.Results.Where(r => r.Saved && r.Key.Length > 0).Select(r => r.Key).ToList();
        if (saved.Count == 0 || IsDisposed) return;
        // The save log records each file's marks from before the run, so they are
        // read before the cache forgets them.
        var before = saved.ToDictionary(p => p, CachedMarkups, SetPaths.Comparer);
        foreach (var path in saved) _setCache.Forget(path);
        var after = await PageAsync(
            "return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))",
            new JsonObject { ["keys"] = new JsonArray(saved.Select(p => (JsonNode)p).ToArray()) });
        if (IsDisposed) return;
        JsonArray? rows = null;
        if (after.Ok)
        {
            try
            {
                var text = after.Value.ValueKind == JsonValueKind.String
                    ? after.Value.GetString() ?? "[]" : after.Value.GetRawText();
                rows = JsonNode.Parse(text) as JsonArray;
            }
            catch (JsonException) { }
        }
        var when = DateTimeOffset.UtcNow;
        for (var i = 0; i < saved.Count && rows is not null && i < rows.Count; i++)
        {
            try { SaveLog.Append(saved[i], SetSaveLog.Ops(before[saved[i]], rows[i], AppSettings.Author, when)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        if (_path is not null && saved.Any(p => AppSettings.SamePath(p, _path)))
        {
            RememberFileState();
            LoadDocument(_path, true);
        }
    }

    /// <summary>Opens the <see cref="Alert"/> report for a finished (or failed) run.</summary>
    private void ShowSetReport(string title, string body, bool warning = false)
    {
        if (IsDisposed) return;
        Alert.Show(this, title + "\n\n" + body, Edition.DisplayName,
            MessageBoxButtons.OK,
            warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>Reports a run the page could not perform at all — the whole run
    /// failed, not one file; per-file failures are named on the run's reports.
    /// Returns whether the run failed, so the caller skips its own report.</summary>
    private bool ReportSetFailure(SetOp op, SetRun? run)
    {
        if (run?.Error is not { } error) return false;
        ShowSetReport(SetText.FailedTitle(op), error, warning: true);
        return true;
    }

    /// <summary>Gate for the menu commands and the palette: a whole-set folder is
    /// loaded, nothing else runs, and the operation is authorized.</summary>
    private bool CanRunSetOp() => _setFolder is not null && _setFiles!.Count > 0
        && !_setBusy && _setProgress is null && _ready && RequirePro();

    private async Task ExportSetSummaryAsync()
    {
        if (!CanRunSetOp()) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Set Summary PDF…".TrimEnd('…'),
            Filter = "PDF documents (*.pdf)|*.pdf",
            OverwritePrompt = true,
            FileName = SetText.SummaryName(_setFolder!),
            InitialDirectory = Path.GetDirectoryName(_setFolder!.TrimEnd('\\', '/')) ?? "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (_setFiles!.Any(f => AppSettings.SamePath(f.Path, dialog.FileName)))
        {
            Alert.Show(this, $"\"{Path.GetFileName(dialog.FileName)}\" is a file of the set. "
                + "Choose another name for the summary.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var target = dialog.FileName;
        var id = _docs.Register(target);
        _docs.SetExportTarget(id, target, flatten: false);
        _copyError = null;
        var run = await RunSetOpAsync(SetOp.Summary,
            "window.allelin.batch.beginSummary();\n"
            + "const results = JSON.parse(await window.allelin.batch.runAll(files, \"summary\", args, { save: \"never\" }));\n"
            + "if (results.some(function (r) { return r.cancelled; })) return JSON.stringify({ results: results, bytes: 0 });\n"
            + "const bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });\n"
            + "return JSON.stringify({ results: results, bytes: bytes });",
            _setFiles!.Select(FileArg).ToList(),
            SetBatch.SummaryArgs(DocumentBase + id, Path.GetFileName(_setFolder!.TrimEnd('\\', '/'))));
        _docs.Unregister(id);
        if (run is null || ReportSetFailure(SetOp.Summary, run)) return;
        var total = run.Extra["bytes"] is { } n ? (long)(Styles.Number(n) ?? 0) : 0L;
        var (title, body) = SetText.SummaryReport(run.Results, Path.GetFileName(target), total, run.Ms);
        ShowSetReport(title, body);
    }

    private async Task ExportSetCsvAsync()
    {
        if (!CanRunSetOp()) return;
        if (!_listShown) ToggleMarkupsList(); await SetListScopeAsync(ListScope.Set);
        // SetListScopeAsync passes through here on a failure or a cancelled pick too,
        // and the list then stays per file — write no set CSV over that view.
        if (_listScope == ListScope.Set) await ExportCsvAsync();
    }

    private async Task FlattenSetAsync()
    {
        if (!CanRunSetOp()) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose an empty folder for the flattened copies "
                + "(every markup drawn into the sheets). The set's own files are not changed.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = Path.GetDirectoryName(_setFolder!.TrimEnd('\\', '/')) ?? "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var dest = dialog.SelectedPath;
        if (SetPaths.IsInside(dest, _setFolder!))
        {
            // Copies inside the set's own folder would replace the files being worked on.
            Alert.Show(this, "Choose another folder\n\n"
                + "The flattened copies can't go into the set's own folder: they would replace the files you are working on.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each copy keeps the set's relative path under the target folder.
        var flattened = new List<JsonObject>();
        var copies = new List<string>();
        try
        {
            foreach (var file in _setFiles!)
            {
                var target = Path.Combine(dest,
                    SetPaths.Relative(_setFolder!, file.Path).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var id = _docs.Register(target);
                copies.Add(id);
                flattened.Add(SetBatch.FlattenFile(FileArg(file), DocumentBase + id));
            }
        }
        // An access denial is not an IOException, so it is caught on its own.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            foreach (var id in copies) _docs.Unregister(id);
            ShowSetReport(SetText.FailedTitle(SetOp.Flatten), ex.Message, warning: true);
            return;
        }
        var run = await RunSetOpAsync(SetOp.Flatten,
            "return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })", flattened);
        foreach (var id in copies) _docs.Unregister(id);
        if (run is null || ReportSetFailure(SetOp.Flatten, run)) return;
        var (title, body) = SetText.FlattenReport(run.Results,
            Path.GetFileName(dest.TrimEnd('\\', '/')), run.Ms);
        ShowSetReport(title, body);
    }

    private async Task SetStatusForSelectionAsync()
    {
        if (!CanRunSetOp()) return;
        var selection = SetRows.SelectionByFile(SelectedListRows(), OpenKey)
            .Where(kv => kv.Value.Count > 0).ToList();
        var markups = selection.Sum(kv => kv.Value.Count);
        if (markups == 0)
        {
            Alert.Show(this, "Select markups first\n\n"
                + "Select the markups in the Markups List. Choose Whole Set in its ⋯ menu "
                + "to list every file's markups, then select across files (filter, or click a group's count).",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var choice = SetChoiceDialog.Ask(this,
            title: SetText.StatusTitle(markups, selection.Count),
            message: "Each file is changed and saved; the markups not selected and every "
                + "other annotation stay exactly as they are.",
            field: "Set Status",
            choices: [(SetText.Statuses.ToArray(), 1)]);
        if (choice is null) return;
        var status = SetText.Statuses[choice[0]];
        // Per-file transforms: each file takes its own chosen markups' ids.
        var requests = _setFiles!.Where(f => selection.Any(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)))
            .Select(f => SetBatch.StatusFile(FileArg(f),
                selection.First(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)).Value))
            .ToList();
        var run = await RunSetOpAsync(SetOp.Status,
            "return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })",
            requests, SetBatch.StatusArgs(status));
        if (run is null) return;
        await AfterSetRunAsync(run);
        if (!ReportSetFailure(SetOp.Status, run))
        {
            var (title, body) = SetText.StatusReport(run.Results, status, run.Ms);
            ShowSetReport(title, body);
        }
        await ReloadSetListAsync();
    }

    private async Task ApplyColumnsToSetAsync()
    {
        if (!CanRunSetOp() || _model is null || _model.Columns.Count == 0) return;
        var others = _setFiles!.Where(f => _path == null || !AppSettings.SamePath(f.Path, _path)).ToList();
        if (others.Count == 0) return;
        // Name the columns, not a count, so the choice isn't made blind.
        var names = _model.Columns.Select(c => c.Name).ToList();
        if (Alert.Show(this, SetText.ColumnsTitle(names.Count, others.Count) + "\n\n"
                + SetText.ColumnsBody(names, DisplayName), Edition.DisplayName,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        var run = await RunSetOpAsync(SetOp.Columns,
            "return await window.allelin.batch.runAll(files, 'setColumns', args, { save: 'changed' })",
            others.Select(FileArg).ToList(), SetBatch.ColumnsArgs(_model.Columns));
        if (run is null) return;
        await AfterSetRunAsync(run);
        if (!ReportSetFailure(SetOp.Columns, run))
        {
            var (title, body) = SetText.ColumnsReport(run.Results, run.Ms);
            ShowSetReport(title, body);
        }
        await ReloadSetListAsync();
    }
}
