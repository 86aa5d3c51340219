/*
 * Builds the Trace Paper submenu under View and keeps its items' enabled, checked and title states
 * in step with the latest TraceState the page reports. Menu items, the floating panel and sheet
 * commands all act by running scripts against the page's window.allelin.trace bridge through
 * ExecAsync or PageAsync. State comes back through OnTraceMessage, which stores it, pushes it to
 * the panel and refreshes the menu. DetectTraceFeaturesAsync clears that state and records
 * "trace.add" as a page function when the bridge exposes an add function, and several commands
 * check for it before acting. Copies to other windows or files gather page lists from each open
 * MainForm and, for a file still loading, wait until its bridge is ready.
 */
using System.Media;
using System.Text.Json.Nodes;

namespace Allelin;

sealed partial class MainForm : Form
{
  /// <summary>
  /// Inserts the submenu right after _layersMenuItem; if that item is not in view, IndexOf gives
  /// -1, so the submenu lands at position 0.
  /// </summary>
  void AddTraceViewItem(ToolStripMenuItem view)
  {
    _traceViewItem = Doc(Feature(Item(MenuAccessKeys.Insert("Trace Paper Panel", 'P'), Keys.None,
      (_, _) => ToggleTracePanel(), null), "trace.add"));
    _traceViewItem.ToolTipText = "Tracing-paper sheets over the drawing: draw on a sheet, move or turn it, tint, fade, clip and hide it";

    // Wrapped with Gate for Command.Lock, the same permission AddTracePaper checks again before it
    // runs.
    _traceAddItem = Gate(Doc(Feature(Item(MenuAccessKeys.Insert("Add Trace Paper", 'A'), Keys.None,
                                 (_, _) => AddTracePaper(), null), "trace.add")), Command.Lock);
    _traceClipItem = Item(MenuAccessKeys.Insert("Clip to Region…", 'C'), Keys.None, (_, _) => ClipTraceToRegion(), null);
    _traceShowAllItem = Item(MenuAccessKeys.Insert("Show All Trace", 'H'), Keys.None,
      (_, _) => ToggleAllTrace(), null);
    // Which sheets leave this drawing, in its exports and print, is the Traces menu's on/off choice —
    // with Show All Trace and Add Trace Paper, the three overlay decisions are one submenu.
    _traceExportsItem = Item(MenuAccessKeys.Insert("Include Trace in Exports", 'I'), Keys.None, (_, _) => ToggleTraceInExports(), null);
    _traceExportsItem.ToolTipText = "Whether the flattened copy, the summary, print and DXF include the trace paper that is shown";
    _traceMenu = new ToolStripMenuItem(MenuAccessKeys.Insert("Trace Paper", 'R'));
    _traceMenu.DropDownItems.AddRange([_traceViewItem, _traceAddItem, new ToolStripSeparator(), _traceClipItem,
      _traceShowAllItem, _traceExportsItem]);
    _traceMenu.DropDownItems.Add(new ToolStripSeparator());
    // A null entry in TraceSheets.Commands becomes a separator. Each real command is recorded in
    // _traceSheetItems so UpdateTraceCommands can later refresh its enabled, checked, tooltip and
    // title state.
    foreach (var c in TraceSheets.Commands)
    {
      if (c is null)
      {
        _traceMenu.DropDownItems.Add(new ToolStripSeparator());
        continue;
      }
      var item = Doc(Feature(Item(c.Title, Keys.None, (_, _) => RunTraceSheetCommandAsync(c), null), "trace.add"));
      item.ToolTipText = c.Tip;
      _traceSheetItems[c] = item;
      _traceMenu.DropDownItems.Add(item);
    }
    _traceMenu.DropDown.ShowItemToolTips = true;
    // Refreshed on every opening because some states, such as whether the clipboard holds a sheet,
    // change without any trace message arriving.
    _traceMenu.DropDownOpening += (_, _) => UpdateTraceCommands();
    view.DropDownItems.Insert(view.DropDownItems.IndexOf(_layersMenuItem) + 1, _traceMenu);
    UpdateTraceCommands();
  }

  /// <summary>
  /// Returns early until AddTraceViewItem has built the menu. Feature items need a ready page, an
  /// open document and the detected bridge; editing items also need Command.Lock, and without it
  /// their tooltip becomes the purchase note.
  /// </summary>
  void UpdateTraceCommands()
  {
    if (_traceMenu is null) return;
    var hasFeature = _ready && _docId is not null && HasPageFunction("trace.add");
    var canModify = Allowed(Command.Lock);
    _traceClipItem.Enabled = hasFeature && canModify && _trace.ActiveSheet is not null;
    _traceClipItem.ToolTipText = canModify
      ? "Draw a rectangle on the sheet: the active trace paper shows only inside it"
      : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
    var title = TracePaper.ShowAllTitle(_trace);
    // Titles are compared after cleaning, so the text is rewritten only when the wording changes.
    // The access key recorded in _accessKeys is kept, or 'H' is used as the fallback.
    if (ShortcutCatalog.CleanTitle(_traceShowAllItem.Text ?? "") != title)
    {
      _traceShowAllItem.Text = MenuAccessKeys.Insert(title, _accessKeys.TryGetValue(_traceShowAllItem, out var sa) ? sa : 'H');
    }
    _traceShowAllItem.Enabled = hasFeature && _trace.DocumentSheets > 0;
    _traceExportsItem.Enabled = hasFeature;
    _traceExportsItem.Checked = TracePaper.IncludedInExports(_trace);
    _traceViewItem.Checked = _tracePanel is { Visible: true };
    // The clipboard is read once per refresh and passed to every command's Enabled check.
    var trace = TraceSheets.IsSheetClipboard(MarkupsOnClipboard());
    foreach (var (c, item) in _traceSheetItems)
    {
      // Commands that don't need Pro stay usable without Command.Lock; the rest need it.
      var free = !TraceSheets.NeedsPro(c) || canModify;
      item.Enabled = hasFeature && free && TraceSheets.Enabled(c, _trace, trace);
      item.ToolTipText = free ? c.Tip : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
      item.Checked = TraceSheets.Checked(c, _trace);
      var itemTitle = TraceSheets.Title(c, _trace);
      // An item with no recorded access key gets the plain title.
      if (ShortcutCatalog.CleanTitle(item.Text ?? "") != itemTitle)
        item.Text = _accessKeys.TryGetValue(item, out var cv) ? MenuAccessKeys.Insert(itemTitle, cv) : itemTitle;
    }
  }

  void ClipTraceToRegion()
  {
    // Needs an active sheet; the page then waits for the user to draw the clip rectangle.
    if (_docId is null || !Allowed(Command.Lock) || _trace.ActiveSheet is not { } sheet) return;
    _ = ExecAsync(TracePaper.ClipDraw(sheet.Id, false));
  }

  void ToggleAllTrace()
  {
    if (_docId is null) return;
    // If any sheet is shown, all are hidden; if none are shown, all are shown.
    _ = ExecAsync(TracePaper.SetAllVisible(!_trace.AnyShown));
  }

  void ToggleTraceInExports()
  {
    if (_docId is null) return;
    _ = ExecAsync(TracePaper.SetExportMode(TracePaper.ToggledExportMode(_trace)));
  }

  /// <summary>
  /// Created lazily and created again if the earlier panel was disposed. Its scripts go through
  /// ExecAsync, closing it returns focus to the web view, and its Allowed rule matches the menu's
  /// Pro rule.
  /// </summary>
  TracePaperPanelForm TracePanel()
  {
    if (_tracePanel is not null && !_tracePanel.IsDisposed) return _tracePanel;
    _tracePanel = new TracePaperPanelForm(script => _ = ExecAsync(script), () => { if (!IsDisposed) _webView.Focus(); })
    {
      Command = c => RunTraceSheetCommandAsync(c),
      ClipboardHasSheet = () => TraceSheets.IsSheetClipboard(MarkupsOnClipboard()),
      Allowed = c => !TraceSheets.NeedsPro(c) || Allowed(Command.Lock),
    };
    _tracePanel.ShownChanged += () => _traceViewItem.Checked = _tracePanel is { Visible: true };
    _tracePanel.Apply(_trace);
    // The panel hides with its document window and returns when that window is shown again.
    if (!_tracePanelFollowsTab)
    {
      // The flag keeps this handler attached only once per form, even when the panel is recreated.
      // The handler reads the _tracePanel field, so it always acts on the current panel.
      _tracePanelFollowsTab = true;
      VisibleChanged += (_, _) =>
      {
        if (_tracePanel is not { } panel || panel.IsDisposed) return;
        if (!Visible && panel.Visible)
        {
          // The flag marks a panel hidden by the window, as distinct from one the user closed, so
          // only the former comes back.
          _tracePanelHiddenWithTab = true;
          panel.Hide();
        }
        else if (Visible && _tracePanelHiddenWithTab)
        {
          _tracePanelHiddenWithTab = false;
          panel.ShowOver(this);
        }
      };
    }
    return _tracePanel;
  }

  void ToggleTracePanel()
  {
    if (_docId is null) return;
    if (_tracePanel is { Visible: true })
    {
      _tracePanel.Hide();
      return;
    }
    TracePanel().ShowOver(this);
  }

  /// <summary>
  /// ExecAsync is not awaited, so the panel is shown before the add finishes; the new sheet reaches
  /// the panel later through OnTraceMessage.
  /// </summary>
  void AddTracePaper()
  {
    if (_docId is null || !Allowed(Command.Lock)) return;
    _ = ExecAsync(TracePaper.Add());
    TracePanel().ShowOver(this);
  }

  void OnTraceMessage(TraceState state)
  {
    _trace = state;
    _tracePanel?.Apply(state);
    UpdateTraceCommands();
  }

  void OnTraceClip(TraceClipResult result)
  {
    // Only a failure that carries a reason raises the alert; a success, or a failure with an empty
    // reason, stays silent.
    if (result.Ok || result.Reason.Length == 0 || IsDisposed) return;
    SystemSounds.Beep.Play();
    Alert.Show(this, result.Reason, "Couldn't clip the trace paper",
      MessageBoxButtons.OK, MessageBoxIcon.Information);
  }

  void ResetTrace()
  {
    _trace = TraceState.Empty;
    _tracePanel?.Apply(_trace);
    UpdateTraceCommands();
  }

  async Task DetectTraceFeaturesAsync()
  {
    ResetTrace();
    // The script's boolean comes back as a JSON string and is decoded, then parsed. This only adds
    // "trace.add" and never removes it.
    if (TracePaper.ParseDetect(Js.DecodeString(await ExecAsync("JSON.stringify(!!(window.allelin && window.allelin.trace && typeof window.allelin.trace.add === 'function'))")))) _pageFunctions.Add("trace.add");
  }

  async Task RunTraceSheetCommandAsync(TraceSheetCommand c)
  {
    // Paste needs no sheet id, so it is handled before the target sheet is chosen.
    if (_docId is null || !HasPageFunction("trace.add")) return;
    if (TraceSheets.NeedsPro(c) && !Allowed(Command.Lock)) return;
    if (c == TraceSheets.Paste)
    {
      await PasteAsync(PasteAt.InPlace);
      return;
    }
    // Uses the active sheet. Only MergeVisible falls back, to the first visible sheet: with no
    // active sheet and sheets [hidden A, visible B], it merges into B, while every other command
    // beeps and asks for a choice.
    var id = _trace.Active ?? (c == TraceSheets.MergeVisible
      ? _trace.Sheets.FirstOrDefault(s => s.Visible)?.Id
      : null);
    if (id is null)
    {
      SystemSounds.Beep.Play();
      ShowToolDefaultsNote("Choose a trace sheet in the Trace Paper panel first.");
      return;
    }
    // A command that matches none of these branches just refreshes the menu.
    if (c == TraceSheets.MergeDown) await MergeTraceAsync(id, "down");
    else if (c == TraceSheets.MergeVisible) await MergeTraceAsync(id, "visible");
    else if (c == TraceSheets.MergeDrawing) await MergeTraceAsync(id, "drawing");
    else if (c == TraceSheets.Duplicate) ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("duplicate", id)));
    else if (c == TraceSheets.Lock) ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("setLocked", id)));
    else if (c == TraceSheets.Solo) ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("setSolo", id)));
    else if (c == TraceSheets.Copy) PutMarkupsOnClipboard(await TraceSheetTextAsync(id));
    else if (c == TraceSheets.CopyTo) await CopyTraceSheetToAsync(id, false);
    else if (c == TraceSheets.MoveTo) await CopyTraceSheetToAsync(id, true);
    else if (c == TraceSheets.Front) await ExecAsync(TracePaper.Reorder(id, "top"));
    else if (c == TraceSheets.Back) await ExecAsync(TracePaper.Reorder(id, "bottom"));
    else if (c == TraceSheets.Export) await ExportTraceSheetAsync(id);
    // Refreshes the menu so states such as Paste's reflect the clipboard right after Copy.
    UpdateTraceCommands();
  }

  /// <summary>
  /// The same condition as hasFeature; other windows use it to decide whether they can receive a
  /// copied sheet.
  /// </summary>
  internal bool TraceReady => _ready && _docId is not null && HasPageFunction("trace.add");
  internal Task<PageCallResult> TracePageCallAsync(string body, JsonObject args) => PageAsync(body, args);
  internal void TraceNote(string text)
  {
    if (IsDisposed) return;
    ShowToolDefaultsNote(text);
  }

  /// <summary>
  /// Runs at once if this window already shows that path with a ready bridge. Otherwise it is
  /// stored in _afterOpen, replacing any earlier pending action.
  /// </summary>
  internal void WhenTraceOpen(string path, Action run)
  {
    if (TraceReady && _path is not null && AppSettings.SamePath(path, _path))
    {
      run();
      return;
    }
    _afterOpen = (path, run);
  }

  void ShowTraceResult(TraceSheetResult r)
  {
    if (IsDisposed) return;
    if (!r.Ok) SystemSounds.Beep.Play();
    if (r.Note is { } note) ShowToolDefaultsNote(note);
  }

  async Task<string> TraceSheetTextAsync(string id)
  {
    var r = await PageAsync("return window.allelin.trace.copySheet(id);", TraceSheets.IdArgs(id));
    // A failed call or a non-string value yields an empty string, and that is what reaches the
    // clipboard.
    return r.Ok && r.Value.ValueKind == System.Text.Json.JsonValueKind.String ? r.Value.GetString() ?? "" : "";
  }

  /// <summary>
  /// Two steps: mergePlan checks the merge and names its target, then merge performs it.
  /// Confirmation is asked only when the tints differ and the target has a name; Cancel or closing
  /// the dialog aborts.
  /// </summary>
  async Task MergeTraceAsync(string id, string kind)
  {
    var plan = await TraceResultAsync("return JSON.parse(window.allelin.trace.mergePlan(id, kind));", TraceSheets.MergeArgs(id, kind));
    // The window may have closed while the plan was awaited.
    if (IsDisposed) return;
    if (!plan.Ok)
    {
      ShowTraceResult(plan);
      return;
    }
    if (plan.TintsDiffer && plan.TargetName.Length > 0)
    {
      var merge = new TaskDialogButton("Merge", true, true);
      var page = new TaskDialogPage
      {
        Caption = Edition.DisplayName, Heading = TraceSheets.MergeHeading(plan.TargetName),
        Text = TraceSheets.MergeBodyText(plan.TargetName),
        Icon = TaskDialogIcon.None, Buttons = { merge, TaskDialogButton.Cancel }, DefaultButton = merge, AllowCancel = true,
      };
      if (!ReferenceEquals(Alert.ShowDialog(this, page), merge)) return;
    }
    ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace.merge(id, kind));", TraceSheets.MergeArgs(id, kind)));
  }

  async Task CopyTraceSheetToAsync(string id, bool move)
  {
    // This window goes first, so index 0 is this document, which is what choice.Document == 0
    // relies on.
    var forms = new List<MainForm> { this };
    forms.AddRange(Application.OpenForms.OfType<MainForm>()
      .Where(f => !ReferenceEquals(f, this) && !f.IsDisposed && f.TraceReady));
    var pages = new List<IReadOnlyList<TracePageInfo>>();
    // Loops over a copy because forms is changed inside the loop. Other windows that report no
    // pages are dropped, while this one is kept even with none, so forms, titles and pages stay
    // aligned index for index.
    foreach (var form in forms.ToList()) {
      var result = await form.TracePageCallAsync(
        "return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];", new JsonObject());
      var infos = result.Ok ? TracePageInfo.ParseList(result.Value) : Array.Empty<TracePageInfo>();
      if (!ReferenceEquals(form, this) && infos.Count == 0) forms.Remove(form);
      else pages.Add(infos);
    }
    if (IsDisposed) return;
    var titles = forms.Select(f => f.DocumentPath is { } p ? Path.GetFileName(p) : f.Text).ToList();
    var choice = TraceCopyDialog.Ask(this, titles, pages, _pageIndex, move);
    if (choice is null) return;
    if (choice.AnotherFile) { CopyTraceSheetToFile(id, move, choice); return; }
    var options = TraceSheets.Options(choice.Pages, choice.Fit, choice.RealSize);
    // An out-of-range Document index is clamped to the last form.
    if (choice.Document == 0)
    {
      options["move"] = move;
      ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace.copyTo(id, o));", TraceSheets.CopyToArgs(id, options)));
    }
    else await CopyTraceSheetAcrossAsync(id, forms[Math.Min(choice.Document, forms.Count - 1)], move, options);
  }

  void CopyTraceSheetToFile(string id, bool move, TraceCopyChoice choice)
  {
    // Choosing the current file beeps and stops. Otherwise the file's existing window is reused or
    // a linked one is opened, and nothing happens if neither yields a window.
    using var dialog = new OpenFileDialog { Filter = "PDF documents (*.pdf)|*.pdf", Title = move ? "Move Sheet To" : "Copy Sheet To" };
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    var path = dialog.FileName;
    if (_path is not null && AppSettings.SamePath(path, _path))
    {
      SystemSounds.Beep.Play();
      return;
    }
    var target = _context.WindowFor(path) ?? _context.OpenLinked(path, this);
    if (target is null) return;
    // The first chosen page, or the current page when none was chosen.
    var here = choice.Pages.Count > 0 ? choice.Pages[0] : _pageIndex;
    // The file's window may still be loading: the copy runs once its trace bridge is ready.
    target.WhenTraceOpen(path, async () =>
    {
      var page = await target.TracePageCallAsync("return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];", new JsonObject());
      // If the page call fails, the target is treated as having one page; SamePage then fits the
      // chosen page to that count.
      var pageCount = page.Ok ? TracePageInfo.ParseList(page.Value).Count : 1;
      await CopyTraceSheetAcrossAsync(id, target, move, TraceSheets.Options([TraceSheets.SamePage(here, pageCount)], choice.Fit, choice.RealSize));
    });
  }

  async Task ExportTraceSheetAsync(string id)
  {
    if (_path is null || _docId is null) return;
    var name = _trace.Sheets.FirstOrDefault(s => s.Id == id)?.Name ?? "Trace";
    // Either button leads on; Cancel or closing the dialog ends the export.
    var blank = new TaskDialogButton("On a Blank Page", true, true);
    var over = new TaskDialogButton("Over the Drawing", true, true);
    var choice = new TaskDialogPage
    {
      Caption = Edition.DisplayName, Heading = TraceSheets.ExportHeading(name),
      Text = "Just this sheet's sketch, as vector drawing.",
      Icon = TaskDialogIcon.None, Buttons = { blank, over, TaskDialogButton.Cancel }, DefaultButton = blank, AllowCancel = true,
    };
    var answer = Alert.ShowDialog(this, choice);
    if (!ReferenceEquals(answer, blank) && !ReferenceEquals(answer, over)) return;
    using var dialog = new SaveFileDialog
    {
      Title = TraceSheets.ExportHeading(name), Filter = "PDF documents (*.pdf)|*.pdf",
      FileName = TraceSheets.ExportName(_path, name), InitialDirectory = Path.GetDirectoryName(_path), OverwritePrompt = true,
    };
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    // Refuses a target that is this file or is open in any window.
    if (AppSettings.SamePath(dialog.FileName, _path) || _context.WindowFor(dialog.FileName) is not null)
    {
      Alert.Show(this, $"\"{Path.GetFileName(dialog.FileName)}\" is open. Choose another name for the export.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    // The export target and the cleared _exportedPath and _copyError are set before the page
    // export starts. The over flag is true only for "Over the Drawing".
    _docs.SetExportTarget(_docId, dialog.FileName, false);
    _exportedPath = null;
    _copyError = null;
    await PageAsync("return await window.allelin.trace.exportSheet(id, { over });", TraceSheets.ExportArgs(id, ReferenceEquals(answer, over)));
  }
}
