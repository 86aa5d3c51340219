/*
 * Sets up exporting sheets as image files: which sheets, the format, the resolution, markups and
 * the destination folder, with a preview of the names the export would write. The preview comes
 * from the _plan callback, which receives the options and page indexes as JSON and answers
 * asynchronously. NamesAsync runs when the dialog is first shown and again after each change of
 * scope, format or resolution. A generation counter discards answers that arrive after a newer
 * request or after the dialog is disposed. OnFormClosing refuses OK until a folder is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Document ▸ Export Sheets as Images dialog: which sheets, the look, the folder.</summary>
internal sealed class ImagesDialog : PageToolDialog
{
    private readonly SheetScopeModel _scope;
    private readonly IReadOnlyList<SheetFrame> _frames;
    private readonly Func<JsonObject, Task<PageCallResult>> _plan;
    private readonly ComboBox _scopeBox;

    private readonly ComboBox _format = Popup("Format", ImagesOptions.Formats);
    private readonly ComboBox _dpi = Popup("Resolution", ImagesOptions.DpiTitles);
    private readonly CheckBox _markups = new() { Text = "Include markups", AutoSize = true, AccessibleName = "Include markups" };
    private readonly Label _folderPath;
    private readonly Label _names = Muted("");
    private readonly Button _export = new() { Text = "Export", AutoSize = true, DialogResult = DialogResult.OK };
    /// <summary>
    /// Raised by each preview request; only the answer to the latest request may update _names.
    /// </summary>
    private int _generation;

    public ImagesDialog(
        ImagesOptions remembered, SheetScopeModel scope, IReadOnlyList<SheetFrame> frames,
        string folder, Func<JsonObject, Task<PageCallResult>> plan)
        : base(
            "Export Sheets as Images",
            "One picture per sheet, as it reads on screen, named after the file and the sheet. " +
            "This document stays as it is.", 520)
    {
        _scope = scope;
        _frames = frames;
        _plan = plan;
        Folder = folder;

        _scopeBox = ScopePopup(scope, "Sheets");
        _format.SelectedIndex = remembered.Jpeg == true ? 1 : 0;
        _dpi.SelectedIndex = ImagesOptions.DpiIndex(remembered.Dpi);
        _markups.Checked = remembered.Markups;
        (_folderPath, var change) = FolderControls();
        _names.MaximumSize = new Size(Dp(440), 0);

        Row("Sheets:", _scopeBox);
        Row("Format:", _format);
        Row("Resolution:", _dpi);
        Value(_markups);
        Row("Folder:", Line(_folderPath, change));
        Value(_names);
        Build(_export, null, null);

        ShowFolder(_folderPath, Folder);
        change.Click += (_, _) =>
        {
            string? picked = AskFolder("The pictures are written into this folder.", Folder);
            if (picked == null) return;
            Folder = picked;
            ShowFolder(_folderPath, Folder);
            _export.Enabled = true;
        };
        foreach (ComboBox box in new[] { _scopeBox, _format, _dpi })
        {
            // Each change starts a new request without waiting for earlier ones; _generation sorts
            // out which answer counts.
            box.SelectedIndexChanged += async (_, _) => await NamesAsync();
        }
        // With no starting folder, Export stays disabled until one is picked.
        _export.Enabled = Folder != null;
        // Fill the preview once the dialog is shown.
        Shown += async (_, _) => await NamesAsync();
    }

    /// <summary>The folder the pictures go into; null until one is chosen.</summary>
    public string? Folder { get; private set; }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    public IReadOnlyList<int> Pages => _scope.Indexes(Scope);

    public ImagesOptions Options => new()
    {
        Jpeg = _format.SelectedIndex == 1,
        Dpi = ImagesOptions.Dpis[System.Math.Max(0, _dpi.SelectedIndex)],
        Markups = _markups.Checked,
    };

    /// <summary>Shows the file names the export would write, or why it can't.</summary>
    private async Task NamesAsync()
    {
        // Suppose two quick changes start requests 1 and 2. When request 1 answers, _generation is
        // already 2, so that answer is dropped.
        int mine = ++_generation;
        ImagesOptions options = Options;
        IReadOnlyList<int> pages = Pages;
        PageCallResult answer = await _plan(options.ToPage(pages));
        if (IsDisposed || mine != _generation) return;
        if (!answer.Ok)
        {
            _names.Text = answer.Error!;
            return;
        }
        // The first sheet's frame is passed only when there is a page and its index lies within
        // _frames; otherwise null goes to NamesLine.
        SheetFrame? first = pages.Count > 0 && pages[0] < _frames.Count ? _frames[pages[0]] : null;
        _names.Text = ImagesPlan.Parse(answer.Value).NamesLine(first, pages.Count, options.Dpi);
    }

    /// <summary>Closing needs a folder; Cancel always gets out.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Export or Enter with no folder keeps the dialog open. Any other DialogResult, Cancel
        // included, closes it.
        if (DialogResult == DialogResult.OK && Folder == null) e.Cancel = true;
        base.OnFormClosing(e);
    }
}
