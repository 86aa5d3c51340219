/*
 * Runs links and spaces from the main window: tool and menu states, messages from the drawing
 * view, the link dialog, the inspector rows and the link context menu. Messages arrive in
 * OnLinkMessage by type, and any that opens a dialog is deferred with BeginInvoke so it runs after
 * the handler returns. Picking a region or view closes the dialog and parks the draft in
 * _linkDraft while the drawing view runs the pick; the linkTarget message brings it back through
 * OnLinkTarget, which reopens the dialog. Edits leave as scripts through ExecAsync, addressed by
 * the link's id where one is needed, and a selected link is shown only while no markup is
 * selected.
 */
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

// The link surfaces of the main window: commands, messages from the drawing view, the dialog, the
// inspector rows and the context menu.
internal sealed partial class MainForm
{
    // Turns the link and space tools off in Pro when the drawing view can't add them, and keeps the
    // link menu items in step with the selection.
    private void UpdateLinkCommands()
    {
        bool links = LinksAvailable;
        bool pro = Edition.IsPro;

        // This loop only disables, and only in Pro: items are turned off when the page lacks the
        // matching add function, and nothing here turns them back on.
        foreach (string key in new[] { "link", "space" })
        {
            if (_toolMenuItems.TryGetValue(key, out ToolStripMenuItem? item))
            {
                bool supported = HasPageFunction(key == "link" ? "links.add" : "spaces.add");
                if (pro && !supported)
                {
                    item.Enabled = false;
                    item.ToolTipText = "Needs the drawing view's links, which this version doesn't have yet.";
                }
            }
        }

        if (_showLinksMenuItem is not null) _showLinksMenuItem.Enabled = links;
        // Showing spaces needs an open document and a page that can add spaces.
        if (_showSpacesMenuItem is not null) _showSpacesMenuItem.Enabled = _docId is not null && HasPageFunction("spaces.add");
        if (_addLinkMenuItem is not null && Allowed(Command.AddLink))
        {
            // Adding a link attaches it to a markup, so exactly one must be selected.
            _addLinkMenuItem.Enabled = links && _selection.Count == 1;
            _addLinkMenuItem.ToolTipText = links ? "" : "Needs the drawing view's links, which this version doesn't have yet.";
        }
        // With a link selected and no markups, Edit ▸ Delete would otherwise follow the markup
        // selection, so here it is enabled whenever a document is open.
        if (_selectedLink is not null && Allowed(Command.Delete))
        {
            foreach ((ToolStripItem item, Command c) in _editionItems)
            {
                if (c == Command.Delete) item.Enabled = _docId is not null;  // Delete from the Edit menu
            }
        }
        UpdateSpacesCommands();
    }

    private void AddLinkToSelectedMarkup()
    {
        // The guards are checked again here because both the menu and the context menu call this
        // directly.
        if (_selection.Count != 1 || !LinksAvailable || !Allowed(Command.AddLink)) return;
        ExecAsync(Links.DrawForScript(_selection[0]));
    }

    private void OnLinkMessage(string type, System.Text.Json.JsonElement m)
    {
        switch (type)
        {
            case "links":
                // Only the dirty flag is taken from this message; nothing else in it is read here.
                if (PageMessage.Bool(m, "dirty")) SetDirty(true);
                break;
            case "linkSelection":
                _selectedLink = Links.SelectionOf(m);   // one selection wipes the other
                // Clearing the markup selection and syncing the list keeps only one kind of
                // selection alive, which the inspector relies on to show link rows.
                if (_selectedLink is not null && _selection.Count > 0)
                {
                    _selection = [];
                    SyncListSelection();                // the ring clears
                }
                UpdateInspector();
                UpdateStatusBar();
                UpdateCommands();
                break;
            case "linkHover":
                // The address of the link under the pointer, or cleared when the pointer leaves it.
                _linkHover = Links.HoverText(PageMessage.Str(m, "text"));
                UpdateStatusBar();
                break;
            case "linkDrawn":
                // A message that doesn't parse is dropped without a dialog.
                if (LinkDrawnMessage.Parse(m) is LinkDrawnMessage drawn)
                {
                    // The draft starts on the current sheet with the last-saved border and colour.
                    LinkDraft draft = LinkDraft.FromDrawn(drawn, _pageIndex, SheetCount,
                        AppSettings.LinkBorder, AppSettings.LinkColour);
                    BeginInvoke(() => ShowLinkDialog(draft));
                }
                break;
            case "linkEdit":
                if (Links.EditOf(m) is System.Text.Json.Nodes.JsonObject link)
                {
                    LinkDraft draft = LinkDraft.FromLink(link, AppSettings.LinkColour);
                    BeginInvoke(() => ShowLinkDialog(draft));
                }
                break;
            case "linkTarget":
                // Parsed and passed on even when the pick was abandoned; OnLinkTarget reopens the
                // dialog with whatever the target carries.
                LinkTargetMessage target = LinkTargetMessage.Parse(m);
                BeginInvoke(() => OnLinkTarget(target));
                break;
            case "spaces":
                OnSpacesMessage(SpacesMessage.Parse(m));
                break;
            case "spaceAdded":
                if (SpaceAddedMessage.Parse(m) is SpaceAddedMessage added)
                    BeginInvoke(() => AskSpaceName(added));
                break;
        }
    }

    // The dialog's pick finished, or it was abandoned.
    private void OnLinkTarget(LinkTargetMessage target)
    {
        // The draft is cleared before reopening, so a second target message arriving later finds
        // nothing and does nothing.
        LinkDraft? draft = _linkDraft;
        if (draft is null || IsDisposed) return;
        _linkDraft = null;
        draft.Apply(target);
        ShowLinkDialog(draft);
    }

    private void ShowLinkDialog(LinkDraft draft)
    {
        if (IsDisposed || !Allowed(Command.Links) || !LinksAvailable) return;
        System.Collections.Generic.IReadOnlyList<string> labels =
            Links.Labels(SheetCount, i => _model.LabelFor(i));
        // The dialog is modal; a pick result stores the draft and hands control to the drawing
        // view, so the dialog returns only when the target message arrives.
        switch (LinkForm.Ask(this, draft, labels, SheetCount, _path))
        {
            case LinkDialogResult.PickRegion:
                _linkDraft = draft;   // remembered over the round trip the marker takes
                ExecAsync(Links.PickScript("region", draft.Sheet));
                break;
            case LinkDialogResult.PickView:
                _linkDraft = draft;
                ExecAsync(Links.PickScript("view", draft.Sheet));
                break;
            case LinkDialogResult.Save:
                // Border and colour are remembered as defaults as soon as Save is pressed, before
                // the spec is checked.
                AppSettings.LinkBorder = draft.Border;
                AppSettings.LinkColour = draft.Colour;
                // A draft that still needs a view is sent to pick one first, and Save continues
                // only when the dialog reopens.
                if (draft.NeedsView) { _linkDraft = draft; ExecAsync(Links.PickScript("view", draft.Sheet)); break; }
                if (draft.Spec() is not System.Text.Json.Nodes.JsonObject spec)
                {
                    // Nothing to save: beep, and don't throw the dialog away.
                    System.Media.SystemSounds.Beep.Play();
                    BeginInvoke(() => ShowLinkDialog(draft));
                    break;
                }
                // A draft with an id edits that link; one without adds a new link.
                string? id = draft.Id;
                ExecAsync(id is not null ? Links.UpdateScript(id, spec) : Links.AddScript(spec));
                break;
        }
    }

    #region Inspector panel

    private void BuildLinkRows()
    {
        // Labels wrap at 200 logical pixels, scaled to the screen; a height of 0 leaves the height
        // unlimited.
        _linkTargetLabel.MaximumSize = _linkNoteLabel.MaximumSize =
            new System.Drawing.Size(LogicalToDeviceUnits(200), 0);
        _linkTargetLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        _linkNoteLabel.Tag = Chrome.MutedTag;
        // Labels go in the order of Links.Borders, so a SelectedIndex maps straight back to a
        // border value.
        _linkBorderBox.Items.AddRange([.. Links.Borders.Select(b => (object)b.Label)]);
        new ThemedToolTip().SetToolTip(_linkBorderBox, "How the link is drawn on the sheet");
        var row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true, Margin = System.Windows.Forms.Padding.Empty,
            MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(220), 0)
        };
        row.Controls.AddRange([_linkEditButton, _linkFollowButton, _linkRemoveButton]);
        _linkButtonsRow = row;
        AddSection("Link", null);
        AddRow("Goes to:", _linkTargetLabel);
        AddRow("", _linkNoteLabel);
        AddRow("Border:", _linkBorderBox);
        AddRow("Colour:", _linkColourButton);
        AddRow("", row);

        _linkBorderBox.SelectedIndexChanged += (_, _) =>
        {
            // Changes made while _syncingInspector is set, or with nothing selected, are ignored,
            // so filling the box from a link doesn't send a patch back.
            if (_syncingInspector || _selectedLink is null || _linkBorderBox.SelectedIndex < 0) return;
            // Each patch carries both settings: a border change sends the shown colour, and a
            // colour change sends the link's current border.
            UpdateSelectedLink(Links.BorderPatch(Links.Borders[_linkBorderBox.SelectedIndex].Value, _linkColourShown));
        };
        _linkColourButton.Click += (_, _) =>
        {
            // A cancelled colour chooser returns no string, and nothing is patched.
            if (_selectedLink is null || ChooseColour(_linkColourShown) is not string colour) return;
            UpdateSelectedLink(Links.ColourPatch(colour, Links.BorderOf(_selectedLink)));
        };
        _linkEditButton.Click += (_, _) => EditSelectedLink();
        _linkFollowButton.Click += (_, _) => FollowSelectedLink();
        _linkRemoveButton.Click += (_, _) => RemoveSelectedLink();
    }

    private Control[] LinkRowControls => [_linkTargetLabel, _linkNoteLabel, _linkBorderBox,
        _linkColourButton, _linkButtonsRow];

    // True while a link (or a space list) is what's showing: the title moves onto the panel and target
    // and border show instead of the markup rows.
    private bool ShowLinkInspector()
    {
        // A selected link shows only while no markups are selected.
        bool showLink = _selectedLink is not null && _selection.Count == 0;
        bool showList = Spaces.ShowsList(_tool, _selection.Count, _selectedLink is not null);
        if (!showLink && !showList)
        {
            // Neither view is showing, so the link and space rows are hidden and the caller
            // carries on with the markup rows.
            foreach (Control control in LinkRowControls.Concat(SpaceListRowControls)) ShowRow(control, false);
            return false;
        }
        foreach (Control control in _rowLabels.Keys.ToList()) ShowRow(control, false);   // the markup rows
        bool editable = EditionRules.InspectorEditable(Edition.IsPro);

        // The space list shows only when the link view doesn't claim the panel.
        if (showList && !showLink)
        {
            ShowSpacesList(editable);
            return true;
        }

        System.Text.Json.Nodes.JsonObject link = _selectedLink!;
        _inspectorTitle.Text = Links.PanelTitle(link);
        _inspectorHint.Text = "";
        _inspectorHint.Visible = false;
        _linkTargetLabel.Text = Links.TargetOf(link);
        _linkNoteLabel.Text = Links.PanelNote(link, "Ctrl-click");
        _linkBorderBox.SelectedIndex = Links.BorderIndex(Links.BorderOf(link));
        _linkColourShown = Links.ColourOf(link);
        _linkColourButton.Text = _linkColourShown;
        // The old swatch is released only after the button holds the new one.
        System.Drawing.Image? previous = _linkColourButton.Image;
        _linkColourButton.Image = InspectorSwatch(_linkColourShown);
        ReleaseInspectorSwatch(previous);
        // Links marked as other can still change border and colour or be removed, but can't be
        // edited or followed.
        bool foreign = Links.IsOther(link);
        _linkColourButton.Enabled = _linkBorderBox.Enabled = _linkRemoveButton.Enabled =
            editable && Allowed(Command.Links);
        _linkEditButton.Enabled = editable && Allowed(Command.EditLink) && !foreign;
        _linkFollowButton.Enabled = !foreign;
        ShowRow(_linkTargetLabel);
        // The note row shows only when there is note text.
        ShowRow(_linkNoteLabel, _linkNoteLabel.Text.Length > 0);
        ShowRow(_linkBorderBox);
        ShowRow(_linkColourButton);
        ShowRow(_linkButtonsRow);
        UpdateInspectorSections();
        return true;
    }

    // Patches the selected link, addressed by its id.
    private void UpdateSelectedLink(System.Text.Json.Nodes.JsonObject patch)
    {
        // Nothing is sent without a non-empty id and permission to change links.
        if (_selectedLink is not { } link || Markup.Text(link, "id") is not { Length: > 0 } id
            || !Allowed(Command.Links)) return;
        ExecAsync(Links.UpdatePatchScript(id, patch));
    }

    private void EditSelectedLink()
    {
        if (_selectedLink is not null && Allowed(Command.EditLink))
            ShowLinkDialog(LinkDraft.FromLink(_selectedLink, AppSettings.LinkColour));
    }

    private void FollowSelectedLink()
    {
        if (_selectedLink is not null && Markup.Text(_selectedLink, "id") is { Length: > 0 } id)
            ExecAsync(Links.FollowScript(id));
    }

    private void RemoveSelectedLink()
    {
        if (_selectedLink is not null && Allowed(Command.RemoveLink))
            ExecAsync(Links.RemoveScript());
    }

    private bool ShowLinkContextMenu(ContextRequest request)
    {
        // Returning false lets the caller show its own menu instead.
        if (request.Ids.Count > 0 || _selectedLink is null) return false;   // a markup under the pointer wins
        var sheet = new ContextMenuStrip();
        foreach (Command? command in EditionRules.LinkContextMenu(Edition.IsPro))
        {
            // A null entry in the command list stands for a separator.
            if (command is not Command c) { sheet.Items.Add(new ToolStripSeparator()); continue; }
            // Commands that LinkContextItem doesn't handle return null and are left out.
            if (LinkContextItem(c, request, overLink: true) is ToolStripItem item) sheet.Items.Add(item);
        }
        ShowOverDrawing(sheet, request);
        return true;
    }

    private ToolStripItem? LinkContextItem(Command command, ContextRequest request, bool overLink)
        => command switch
        {
            Command.FollowLink => Item("&Follow Link", FollowSelectedLink, _selectedLink is not null && !Links.IsOther(_selectedLink)),
            Command.EditLink => Item("&Edit Link…", EditSelectedLink, _selectedLink is not null && !Links.IsOther(_selectedLink)),
            Command.RemoveLink => Item("&Remove Link", RemoveSelectedLink, true),
            Command.AddLink => Item("Add L&ink to Markup…", AddLinkToSelectedMarkup,
                                    request.Ids.Count == 1 && LinksAvailable),
            Command.FitPage => Item("&Fit Page", () => Call("fit"), true),
            _ => null
        };

    // Opens a link's address once the user confirms it.
    private void OpenLinkAddress(string href)
    {
        // Addresses that Links.IsOpenable turns down are ignored without asking; others open only
        // after OK.
        if (IsDisposed || !Links.IsOpenable(href)) return;
        if (Alert.Show(this, "Open link?\n\n" + href, Edition.DisplayName,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
            == DialogResult.OK)
            OpenExternal(href);
    }

    // Right of the status bar: the address under the pointer, else the selection count.
    private string BandRightText() => Links.Band(_linkHover,
        _selection.Count > 0 ? Look.BandRight(null, _selection.Count) : "");

    #endregion
}
