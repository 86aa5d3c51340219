/*
 * Rebuilds the File, Edit, View, Tools and Markups dropdowns by drawing existing items out of a
 * shared MenuPool and placing them in a fixed order, with one MenuWriter per menu and submenus
 * filled through callbacks. Submenus whose dropdowns are recorded in the runtime set keep their
 * own access key, but their children are not keyed. After writing, every top menu, Document
 * included, is tidied and keyed, and the keys are stored in _accessKeys for Retitle to reuse.
 * FillToolChestMenuPresets regenerates the tagged preset entries of the Tool Chest submenu and
 * inserts them before its foot item.
 */
namespace Allelin;

sealed partial class MainForm
{
    void ArrangeMenus(ToolStripMenuItem file, ToolStripMenuItem edit, ToolStripMenuItem view, ToolStripMenuItem tools, ToolStripMenuItem markups, ToolStripMenuItem document)
    {
        // The pool covers only the five menus being rearranged; the Document menu is left out of
        // it and is only tidied and keyed at the end.
        var pool = new MenuPool([file, edit, view, tools, markups]);
        var export = pool.Find("Export") as ToolStripMenuItem;
        if (export != null)
            pool.AddChildren(export);
        // Split View is looked up here but placed later, in the View menu after the protractor
        // item.
        var splitView = pool.Find("Split View");
        pool.Drop(pool.Find("Sheets"));
        pool.Drop(pool.Find("Panels Overlay the Drawing"));
        // Submenus added to this set still receive an access key themselves, but GiveAccessKeys
        // does not recurse into their dropdown items.
        var runtime = new HashSet<ToolStripItem>();

        // Every writer shares the one pool, which tracks used items through Use and IsUsed; Done
        // finishes each writer before the next one is created.
        var writer = new MenuWriter(pool, file, null);
        writer.Add(pool.Find("New Window"), pool.Find("New Tab"), pool.Find("Open…"), pool.Find("Open Folder as Set…"), pool.Find("Open from Cloud…"), pool.Find("Open Set from Cloud…"));
        var recent = pool.Find("Open Recent");
        writer.Add(recent);
        writer.Add(_documentFolderItem);
        writer.Sep();
        writer.Add(pool.Find("Save"), pool.Find("Save As…"), pool.Find("Save to Cloud…"), pool.Find("Revert to Saved"));
        writer.Sep();
        // The returned submenu is kept so its tooltips can be switched on after the final tidy and
        // keying pass.
        var exportMenu = writer.Sub("Export", export, sub => FillExportMenu(pool, sub));
        writer.Add(_clientCopyItem);
        if (_setMenu != null)
        {
            // The Set menu is marked as used before a separator and the slip-sheet item are
            // appended to its own dropdown; Use returns the item it is given, so it can be added
            // inline.
            pool.Use(_setMenu);
            _setMenu.DropDownItems.Add(new ToolStripSeparator());
            _setMenu.DropDownItems.Add(pool.Use(_slipSetMenuItem));
            writer.Add(_setMenu);
        }
        writer.Add(pool.Find("Slip-Sheet from Newer Issue…"));
        writer.Sep();
        writer.Sub("File Tools", null, sub => FillFileToolsMenu(pool, sub));
        writer.Add(_profilesMenu);
        writer.Add(pool.Find("Print…"));
        // Rest is called before the closing groups, so anything it places sits above Options,
        // Close and Exit.
        writer.Rest();
        writer.Sep();
        writer.Add(pool.Find("Options…"), pool.Find("Connected Accounts…"));
        writer.Sep();
        writer.Add(pool.Find("Close"), pool.Find("Exit"));
        writer.Done();
        if (recent != null)
            runtime.Add(recent);
        if (_profilesMenu != null)
            runtime.Add(_profilesMenu);

        writer = new MenuWriter(pool, edit, null);
        writer.Add(pool.Find("Undo"), pool.Find("Redo"));
        writer.Sep();
        writer.Add(pool.Find("Cut"), pool.Find("Copy"), pool.Find("Paste"), pool.Find("Paste in Place"), pool.Find("Duplicate"), pool.Find("Delete"));
        writer.Sep();
        writer.Add(pool.Find("Find…"), _findNextItem, _findPreviousItem, _replaceMenuItem, _searchTextMenuItem);
        writer.Sub("Text Markup", null, sub => FillTextMarkupMenu(pool, sub));
        writer.Sep();
        writer.Add(pool.Find("Select All"), pool.Find("Deselect"));
        // EditOpsItem returns null when no edit item has the command's id.
        foreach (var command in EditOps.Selecting)
            writer.Add(EditOpsItem(command.Id));
        writer.Rest();
        writer.Done();

        writer = new MenuWriter(pool, view, null);
        writer.Add(pool.Find("Zoom In"), pool.Find("Zoom Out"), pool.Find("Fit Page"), pool.Find("Fit Width"), pool.Find("Actual Size"), pool.Find("Top-Left Corner"));
        writer.Sep();
        writer.Add(pool.Find("Next Sheet"), pool.Find("Previous Sheet"), pool.Find("First Sheet"), pool.Find("Last Sheet"), pool.Find("Go to Sheet…"), pool.Find("Previous View"), pool.Find("Next View"));
        writer.Sep();
        writer.Add(_paletteMenuItem, _sidebarMenuItem, _listMenuItem, _tableMenuItem, _propertiesMenuItem, _detachPropertiesItem, _detachListItem, _detachLayersItem);
        writer.Sep();
        writer.Add(_showMarkupsMenuItem, _invertMenuItem);
        writer.Sub("Show", null, sub => FillShowMenu(pool, sub));
        writer.Add(_layersMenuItem, _traceMenu, _rulerMenuItem, _rulerConstrainItem, _triangleMenuItem, _protractorMenuItem, splitView);
        var layout = writer.Sub("Layout", null, sub => FillLayoutMenu(pool, sub));
        // Sub can return null, so the tooltip and opening handler are attached only to a submenu
        // that was created.
        if (layout != null)
        {
            layout.DropDown.ShowItemToolTips = true;
            layout.DropDownOpening += (sender, args) => OnLayoutMenuOpening(pool, sender, args);
        }
        writer.Sub("Compare", null, sub => FillCompareMenu(pool, sub));
        writer.Rest();
        writer.Sep();
        writer.Add(_presentationMenuItem, _fullScreenMenuItem);
        writer.Done();
        runtime.Add(_layersMenuItem);

        writer = new MenuWriter(pool, tools, null);
        // Navigate-group tools come first; markup tools follow after a separator, in the order
        // Tools.All lists them.
        foreach (var tool in Tools.All.Where(t => t.Group == ToolGroup.Navigate))
            writer.Add(ToolItem(pool, tool.Name));
        writer.Sep();
        foreach (var tool in Tools.All.Where(t => t.Group == ToolGroup.Markup))
        {
            writer.Add(ToolItem(pool, tool.Name));
            // Revision cloud is placed directly after cloud, and the stamp tool is followed by the
            // stamps, sequence and signatures items.
            if (tool.Name == "cloud")
                writer.Add(ToolItem(pool, "revcloud"));
            if (tool.Name == "stamp")
            {
                writer.Add(_stampsMenuItem, pool.Find("Sequence…"), _signaturesMenuItem);
                runtime.Add(_stampsMenuItem);
                runtime.Add(_signaturesMenuItem);
            }
        }
        writer.Sep();
        writer.Sub("Measure", null, sub => FillMeasureMenu(pool, sub));
        writer.Sep();
        writer.Add(ToolItem(pool, "link"), ToolItem(pool, "space"), pool.Find("Set Scale…"), pool.Find("Remove Scale Regions on This Sheet"));
        writer.Sep();
        writer.Sub("Sheet Setup", null, sub => FillSheetSetupMenu(pool, sub));
        // Stored in a field because FillToolChestMenuPresets returns without doing anything while
        // this is null.
        _toolChestMenu = writer.Sub("Tool Chest", null, sub => FillToolChestMenu(pool, sub));
        if (_toolChestMenu != null)
        {
            _toolChestMenu.DropDown.ShowItemToolTips = true;
            _toolChestMenu.DropDownOpening += (sender, args) => OnToolChestMenuOpening(pool, sender, args);
        }
        writer.Sep();
        writer.Add(_snapMenuItem, _snapToItem, _orthoMenuItem, pool.Find("Ortho Angle"));
        writer.Rest();
        writer.Done();
        if (_snapToItem != null)
            runtime.Add(_snapToItem);

        writer = new MenuWriter(pool, markups, null);
        writer.Add(_insertLegendMenuItem, _placePdfMenuItem, _cutOutMenuItem, _addLinkMenuItem, _bookmarkMarkupMenuItem, _addPhotoMenuItem);
        writer.Sep();
        writer.Sub("Revisions", null, sub => FillRevisionsMenu(pool, sub));
        writer.Sub("Redaction", null, sub => FillRedactionMenu(pool, sub));
        writer.Sep();
        writer.Sub("Arrange", null, sub => FillArrangeMenu(pool, sub));
        writer.Add(pool.Find("Lock"), pool.Find("Unlock"));
        writer.Sep();
        foreach (var command in EditOps.Arranging)
        {
            // A command with no submenu is placed directly; otherwise its item's parent menu is
            // placed, but only if that parent came from the pool and is not yet used, so a parent
            // shared by several commands is added once.
            if (command.Submenu.Length == 0)
                writer.Add(EditOpsItem(command.Id));
            else if (EditOpsItem(command.Id)?.OwnerItem is ToolStripMenuItem parent && pool.Contains(parent) && !pool.IsUsed(parent))
                writer.Add(parent);
        }
        writer.Sep();
        foreach (var command in EditOps.Styling)
            writer.Add(EditOpsItem(command.Id));
        var status = pool.Find("Set Status");
        writer.Add(status, pool.Find("Reply…"));
        if (status != null)
            runtime.Add(status);
        writer.Sep();
        writer.Sub("Flatten", null, sub => FillFlattenMenu(pool, sub));
        writer.Sub("Changes", null, sub => FillChangesMenu(pool, sub));
        writer.Rest();
        writer.Sep();
        writer.Add(_exportMarkupsMenuItem, _importMarkupsMenuItem);
        writer.Done();

        foreach (var menu in new[] { file, edit, view, tools, markups, document })
        {
            MenuWriter.Tidy(menu.DropDownItems);
            GiveAccessKeys(menu.DropDownItems, runtime);
        }
        if (exportMenu != null)
            exportMenu.DropDown.ShowItemToolTips = true;
    }

    /// <summary>
    /// If no tuple matches, FirstOrDefault yields the default tuple, whose Item1 is null.
    /// </summary>
    ToolStripMenuItem? EditOpsItem(string id) =>
        _editItems.FirstOrDefault(e => e.Item2.Id == id).Item1;

    /// <summary>
    /// Keys are assigned per collection and then recursively for each submenu, except those in
    /// runtime.
    /// </summary>
    void GiveAccessKeys(ToolStripItemCollection items, IReadOnlySet<ToolStripItem> runtime)
    {
        foreach (var (item, key) in MenuAccessKeys.Assign(items))
            _accessKeys[item] = key;
        foreach (var menu in items.OfType<ToolStripMenuItem>())
        {
            if (menu.HasDropDownItems && !runtime.Contains(menu))
                GiveAccessKeys(menu.DropDownItems, runtime);
        }
    }

    /// <summary>
    /// When an item was given a key, Insert puts it into the new text; items that were never keyed
    /// get the text unchanged.
    /// </summary>
    void Retitle(ToolStripItem item, string text) =>
        item.Text = _accessKeys.TryGetValue(item, out var key) ? MenuAccessKeys.Insert(text, key) : text;

    void FillToolChestMenuPresets()
    {
        ToolStripMenuItem Preset(ToolPreset preset)
        {
            var swatch = ChestSwatch(preset);
            // The swatch is moved into _chestMenuImages, which the next rebuild disposes together
            // with the old preset items.
            _chestImages.Remove(swatch);
            _chestMenuImages.Add(swatch);
            var item = new ToolStripMenuItem(MenuText(preset.Name), swatch, (_, _) => UsePreset(preset, true))
            {
                Tag = ChestMenuPreset,
                Enabled = _ready && Edition.IsPro,
            };
            return item;
        }

        // Nothing is built unless both the Tool Chest submenu and its foot item exist.
        if (_toolChestMenu is not { } menu || _toolChestFoot is not { } foot)
            return;
        var items = menu.DropDownItems;
        // Copied to a list first, because disposing a ToolStripItem removes it from the collection
        // being enumerated; the ChestMenuPreset tag marks only the entries this method created.
        foreach (var old in items.Cast<ToolStripItem>().Where(i => i.Tag == ChestMenuPreset).ToList())
            old.Dispose();
        foreach (var image in _chestMenuImages)
            image.Dispose();
        _chestMenuImages.Clear();

        var added = new List<ToolStripItem>();
        // Ungrouped presets are added first, then one submenu per named group.
        var (loose, groups) = ToolChest.Grouped(ToolChest.Entries(AppSettings.ToolChestEntries));
        foreach (var (_, preset) in loose)
            added.Add(Preset(preset));
        foreach (var (name, members) in groups)
        {
            var group = new ToolStripMenuItem(MenuText(name)) { Tag = ChestMenuPreset };
            foreach (var (_, preset) in members)
                group.DropDownItems.Add(Preset(preset));
            added.Add(group);
        }
        // Project tools get their own submenu only when the panel is shown and has at least one
        // tool.
        if (_projectTools.Shown && _projectTools.Tools.Count > 0)
        {
            var project = new ToolStripMenuItem("Project Tools")
            {
                ToolTipText = "Tools shared with everyone in this document's sync project",
                Tag = ChestMenuPreset,
            };
            foreach (var preset in _projectTools.Tools)
                project.DropDownItems.Add(Preset(preset));
            added.Add(project);
        }
        if (added.Count == 0)
        {
            // With no presets at all, disabled placeholder lines are shown instead; they are
            // tagged so the next rebuild removes them too.
            foreach (var line in ToolChest.EmptyLines)
                added.Add(new ToolStripMenuItem(line) { Enabled = false, Tag = ChestMenuPreset });
        }

        var index = items.IndexOf(foot);
        // Incrementing the index keeps the added order: with the foot at 5, three items land at 5,
        // 6 and 7 and the foot moves to 8.
        foreach (var item in added)
            items.Insert(index++, item);
    }
}
