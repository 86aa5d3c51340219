/*
 * Builds the main window's menu bar in one pass. Each top-level menu is filled with items made by
 * Item, and those items are passed through wrappers such as Doc, Sel, Feature, Gate and FormAside,
 * whose results are nested or added directly. Many sections come from Add… and Build… methods of
 * the same partial class. Handlers call form methods, use the shared _context for actions across
 * windows, or send a named command with arguments through Call. Some items are kept in fields for
 * later use, and several inserts find their place through fields set by earlier calls, so the
 * order of calls inside the method matters.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsAppContext = System.Windows.Forms.ApplicationContext;
using WinFormsMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;

namespace Allelin;

internal sealed partial class MainForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Returns a new MenuStrip each time it is called. Every top-level menu is added to menu.Items
    /// in the order the sections below run.
    /// </summary>
    private System.Windows.Forms.MenuStrip BuildMenu()
    {
        var menu = new System.Windows.Forms.MenuStrip();

        var file = new WinFormsMenuItem("&File");
        file.DropDownItems.Add(Item("&New Window", WinFormsKeys.Control | WinFormsKeys.N,
            (_, _) => _context.OpenWindow()));
        file.DropDownItems.Add(Item("New &Tab", WinFormsKeys.Control | WinFormsKeys.T,
            (_, _) => OpenInNewTabs()));
        file.DropDownItems.Add(Item("&Open…", WinFormsKeys.Control | WinFormsKeys.O, OnOpen));
        file.DropDownItems.Add(Item("Open &Folder as Set…", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.O,
            (_, _) => OpenFolderAsSetAsync()));
        // CloudFeature.Shown is read only while the menu is being built, so the cloud open items
        // are either added now or not at all for this strip. The cloud save item and Connected
        // Accounts follow the same rule.
        if (CloudFeature.Shown) AddCloudOpenItems(file);
        file.DropDownItems.Add(BuildRecentMenu());
        file.DropDownItems.Add(BuildDocumentFolderItem(file));
        file.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        file.DropDownItems.Add(Gate(Doc(Item("&Save", WinFormsKeys.Control | WinFormsKeys.S, (_, _) => SaveAsync())), Command.Save));
        file.DropDownItems.Add(Gate(Doc(Item("Save &As…", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.S,
            (_, _) => SaveAs())), Command.SaveAs));
        if (CloudFeature.Shown) AddCloudSaveItem(file);
        // Compact File is gated by Command.Save, the same command as Save. The returned item is
        // also kept in _compactItem.
        file.DropDownItems.Add(_compactItem = Gate(Doc(Item("Co&mpact File", WinFormsKeys.None, (_, _) => CompactFileAsync())), Command.Save));
        file.DropDownItems.Add(Gate(Doc(Item("Re&vert to Saved", WinFormsKeys.None, (_, _) => Revert())), Command.Revert));
        file.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        file.DropDownItems.Add(Gate(Doc(Feature(Item("Sl&ip-Sheet from Newer Issue…", WinFormsKeys.None, (_, _) => SlipSheetFromNewerIssueAsync()),
            "matchSheets")), Command.SlipSheet));
        _slipSetMenuItem = Gate(Item("Slip-Sheet Set from Fol&der…", WinFormsKeys.None, (_, _) => SlipSheetSetAsync()), Command.SlipSheetSet);
        _slipSetMenuItem.ToolTipText = "Open a folder as a set first (File ▸ Open Folder as Set…).";
        file.DropDownItems.Add(_slipSetMenuItem);
        file.DropDownItems.Add(BuildSetMenuItem());
        file.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        AddDocToolsFileItems(file);
        AddPageToolsFileItems(file);
        AddRasterizeFileItem(file);

        var export = new WinFormsMenuItem("&Export");
        export.DropDown.ShowItemToolTips = true;
        export.DropDownItems.Add(Gate(Doc(Item("&Markups CSV…", WinFormsKeys.None, (_, _) => ExportCsv())), Command.ExportCsv));
        export.DropDownItems.Add(BuildExcelFileItem());
        export.DropDownItems.Add(BuildTakeoffFileItem());
        // Replace puts the mnemonic marker before "DXF", giving "Export Markups to &DXF…" with D
        // as the access key. The item is gated by Command.ExportCsv, the same command as the CSV
        // export.
        export.DropDownItems.Add(Gate(Doc(Feature(Item("Export Markups to DXF…".Replace("DXF", "&DXF"), WinFormsKeys.None, (_, _) => ExportDxfAsync()),
            "exportDxf")), Command.ExportCsv));
        // Flattened Copy and Markups Summary PDF share ExportCopy. Only the summarize flag tells
        // them apart.
        export.DropDownItems.Add(Gate(Doc(Feature(Item("&Flattened Copy…", WinFormsKeys.None, (_, _) => ExportCopy(summarize: false)),
            "exportFlattened")), Command.ExportFlattened));
        export.DropDownItems.Add(Gate(Doc(Feature(Item("Markups &Summary PDF…", WinFormsKeys.None, (_, _) => ExportCopy(summarize: true)),
            "exportSummary")), Command.ExportSummary));
        AddSiteReportExportItem(export);
        AddPageToolsExportItem(export);
        AddPdfAExportItem(export);
        file.DropDownItems.Add(export);
        // The Export submenu is added to File before the client copy and profile items, so those
        // appear after it.
        AddClientCopyFileItem(file);

        AddProfilesMenu(file);
        file.DropDownItems.Add(Doc(Item("&Print…", WinFormsKeys.Control | WinFormsKeys.P, (_, _) => Print())));
        file.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // The fourth string sits beside the Oemcomma key code and reads as the key combination
        // "Ctrl+,". The zoom items and Welcome pass similar strings.
        file.DropDownItems.Add(Item("Op&tions…", WinFormsKeys.Control | WinFormsKeys.Oemcomma,
            (_, _) => SettingsForm.ShowShared(this), "Ctrl+,"));
        if (CloudFeature.Shown)
            file.DropDownItems.Add(Item("Connected Accounts…", WinFormsKeys.None, (_, _) => CloudAccountsForm.ShowFor(this)));
        file.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // Close acts on this window's tab through CloseTab, while Exit calls QuitAll on the shared
        // _context.
        file.DropDownItems.Add(Item("&Close", WinFormsKeys.Control | WinFormsKeys.W, (_, _) => CloseTab()));
        file.DropDownItems.Add(Item("E&xit", WinFormsKeys.None, (_, _) => _context.QuitAll()));
        menu.Items.Add(file);

        var edit = new WinFormsMenuItem("&Edit");
        edit.DropDownItems.Add(Gate(Doc(Item("&Undo", WinFormsKeys.Control | WinFormsKeys.Z, (_, _) => Undo())), Command.Undo));
        edit.DropDownItems.Add(Gate(Doc(Item("&Redo", WinFormsKeys.Control | WinFormsKeys.Y, (_, _) => Redo())), Command.Redo));
        edit.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        edit.DropDownItems.Add(Gate(Doc(Item("Cu&t", WinFormsKeys.Control | WinFormsKeys.X, async (_, _) =>
        {
            // A focused text field gets the cut first. Markups are cut only when EditFocusedText
            // returns false.
            if (!EditFocusedText(t => t.Cut())) await CutAsync();
        })), Command.Cut));
        edit.DropDownItems.Add(Doc(Item("&Copy", WinFormsKeys.Control | WinFormsKeys.C, async (_, _) =>
        {
            // Copy tries three targets in order: the focused text field, then page text, and only
            // if both return false does it copy markups. This item is not passed through Gate,
            // unlike Cut and Paste.
            if (EditFocusedText(t => t.Copy()) || CopyPageText()) return;
            await CopyAsync();
        })));
        edit.DropDownItems.Add(Gate(Doc(Item("&Paste", WinFormsKeys.Control | WinFormsKeys.V, async (_, _) =>
        {
            if (!EditFocusedText(t => t.Paste())) await PasteAsync(PasteAt.Pointer);
        })), Command.Paste));
        var pasteInPlace = Gate(Doc(Item("Paste in Pl&ace", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.V, async (_, _) =>
        {
            // The empty action means that whenever EditFocusedText returns true, Paste in Place
            // does nothing at all. Markups are pasted in place only when it returns false.
            if (!EditFocusedText(_ => { })) await PasteAsync(PasteAt.InPlace);
        })), Command.Paste);
        pasteInPlace.ToolTipText = "Paste the copied markups where they were on their sheet";
        edit.DropDownItems.Add(pasteInPlace);
        edit.DropDownItems.Add(Gate(Sel(Item("&Duplicate", WinFormsKeys.Control | WinFormsKeys.D,
            (_, _) => DuplicateAsync())), Command.Duplicate));
        // Delete registers no shortcut key and only displays "Del" through
        // ShortcutKeyDisplayString. Pressing Delete is therefore not handled by this menu item.
        var delete = Gate(Sel(Item("&Delete", WinFormsKeys.None, (_, _) => DeleteSelection())), Command.Delete);
        delete.ShortcutKeyDisplayString = "Del";
        edit.DropDownItems.Add(delete);
        edit.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        edit.DropDownItems.Add(FormAside(Doc(Item("Select &All", WinFormsKeys.Control | WinFormsKeys.A, (_, _) =>
        {
            // Select All falls through three targets: the focused text field, then the sheet list
            // if SelectAllSheetsIfFocused reports it handled the request, and otherwise every
            // markup on the current sheet.
            if (!EditFocusedText(t => t.SelectAll()) && !SelectAllSheetsIfFocused()) SelectAllOnSheet();
        })), Command.SelectAll));
        edit.DropDownItems.Add(FormAside(Doc(Item("Dese&lect", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.A,
            (_, _) => Call("select", new JsonArray()))), Command.Deselect));
        edit.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Find…", WinFormsKeys.Control | WinFormsKeys.F, (_, _) => ShowSearch()));
        AddSearchMenuItems(edit);
        AddTextItems(edit);
        AddRedactionEditItem(edit);
        menu.Items.Add(edit);

        var view = new WinFormsMenuItem("&View");
        // Zoom In and Zoom Out use factors 1.25 and 0.8. Their product is 1.0, so one step in
        // followed by one step out asks for the starting zoom again.
        view.DropDownItems.Add(Doc(Item("Zoom &In", WinFormsKeys.Control | WinFormsKeys.Oemplus, (_, _) => Call("zoomBy", 1.25), "Ctrl++")));
        view.DropDownItems.Add(Doc(Item("Zoom &Out", WinFormsKeys.Control | WinFormsKeys.OemMinus, (_, _) => Call("zoomBy", 0.8), "Ctrl+-")));
        view.DropDownItems.Add(Doc(Item("&Fit Page", WinFormsKeys.Control | WinFormsKeys.D0, (_, _) => Call("fit"))));
        view.DropDownItems.Add(Doc(Item("Fit &Width", WinFormsKeys.Control | WinFormsKeys.D1, (_, _) => Call("fitWidth"))));
        view.DropDownItems.Add(Doc(Item("Actual Si&ze", WinFormsKeys.Control | WinFormsKeys.D2, (_, _) => Call("zoomTo", ActualSize))));
        view.DropDownItems.Add(Doc(Item("&Top-Left Corner", WinFormsKeys.None, (_, _) => Call("sheetCorner"))));
        view.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // Sheet indices are zero-based. Next and Previous add or subtract one from _pageIndex, and
        // the indices are passed to GoToSheet as computed here. For example, from index 3 they
        // request 4 and 2.
        view.DropDownItems.Add(Doc(Item("&Next Sheet", WinFormsKeys.Control | WinFormsKeys.Down, (_, _) => GoToSheet(_pageIndex + 1))));
        view.DropDownItems.Add(Doc(Item("&Previous Sheet", WinFormsKeys.Control | WinFormsKeys.Up, (_, _) => GoToSheet(_pageIndex - 1))));
        view.DropDownItems.Add(Doc(Item("F&irst Sheet", WinFormsKeys.Control | WinFormsKeys.Home, (_, _) => GoToSheet(0))));
        // With 12 sheets, Last Sheet asks GoToSheet for index 11, which is SheetCount - 1.
        view.DropDownItems.Add(Doc(Item("&Last Sheet", WinFormsKeys.Control | WinFormsKeys.End, (_, _) => GoToSheet(SheetCount - 1))));
        view.DropDownItems.Add(Doc(Item("&Go to Sheet…", WinFormsKeys.Control | WinFormsKeys.Alt | WinFormsKeys.G, (_, _) => AskGoToSheet())));
        // Like Delete, these two view-history items register no shortcut keys and only display
        // "Alt+Left" and "Alt+Right".
        view.DropDownItems.Add(Doc(Item("Pre&vious View", WinFormsKeys.None, (_, _) => StepView(-1), "Alt+Left")));
        view.DropDownItems.Add(Doc(Item("Ne&xt View", WinFormsKeys.None, (_, _) => StepView(1), "Alt+Right")));
        view.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // The four panel toggles are kept in fields so other code of the form can reach them after
        // the menu is built.
        view.DropDownItems.Add(_sidebarMenuItem = Item("Show &Sheets", WinFormsKeys.Control | WinFormsKeys.Alt | WinFormsKeys.S,
            (_, _) => ToggleSidebar()));
        view.DropDownItems.Add(_listMenuItem = Item("Show &Markups List", WinFormsKeys.Control | WinFormsKeys.Alt | WinFormsKeys.M,
            (_, _) => ToggleMarkupsList()));
        view.DropDownItems.Add(_propertiesMenuItem = Item("Show P&roperties", WinFormsKeys.Control | WinFormsKeys.Alt | WinFormsKeys.P,
            (_, _) => ToggleProperties()));
        view.DropDownItems.Add(_paletteMenuItem = Item("Tool &Palette", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.T,
            (_, _) => ToolPalette.Toggle(this)));
        view.DropDownItems.Add(_showMarkupsMenuItem = Doc(Item("Show Mar&kups", WinFormsKeys.None, (_, _) =>
        {
            // The handler reads _showMarkupsMenuItem at click time, after the assignment on this
            // statement has finished, so the field is already set. It flips the flag, mirrors it
            // on the check mark, and sends the new value with setMarkupsVisible.
            _markupsShown = !_markupsShown;
            _showMarkupsMenuItem.Checked = _markupsShown;
            Call("setMarkupsVisible", _markupsShown);
        })));
        // The check mark starts on. The toggle depends on _markupsShown and this mark agreeing
        // from the start.
        _showMarkupsMenuItem.Checked = true;
        view.DropDownItems.Add(_layersMenuItem = Doc(Feature(BuildLayersMenu(), "setLayerVisible")));
        AddTraceViewItem(view);
        AddScaleRulerItem(view);
        AddDraftingAidsItems(view);
        // The detach items are inserted just after Show Properties. The position is looked up only
        // after the three panel items above exist.
        AddDetachMenuItems(view, view.DropDownItems.IndexOf(_propertiesMenuItem) + 1);
        // This relies on AddDetachMenuItems having set _detachLayersItem. If that field were still
        // null, IndexOf would return -1 and the Markups Table item would be inserted at the top of
        // View.
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_detachLayersItem) + 1, BuildMarkupsTableItem());
        // The next two inserts both use _invertMenuItem, which BuildInvertDrawingItem must set.
        // Wheel Zooms is inserted first at invert+1, then Appearance takes invert+1 and pushes it
        // down. The result is Invert Drawing, Appearance, Wheel Zooms, directly after Show
        // Markups.
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_showMarkupsMenuItem) + 1, BuildInvertDrawingItem());
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_invertMenuItem) + 1, BuildWheelZoomsItem());
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_invertMenuItem) + 1, BuildAppearanceMenu());
        AddLinkViewItems(view);
        AddOcrViewItem(view);
        view.DropDownItems.Add(BuildCollaboratorsMenuItem());
        AddLayoutMenuItems(view);
        AddSplitViewMenu(view);
        view.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        view.DropDownItems.Add(Gate(Doc(Feature(Item("Compare &With…", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.K,
            (_, _) => CompareWithAsync()), "compare.open")), Command.Compare));
        view.DropDownItems.Add(BuildCompareDocumentsItem());
        view.DropDownItems.Add(BuildOverlayPagesItem());
        // Each tuple pairs a caption with an Action. The compare step and stop items are built in
        // one loop rather than one by one.
        foreach (var (title, run) in new (string, Action)[]
        {
            ("Compare: Pre&vious Sheet", () => CompareStep(-1)),
            ("Compare: Ne&xt Sheet", () => CompareStep(1)),
            ("S&top Comparing", StopComparing),
        })
        {
            // All three items are gated by Command.Compare and collected in _compareItems, so they
            // can be reached as a group.
            var item = Gate(Item(title, WinFormsKeys.None, (_, _) => run()), Command.Compare);
            _compareItems.Add(item);
            view.DropDownItems.Add(item);
        }
        view.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        view.DropDownItems.Add(BuildPresentationViewItem());
        // Full Screen is on F11 with no modifier. The item is kept in _fullScreenMenuItem.
        _fullScreenMenuItem = Item("Enter &Full Screen", WinFormsKeys.F11, (_, _) => ToggleFullScreen());
        view.DropDownItems.Add(_fullScreenMenuItem);
        menu.Items.Add(view);

        var sheets = BuildSheetsMenu();
        AddPageToolsSheetsItem(sheets);
        AddBookmarkSheetItems(sheets);
        menu.Items.Add(sheets);

        var tools = new WinFormsMenuItem("&Tools");
        // Tools.All is walked in order, and the menu follows that order. A separator goes before
        // calibrate and after pan and snapshot.
        foreach (var tool in Tools.All)
        {
            if (tool.Name == "calibrate") tools.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            // The handler captures the tool name as a string, so SelectTool receives the name
            // rather than the tool object.
            var name = tool.Name;
            var item = Doc(Item(tool.MenuText, WinFormsKeys.None, (_, _) => SelectTool(name)));
            item.ShortcutKeyDisplayString = tool.Key;
            // _toolMenuItems is keyed by tool name. If two tools shared a name, the later item
            // would replace the earlier one in the map, while both would still appear in the menu.
            _toolMenuItems[name] = item;
            tools.DropDownItems.Add(item);
            // After the stamp item, the stamp, sequence and signature groups are added in that
            // order. Stencil and cloud each get their own extra items placed right after them.
            if (name == "stamp") AddStampItems(tools);
            if (name == "stamp") AddSequenceItem(tools);
            if (name == "stamp") AddSignatureItems(tools);
            if (name == "stencil") AddStencilItems(tools);
            if (name == "cloud") AddRevisionToolItem(tools);
            if (name == "pan" || name == "snapshot") tools.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        }
        AddLinkToolItems(tools);
        tools.DropDownItems.Add(Gate(Doc(Feature(Item("Set &Scale…", WinFormsKeys.None, (_, _) => SetScaleDialog()), "setScale")), Command.SetScale));
        tools.DropDownItems.Add(Gate(Doc(Feature(Item("R&emove Scale Regions on This Sheet", WinFormsKeys.None,
            (_, _) => RemoveScaleRegions()), "removeViewports")), Command.ScaleRegions));
        tools.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        tools.DropDownItems.Add(Gate(Doc(Feature(Item("Lin&k Sheet References…", WinFormsKeys.None, (_, _) => LinkSheetReferencesAsync()), "autoLink")), Command.AutoLink));
        AddCopySpacesItem(tools);
        tools.DropDownItems.Add(Gate(Doc(Feature(Item("Detect Sheet &Numbers…", WinFormsKeys.None, (_, _) => DetectSheetNumbersAsync()), "detectSheetNumbers")), Command.DetectSheetNumbers));
        AddSheetIndexItem(tools);
        AddTitleBlockLabelsItem(tools);
        tools.DropDownItems.Add(Gate(Doc(Feature(Item("&Import Bluebeam Tool Set…", WinFormsKeys.None, (_, _) => ImportToolSetAsync()),
            "importToolSet")), Command.ToolChest));
        tools.DropDownItems.Add(BuildManageToolChestItem());
        _snapMenuItem = Gate(Doc(Feature(Item("Snap to &Drawing", WinFormsKeys.Control | WinFormsKeys.Alt | WinFormsKeys.N,
            (_, _) => ToggleSnap()), "setSnap")), Command.Snap);
        // The initial check state of Snap and Ortho comes from AppSettings when the menu is built.
        // Ortho also owns the bare F8 key.
        _snapMenuItem.Checked = AppSettings.Snap;
        tools.DropDownItems.Add(_snapMenuItem);
        _orthoMenuItem = Doc(Feature(Item("&Ortho", WinFormsKeys.F8,
            (_, _) => ToggleOrtho()), "setOrtho"));
        _orthoMenuItem.Checked = AppSettings.Ortho;
        tools.DropDownItems.Add(_orthoMenuItem);
        AddOrthoAngleItems(tools);
        tools.DropDownItems.Add(BuildSnapToItem());
        menu.Items.Add(tools);

        var markups = new WinFormsMenuItem("&Markups");
        AddLegendItems(markups);
        AddCutOutItem(markups);
        AddPlacePdfItem(markups);
        AddSaveStencilItem(markups);
        AddRevisionItems(markups);
        AddRedactionMarkupItems(markups);
        AddLinkMarkupItem(markups);
        AddBookmarkMarkupItem(markups);
        AddPhotoMarkupItem(markups);
        markups.DropDownItems.Add(Gate(Sel(Feature(Item("Bring to &Front", WinFormsKeys.None, (_, _) => Arrange(front: true)),
            "model.reorder")), Command.BringToFront));
        markups.DropDownItems.Add(Gate(Sel(Feature(Item("Send to Bac&k", WinFormsKeys.None, (_, _) => Arrange(front: false)),
            "model.reorder")), Command.SendToBack));
        markups.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        markups.DropDownItems.Add(Gate(Sel(Item("&Lock", WinFormsKeys.None, (_, _) => SetLockedAsync(true))), Command.Lock));
        markups.DropDownItems.Add(Gate(Sel(Item("&Unlock", WinFormsKeys.None, (_, _) => SetLockedAsync(false))), Command.Unlock));
        markups.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        markups.DropDownItems.Add(Gate(Sel(Feature(Item("Flatten &Selected", WinFormsKeys.None, (_, _) => FlattenSelected()), "flatten")), Command.FlattenSelected));
        markups.DropDownItems.Add(Gate(Doc(Feature(Item("Flatten &All", WinFormsKeys.None, (_, _) => FlattenAll()), "flatten")), Command.FlattenAll));
        markups.DropDownItems.Add(Gate(Doc(Feature(Item("U&nflatten", WinFormsKeys.None, (_, _) => Call("unflatten")), "unflatten")), Command.Unflatten));
        markups.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // Set Status is a submenu whose parent is passed through Sel and Gate. Its children come
        // from StatusNames.
        var status = Gate(Sel(new WinFormsMenuItem("Set S&tatus")), Command.SetStatus);
        foreach (var name in StatusNames)
        {
            // Each child copies its status name into value. SetStatusAsync reads _selection when
            // the item is clicked, not when the menu is built.
            string value = name;
            status.DropDownItems.Add(new WinFormsMenuItem(name, null,
                (_, _) => SetStatusAsync(_selection, value)));
        }
        markups.DropDownItems.Add(status);
        markups.DropDownItems.Add(Gate(Sel(Item("&Reply…", WinFormsKeys.None, (_, _) => ReplyAsync())), Command.Reply));
        markups.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        markups.DropDownItems.Add(BuildRemoveCloudsItem());
        AddHistoryMarkupItems(markups);
        AddExchangeItems(markups);
        AddEditOpsItems(markups, edit);
        menu.Items.Add(markups);
        menu.Items.Add(BuildFormsMenu());
        // These wrappers run from the inside out. BuildDocumentMenu first, then page tools,
        // digital signatures, seals, OCR, revision detection and set check, each adding to the
        // menu and returning it. Their items appear in that order.
        var documentMenu = AddSetCheckItem(AddDetectRevisionsItem(AddOcrDocumentItems(
            AddSealItems(AddDigitalSignatureItems(AddPageToolsDocumentItems(BuildDocumentMenu()))))));
        menu.Items.Add(documentMenu);
        menu.Items.Add(BuildSyncMenu());

        var window = new WinFormsMenuItem("&Window");
        // Welcome uses _context, which serves every window, and its display string matches the D1
        // key with Ctrl+Shift.
        window.DropDownItems.Add(Item("&Welcome", WinFormsKeys.Control | WinFormsKeys.Shift | WinFormsKeys.D1,
            (_, _) => _context.ShowWelcome(), "Ctrl+Shift+1"));
        AddTabItems(window);
        window.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        window.DropDownItems.Add(Item("AI &Assistant Activity", WinFormsKeys.None, (_, _) => McpApp.ShowActivity(this)));
        menu.Items.Add(window);

        var help = new WinFormsMenuItem("&Help");
        AddHelpItems(help);
        help.DropDownItems.Add(Item("&Keyboard Shortcuts", WinFormsKeys.Control | WinFormsKeys.OemQuestion,
            (_, _) => ToggleKeyboardShortcuts(), "Ctrl+/"));
        help.DropDownItems.Add(BuildCommandPaletteItem());
        help.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        AddHelpLinkItems(help);
        help.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // The update check awaits _context.CheckForUpdatesAsync, passing this form.
        help.DropDownItems.Add(Item("Check for &Updates…", WinFormsKeys.None, async (_, _) => await _context.CheckForUpdatesAsync(this)));
        help.DropDownItems.AddRange(BuildLicenseItems(help));
        help.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        // The About item is created with empty text and kept in _aboutMenuItem, the only handle
        // through which its caption can be set.
        _aboutMenuItem = Item("", WinFormsKeys.None, (_, _) => AboutForm.ShowShared(this));
        help.DropDownItems.Add(_aboutMenuItem);
        menu.Items.Add(help);

        // ArrangeMenus runs only after every menu above, including the document menu, has been
        // filled.
        ArrangeMenus(file, edit, view, tools, markups, documentMenu);

        // ShowItemToolTips is turned on only for these five menus, so ToolTipText set on items in
        // them, such as Paste in Place and Slip-Sheet Set, can be displayed.
        foreach (var top in new[] { file, edit, view, tools, markups })
            top.DropDown.ShowItemToolTips = true;

        return menu;
    }
}
