using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

sealed partial class MainForm : Form
{
    public string? DocumentPath => _path;

    void UpdateCompactCommand()
    {
        if (_compactItem is null) return;
        var (allowed, tip) = Compaction.MenuState(_docId is null ? null : _compactPlan);
        if (allowed) return;
        _compactItem.Enabled = false;
        _compactItem.ToolTipText = tip;
    }

    async Task RefreshCompactPlanAsync()
    {
        if (_docId is null || !_ready) return;
        var call = await PageAsync(
            "return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;",
            new JsonObject(), TimeSpan.FromSeconds(10));
        if (IsDisposed) return;
        _compactPlan = call.Ok ? Compaction.ParsePlan(call.Value) : null;
        UpdateCompactCommand();
    }

    /// <summary>After a save: shows the "Compacted" note when the save compacted the file, then
    /// re-reads the page's save plan instead of re-analysing the PDF on every page or markup command.</summary>
    void OnSavedCompaction(bool compacted)
    {
        if (compacted) ShowCompactNote();
        _ = RefreshCompactPlanAsync();
    }

    /// <summary>Briefly shows "Compacted" in the status bar (VS Code's "Saved" fade, simpler).</summary>
    void ShowCompactNote()
    {
        _compactNote = "Compacted";
        if (_compactNoteTimer is null)
        {
            _compactNoteTimer = new System.Windows.Forms.Timer
            {
                Interval = (int)Compaction.NoteTime.TotalMilliseconds,
            };
            _compactNoteTimer.Tick += (_, _) =>
            {
                _compactNoteTimer.Stop();
                _compactNote = "";
                if (!IsDisposed) UpdateStatusBar();
            };
            Disposed += (_, _) => _compactNoteTimer.Dispose();
        }
        _compactNoteTimer.Stop();   // restart, so the note stays its full time after the latest save
        _compactNoteTimer.Start();
        UpdateStatusBar();
    }

    ToolStripMenuItem BuildCompareDocumentsItem()
    {
        _compareDocumentsMenuItem = Gate(Doc(Item("Compare &Documents…", Keys.None, (_, _) => _ = CompareDocumentsAsync(), null)), Command.Compare);
        return _compareDocumentsMenuItem;
    }

    ToolStripMenuItem BuildRemoveCloudsItem()
    {
        _removeCloudsMenuItem = Gate(Doc(Item("Remove &Compare Clouds", Keys.None,
            (_, _) => RemoveCompareClouds(), null)), Command.Compare);
        return _removeCloudsMenuItem;
    }

    /// <summary>Enabled only when Compare is allowed and the drawing view supports it; Remove also needs a
    /// cloud on the sheet.</summary>
    void UpdateCompareCommands()
    {
        if (_compareDocumentsMenuItem is null || _removeCloudsMenuItem is null) return;
        bool open = _ready && _docId is not null, allowed = Allowed(Command.Compare);

        bool supported = CompareDocs.CanCompare(HasPageFunction);
        bool removable = CompareDocs.CanRemove(HasPageFunction);

        _compareDocumentsMenuItem.Enabled = open && allowed && supported && _path is not null && !_comparingDocuments;
        _removeCloudsMenuItem.Enabled = open && allowed && removable && CompareDocs.HasClouds(_model.Markups);

        _compareDocumentsMenuItem.ToolTipText = !allowed ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings." :
            !supported ? "Needs the drawing view's compare.diff(), which this version doesn't have yet." : "";
        _removeCloudsMenuItem.ToolTipText = !allowed ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings." :
            !removable ? "Needs the drawing view's compare.removeClouds(), which this version doesn't have yet." :
            "Delete every cloud Compare Documents added (one undo step)";
    }

    async Task CompareDocumentsAsync()
    {
        if (_docId is null || _path is null || _comparingDocuments ||
            !CompareDocs.CanCompare(HasPageFunction) || !RequirePro()) return;

        var others = CompareWith.Candidates(_path,
            Group!.Tabs.Concat(_context!.Windows)
                .Where(f => !ReferenceEquals(f, this) && !f.IsDisposed).Select(f => f.DocumentPath));
        string? toOpen = null;
        if (others.Count == 0 && (toOpen = ChooseCompareFile()) is null) return;   // nothing to compare against: pick a file now, compare after Run

        // The dialog's choices become the app's saved defaults once it is confirmed; Cancel saves nothing.
        var picked = toOpen is null ? CompareOptionsDialog.Ask(this, DisplayName, null, others, AppSettings.CompareOptions(SheetCount))
            : CompareOptionsDialog.Ask(this, DisplayName, Path.GetFileName(toOpen), Array.Empty<string>(), AppSettings.CompareOptions(SheetCount));
        if (picked is not var (settings, chosen)) return;
        AppSettings.SetCompareOptions(settings);

        toOpen ??= chosen ?? ChooseCompareFile();
        if (toOpen is null || IsDisposed) return;
        await RunCompareAsync(toOpen, settings);
    }

    /// <summary>A .pdf to compare against: any PDF on disk, not necessarily one you opened.</summary>
    string? ChooseCompareFile()
    {
        using var dlg = Program.MakeOpenDialog();
        dlg.Title = "Compare";
        dlg.Multiselect = false;
        dlg.InitialDirectory = Path.GetDirectoryName(_path!) ?? "";
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>The compare itself: serve the other document, hand it and its name to the page, show what
    /// came back. A run that outlasts the progress delay gets a progress dialog that can cancel it.</summary>
    async Task RunCompareAsync(string file, CompareSettings settings)
    {
        _comparingDocuments = true;
        _compareLastProgress = null;
        UpdateCompareCommands();
        string otherName = Path.GetFileName(file);
        try
        {
            var run = PageAsync(
                "const R = window.allelin;\n" +
                "const regions = await R.compare.diff(url, map, options);\n" +
                "const ids = cloud ? R.compare.cloud(regions, style) : [];\n" +
                "const last = R.compare.lastDiff();\n" +               // the whole diff, not just the regions
                "const seen = {};\n" +
                "const pages = [];\n" +
                "regions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });\n" +
                "return { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };",
                settings.ToArgs(ServeSource(file), otherName), CompareDocs.Timeout);
            if (await Task.WhenAny(run, Task.Delay(CompareDocs.ProgressDelay)) != run && !IsDisposed)
            {
                using var progress = new CompareProgressDialog(CompareDocs.InitialTotal(settings, SheetCount), _compareLastProgress,
                    () => ExecAsync("if (window.allelin && window.allelin.compare && window.allelin.compare.cancelDiff) window.allelin.compare.cancelDiff(); 0"));
                _compareProgress = progress;
                try { progress.Run(this, run); }
                finally { _compareProgress = null; }
            }
            var call = await run;
            if (IsDisposed) return;
            if (!call.Ok)
            {
                if (CompareDocs.IsCancelled(call.Error)) return;
                ReportFailureMessage("compare", call.Error);
                Alert.Show(this, "Couldn't compare the documents\n\n" + call.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = CompareResult.Parse(call.Value);
            Telemetry.Capture("comparison_completed", result.CompletedProperties(settings.Sheets));
            ShowCompareResult(result, settings.Cloud, otherName);
        }
        finally
        {
            _comparingDocuments = false;
            if (!IsDisposed) UpdateCompareCommands();
        }
    }

    /// <summary>Surface what the comparison found: open the markups list when there are clouds to go through,
    /// move to the first matched page, and say how many changes were found.</summary>
    void ShowCompareResult(CompareResult result, bool clouded, string otherName)
    {
        if (result.ShowsList(clouded))
        {
            if (!_listShown) ToggleMarkupsList();
            _filterBox.Text = "Compare";
        }
        if (result.SheetToShow(_pageIndex) is { } sheet) GoToSheet(sheet);
        Alert.Show(this, CompareDocs.ResultTitle(result, clouded) + "\n\n" + CompareDocs.ResultBody(result, clouded, otherName),
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void OnCompareProgress(CompareProgressMessage progress)
    {
        _compareLastProgress = progress;
        _compareProgress?.Update(progress);
    }

    void RemoveCompareClouds()
    {
        if (_docId is null || !CompareDocs.CanRemove(HasPageFunction) || !RequirePro()) return;
        ExecAsync("window.allelin.compare.removeClouds(); 0");
    }
}
