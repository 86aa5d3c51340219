/*
 * Keeps the current sheet's spaces in _sheetSpaces, lists them in the inspector for renaming and
 * deleting, and offers a command that copies them to every sheet. Changes go to the page as
 * scripts built by Spaces. The page reports back through OnSpacesMessage, which refreshes
 * _sheetSpaces, the inspector and the commands. A new space prompts for a name, and cancelling the
 * prompt removes the space.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm
{
    private void ResetSpaces()
    {
        // Emptying the key as well means the next ShowSpacesList always rebuilds its rows.
        _sheetSpaces = Array.Empty<SpaceInfo>();
        _spacesShownKey = "";
    }

    private void AddCopySpacesItem(ToolStripMenuItem tools)
    {
        _copySpacesMenuItem = Gate(Doc(Feature(Item("Cop&y Spaces to All Sheets", Keys.None,
            (_, _) => _ = CopySpacesToAllSheetsAsync()), "spaces.add")), Command.Spaces);
        tools.DropDownItems.Add(_copySpacesMenuItem);
        tools.DropDownItems.Add(SpacesFromRoomsItem());
    }

    // Enabled per sheet: copying needs a sheet that has some.
    private void UpdateSpacesCommands()
    {
        if (_copySpacesMenuItem is not null)
        {
            // &= can only turn the item off, so a disable applied earlier stays in place.
            _copySpacesMenuItem.Enabled &= Spaces.CanCopy(_sheetSpaces.Count, SheetCount);
        }
    }

    private async Task CopySpacesToAllSheetsAsync()
    {
        // The menu item and the inspector button both call here, so the checks are repeated rather
        // than trusting the caller's enabled state.
        if (!Allowed(Command.Spaces) || !HasPageFunction("spaces.add") ||
            !Spaces.CanCopy(_sheetSpaces.Count, SheetCount))
        {
            return;
        }

        var label = _model.LabelFor(_pageIndex);
        if (Alert.Show(this,
                Spaces.CopyTitle(_sheetSpaces.Count, label) + "\n\n" +
                "Each lands in the same place on every sheet that doesn't already have a space with its name. " +
                "Markups inside them get the space's name. Undo takes them back off.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }

        var res = await PageAsync("return window.allelin.spaces.copyToAll(page);", Spaces.CopyArgs(_pageIndex));
        if (IsDisposed)
        {
            return;
        }

        // A successful copy of zero spaces means every other sheet already had them. A failure
        // shows the page's error, and a copy of one or more shows nothing.
        if (res.Ok && Spaces.CopiedCount(res.Value) == 0)
        {
            Alert.Show(this, "Every other sheet already has these spaces", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (!res.Ok)
        {
            Alert.Show(this, $"Couldn't copy the spaces\n\n{res.Error}", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnSpacesMessage(SpacesMessage message)
    {
        // The page's list replaces the held one, then the inspector and command states are
        // recomputed from it.
        _sheetSpaces = message.Spaces;
        UpdateInspector();
        UpdateCommands();
    }

    private void AskSpaceName(SpaceAddedMessage added)
    {
        if (IsDisposed || !Allowed(Command.Spaces))
        {
            return;
        }

        var name = InputDialog.Ask(this, "Name This Space",
            "Markups inside it get this name in their Space column (Markups List ⋯ ▸ By Space groups them).",
            added.Name);
        // A cancelled prompt removes the new space instead of leaving it with its default name.
        if (name is null)
        {
            ExecAsync(Spaces.RemoveScript(added.Id));
            return;
        }

        RenameSpace(added.Id, name);
    }

    private void RenameSpace(string id, string name)
    {
        // A name that CleanName rejects with null sends no rename.
        var clean = Spaces.CleanName(name);
        if (clean is not null)
        {
            ExecAsync(Spaces.RenameScript(id, clean));
        }
    }

    private void BuildSpacesRows()
    {
        _spacesEmptyLabel.MaximumSize = new Size(LogicalToDeviceUnits(210), 0);
        new ThemedToolTip().SetToolTip(_spacesCopyButton, "Put this sheet's spaces on every other sheet, in the same place");
        AddSection("Spaces");
        AddRow("", _spacesPanel);
        AddRow("", _spacesEmptyLabel);
        AddRow("", _spacesCopyButton);
        _spacesCopyButton.Click += (_, _) => _ = CopySpacesToAllSheetsAsync();
    }

    private Control[] SpaceListRowControls =>
        new Control[] { _spacesPanel, _spacesEmptyLabel, _spacesCopyButton };

    private void ShowSpacesList(bool editable)
    {
        _inspectorTitle.Text = Spaces.ListHeading(_sheetSpaces.Count);
        _inspectorHint.Text = "";
        _inspectorHint.Visible = false;

        // Rebuilding the colour panels and dropping the name field under the cursor would be worse
        // than the list being a frame behind; only build when something changed.
        var key = string.Join("\n", _sheetSpaces.Select(s => $"{s.Id}\t{s.Name}\t{s.Colour}")) + (editable ? "\te" : "\tr");
        if (key != _spacesShownKey)
        {
            _spacesShownKey = key;
            foreach (Control c in _spacesPanel.Controls.Cast<Control>().ToList())
            {
                _spacesPanel.Controls.Remove(c);
                c.Dispose();
            }

            foreach (var space in _sheetSpaces)
            {
                _spacesPanel.Controls.Add(SpaceRow(space, editable));
            }
        }

        _spacesCopyButton.Enabled = editable && Allowed(Command.Spaces);
        // The list and copy button show only when there are spaces, and the empty label only when
        // there are none.
        ShowRow(_spacesPanel, _sheetSpaces.Count > 0);
        ShowRow(_spacesEmptyLabel, _sheetSpaces.Count == 0);
        ShowRow(_spacesCopyButton, _sheetSpaces.Count > 0);
        UpdateInspectorSections();
    }

    private Control SpaceRow(SpaceInfo space, bool editable)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        // Colour used when Styles.Rgb returns null for the stored colour.
        var c = Styles.Rgb(space.Colour) ?? (37, 99, 201);
        var swatch = new Panel
        {
            Width = LogicalToDeviceUnits(10),
            Height = LogicalToDeviceUnits(10),
            BackColor = Color.FromArgb(c.Item1, c.Item2, c.Item3),
            Margin = new Padding(0, LogicalToDeviceUnits(8), LogicalToDeviceUnits(6), 0),
        };
        var name = new TextBox { Text = space.Name, Width = LogicalToDeviceUnits(140), ReadOnly = !editable,
            AccessibleName = "Space name" };
        new ThemedToolTip().SetToolTip(name, "Type over the name to rename the space");
        name.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                RenameSpace(space.Id, name.Text);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = e.SuppressKeyPress = true;
                // Clearing the key forces a rebuild, which puts the stored name back in the box
                // and drops the typed text.
                _spacesShownKey = "";
                ShowSpacesList(editable);
            }
        };
        // Leaving the box commits the name the same way Enter does.
        name.Leave += (_, _) => RenameSpace(space.Id, name.Text);
        var delete = new Button { Text = "✕", AutoSize = true, Enabled = editable && Allowed(Command.Spaces), AccessibleName = "Delete space" };
        new ThemedToolTip().SetToolTip(delete, "Delete this space (markups in it lose its name)");
        // Deletion goes straight to the page script. The row disappears when the page's next
        // spaces message triggers a rebuild.
        delete.Click += (_, _) => ExecAsync(Spaces.RemoveScript(space.Id));
        row.Controls.AddRange(new Control[] { swatch, name, delete });
        return row;
    }
}
