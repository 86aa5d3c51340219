/*
 * Routes the keyboard between the WinForms menus and toolbars and the WebView2 drawing view, keeps
 * menu and toolbar items enabled to match the document and edition, and runs text recognition
 * (OCR) on the sheets. Keys pressed while the drawing view has focus reach OnWebViewKeyDown, which
 * matches them against the main menu's shortcuts; other keys go through ProcessCmdKey. Items built
 * with Item and registered through Gate, Doc, Sel and Feature are re-evaluated together by
 * UpdateCommands, which must run again whenever readiness, the open document, the selection or the
 * edition changes. OCR starts from the Document menu or from the drawing view's request, shares
 * the _ocrRunning flag so RunOcrAsync refuses a second run, and leaves a sidecar beside the file
 * that OcrPreloadScript hands back on the next open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{



    /// <summary>True when a text layer is being edited on a sheet, so the typing keys must not
    /// be taken away as drawing-board shortcuts.</summary>


    private string DisplayName => Label.Document(_path);

    private void TakeMenuKeyboard(MenuStrip menu)
    {
        // Clicking a menu hands the keyboard to the menu; it is given back to the drawing
        // afterwards. The same goes for the drop-downs on the toolbars, which take the keyboard too.
        menu.MenuActivate += (_, _) => TakeKeyboardFromDrawing();
        menu.MenuDeactivate += (_, _) => GiveKeyboardBack();
        // Hooking waits for the handle so the toolbars placed on the form by then are found; items
        // added to a hooked strip later are caught by its ItemAdded handler.
        HandleCreated += (_, _) => HookStrips(this);
    }

    /// <summary>
    /// Walks the control tree recursively. Menu strips are skipped because TakeMenuKeyboard covers
    /// them through MenuActivate and MenuDeactivate, and drop-downs are skipped because their
    /// owning item is hooked instead.
    /// </summary>
    private void HookStrips(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is ToolStrip strip && c is not MenuStrip && c is not ToolStripDropDown)
            {
                foreach (ToolStripDropDownItem item in strip.Items.OfType<ToolStripDropDownItem>())
                    HookDropDown(item);
                strip.ItemAdded += (_, e) =>
                {
                    if (e.Item is ToolStripDropDownItem item) HookDropDown(item);
                };
            }
            HookStrips(c);
        }
    }

    private void HookDropDown(ToolStripDropDownItem item)
    {
        // Removing before adding keeps exactly one subscription per item even when the same item
        // is hooked twice, for example once in the walk and again through ItemAdded.
        item.DropDownOpened -= OnStripDropDownOpened;
        item.DropDownOpened += OnStripDropDownOpened;
        item.DropDownClosed -= OnStripDropDownClosed;
        item.DropDownClosed += OnStripDropDownClosed;
    }

    private void OnStripDropDownOpened(object? sender, EventArgs e) => TakeKeyboardFromDrawing();

    private void OnStripDropDownClosed(object? sender, EventArgs e) => GiveKeyboardBack();

    private void TakeKeyboardFromDrawing()
    {
        // Climbs from the focused control through its parents; if no WebView2 is found the drawing
        // doesn't hold the keyboard, so nothing is remembered and focus is left where it is.
        Control? c = FocusedControl();
        while (c is not null and not WebView2) c = c.Parent;
        if (c is null) return;
        // Remembered so GiveKeyboardBack can return focus to this view once the menu or drop-down
        // closes.
        _keyboardFrom = c;
        // Park the focus on the form, whose key events come back to us.
        ActiveControl = null;
        Focus();
    }

    private void GiveKeyboardBack()
    {
        Control? c = _keyboardFrom;
        // Cleared before use, so a second close with no open in between gives nothing back.
        _keyboardFrom = null;
        // Focus returns only if the view still exists and no other control took focus while the
        // menu was open; a control the user picked meanwhile keeps it.
        if (c is { IsDisposed: false } && (FocusedControl() is null or Form)) c.Focus();
    }

    private static ToolStripMenuItem Item(string text, Keys keys, EventHandler onClick, string? display = null)
    {
        // The "&" mnemonic markers are dropped for the recorded name, so "&Open" is noted and
        // logged as "Open".
        string name = text.Replace("&", "");
        ToolStripMenuItem item = new(text);
        NoteItem(item, name);
        // Each click records the crash trail and the count before the caller's handler runs, so a
        // handler that throws still leaves its trail entry.
        item.Click += (s, e) =>
        {
            CrashLog.Trail.Record("menu", name);
            CountMenuBarItem(item);
            onClick(s, e);
        };
        if (keys != Keys.None) item.ShortcutKeys = keys;
        if (display is not null) item.ShortcutKeyDisplayString = display;
        return item;
    }

    /// <summary>
    /// Registers the item with the command whose edition rule UpdateCommands checks, and returns
    /// the item so it can wrap the construction inline.
    /// </summary>
    private T Gate<T>(T item, Command command) where T : ToolStripItem
    {
        _editionItems.Add((item, command));
        return item;
    }

    /// <summary>
    /// Doc items are enabled only while a document is open; Sel items also need a non-empty
    /// selection.
    /// </summary>
    private T Doc<T>(T item) where T : ToolStripItem { _documentItems.Add(item); return item; }
    private T Sel<T>(T item) where T : ToolStripItem { _selectionItems.Add(item); return item; }
    /// <summary>
    /// The tooltip is set now and rechecked by UpdateCommands, which clears it once the drawing
    /// view has the function.
    /// </summary>
    private T Feature<T>(T item, string function) where T : ToolStripItem
    {
        _pageFeatureItems.Add((item, function));
        item.ToolTipText = $"Needs the drawing view's {function}(), which this version doesn't have yet.";
        return item;
    }

    private static bool Allowed(Command command) => EditionRules.Allowed(command, Edition.IsPro);

    private void UpdateCommands()
    {
        bool open = _ready && _docId is not null;
        bool pro = Edition.IsPro;
        // The document pass runs first because later passes only narrow what it sets.
        foreach (ToolStripItem item in _documentItems) item.Enabled = open;
        foreach (ToolStripItem item in _selectionItems) item.Enabled = open && _selection.Count > 0;
        foreach ((ToolStripItem item, string function) in _pageFeatureItems)
        {
            bool found = HasPageFunction(function);
            // &= can only turn an item off, so an item also registered with Doc ends up enabled
            // when the document is open and the function exists.
            item.Enabled &= found;
            item.ToolTipText = found ? "" : $"Needs the drawing view's {function}(), which this version doesn't have yet.";
        }
        // The edition pass runs after the document and feature passes so its disabling wins; an
        // allowed item keeps its Enabled state and loses only the purchase tooltip, leaving any
        // other tooltip in place.
        foreach ((ToolStripItem item, Command command) in _editionItems)
        {
            if (EditionRules.Allowed(command, pro))
            {
                if (item.ToolTipText == "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.") item.ToolTipText = "";
            }
            else
            {
                item.Enabled = false;
                item.ToolTipText = "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
            }
        }
        // Tool menu items are set outright rather than narrowed: enabled only with an open
        // document and a tool the edition allows.
        foreach ((string tool, ToolStripMenuItem item) in _toolMenuItems)
        {
            bool allowed = EditionRules.ToolAllowed(tool, pro);
            item.Enabled = open && allowed;
            item.ToolTipText = allowed ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        }
        _optionsPanel.SetEnabledControls(open && Edition.IsPro);
        // Redo follows Undo's edition rule here.
        _undoButton.Enabled = _redoButton.Enabled = open && Allowed(Command.Undo);
        foreach (ToolStripButton b in _toolButtons.Values) b.Enabled = open;
        _paletteMenuItem.Enabled = pro;
        _paletteMenuItem.ToolTipText = pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        // "About" names this build, so a reader who's in the wrong one finds out.
        _aboutMenuItem.Text = "&About " + Edition.DisplayName;
        // The feature-specific updates and the palette mirror run last, after every shared item
        // state above is settled.
        UpdateTextCommands();
        UpdateListCommands();
        UpdateSyncCommands();
        UpdateSetCommands();
        UpdateCompareCommands();
        UpdateOverlayCommands();
        UpdateFormCommands();
        UpdateDocToolsCommands();
        UpdatePageToolsCommands();
        UpdateDigitalSignatureCommands();
        UpdateSealCommands();
        UpdateCompactCommand();
        UpdateDocumentFolderCommand();
        UpdateOcrCommands();
        UpdateRevisionCommands();
        UpdateSearchCommands();
        UpdateLinkCommands();
        UpdateBookmarkCommands();
        UpdateEditOpsCommands();
        UpdateRedactionCommands();
        UpdateSplitCommands();
        UpdateTraceCommands();
        ToolPalette.Mirror(this);
    }

    /// <summary>Ctrl shortcuts the drawing page handles itself while it has the keyboard
    /// (zoom, undo and redo among them).</summary>
    private static bool PageHandles(Keys keys)
    {
        switch (keys)
        {
            case Keys.Control | Keys.D0:
            case Keys.Control | Keys.A:
            case Keys.Control | Keys.D:
            case Keys.Control | Keys.Z:
            case Keys.Control | Keys.Add:
            case Keys.Control | Keys.Subtract:
            case Keys.Control | Keys.Oemplus:
            case Keys.Control | Keys.OemMinus:
            case Keys.Control | Keys.Shift | Keys.Z:
            case Keys.Control | Keys.Shift | Keys.Oemplus:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Keys a text layer's editor needs while _pageEditing is set; Ctrl+L and Ctrl+R are here but
    /// not in PageHandles, so they stay with the editor only during editing.
    /// </summary>
    private static bool TextEditingKey(Keys keys)
    {
        switch (keys)
        {
            case Keys.Control | Keys.A:
            case Keys.Control | Keys.C:
            case Keys.Control | Keys.L:
            case Keys.Control | Keys.R:
            case Keys.Control | Keys.V:
            case Keys.Control | Keys.X:
            case Keys.Control | Keys.Y:
            case Keys.Control | Keys.Z:
            case Keys.Control | Keys.Shift | Keys.V:
            case Keys.Control | Keys.Shift | Keys.Z:
                return true;
            default:
                return false;
        }
    }

    private void OnWebViewKeyDown(object? sender, KeyEventArgs e)
    {
        // When WebViewKeyboardKey claims the key, none of the matching below runs.
        if (WebViewKeyboardKey(e)) return;
        Keys keys = e.KeyData;
        if (TabNumber(keys) > 0)
        {
            e.Handled = true;
            // BeginInvoke defers the tab switch until the key event has returned; TabNumber is
            // computed again inside from the captured keys.
            BeginInvoke(() => SelectTabNumber(TabNumber(keys)));
            return;
        }
        // The Alt+letter tool shortcuts are matched here and the tool picked once the key event is
        // done; while a text layer is being edited they stay with the editor.
        Keys key = keys & Keys.KeyCode;
        // Only Alt or Alt+Shift with a letter qualifies; Ctrl excludes AltGr and Ctrl+Alt
        // combinations. key.ToString() gives the letter's name, so Keys.B passes "B".
        if ((keys & Keys.Alt) != 0 && (keys & Keys.Control) == 0 && key is >= Keys.A and <= Keys.Z && !_pageEditing
            && Tools.ForShortcut(Tools.Combo((keys & Keys.Shift) != 0, true, key.ToString())) is { } tool)
        {
            e.Handled = true;
            BeginInvoke(() => SelectTool(tool.Name, false));
            return;
        }
        // Keys the drawing view's own script handles, and the text editor's keys while a text
        // layer is being edited.
        if (PageHandles(keys) || (_pageEditing && TextEditingKey(keys))) return;
        // AltGr typing into a text layer stays with the editor.
        if (_pageEditing && (keys & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt) && AltGrDown()) return;
        // Search keys are tried before the menu shortcuts, so a key claimed by search never
        // reaches the menu.
        if (TrySearchKey(keys)) { e.Handled = true; return; }
        // WebView2 keeps the keyboard once the drawing view has it, so the application's shortcuts
        // never see these keys from here — the same dispatch as ProcessCmdKey.
        ToolStripMenuItem? item = FindShortcut(MainMenuStrip!.Items, keys);
        // A key no menu item claims is left unhandled and goes on to the drawing view.
        if (item is null) return;
        e.Handled = true;
        // Through the menu's own code path, so Available, the edition's enabled-rules and the
        // item's own EventHandler all run, which a bare listener would skip.
        BeginInvoke(() =>
        {
            using var via = Telemetry.Via("shortcut");
            item.PerformClick();
        });
    }

    /// <summary>
    /// Depth first in menu order, so with duplicate shortcuts the first item found wins. An item
    /// must be both Enabled and Available to match; a disabled parent does not stop its children
    /// from being searched.
    /// </summary>
    private static ToolStripMenuItem? FindShortcut(ToolStripItemCollection items, Keys keys)
    {
        foreach (var top in items.OfType<ToolStripMenuItem>())
        {
            if (top.ShortcutKeys == keys && top.Enabled && top.Available) return top;
            if (top.HasDropDownItems && FindShortcut(top.DropDownItems, keys) is { } hit) return hit;
        }
        return null;
    }

    /// <summary>
    /// AltGr arrives as Ctrl+Alt with the right Alt key down. Bit 0x8000 is the key-down bit; both
    /// the queued state and the asynchronous state are checked.
    /// </summary>
    private static bool AltGrDown()
        => (GetKeyState(0xA5 /* VK_RMENU */) & 0x8000) != 0 || (GetAsyncKeyState(0xA5) & 0x8000) != 0;


    /// <summary>The control (in this process) with keyboard focus; WebView2's own window counts,
    /// though WinForms doesn't know it.</summary>
    private static Control? FocusedControl() => Control.FromChildHandle(GetFocus());

    /// <summary>
    /// Editing and caret keys that ProcessCmdKey leaves to a focused text box instead of treating
    /// them as application shortcuts.
    /// </summary>
    private static bool TextBoxKey(Keys keys)
    {
        switch (keys)
        {
            case Keys.Control | Keys.End:
            case Keys.Control | Keys.Home:
            case Keys.Control | Keys.Up:
            case Keys.Control | Keys.Down:
            case Keys.Control | Keys.A:
            case Keys.Control | Keys.C:
            case Keys.Control | Keys.V:
            case Keys.Control | Keys.X:
            case Keys.Control | Keys.Y:
            case Keys.Control | Keys.Z:
            case Keys.Control | Keys.Shift | Keys.End:
            case Keys.Control | Keys.Shift | Keys.Home:
            case Keys.Control | Keys.Shift | Keys.V:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Checked in order: tour, keyboard, search and tab keys come before the text-box exemption, so
    /// those keys work even inside a text box.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (TourKey(keyData)) return true;
        if (ProcessKeyboardKey(keyData)) return true;
        if (TrySearchKey(keyData)) return true;
        int tab = TabNumber(keyData);
        if (tab > 0) { SelectTabNumber(tab); return true; }
        // Returning false lets the text box have the key; the AltGr case keeps characters typed
        // with AltGr from being read as Ctrl+Alt shortcuts.
        if ((TextBoxKey(keyData) || ((keyData & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt) && AltGrDown()))
            && FocusedControl() is TextBoxBase) return false;
        switch (keyData)
        {
            // The when _ready guards send the key to the default branch before the drawing view is
            // ready. The zoom factors are reciprocal, 1.25 × 0.8 = 1, so one step in and one out
            // return to the same zoom.
            case Keys.Control | Keys.Add when _ready:
                Call("zoomBy", 1.25);
                return true;
            case Keys.Control | Keys.Subtract when _ready:
                Call("zoomBy", 0.8);
                return true;
            case Keys.Control | Keys.NumPad0 when _ready:
                Call("fit");
                return true;
            // _preFullScreen being set marks full screen; Escape is left to the drawing view while
            // it has focus.
            case Keys.Escape when _preFullScreen is not null && !_webView.ContainsFocus:
                ToggleFullScreen();
                return true;
            // Skipped while the drawing view or a text box has focus, so Alt+arrow keys there keep
            // their own meaning.
            case Keys.Alt | Keys.Left when _ready && !_webView.ContainsFocus && FocusedControl() is not TextBoxBase:
                StepView(-1);
                return true;
            case Keys.Alt | Keys.Right when _ready && !_webView.ContainsFocus && FocusedControl() is not TextBoxBase:
                StepView(1);
                return true;
            default:
                // The telemetry scope covers the base dispatch, so a menu item clicked through its
                // shortcut runs inside it; it is disposed as the method returns.
                using (Telemetry.Via("shortcut")) return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// True when a focused text box took the edit. An editable combo box also returns true without
    /// the edit being applied, so the command is not passed to the drawing either; any other focus
    /// returns false.
    /// </summary>
    private bool EditFocusedText(Action<TextBoxBase> edit)
    {
        Control? c = FocusedControl();
        if (c is TextBoxBase t) { edit(t); return true; }
        return c is ComboBox { DropDownStyle: ComboBoxStyle.DropDown };
    }

    private void Undo()
    {
        // The drawing view is asked to undo only when no text field has focus and the edition
        // allows it.
        if (!EditFocusedText(t => t.Undo()) && Allowed(Command.Undo)) Call("undo");
    }

    private void Redo()
    {
        // TextBoxBase.Undo already covers redo in text boxes; the drawing view has its own.
        if (!EditFocusedText(_ => { }) && Allowed(Command.Redo)) Call("redo");
    }

    private void DeleteSelection()
    {
        if (Allowed(Command.Delete)) Call("deleteSelection");
    }

    /// <summary>
    /// Created on first use and kept in a static field, so every form shares one engine.
    /// </summary>
    private static IOcrEngine OcrEngineShared => _ocrEngine ??= WindowsOcrEngine.Create();

    /// <summary>Adds the Document menu's OCR item.</summary>
    private ToolStripMenuItem AddOcrDocumentItems(ToolStripMenuItem document)
    {
        _ocrItem = Item("Recognize Text (OCR)…", Keys.None, (_, _) => RecognizeTextAsync());
        document.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), _ocrItem });
        return document;
    }

    private void AddOcrViewItem(ToolStripMenuItem view)
    {
        // The flag flips even before the view is ready; PushOcrAuto sends the overlay state once
        // it is.
        _ocrShowItem = Item("Show Recognized Text", Keys.None, (_, _) =>
        {
            _ocrOverlay = !_ocrOverlay;
            _ocrShowItem!.Checked = _ocrOverlay;
            if (_ready) ExecAsync(OcrScripts.ShowOverlay(_ocrOverlay));
        });
        // The item goes right after the show-spaces item; if that item is not in the menu, IndexOf
        // gives -1 and the item lands first.
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_showSpacesMenuItem) + 1, _ocrShowItem);
    }

    private void UpdateOcrCommands()
    {
        if (_ocrShowItem is not null)
        {
            _ocrShowItem.Enabled = _ready && _docId is not null;
            _ocrShowItem.Checked = _ocrOverlay;
            _ocrShowItem.ToolTipText = OcrText.ShowTip(Edition.IsPro);
        }
        if (_ocrItem is null) return;
        bool pro = Edition.IsPro;
        // Needs the paid edition, a ready view, an open document saved to a path, at least one
        // sheet and no run in progress.
        _ocrItem.Enabled = pro && _ready && _docId is not null && _path is not null && PageTotal > 0 && !_ocrRunning;
        _ocrItem.ToolTipText = pro
            ? "Make scanned sheets searchable and selectable"
            : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
    }

    /// <summary>The Document menu's "Recognize Text (OCR)…" item: reads the sheets on this PC with
    /// the Windows text recognition and keeps their text beside the file or writes it into the file.</summary>
    private async Task RecognizeTextAsync()
    {
        // Repeats the menu item's conditions, since the item's state may be stale by the time the
        // click runs.
        if (!RequirePro() || !_ready || _docId is null || _path is null || _ocrRunning) return;
        if (OcrEngineShared.Unavailable is { } missing)
        {
            ShowAlert("Text recognition isn't available", missing, TaskDialogIcon.Information);
            return;
        }
        // The untexted candidates are fetched first so the dialog can show how many sheets lack
        // text.
        var list = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
            OcrScripts.CandidatesArgs(OcrScope.Untexted));
        // The form may have closed during the await.
        if (IsDisposed) return;
        if (!list.Ok)
        {
            ReportFailureMessage("ocr", list.Error);
            ShowAlert("Couldn't read the sheets", list.Error, TaskDialogIcon.Warning);
            return;
        }
        OcrCandidates candidates = OcrCandidates.Parse(list.Value);
        int current = _pageIndex;
        // Falls back to a one-based sheet number, so _pageIndex 0 becomes "Sheet 1".
        string where = SheetLabelOrEmpty(current) is { Length: > 0 } label ? label : $"Sheet {current + 1}";
        OcrChoice? choice = OcrDialog.Ask(this, where, PageTotal, candidates.Pages.Count, OcrText.AskBody("on this PC"));
        if (choice is null) return;
        IReadOnlyList<OcrCandidate> pages = candidates.Pages;
        // Any other scope asks again, passing the current index only for Current; a failed query
        // gives an empty list, which RunOcrAsync reports as no sheets to read.
        if (choice.Scope != OcrScope.Untexted)
        {
            var more = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
                OcrScripts.CandidatesArgs(choice.Scope, choice.Scope == OcrScope.Current ? current : null));
            pages = more.Ok ? OcrCandidates.Parse(more.Value).Pages : Array.Empty<OcrCandidate>();
        }
        await RunOcrAsync(pages, choice.Embed, region: false, quiet: false, keep: choice.Keep);
    }

    /// <summary>Reads <paramref name="pages"/> and optionally writes their text into the file.
    /// A <paramref name="quiet"/> run shows no progress or summary; a run refuses while another
    /// is in flight.</summary>
    private async Task RunOcrAsync(IReadOnlyList<OcrCandidate> pages, bool embed, bool region, bool quiet, bool keep = true)
    {
        // An empty list returns before the running flag is set.
        if (pages.Count == 0)
        {
            if (!quiet) ShowAlert("No sheets to read", "Every sheet already has text of its own.",
                TaskDialogIcon.Information);
            return;
        }
        if (_path is null || _ocrRunning || IsDisposed) return;
        // Set before UpdateCommands so the OCR item is disabled for the whole run.
        _ocrRunning = true;
        UpdateCommands();

        // The run renders the file as saved, served under its own address; the text layer goes
        // into the open document afterwards.
        string id = _docs.Register(_path);
        // Each call into the drawing view during the run gets five minutes.
        var run = new OcrRun((body, args) => PageAsync(body, args, TimeSpan.FromMinutes(5)),
            OcrEngineShared, DocumentBase + id, PageTotal)
        {
            Log = _ => { },
            Keep = keep,
        };
        OcrReport report;
        try
        {
            // The run starts before the dialog appears; Progress is attached only for the dialog
            // and detached after it.
            var work = run.RunAsync(pages, region);
            if (!quiet)
            {
                using var dialog = new OcrProgressDialog(run.Cancel);
                run.Progress = dialog.Update;
                dialog.Run(this, work);
                run.Progress = null;
            }
            // A run that throws still passes through the finally block, which unregisters the
            // address and clears the flag.
            report = await work;
        }
        finally
        {
            _docs.Unregister(id);
            _ocrRunning = false;
            if (!IsDisposed) UpdateCommands();
        }
        if (IsDisposed) return;
        // Nothing is stored or embedded when the sheets differ from the saved file.
        if (report.NeedsSave)
        {
            if (!quiet) ShowAlert("Save the document first",
                "The sheets were changed (moved, turned, cropped or replaced) since the file was saved. "
                + "Save it, then recognize the text.", TaskDialogIcon.Information);
            return;
        }
        // Keep the text beside the file for the next open.
        await StoreOcrSidecarAsync();
        bool saved = false;
        // Embedding needs at least one read sheet and a run that wasn't cancelled; the embedded
        // document is then saved.
        if (embed && !report.Cancelled && report.Pages.Count > 0)
        {
            var embedded = await PageAsync(
                "return await window.allelin.ocr.embed(p)",
                new JsonObject { ["p"] = new JsonArray(report.Pages.Select(i => (JsonNode)i).ToArray()) },
                TimeSpan.FromMinutes(5));
            if (IsDisposed) return;
            if (!embedded.Ok)
            {
                if (!quiet) ReportFailureMessage("ocr", embedded.Error);
                ShowAlert("Couldn't write the text layer", embedded.Error, TaskDialogIcon.Warning);
                return;
            }
            saved = await SaveAsync();
        }
        // Quiet runs end here without telemetry or a summary.
        if (quiet || IsDisposed) return;
        Telemetry.Capture("ocr_completed", OcrText.CompletedProperties(report, saved));
        if (report.Failed is { Length: > 0 } log) ReportFailureMessage("ocr", log);
        var (headline, detail) = OcrText.Summary(report, saved);
        ShowAlert(headline, detail, TaskDialogIcon.Information);
    }

    /// <summary>Asks the drawing view for its text sidecar and writes it beside the file.</summary>
    private async Task StoreOcrSidecarAsync()
    {
        if (!_ready || _path is null) return;
        // Captured before the await so the sidecar goes beside the file that was open when it was
        // asked for.
        string path = _path;
        // A view without OCR returns an empty string, and empty text writes no sidecar.
        var read = await PageAsync("return window.allelin.ocr ? window.allelin.ocr.sidecar(n) : ''",
            new JsonObject { ["n"] = Path.GetFileName(path) });
        if (!read.Ok) return;
        string? text = Ocr.Text(read.Value);
        if (text is { Length: > 0 }) OcrSidecar.Write(path, text);
    }

    /// <summary>What the copy a document is opened from brings with it: the text sheets had on an
    /// earlier visit, so they don't scan again.</summary>
    private string OcrPreloadScript()
    {
        string? path = _path;
        // With no path the preload gets null.
        return OcrScripts.Preload(path is null ? null : OcrSidecar.Read(path));
    }

    private void PushOcrAuto()
    {
        // Subscribes once per form. These are static events, so the handlers are removed on
        // Disposed to keep the closed form from staying reachable through them.
        if (!_ocrAutoHooked)
        {
            _ocrAutoHooked = true;
            // Follows the setting and the edition.
            AppSettings.OcrAutomaticChanged += OnOcrAutomaticChanged;
            Edition.Changed += OnOcrAutomaticChanged;
            Disposed += (_, _) =>
            {
                AppSettings.OcrAutomaticChanged -= OnOcrAutomaticChanged;
                Edition.Changed -= OnOcrAutomaticChanged;
            };
        }
        // Automatic recognition is on only in the paid edition with the setting enabled.
        if (_ready) ExecAsync(OcrScripts.SetAuto(Edition.IsPro && AppSettings.OcrAutomatic));
        if (_ready && _ocrOverlay) ExecAsync(OcrScripts.ShowOverlay(true));
    }

    private void OnOcrAutomaticChanged()
    {
        // BeginInvoke moves the push onto the form's thread; a disposed form or one without a
        // handle is skipped.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(PushOcrAuto);
    }

    /// <summary>
    /// As an async void handler it must catch its own errors: cancellation is ignored and any other
    /// failure is logged.
    /// </summary>
    private async void OnOcrWanted(OcrWanted wanted)
    {
        try
        {
            // Automatic runs need the paid edition, the setting, no run in progress, a requested
            // sheet and a saved path.
            if (!Edition.IsPro || !AppSettings.OcrAutomatic || _ocrRunning || wanted.Pages.Count == 0 || _path is null) return;
            if (OcrEngineShared.Unavailable is not null) return;
            var list = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
                OcrScripts.CandidatesArgs(OcrScope.All));
            if (!list.Ok || IsDisposed) return;
            // Pick narrows all the candidates to the sheets this request asked for.
            var targets = wanted.Pick(OcrCandidates.Parse(list.Value));
            if (targets.Count == 0) return;
            // Runs quietly in region mode and never embeds, so the file is not changed or saved.
            await RunOcrAsync(targets, embed: false, region: true, quiet: true);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { CrashLog.RecordError("automatic OCR", e); }
    }
}
