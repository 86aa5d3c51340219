/*
 * Builds the Views submenu and the Filter pull-down for the markups list, and moves the list
 * between its live state and stored arrangements. ListViewRows keeps the engine's rows in
 * _listUnfiltered before filtering them by _viewFilters, and both menus are cleared and rebuilt
 * from that state each time they open rather than kept in step. Every filter choice goes through
 * SetListFilters, which swaps in a new arrangement and refreshes the list. CaptureListArrangement
 * folds sort, grouping, text filter, time filter, scope and table layout onto _viewFilters,
 * ApplyListView pushes a stored one back, and CurrentListView compares the two to find which view
 * is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

// Custom list views: the Views menu with save/rename/delete, the Filter menu, and the round trip
// from a stored view back onto the list.
internal sealed partial class MainForm
{
    // The Views submenu leads the pull-down.
    private void AddListViewItems(ToolStripDropDownButton menu)
    {
        _viewsItem = new ToolStripMenuItem("Views")
        {
            ToolTipText = "Saved arrangements of the list: columns, grouping, sort and filters"
        };
        // A placeholder, so the item has a child and opens as a submenu; FillViewsMenu clears it
        // and builds the real items each time it opens.
        _viewsItem.DropDownItems.Add(new ToolStripMenuItem("Save View…"));
        _viewsItem.DropDownOpening += (_, _) => FillViewsMenu();
        // Both inserts go to index 0, so the second lands in front of the first: the menu reads
        // Views, then the separator, then the items that were already there.
        menu.DropDownItems.Insert(0, new ToolStripSeparator());
        menu.DropDownItems.Insert(0, _viewsItem);
    }

    // The pipeline step between the engine's list and RefreshList: remember it unfiltered (the filter
    // menu's choices still have to be there when a filter empties the list), then apply the menu filter.
    private List<MarkupRow> ListViewRows(List<MarkupRow> rows)
    {
        _listUnfiltered = rows;
        return ListViews.FilterRows(rows, _viewFilters);
    }

    private void AddListFilterButton()
    {
        _listFilterButton = new FlatPullDownButton(FlatPullDownButton.GlyphKind.Filter)
        {
            Text = "Filter",
            ToolTipText = "Show only some markups: by status, author, sheet or layer, only measurements, or changed since a time",
            AutoToolTip = false,
            AccessibleName = "Filter the Markups List"
        };
        // Placeholder so the pull-down has a child to open; FillListFilterMenu clears it and
        // rebuilds the whole menu on every opening.
        _listFilterButton.DropDownItems.Add(new ToolStripMenuItem("Clear Filters"));
        _listFilterButton.DropDown.ShowItemToolTips = true;
        _listFilterButton.DropDownOpening += (_, _) => FillListFilterMenu();
        _listBar.Items.Add(_listFilterButton);
    }

    // Checks show on the parents; each submenu lists only what's in this list.
    // An empty one shows one disabled line rather than vanishing.
    private void FillListFilterMenu()
    {
        // Wraps one filter category: the parent's check says that category has at least one choice
        // on, whatever the children are.
        ToolStripMenuItem Sub(string title, bool on, IEnumerable<ToolStripItem> children)
        {
            var menu = new ToolStripMenuItem(title) { Checked = on };
            var items = children.ToList();
            if (items.Count == 0) items.Add(new ToolStripMenuItem("None on these markups") { Enabled = false });
            menu.DropDownItems.AddRange(items.ToArray());
            return menu;
        }

        var items = _listFilterButton.DropDownItems;
        items.Clear();
        // A snapshot used only for the check marks; the click handlers read _viewFilters when
        // clicked, so a toggle builds on whatever arrangement is current then.
        ListArrangement a = _viewFilters;
        items.Add(Sub("Status", a.Statuses.Count > 0,
                      ListFilter.StatusChoices(ProfileStatuses.Current, _listUnfiltered).Select(
                          name => new ToolStripMenuItem(name, null, (_, _) => SetListFilters(
                                                            ListFilter.ToggleStatus(_viewFilters, name)))
                          { Checked = a.Statuses.Contains(name) })));
        // The label doubles each "&" so it shows as a literal character rather than a mnemonic,
        // while the raw author name is what gets toggled and compared.
        items.Add(Sub("Author", a.Authors.Count > 0,
                      ListFilter.AuthorChoices(_listUnfiltered).Select(
                          name => new ToolStripMenuItem(
                              Markup.AuthorOrBlank(name).Replace("&", "&&"),
                              null,
                              (_, _) => SetListFilters(ListFilter.ToggleAuthor(_viewFilters, name)))
                          { Checked = a.Authors.Contains(name) })));
        var sheetMenu = new List<ToolStripItem>();
        // "This Sheet" is offered only when the document has sheets; it is checked when the filter
        // is exactly the sheet with the current page's label.
        if (SheetCount > 0)
        {
            string here = _model.LabelFor(_pageIndex);
            sheetMenu.Add(Toggle("This Sheet", ListFilter.IsThisSheet(_viewFilters, here),
                x => ListFilter.OnlySheet(x, here)));
        }
        // "All Sheets" is checked when no sheet is selected, and choosing it empties the sheet
        // set.
        sheetMenu.Add(Toggle("All Sheets", _viewFilters.Sheets.Count == 0, ListFilter.EverySheet));
        List<string> sheets = ListFilter.SheetChoices(_listUnfiltered);
        // The separator appears only if the rows carry sheet names to list below it.
        if (sheets.Count > 0) sheetMenu.Add(new ToolStripSeparator());
        sheetMenu.AddRange(sheets.Select(name => new ToolStripMenuItem(name, null,
                                          (_, _) => SetListFilters(ListFilter.ToggleSheet(_viewFilters, name)))
                                          { Checked = a.Sheets.Contains(name) }));
        items.Add(Sub("Sheet", a.Sheets.Count > 0, sheetMenu));
        items.Add(Sub("Layer", a.Layers.Count > 0,
                      ListFilter.LayerChoices(_listUnfiltered).Select(
                          name => new ToolStripMenuItem(name, null, (_, _) => SetListFilters(
                                                            ListFilter.ToggleLayer(_viewFilters, name)))
                          { Checked = a.Layers.Contains(name) })));
        items.Add(Toggle("Measurements Only", a.MeasurementsOnly, ListFilter.ToggleMeasurements));
        items.Add(Toggle("Has Photos", a.PhotosOnly, ListFilter.TogglePhotos));
        items.Add(new ToolStripSeparator());
        // The time filter item shows the current cutoff in its title and is checked while one is
        // set; it needs the window ready and a document id and path before it can be picked.
        items.Add(new ToolStripMenuItem(HistoryRows.ChangedSinceTitle(ChangedSince,
                                                                      System.Globalization.CultureInfo.CurrentCulture)
                                            .Replace("&", "&&"), null, (_, _) => PickListTimeFilter())
        {
            Checked = ChangedSince.HasValue,
            Enabled = _ready && _docId is not null && _path is not null,
            ToolTipText = "List only the markups created or modified after a time"
        });
        items.Add(new ToolStripSeparator());
        // The count includes the time filter, so with only a time cutoff set the item is still
        // enabled.
        var clear = new ToolStripMenuItem("Clear Filters", null, (_, _) => ClearListFilters())
        { Enabled = ListFilter.Count(a, ChangedSince.HasValue) > 0 };
        items.Add(clear);
        // Ends the method before the local Toggle function declared below it.
        return;

        // Builds a checked item whose click applies the given change to the arrangement current at
        // click time.
        ToolStripMenuItem Toggle(string title, bool on, Func<ListArrangement, ListArrangement> bit)
            => new(title, null, (_, _) => SetListFilters(bit(_viewFilters))) { Checked = on };
    }

    private void SetListFilters(ListArrangement a)
    {
        _viewFilters = a;
        RefreshList();
    }

    private void ClearListFilters()
    {
        _viewFilters = ListFilter.Cleared(_viewFilters);
        // Only one refresh happens on either branch, since ClearChangedFilter does its own.
        if (ChangedSince.HasValue) ClearChangedFilter();   // also refreshes
        else RefreshList();
    }

    // Kept in step with the arrangement so the button says what the list is showing.
    private void UpdateListFilterButton()
    {
        if (_listFilterButton is null) return;
        // n counts the active filters plus one for a time cutoff; a count of 0 turns the button's
        // active look off and describes it as "off".
        int n = ListFilter.Count(_viewFilters, ChangedSince.HasValue);
        _listFilterButton.Text = ListFilter.Title(n);
        _listFilterButton.ToolTipText = ListFilter.ButtonTip(n);
        _listFilterButton.AccessibleDescription = n > 0 ? $"{n} on" : "off";
        if (_listFilterButton is FlatPullDownButton flat) flat.Active = n > 0;
    }

    // What the open list is right now, columns included.
    private ListArrangement CaptureListArrangement()
        => _viewFilters with
        {
            Sort = _list.Sort,
            Groups = _list.ShowGroups,
            ModifiedBy = AppSettings.ListShowModifiedBy,
            Filter = _filterBox.Text.Trim(),
            ChangedSince = ChangedSince,
            WholeSet = _listScope == ListScope.Set,
            Table = _tableState.Layout
        };

    // The name of the stored view the list is showing.
    private string CurrentListView()
        => ListViews.Current(ListViews.Stored, CaptureListArrangement(),
                             AppSettings.ListView.Length > 0 ? AppSettings.ListView : null,
                             _setFolder is not null);

    private void FillViewsMenu()
    {
        var items = _viewsItem.DropDownItems;
        items.Clear();
        // Read once so the Find and IsChanged checks below see the same list the items were built
        // from.
        List<SavedListView> stored = ListViews.Stored;
        string current = CurrentListView();
        // The view whose name matches the list's current arrangement gets the check mark.
        foreach (SavedListView view in ListViews.Effective(stored))
        {
            items.Add(new ToolStripMenuItem(view.Name.Replace("&", "&&"), null,
                                            (_, _) => ApplyListView(view))
            {
                Checked = view.Name == current,
                ToolTipText = ListViews.Describe(view)
            });
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Save View…", null, (_, _) => SaveListViewAs()));
        // last is the view named in AppSettings.ListView; an empty setting means no view has been
        // applied or saved, and then none of the update, rename, delete or reset items appear.
        SavedListView? last = AppSettings.ListView.Length > 0 ? ListViews.Find(stored, AppSettings.ListView) : null;
        if (last is not null)
        {
            // Disabled when the list already matches that view, since saving would change nothing.
            items.Add(new ToolStripMenuItem(ListViewText.Update(last.Name).Replace("&", "&&"), null,
                                            (_, _) => SaveListView(last.Name))
            {
                Enabled = current != last.Name,
                ToolTipText = "Save the list as it is now under this view's name"
            });
            // Built-in views can't be renamed or deleted; instead they offer a reset, and only
            // once their stored form differs from the shipped one.
            if (!ListViews.IsBuiltin(last.Name))
            {
                items.Add(new ToolStripMenuItem("Rename View…", null, (_, _) => RenameListView(last.Name)));
                items.Add(new ToolStripMenuItem("Delete View", null, (_, _) => DeleteListView(last.Name)));
            }
            else if (ListViews.IsChanged(stored, last.Name))
            {
                items.Add(new ToolStripMenuItem(ListViewText.Reset(last.Name), null,
                                                (_, _) => ResetListView(last.Name))
                {
                    ToolTipText = "Back to the view as JalneTro ships it"
                });
            }
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Manage Views…", null, (_, _) => ManageListViews()));
    }

    // Puts a stored view back onto the list: filters, columns, sort, grouping, text filter, time
    // filter and scope.
    private void ApplyListView(SavedListView view)
    {
        ListArrangement a = view.Arrangement;
        _viewFilters = a;
        // A view with no table layout leaves the current columns as they are.
        if (a.Table is not null) _tableState.Set(a.Table);
        _list.SetSort(a.Sort);
        _list.ShowGroups = a.Groups;
        // Grouping is both applied to the list and kept in settings.
        AppSettings.ListGroupHeaders = a.Groups;
        // Written only when it differs from the stored setting.
        if (AppSettings.ListShowModifiedBy != a.ModifiedBy) AppSettings.ListShowModifiedBy = a.ModifiedBy;
        _modifiedByBuilt = a.ModifiedBy;
        _filterBox.Text = a.Filter;
        // The text box change may have started the filter timer; stopping it leaves the single
        // refresh at the end to apply the new text.
        _filterTimer.Stop();
        // Ties the view's time cutoff to the document now open.
        _changesPath = _path;
        _changedSince = a.ChangedSince;
        AppSettings.ListView = view.Name;
        // Whole-set scope takes effect only with a set folder open in Pro; otherwise it falls back
        // to the default scope.
        ListScope scope = a.WholeSet && _setFolder is not null && Edition.IsPro ? ListScope.Set : default;
        if (scope != _listScope)
        {
            // A scope change ends here without RefreshList, leaving the reload to
            // SetListScopeAsync.
            SetListScopeAsync(scope);
            return;
        }
        RefreshList();
    }

    // Names the arrangement the list is showing and stores it. A name already taken by another view
    // is confirmed before it is replaced.
    private void SaveListViewAs()
    {
        string? name = ListViews.CleanName(InputDialog.Ask(this, "Save View",
                                                           "Save the list's columns, grouping, sort and filters as a view. Views are for every document and travel in profiles.",
                                                           AppSettings.ListView, false));
        // A null name, from a cancelled dialog or a name CleanName turns down, saves nothing.
        if (name is null) return;
        SavedListView? taken = ListViews.Find(ListViews.Stored, name);
        // Confirmation is asked only when the name belongs to a view other than the last one used.
        // Example: with "Review" last used, saving as "Review" goes straight through, but saving
        // as an existing "Open" asks first; Cancel leaves both untouched.
        if (taken is not null && taken.Name != AppSettings.ListView
            && Alert.Show(this, ListViewText.ReplaceTitle(taken.Name)
                              + "\n\nA view with that name exists. Replacing it saves the list as it is now under that name.",
                          Edition.DisplayName,
                          MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                          MessageBoxDefaultButton.Button1) != DialogResult.OK)
        {
            return;
        }
        SaveListView(name);
    }
}
