/*
 * Builds and runs the right-click, tab and menu commands that sit over the embedded web drawing
 * view, and turns chosen items into script calls to the page or into native actions. Page context
 * requests arrive in OnContext, which builds a menu and hands it to ShowOverDrawing; a polling
 * timer then closes that menu on Escape or on a click outside it. Edit operations are registered
 * once through EditItem into _editItems, refreshed by UpdateEditOpsCommands whenever their menus
 * open, and checked again in RunEditCommand before they run. Drafting aids, copied text and
 * spelling options go back and forth between page messages, checkmarks and scripts.
 */
using System.Collections.Immutable;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void OnContext(ContextRequest request)
    {
        // The text is stored on the calling thread before the menu is built, and the rest is
        // marshalled to the UI thread, where the form may already be gone.
        _selectedText = request.Text;
        BeginInvoke(() =>
        {
            if (IsDisposed) return;
            // Selected text with no markup ids gets the text menu instead of the markup menu.
            if (request.Ids.Count == 0 && request.Text.Length > 0)
            {
                UpdateTextCommands();
                ShowTextContextMenu(request);
                return;
            }
            if (ShowLinkContextMenu(request)) return;
            var menu = new ContextMenuStrip();
            var markupsSelected = request.Ids.Count > 0;
            // Counts as locked only when every found markup is locked; if none of the ids resolve
            // in the model, All over the empty sequence yields true.
            var onLocked = markupsSelected && request.Ids.Select(id => _model.Find(id)).OfType<JsonObject>().All(Markup.Locked);
            // A null entry from the edition rules stands for a separator; Lock and Unlock are
            // filtered so only the one matching the lock state shows.
            foreach (var command in EditionRules.ContextMenu(Edition.IsPro, markupsSelected))
            {
                if (command is not { } menuCommand)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                if (menuCommand == Command.Lock && onLocked) continue;
                if (menuCommand == Command.Unlock && !onLocked) continue;
                var item = ContextItem(menuCommand, request, markupsSelected);
                if (item is not null) menu.Items.Add(item);
                // Delete and Add to Tool Chest act as anchors: the extra items below are placed
                // directly after them in the order written here.
                if (menuCommand == Command.Delete && markupsSelected && Edition.IsPro)
                {
                    var resize = EditOps.Find("autosize-text");
                    if (resize is not null && EditOps.HasTextBox(request.Ids.Select(id => _model.Find(id)).OfType<JsonObject>()))
                    {
                        menu.Items.Add(new ToolStripMenuItem("Auto&size Text Box", null, (_, _) => RunEditCommand(resize))
                        {
                            Enabled = HasPageFunction("autosizeText"),
                        });
                    }
                }
                if (menuCommand == Command.Delete && markupsSelected && Edition.IsPro
                    && EditOps.HasDraft(request.Ids.Select(id => _model.Find(id)).OfType<JsonObject>()))
                {
                    foreach (var decide in new[] { "accept-draft", "discard-draft" })
                    {
                        var draftCommand = EditOps.Find(decide);
                        if (draftCommand is null) continue;
                        menu.Items.Add(new ToolStripMenuItem(draftCommand.Title, null, (_, _) => RunEditCommand(draftCommand))
                        {
                            Enabled = HasPageFunction(draftCommand.Function),
                        });
                    }
                }
                if (menuCommand == Command.Delete) AddCalloutItems(menu, request);
                if (menuCommand == Command.Delete) AddCountItems(menu, request);
                if (menuCommand == Command.Delete) AddLabelItems(menu, request);
                if (menuCommand == Command.Delete) AddPhotoContextItem(menu, request);
                if (menuCommand == Command.AddToToolChest) AddSaveStencilContextItem(menu, request);
                if (menuCommand == Command.AddToToolChest) AddToolDefaultItems(menu, request);
            }
            // Offered only on empty canvas in Pro, and only when the page exposes the probe
            // function.
            if (!markupsSelected && Edition.IsPro && HasPageFunction("placed.probe"))
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem("&Place PDF Here…", null, (_, _) => PlacePdfAsync(request))
                {
                    ToolTipText = "Lay a page of another PDF over this sheet as a drawing you can move, scale, turn, fade and tint",
                });
            }
            ShowOverDrawing(menu, request);
        });
    }

    private void ShowOverDrawing(ContextMenuStrip menu, ContextRequest request)
    {
        // Only one drawing menu is open at a time, so any earlier one is closed first.
        _drawingMenu?.Close(ToolStripDropDownCloseReason.AppClicked);
        WatchMenu(menu, "context");
        menu.Opened += (_, _) => TakeKeyboardFromDrawing();
        menu.Closed += (_, _) =>
        {
            // A newer menu may already have replaced this one, so the shared field and watch are
            // cleared only if they still belong to it.
            if (ReferenceEquals(_drawingMenu, menu))
            {
                _drawingMenu = null;
                StopDrawingMenuWatch();
            }
            GiveKeyboardBack();
            // Disposal is deferred so the menu is not disposed inside its own Closed handler.
            BeginInvoke(menu.Dispose);
        };
        _drawingMenu = menu;
        // Request coordinates are scaled from 96-DPI units to device pixels; at 144 DPI the scale
        // is 1.5, so X = 100 shows at 150.
        var scale = DeviceDpi / 96d;
        menu.Show(_webView, new Point((int)Math.Round(request.X * scale), (int)Math.Round(request.Y * scale)));
        StartDrawingMenuWatch(menu);
    }

    /// <summary>
    /// Polls global key state every 40 ms instead of relying on the menu's own input handling to
    /// decide when to close it.
    /// </summary>
    private void StartDrawingMenuWatch(ContextMenuStrip menu)
    {
        StopDrawingMenuWatch();
        bool armed = false;
        var timer = new System.Windows.Forms.Timer { Interval = 40 };
        timer.Tick += (_, _) =>
        {
            // Stops itself once the menu is gone, hidden, or no longer the current drawing menu.
            if (menu.IsDisposed || !menu.Visible || !ReferenceEquals(_drawingMenu, menu))
            {
                StopDrawingMenuWatch();
                return;
            }
            bool anyDown = AsyncDown(0x01) || AsyncDown(0x02) || AsyncDown(0x04);
            bool escDown = AsyncDown(0x1B);
            // Arms only after every watched button and Escape are up, so the press that opened the
            // menu cannot close it straight away.
            if (!armed)
            {
                armed = !anyDown && !escDown;
                return;
            }
            if (escDown && ActiveForm == this)
            {
                menu.Close(ToolStripDropDownCloseReason.Keyboard);
                return;
            }
            // A press closes the menu only when the cursor is outside the menu and outside every
            // open submenu.
            if (anyDown && !OverOpenMenu(menu.Items, Cursor.Position) && !menu.Bounds.Contains(Cursor.Position))
            {
                menu.Close(ToolStripDropDownCloseReason.AppClicked);
            }
        };
        _drawingMenuWatch = timer;
        timer.Start();
    }

    private void StopDrawingMenuWatch()
    {
        _drawingMenuWatch?.Stop();
        _drawingMenuWatch?.Dispose();
        _drawingMenuWatch = null;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
    /// </summary>
    private static bool AsyncDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>
    /// Walks visible submenus recursively so a click inside a nested open submenu still counts as
    /// inside the menu.
    /// </summary>
    private static bool OverOpenMenu(ToolStripItemCollection items, Point screen)
    {
        foreach (var item in items.OfType<ToolStripDropDownItem>())
        {
            if (!item.HasDropDownItems || !item.DropDown.Visible) continue;
            if (item.DropDown.Bounds.Contains(screen)) return true;
            if (OverOpenMenu(item.DropDownItems, screen)) return true;
        }
        return false;
    }


    /// <summary>
    /// Commands not handled here fall through to the link items.
    /// </summary>
    private ToolStripItem ContextItem(Command command, ContextRequest request, bool any) => command switch
    {
        Command.Cut => Do("Cu&t", () => CutAsync(), any),
        Command.Copy => Do("&Copy", () => CopyAsync(), any),
        Command.Paste => Do("&Paste", () => PasteAsync(PasteAt.Context), true),
        Command.Duplicate => Do("&Duplicate", () => DuplicateAsync(), any),
        Command.Delete => Do("De&lete", DeleteSelection, any),
        Command.SetStatus => new ToolStripMenuItem("Set S&tatus", null,
            StatusNames.Select(status => (ToolStripItem)new ToolStripMenuItem(status, null, (_, _) => SetStatusAsync(request.Ids, status))).ToArray()),
        Command.Reply => Do("&Reply…", () => ReplyAsync(), true),
        Command.AddToToolChest => Do("Add to Tool C&hest…", () => AddSelectionToToolChestAsync(),
            request.Ids.Count == 1 && HasPageFunction("presetFrom")),
        Command.Bookmarks => Do("&Bookmark This Markup", () => BookmarkMarkupAsync(),
            request.Ids.Count > 0 && HasPageFunction("setOutline") && HasPageFunction("bookmarkForMarkup")),
        Command.Lock => Do("Loc&k", () => SetLockedAsync(true), true),
        Command.Unlock => Do("&Unlock", () => SetLockedAsync(false), true),
        Command.ShowProperties => Do("Pr&operties", () =>
        {
            // Opens the panel only when hidden, since toggling a shown panel would close it, then
            // puts focus in the subject box.
            if (!_propertiesShown) ToggleProperties();
            _subjectBox.Focus();
        }, true),
        Command.ZoomIn => Do("Zoom &In", () => Call("zoomBy", 1.25), true),
        Command.ZoomOut => Do("Zoom &Out", () => Call("zoomBy", 0.8), true),
        Command.FitPage => Do("&Fit Page", () => Call("fit"), true),
        Command.FitWidth => Do("Fit &Width", () => Call("fitWidth"), true),
        _ => LinkContextItem(command, request),
    };

    // The target the document folder command opens, or null when there is none.
    internal string DocumentFolderTarget => DocumentFolder.Target(
        _path, _picturePath, _cloudOrigin is not null, cloudBackups: null);

    /// <summary>
    /// Tooltip for the folder command, always worded as for a saved document.
    /// </summary>
    private string DocumentFolderTip => DocumentFolder.Tip(
        _path, _picturePath, _cloudOrigin is not null, saved: true, cloudBackups: null);

    private ToolStripMenuItem BuildDocumentFolderItem(ToolStripMenuItem file)
    {
        // The item's state is refreshed each time the File menu opens, because the document path
        // can change between openings, and once now so it is right before the first opening.
        _documentFolderItem = Item("Open Document Folder", Keys.None, (_, _) => OpenDocumentFolder());
        file.DropDownOpening += (_, _) => UpdateDocumentFolderCommand();
        UpdateDocumentFolderCommand();
        return _documentFolderItem;
    }

    private void UpdateDocumentFolderCommand()
    {
        if (_documentFolderItem is null) return;
        _documentFolderItem.Enabled = DocumentFolderTarget is not null;
        _documentFolderItem.ToolTipText = DocumentFolderTip;
    }

    internal void OpenDocumentFolder()
    {
        var folder = DocumentFolderTarget;
        if (folder is not null)
        {
            RevealInExplorer(folder);
            return;
        }
        // With no folder to reveal the command only beeps.
        System.Media.SystemSounds.Beep.Play();
    }

    // The right-click menu of a tab.
    internal void ShowTabMenu(MainForm tab, Point screen)
    {
        // Builds a menu for the given tab, which can be a different form from the one showing it,
        // so each item acts on that tab.
        if (IsDisposed || tab.IsDisposed) return;
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        const string titleUnderline = "&Folder";
        // Replace inserts the mnemonic, turning "Open Document Folder" into "Open Document
        // &Folder"; the other items below do the same.
        menu.Items.Add(new ToolStripMenuItem("Open Document Folder".Replace("Folder", titleUnderline, StringComparison.Ordinal), null, (_, _) => tab.OpenDocumentFolder())
        {
            Enabled = tab.DocumentFolderTarget is not null,
            ToolTipText = tab.DocumentFolderTip,
        });
        menu.Items.AddRange(TabMenuItems(tab).ToArray());
        menu.Items.Add(new ToolStripSeparator());
        const string moveNewWindowUnderline = "&Move";
        // Moving to a new window is enabled only when the group holds more than one tab.
        menu.Items.Add(new ToolStripMenuItem("Move Tab to New Window".Replace("Move", moveNewWindowUnderline, StringComparison.Ordinal), null, (_, _) => _group.Detach(tab)) { Enabled = _group.Count > 1 });
        const string closeTabUnderline = "&Close";
        menu.Items.Add(new ToolStripMenuItem("Close Tab".Replace("Close", closeTabUnderline, StringComparison.Ordinal), null, (_, _) => tab.CloseTab()));
        WatchMenu(menu, "context");
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(screen);
    }

    private void AddDraftingAidsItems(ToolStripMenuItem view)
    {
        // Both scripts test that the page's drafting object exists, so toggling is a no-op on a
        // page without it; the triangle goes right after the ruler-constrain item and the
        // protractor right after the triangle.
        _triangleMenuItem = Doc(Item("Triangle", Keys.Control | Keys.Shift | Keys.Alt | Keys.T, (_, _) => ToggleDraftingAid("window.allelin.drafting && window.allelin.drafting.toggle('triangle')")));
        _triangleMenuItem.ToolTipText = "A see-through set square over the drawing: 45° or 30°/60°, draw along its edges, and slide it along the Scale Ruler for parallel and square lines";
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_rulerConstrainItem) + 1, _triangleMenuItem);
        _protractorMenuItem = Doc(Item("Protractor", Keys.Control | Keys.Shift | Keys.Alt | Keys.A, (_, _) => ToggleDraftingAid("window.allelin.drafting && window.allelin.drafting.toggle('protractor')")));
        _protractorMenuItem.ToolTipText = "A see-through protractor over the drawing: put its centre on a point, read or set an angle with its arm, and draw along the arm";
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_triangleMenuItem) + 1, _protractorMenuItem);
    }

    private void ToggleDraftingAid(string script)
    {
        // Ignored until a document is loaded and the page is ready.
        if (_docId is null || !_ready) return;
        ExecAsync(script);
    }

    // Every drafting report from the page sets the checkmarks and is remembered.
    private void OnDraftingMessage(JsonElement m)
    {
        SetDraftingChecks(DraftingAids.ParseTriangle(m), DraftingAids.ParseProtractor(m));
        DraftingAids.Remember(m);
    }

    private void SetDraftingChecks(bool triangle, bool protractor)
    {
        if (_triangleMenuItem is not null) _triangleMenuItem.Checked = triangle;
        if (_protractorMenuItem is not null) _protractorMenuItem.Checked = protractor;
    }

    // The text the page sends for the clipboard.
    private void OnCopyTextMessage(JsonElement m)
    {
        var text = DraftingAids.ParseCopyText(m);
        if (text is null) return;
        // A clipboard held by another process raises ExternalException; the copy is then dropped
        // without an error.
        try { Clipboard.SetText(text); } catch (ExternalException) { }
    }

    // Clears the checkmarks and hands the remembered preferences to the page.
    private void ResetDraftingAids()
    {
        SetDraftingChecks(false, false);
        if (_ready) ExecAsync(DraftingAids.CurrentPrefsScript());
    }

    // The options reach the page now and again whenever the spelling setting changes.
    private void PushEditingOptions()
    {
        // The settings event is subscribed once per form and unsubscribed on disposal, since a
        // static event would otherwise keep the closed form reachable.
        if (!_editingHooked)
        {
            _editingHooked = true;
            AppSettings.CheckSpellingChanged += OnCheckSpellingChanged;
            Disposed += (_, _) => AppSettings.CheckSpellingChanged -= OnCheckSpellingChanged;
        }
        // The options script is sent only when the page is ready and has the function to receive
        // it.
        if (_ready && HasPageFunction("setEditingOptions")) ExecAsync(EditingOptions.Script());
    }

    private void OnCheckSpellingChanged()
    {
        // BeginInvoke needs a window handle, so a form without one, or already disposed, skips the
        // update.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(PushEditingOptions);
    }

    // Escape cancels an edit in progress and puts the field back to what the markup says.
    private void RestoreOnEscape(TextBox box) => box.KeyDown += (_, e) =>
    {
        if (e.KeyCode != Keys.Escape) return;
        // The key press is suppressed and the inspector is refilled from the selected markup,
        // discarding the typed value.
        e.SuppressKeyPress = true;
        UpdateInspector();
    };

    private void AddEditOpsItems(ToolStripMenuItem markups, ToolStripMenuItem edit)
    {
        var items = markups.DropDownItems;
        // First throws if the anchor text is missing, so these labels must match the menu text
        // exactly, mnemonics included.
        var front = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "Bring to &Front"));
        items.Insert(front + 1, EditItem(EditOps.Find("bring-forward")));
        var back = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "Send to Bac&k"));
        // Send Backward is inserted before Send to Back, while Bring Forward goes after Bring to
        // Front.
        items.Insert(back, EditItem(EditOps.Find("send-backward")));
        var at = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "&Unlock")) + 1;
        // Add inserts at the running position and advances it, so sections keep their listed order
        // after Unlock.
        void Add(ToolStripItem item) => items.Insert(at++, item);
        foreach (var section in EditOps.MarkupsSections)
        {
            Add(new ToolStripSeparator());
            // Submenus are grouped by name only within one section; the same name in two sections
            // gives two submenus.
            var submenus = new Dictionary<string, ToolStripMenuItem>(StringComparer.Ordinal);
            foreach (var command in section)
            {
                if (command.Submenu.Length == 0)
                {
                    Add(EditItem(command));
                    continue;
                }
                if (!submenus.TryGetValue(command.Submenu, out var submenu))
                {
                    submenu = new ToolStripMenuItem(command.Submenu);
                    submenu.DropDown.ShowItemToolTips = true;
                    submenus[command.Submenu] = submenu;
                    Add(submenu);
                }
                if (command.SeparatorBefore) submenu.DropDownItems.Add(new ToolStripSeparator());
                submenu.DropDownItems.Add(EditItem(command));
            }
        }
        var editItems = edit.DropDownItems;
        var selectAt = editItems.IndexOf(editItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Dese&lect")) + 1;
        // Selecting commands follow Deselect in the Edit menu in their listed order.
        foreach (var command in EditOps.Selecting) editItems.Insert(selectAt++, EditItem(command));
        markups.DropDownOpening += (_, _) => UpdateEditOpsCommands();
        edit.DropDownOpening += (_, _) => UpdateEditOpsCommands();
    }

    private ToolStripMenuItem EditItem(EditCommand command)
    {
        // Every item is registered in _editItems so its state can be refreshed when its menu
        // opens.
        var item = new ToolStripMenuItem(command.Title, null, (_, _) => RunEditCommand(command));
        if (command.Keys.Length > 0)
        {
            item.ShortcutKeys = WinKeys(command.Keys);
            item.ShortcutKeyDisplayString = command.Keys;
        }
        _editItems.Add((item, command));
        return item;
    }

    /// <summary>
    /// Turns a shortcut text into Keys; a single letter maps through its uppercase character, so
    /// "a" gives Keys.A, and any other part such as a digit or a function key throws
    /// ArgumentException.
    /// </summary>
    internal static Keys WinKeys(string combo)
    {
        var result = Keys.None;
        foreach (var part in KeyText.Parts(combo))
        {
            switch (part)
            {
                case "Ctrl": result |= Keys.Control; break;
                case "Shift": result |= Keys.Shift; break;
                case "Alt": result |= Keys.Alt; break;
                case "[": result |= Keys.OemOpenBrackets; break;
                case "]": result |= Keys.OemCloseBrackets; break;
                default:
                    if (part is { Length: 1 } && char.IsLetter(part[0])) result |= (Keys)char.ToUpperInvariant(part[0]);
                    else throw new ArgumentException($"Not a key in {combo}: {part}");
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Snapshot of edition, readiness, selection, style clipboard and current tool that enablement,
    /// checkmarks and explanations are judged against.
    /// </summary>
    private EditContext EditContextNow() => EditContext.From(
        Edition.IsPro, _ready && _docId != null, _selection.Count, SelectedMarkups(), StyleClipboard.Has,
        _tool, _textStyle);

    private void UpdateEditOpsCommands()
    {
        if (_editItems.Count == 0) return;
        var context = EditContextNow();
        foreach (var (item, command) in _editItems)
        {
            // A command is available only if the page exposes every function it needs.
            var available = command.Functions.All(HasPageFunction);
            item.Enabled = EditOps.Enabled(command, context) && available;
            item.Checked = EditOps.Checked(command, context);
            // Tooltip choice: non-Pro gets the licence notice, Pro without a ready page gets
            // nothing, a missing page function is named, otherwise the reason from EditOps or
            // nothing.
            item.ToolTipText = context.Pro
                ? (!context.Ready ? ""
                    : !available ? "Needs the drawing view's " + command.Functions.First(f => !HasPageFunction(f)) + "(), which this version doesn't have yet."
                    : EditOps.Why(command, context) ?? "")
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        }
    }

    private void RunEditCommand(EditCommand command)
    {
        // Checked again at run time because Enabled is only refreshed when a menu opens, so a
        // shortcut can arrive with stale menu state.
        if (!_ready || _docId == null || !Allowed(Command.EditOps)) return;
        if (!EditOps.Enabled(command, EditContextNow()) || !command.Functions.All(HasPageFunction))
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // These ids are handled natively; every other command runs its own page script.
        switch (command.Id)
        {
            case "copy-style": CopyStyleAsync(); break;
            case "paste-style": PasteStyle(); break;
            case "set-tool-default": SetToolDefaultAsync(); break;
            case "reset-tool-default": ResetToolDefault(EditContextNow().ResetTool); break;
            case "move-to-layer": MoveToLayerAsync(); break;
            default: ExecAsync(command.Script); break;
        }
    }

    private void Arrange(bool toTop)
    {
        if (_selection.Count == 0 || !Allowed(toTop ? Command.BringToFront : Command.SendToBack)) return;
        // Uses the page's arrange function when present, otherwise falls back to ReorderAsync.
        if (HasPageFunction("arrange")) ExecAsync(EditOps.ArrangeScript(EditOps.ArrangeKind(toTop)));
        else ReorderAsync(toTop);
    }

    private async Task CopyStyleAsync()
    {
        var encoded = Js.DecodeString(await ExecAsync(EditOps.CopyStyleExpression));
        // The form can close while the page call is awaited, so nothing more is done once it is
        // disposed.
        if (IsDisposed) return;
        // Beeps when the style clipboard rejects the returned value, then refreshes so Paste Style
        // reflects the new contents.
        if (!StyleClipboard.Set(encoded)) System.Media.SystemSounds.Beep.Play();
        UpdateEditOpsCommands();
    }

    private void PasteStyle()
    {
        var copied = StyleClipboard.Copied;
        // With nothing copied, pasting does nothing.
        if (copied != null) ExecAsync(EditOps.PasteStyleScript(copied));
    }
}
