/*
 * Builds and runs a modal dialog for opening or saving a file in a cloud account, while all
 * selection, listing, filter and status state lives in CloudPickerModel. The model raises Changed,
 * and Render redraws the tree, breadcrumb, list and buttons from it. Each part first compares a
 * text signature of its data with the last one drawn and skips rebuilding when they match, so
 * repeated renders keep scroll position and selection. The _rendering flag stops the control
 * events those renders fire from being fed back into the model. Run shows the form only when
 * CloudAccounts.Shared exists, Shown renders once and then awaits the model's StartAsync, and
 * Accept stores the model's Pick as Result and closes with OK.
 */
namespace Allelin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Åbn- eller gem-dialogen for filer i skyen: konti til venstre, mappen i den valgte konto til højre og nederst det,
/// brugeren skal skrive eller vælge. Valg, antal og tilstand kommer fra <see cref="CloudPickerModel"/> - her bor vinduet
/// og knapperne.
/// </summary>
internal sealed class CloudPickerForm : SheetForm
{
  /// <summary>
  /// The only holder of picker state: every handler writes user input into it, and every Render
  /// reads its properties back out.
  /// </summary>
  private readonly CloudPickerModel _model;

  /// <summary>
  /// Accounts are top-level nodes with their root folders as children; HideSelection is off so the
  /// root of the folder in view stays highlighted while focus is in the list.
  /// </summary>
  private readonly TreeView _tree = new()
  {
    HideSelection = false,
    ShowLines = false,
    ShowRootLines = true,
    FullRowSelect = true,
    Dock = DockStyle.Fill,
    BorderStyle = BorderStyle.None,
  };

  private readonly Button _addAccount = new() { Text = "Add Account…", AutoSize = true, Dock = DockStyle.Top };

  /// <summary>
  /// Refilled by RenderCrumbs with one button per folder on the path; WrapContents is off so the
  /// path stays on one line.
  /// </summary>
  private readonly FlowLayoutPanel _crumbs = new()
  {
    AutoSize = false,
    WrapContents = false,
    Dock = DockStyle.Fill,
    Margin = new Padding(0),
    AutoScroll = false,
  };

  private readonly TextBox _search = new() { Width = Units.X(180), Anchor = AnchorStyles.Right };

  /// <summary>
  /// Each row carries its CloudItem in Tag, and single selection matches the one Selected item the
  /// model tracks.
  /// </summary>
  private readonly ListView _list = new()
  {
    View = View.Details,
    FullRowSelect = true,
    MultiSelect = false,
    HideSelection = false,
    Dock = DockStyle.Fill,
    BorderStyle = BorderStyle.FixedSingle,
    ShowItemToolTips = true,
  };

  private readonly Label _note = new()
  {
    AutoSize = false,
    TextAlign = ContentAlignment.MiddleCenter,
    Dock = DockStyle.Fill,
    UseMnemonic = false,
  };

  private readonly Button _tryAgain = new() { Text = "Try Again", AutoSize = true, Anchor = AnchorStyles.None };

  /// <summary>
  /// This panel and _emptyPanel share the list's cell and cover it when visible, one for status or
  /// error text with a retry button, the other for the no-accounts case.
  /// </summary>
  private readonly Panel _notePanel = new() { Dock = DockStyle.Fill, Visible = false };

  private readonly Panel _emptyPanel = new() { Dock = DockStyle.Fill, Visible = false };

  private readonly Button _emptyAdd = new()
  {
    Text = "Add Account…",
    AutoSize = true,
    Anchor = AnchorStyles.None,
  };

  private readonly TextBox _name = new() { Dock = DockStyle.Fill };

  private readonly Button _newFolder = new() { Text = "New Folder…", AutoSize = true };

  private readonly Label _count = new()
  {
    AutoSize = true,
    ForeColor = Chrome.TextMuted,
    Anchor = AnchorStyles.Left,
    UseMnemonic = false,
  };

  private readonly Button _cancel = new()
  {
    Text = "Cancel",
    AutoSize = true,
    DialogResult = DialogResult.Cancel,
  };

  private readonly Button _main = new() { Text = "Open", AutoSize = true };

  private readonly ContextMenuStrip _accountMenu = new();

  /// <summary>
  /// The keys "folder" and "pdf" added in the constructor are the ImageKey values RenderList
  /// assigns.
  /// </summary>
  private readonly ImageList _icons = new() { ColorDepth = ColorDepth.Depth32Bit };

  /// <summary>
  /// Last signatures drawn. Each starts empty, so the first Render builds any part whose data gives
  /// a non-empty signature; an empty account list or path gives an empty signature and leaves its
  /// control as it is.
  /// </summary>
  private string _treeSignature = "";
  private string _listSignature = "";
  private string _crumbSignature = "";

  /// <summary>
  /// Sat, mens vinduet selv fylder kontrollerne, så de hændelser, det udløser, ikke sendes videre til modellen.
  /// </summary>
  private bool _rendering;

  /// <summary>
  /// Set only by Accept, just before the form closes with OK.
  /// </summary>
  public CloudPick? Result { get; private set; }

  private CloudPickerForm(
    CloudPickerMode mode,
    CloudAccounts accounts,
    string saveName)
  {
    // The model is created before any control text is set, since the title and later the button
    // texts are read from it.
    _model = new CloudPickerModel(mode, accounts, null, saveName);
    Text = _model.Title;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    // Ingen programikon på et sheet, en taskbar er der ikke.
    ShowIcon = false;
    StartPosition = FormStartPosition.CenterParent;
    AutoScaleMode = AutoScaleMode.Dpi;
    Font = new Font("Segoe UI", 9F);
    // Sizes are in 96-dpi logical units and scaled to the monitor, so at 144 dpi the 760 by 520
    // client area becomes 1140 by 780.
    ClientSize = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(520));
    MinimumSize = new Size(LogicalToDeviceUnits(560), LogicalToDeviceUnits(380));
    // Lets OnKeys see keystrokes before the focused control does, which the shortcut handling
    // relies on.
    KeyPreview = true;

    _icons.ImageSize = new Size(LogicalToDeviceUnits(16), LogicalToDeviceUnits(16));
    // Both icons are drawn by Glyph at the same device size as ImageSize.
    _icons.Images.Add("folder", Glyph(folder: true));
    _icons.Images.Add("pdf", Glyph(folder: false));
    _list.SmallImageList = _icons;
    _list.Columns.Add("Name", LogicalToDeviceUnits(300));
    _list.Columns.Add("Modified", LogicalToDeviceUnits(140));
    _list.Columns.Add("Size", LogicalToDeviceUnits(80), HorizontalAlignment.Right);

    _search.PlaceholderText = "Search";
    // The save box shows the name without its extension, so "Report.PDF" appears as "Report".
    _name.Text = NameWithoutExtension(saveName);

    // ----- sidebar -----
    Panel sidebar = new()
    {
      Dock = DockStyle.Fill,
      Padding = new Padding(0, 0, LogicalToDeviceUnits(8), 0),
    };
    // The Fill tree goes in before the Top button, so the button takes its strip at the top first
    // and the tree fills what is left.
    sidebar.Controls.Add(_tree);
    sidebar.Controls.Add(_addAccount);

    // ----- right pane -----
    TableLayoutPanel noteOnly = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 2,
    };
    noteOnly.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
    noteOnly.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
    // Docked to the top of the upper half-height row, with Try Again anchored to the top of the
    // lower row, so the message and button meet near the middle.
    _note.Dock = DockStyle.Top;
    _note.Height = LogicalToDeviceUnits(40);
    noteOnly.Controls.Add(_note, 0, 0);
    _tryAgain.Anchor = AnchorStyles.Top;
    noteOnly.Controls.Add(_tryAgain, 0, 1);
    _notePanel.Controls.Add(noteOnly);

    TableLayoutPanel emptyRow = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 2,
    };
    emptyRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
    emptyRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
    emptyRow.Controls.Add(new Label
    {
      Text = "Sign in to a service to see its files.",
      AutoSize = false,
      Dock = DockStyle.Top,
      Height = LogicalToDeviceUnits(40),
      TextAlign = ContentAlignment.MiddleCenter,
      UseMnemonic = false,
    }, 0, 0);
    _emptyAdd.Anchor = AnchorStyles.Top;
    emptyRow.Controls.Add(_emptyAdd, 0, 1);
    _emptyPanel.Controls.Add(emptyRow);

    Panel listCell = new() { Dock = DockStyle.Fill };
    listCell.Controls.Add(_list);
    listCell.Controls.Add(_notePanel);
    listCell.Controls.Add(_emptyPanel);
    // Bringing both panels to the front makes them cover the list when visible; the empty panel
    // ends up topmost.
    _notePanel.BringToFront();
    _emptyPanel.BringToFront();

    TableLayoutPanel topRow = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1,
      Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)),
    };
    topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    topRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    topRow.Controls.Add(_crumbs, 0, 0);
    topRow.Controls.Add(_search, 1, 0);

    // The Save As row exists in both modes but is shown only when saving.
    TableLayoutPanel saveRow = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1,
      Visible = mode == CloudPickerMode.Save,
      Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0),
    };
    saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    saveRow.Controls.Add(new Label
    {
      Text = "Save As:",
      AutoSize = true,
      Anchor = AnchorStyles.Left | AnchorStyles.Right,
      TextAlign = ContentAlignment.MiddleLeft,
    }, 0, 0);
    saveRow.Controls.Add(_name, 1, 0);

    TableLayoutPanel buttons = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 5,
      RowCount = 1,
      Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0),
      AutoSize = true,
    };
    buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    _newFolder.Visible = mode == CloudPickerMode.Save;
    buttons.Controls.Add(_newFolder, 0, 0);
    // An empty label in the percent column takes the spare width and pushes the count and the two
    // buttons to the right.
    buttons.Controls.Add(new Label { AutoSize = true }, 1, 0);
    buttons.Controls.Add(_count, 2, 0);
    foreach (Button button in new[] { _cancel, _main })
    {
      button.MinimumSize = new Size(LogicalToDeviceUnits(80), 0);
    }

    _cancel.Margin = new Padding(LogicalToDeviceUnits(12), 0, 0, 0);
    _main.Margin = new Padding(LogicalToDeviceUnits(12), 0, 0, 0);
    buttons.Controls.Add(_cancel, 3, 0);
    buttons.Controls.Add(_main, 4, 0);

    TableLayoutPanel right = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 4,
      Margin = new Padding(0),
    };
    right.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(32)));
    right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    right.Controls.Add(topRow, 0, 0);
    right.Controls.Add(listCell, 0, 1);
    right.Controls.Add(saveRow, 0, 2);
    right.Controls.Add(buttons, 0, 3);

    TableLayoutPanel columns = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1,
      Padding = new Padding(LogicalToDeviceUnits(16)),
    };
    columns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LogicalToDeviceUnits(208)));
    columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    columns.Controls.Add(sidebar, 0, 0);
    columns.Controls.Add(right, 1, 0);
    Controls.Add(columns);

    // No AcceptButton, so Enter does not press the main button from every control; OnKeys decides
    // what Enter does by where focus is.
    AcceptButton = null;
    // Escape clicks Cancel, whose DialogResult closes the dialog, so Run returns null.
    CancelButton = _cancel;

    // ----- wiring -----
    _accountMenu.Items.Add("Sign Out", null, (_, _) => SignOutSelectedAsync());
    _tree.NodeMouseClick += (_, e) =>
    {
      // Only account nodes get the Sign Out menu; root and error rows ignore right clicks. The
      // node is selected first because SignOutSelectedAsync reads the selected node.
      if (e.Button is MouseButtons.Right && e.Node?.Tag is CloudAccount)
      {
        _tree.SelectedNode = e.Node;
        _accountMenu.Show(_tree, e.Location);
      }
    };
    _tree.AfterSelect += (_, e) =>
    {
      // RenderTree sets SelectedNode itself, and that selection must not open a folder again.
      if (!_rendering)
      {
        TreePickedAsync(e.Node);
      }
    };
    _addAccount.Click += (_, _) => AddAccount();
    _emptyAdd.Click += (_, _) => AddAccount();
    _tryAgain.Click += (_, _) => _model.TryAgainAsync();
    _search.TextChanged += (_, _) =>
    {
      if (!_rendering)
      {
        // Input goes to the model, and RenderList writes the model's filter back into the box
        // under _rendering.
        _model.SetFilter(_search.Text);
      }
    };
    _name.TextChanged += (_, _) =>
    {
      if (_rendering)
      {
        return;
      }

      // The buttons are refreshed right away because the main button's text and enabled state are
      // read from the model.
      _model.SaveName = _name.Text;
      RenderButtons();
    };
    _list.SelectedIndexChanged += (_, _) =>
    {
      if (_rendering)
      {
        return;
      }

      // Null is passed when the selection is cleared, so the model learns about deselection too.
      _model.SelectAsync(_list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as CloudItem : null);
    };
    _list.ItemActivate += (_, _) => ActivateSelectedAsync();
    _main.Click += (_, _) => Accept();
    _newFolder.Click += (_, _) => NewFolderAsync();
    KeyDown += OnKeys;
    // Every model change redraws the whole form through the signature checks.
    _model.Changed += Render;
    CloudAccounts.Changed += OnAccountsChanged;
    FormClosed += (_, _) =>
    {
      // CloudAccounts.Changed er statisk og lever hele kørslen, så hvert vindue afmelder sig
      // i stedet for at lade hændelsen pege på det døde.
      CloudAccounts.Changed -= OnAccountsChanged;
      // The image list and menu are not in the Controls tree, so they are disposed here by hand.
      _icons.Dispose();
      _accountMenu.Dispose();
    };
    Shown += async (_, _) =>
    {
      // Rendering before awaiting StartAsync shows the dialog's layout at once, then focus goes to
      // the name box when saving or to the list when opening.
      Render();
      await _model.StartAsync();
      if (mode == CloudPickerMode.Save)
      {
        _name.Focus();
      }
      else
      {
        _list.Focus();
      }
    };
  }

  /// <summary>
  /// Viser dialogen og giver valget tilbage, eller null når den annulleres, eller der ingen konti er.
  /// <paramref name="saveName"/> er navnet, gem-feltet starter med, uden ".pdf".
  /// </summary>
  public static CloudPick? Run(IWin32Window? owner, CloudPickerMode mode, string saveName = "")
  {
    // Without the shared accounts object the dialog is never shown and the caller gets null.
    CloudAccounts? accounts = CloudAccounts.Shared;
    if (accounts is null)
    {
      return null;
    }

    using CloudPickerForm form = new(mode, accounts, saveName);
    // Result is returned only for OK, which only Accept sets; any other close yields null.
    return form.ShowDialog(owner) == DialogResult.OK ? form.Result : null;
  }

  private static string NameWithoutExtension(string name)
  {
    // The check ignores case and the slice drops the last four characters, so "a.Pdf" gives "a"
    // and "a.txt" stays as it is.
    return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
  }

  private void OnAccountsChanged()
  {
    // The static event can fire after this form is gone or from another thread, so a disposed form
    // does nothing and a foreign thread posts Render to the UI thread.
    if (IsDisposed)
    {
      return;
    }

    if (InvokeRequired)
    {
      BeginInvoke(new Action(Render));
      return;
    }

    Render();
  }

  private void Render()
  {
    if (IsDisposed)
    {
      return;
    }

    // Reset in finally, so an exception while drawing cannot leave control events blocked for
    // good.
    _rendering = true;
    try
    {
      RenderTree();
      RenderCrumbs();
      RenderList();
      RenderButtons();
    }
    finally
    {
      _rendering = false;
    }
  }

  private void RenderTree()
  {
    IReadOnlyList<CloudAccount> accounts = _model.Accounts;
    // One line per account of key, a "!" when signed out, its root ids and any roots error; for
    // example key k1, signed out, roots r1 and r2 gives "k1!:r1,r2", and a new or cleared error
    // also forces a rebuild.
    string signature = string.Join("\n", accounts.Select(a =>
      a.Key + (a.SignedOut ? "!" : "") + ":" + string.Join(",", _model.Roots(a)?.Select(r => r.Id) ?? []) +
      _model.RootsError(a)));
    if (signature != _treeSignature)
    {
      _treeSignature = signature;
      _tree.BeginUpdate();
      _tree.Nodes.Clear();
      foreach (CloudAccount account in accounts)
      {
        string row = CloudWords.AccountRow(account.ProviderName, account.Who)
          + (account.SignedOut ? " · Signed out" : "");
        TreeNode node = new(row)
        {
          Tag = account,
          ToolTipText = row,
          ForeColor = account.SignedOut ? Chrome.TextMuted : Chrome.Text,
        };
        foreach (CloudItem root in _model.Roots(account) ?? [])
        {
          // Root nodes carry an (account, root) tuple so TreePickedAsync can tell them from
          // account nodes; the error row below has no Tag and does nothing when picked.
          node.Nodes.Add(new TreeNode(root.Name)
          {
            Tag = (account, root),
            ToolTipText = root.Name,
          });
        }

        string? error = _model.RootsError(account);
        // A signed-out account shows its marker in the row text instead of the roots error.
        if (error is not null && !account.SignedOut)
        {
          node.Nodes.Add(new TreeNode(error) { ForeColor = Chrome.TextMuted, ToolTipText = error });
        }

        _tree.Nodes.Add(node);
        node.Expand();
      }

      _tree.EndUpdate();
    }

    // The root node of the folder in view stays selected.
    CloudAccount? current = _model.Account;
    // The first crumb is the root of the current path, so the tree highlights the root the open
    // folder lives under.
    CloudItem? folder = _model.Crumbs.FirstOrDefault();
    if (current is not null && folder is not null)
    {
      foreach (TreeNode account in _tree.Nodes)
      {
        if (account.Tag is CloudAccount a && a.Key == current.Key)
        {
          foreach (TreeNode node in account.Nodes)
          {
            // Matched by Id because a rebuilt tree holds new nodes; assigning only when different
            // avoids a needless AfterSelect.
            if (node.Tag is ValueTuple<CloudAccount, CloudItem> pair && pair.Item2.Id == folder.Id
              && _tree.SelectedNode != node)
            {
              _tree.SelectedNode = node;
            }
          }
        }
      }
    }

    // The no-accounts panel is switched here on every render, outside the signature check.
    _emptyPanel.Visible = _model.NoAccounts;
  }

  private void RenderCrumbs()
  {
    IReadOnlyList<CloudItem> path = _model.Crumbs;
    // Id and name per crumb, so a renamed folder on the path also rebuilds the buttons.
    string signature = string.Join("\n", path.Select(c => c.Id + "\t" + c.Name));
    if (signature == _crumbSignature)
    {
      return;
    }

    _crumbSignature = signature;
    _crumbs.SuspendLayout();
    // A copy is taken because disposing a control removes it from its parent's collection while it
    // is being walked.
    foreach (Control old in _crumbs.Controls.Cast<Control>().ToList())
    {
      old.Dispose();
    }

    _crumbs.Controls.Clear();
    for (int i = 0; i < path.Count; i++)
    {
      // Copied per pass because the click lambda would otherwise capture the shared loop variable
      // and see path.Count for every crumb.
      int index = i;
      if (i > 0)
      {
        _crumbs.Controls.Add(new Label
        {
          Text = "▸",
          AutoSize = true,
          ForeColor = Chrome.TextMuted,
          Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0),
          AccessibleRole = AccessibleRole.Separator,
        });
      }

      // Ampersands are doubled so a name such as "A & B" shows literally instead of making a
      // mnemonic; AccessibleName keeps the raw name.
      Button crumb = new()
      {
        Text = path[i].Name.Replace("&", "&&"),
        AutoSize = true,
        FlatStyle = FlatStyle.Flat,
        Margin = new Padding(0),
        AccessibleName = path[i].Name,
        AccessibleDescription = i == 0 ? "Refresh" : "Folder path",
      };
      crumb.FlatAppearance.BorderSize = 0;
      // The last crumb, the folder in view, is drawn bold.
      if (i == path.Count - 1)
      {
        crumb.Font = new Font(crumb.Font, FontStyle.Bold);
      }

      crumb.Click += (_, _) => _model.GoToCrumbAsync(index);
      _crumbs.Controls.Add(crumb);
    }

    _crumbs.ResumeLayout();
  }

  private void RenderList()
  {
    IReadOnlyList<CloudItem> rows = _model.Rows;
    // Folder id, filter, and each row's id with its version id, so switching folders, changing the
    // filter or a new version of the same file rebuilds the list.
    string signature = _model.Folder?.Id + "\n" + _model.Filter + "\n" +
                       string.Join("\n", rows.Select(r => r.Id + r.VersionId));
    if (signature != _listSignature)
    {
      _listSignature = signature;
      _list.BeginUpdate();
      _list.Items.Clear();
      System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
      foreach (CloudItem item in rows)
      {
        ListViewItem row = new(new[]
        {
          item.Name,
          CloudFormat.Modified(item.Modified, culture),
          item is { IsFolder: false, Size: { } size } ? CloudFormat.Size(size, culture) : "",
        })
        {
          Tag = item,
          ImageKey = item.IsFolder ? "folder" : "pdf",
          ToolTipText = item.Name,
        };
        _list.Items.Add(row);
      }

      _list.EndUpdate();
    }

    // Marking the item that stays selected is not a new selection.
    foreach (ListViewItem row in _list.Items)
    {
      // Compared by Id because each rebuild creates new ListViewItem objects; Selected is written
      // only when it differs.
      bool wanted = row.Tag is CloudItem i && _model.Selected is { } selected && i.Id == selected.Id;
      if (row.Selected != wanted)
      {
        row.Selected = wanted;
      }

      if (wanted)
      {
        row.EnsureVisible();
      }
    }

    string note = _model.Status;
    // Status text is hidden when there are no accounts, because the empty panel covers the cell
    // then.
    _notePanel.Visible = !_model.NoAccounts && note.Length > 0;
    _note.Text = note;
    // Errors use normal text color and the retry button; plain status such as an empty folder
    // stays muted.
    _note.ForeColor = _model.Error is not null ? Chrome.Text : Chrome.TextMuted;
    _tryAgain.Visible = _model.Error is not null;
    // The comparison is against the trimmed text, so if the model keeps "abc" for typed "abc ",
    // the box keeps what was typed and only a real difference is written back.
    if (_search.Text.Trim() != _model.Filter)
    {
      _search.Text = _model.Filter;
    }

    // Picking a PDF while saving copies its name into the box, unless the box's normalized name
    // already names that file ignoring case, which keeps the user's own typing and casing.
    if (_model.Mode == CloudPickerMode.Save && _model.Selected is { IsPdf: true } picked
      && !string.Equals(CloudPickerModel.NormalizeName(_name.Text), picked.Name, StringComparison.OrdinalIgnoreCase))
    {
      _name.Text = NameWithoutExtension(picked.Name);
    }
  }

  private void RenderButtons()
  {
    // Everything here is read from the model, so this can run on its own after a name edit as well
    // as inside Render.
    _main.Text = _model.MainTitle;
    _main.Enabled = _model.MainEnabled;
    _main.AccessibleName = _model.MainTitle;
    _count.Text = _model.CountText;
    _newFolder.Enabled = _model.CanMakeFolder;
    // Search stays disabled until the model has a listing to filter.
    _search.Enabled = _model.Listing is not null;
  }

  private async Task TreePickedAsync(TreeNode? node)
  {
    // Dispatch on what the node carries: a root tuple opens that root, an account opens its first
    // root, and an untagged error row matches neither case.
    switch (node?.Tag)
    {
      case ValueTuple<CloudAccount, CloudItem> pair:
        await _model.OpenRootAsync(pair.Item1, pair.Item2);
        break;
      case CloudAccount account:
        // A signed-out account only offers to sign in again; after OK the accounts form opens for
        // that provider and the model is told about any account added.
        if (account.SignedOut)
        {
          if (Alert.Show(this, CloudWords.SignInAgainQuestion(account.ProviderName, account.Who)
              + "\n\nThe sign-in has ended. Sign in again to see this account's files.",
            Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1) == DialogResult.OK)
          {
            CloudAccountsForm.ShowFor(this, added => _model.AccountAddedAsync(added),
              account.Provider);
          }

          break;
        }

        // An account opens its first root, unless it is already the one in view.
        IReadOnlyList<CloudItem>? roots = _model.Roots(account);
        // Nothing happens when the account has no roots loaded yet or is already the one in view.
        if (roots is { Count: > 0 } && _model.Account?.Key != account.Key)
        {
          await _model.OpenRootAsync(account, roots[0]);
        }

        break;
    }
  }

  private void AddAccount()
  {
    CloudAccountsForm.ShowFor(this, added => _model.AccountAddedAsync(added), null);
  }

  private async Task SignOutSelectedAsync()
  {
    // Needs an account node selected and the shared accounts object; otherwise the menu item does
    // nothing.
    if (_tree.SelectedNode?.Tag is not CloudAccount account
      || CloudAccounts.Shared is not { } accounts)
    {
      return;
    }

    if (Alert.Show(this, CloudWords.SignOutQuestion(account.ProviderName, account.Who)
        + "\n\nDocuments already open stay open. Their next Save asks you to sign in again before it uploads.",
      Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
      MessageBoxDefaultButton.Button1) != DialogResult.OK)
    {
      return;
    }

    await CloudSignIn.SignOutAsync(accounts, account, null);
    // The model is told only after sign-out completes, and it then drives the redraw.
    _model.AccountRemoved(account);
  }

  private async Task ActivateSelectedAsync()
  {
    if (_list.SelectedItems.Count == 0
      || _list.SelectedItems[0].Tag is not CloudItem item)
    {
      return;
    }

    // The model decides what activation means for the item, and only a true result goes on to
    // Accept and closes the dialog.
    if (await _model.ActivateAsync(item))
    {
      Accept();
    }
  }

  private void Accept()
  {
    // A null pick leaves the dialog open, for example when the model has nothing valid to return.
    CloudPick? pick = _model.Pick();
    if (pick is null)
    {
      return;
    }

    // Saving onto an existing file asks first; Replace is the default button, and any other answer
    // keeps the dialog open.
    if (_model.Mode == CloudPickerMode.Save && pick.File is { } existing)
    {
      TaskDialogButton replace = new("Replace", enabled: true, allowCloseDialog: true);
      TaskDialogPage page = new()
      {
        Caption = Edition.DisplayName,
        Heading = CloudWords.ReplaceQuestion(existing.Name),
        Text = "Replace uploads your copy as a new version of that file; the earlier versions stay in the service's history.",
        Icon = TaskDialogIcon.Warning,
        Buttons = { TaskDialogButton.Cancel, replace },
        DefaultButton = replace,
      };
      if (Alert.ShowDialog(this, page) != replace)
      {
        return;
      }
    }

    // Result is set before DialogResult, so Run reads it once ShowDialog returns OK.
    Result = pick;
    DialogResult = DialogResult.OK;
    Close();
  }

  private async Task NewFolderAsync()
  {
    if (!_model.CanMakeFolder)
    {
      return;
    }

    string? name = InputDialog.Ask(this, "New Folder", "Name:", "New Folder", false);
    // Cancelled or blank names are ignored without contacting the service.
    if (name is null || name.Trim().Length == 0)
    {
      return;
    }

    try
    {
      await _model.NewFolderAsync(name);
    }
    catch (CloudException error)
    {
      Alert.Show(this, CloudWords.ListFailed(_model.Account?.ProviderName ?? "", error.Message),
        Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
    }
  }

  /// <summary>
  /// Tastaturgenveje: Ctrl+F går til søgefeltet, F5 eller Ctrl+R henter mappen igen, Alt+Op eller Backspace (uden for et
  /// tekstfelt) går en mappe op, og Enter åbner eller vælger.
  /// </summary>
  private void OnKeys(object? sender, KeyEventArgs e)
  {
    // True for both the search and name boxes, so Backspace deletes text there instead of going up
    // a folder.
    bool forSearch = ActiveControl is TextBox;

    if (e.KeyCode == Keys.F && e.Control)
    {
      _search.Focus();
      _search.SelectAll();
      e.Handled = e.SuppressKeyPress = true;
      return;
    }

    if (e.KeyCode == Keys.F5 || (e.KeyCode == Keys.R && e.Control))
    {
      // F5 and Ctrl+R both refresh, and the key is suppressed so the focused control never sees
      // it.
      _model.RefreshAsync();
      e.Handled = e.SuppressKeyPress = true;
      return;
    }

    if ((e.KeyCode == Keys.Up && e.Alt) || (e.KeyCode == Keys.Back && !forSearch))
    {
      _model.UpAsync();
      e.Handled = e.SuppressKeyPress = true;
      return;
    }

    // Returning while focus happens to rest on the list activates the selection - a folder opens, a file is picked.
    if (e.KeyCode == Keys.Enter && ActiveControl == _list)
    {
      ActivateSelectedAsync();
      e.Handled = e.SuppressKeyPress = true;
      return;
    }

    // In the name box or on the main button Return accepts.
    if (e.KeyCode == Keys.Enter && (ActiveControl == _name || ActiveControl == _main))
    {
      Accept();
      e.Handled = e.SuppressKeyPress = true;
      return;
    }

    // From the search box the Down key continues into the list.
    if (e.KeyCode == Keys.Down && ActiveControl == _search && _list.Items.Count > 0)
    {
      _list.Focus();
      if (_list.SelectedItems.Count == 0)
      {
        _list.Items[0].Selected = true;
      }

      e.Handled = e.SuppressKeyPress = true;
    }
  }

  /// <summary>
  /// Two flat sixteen-pixel figures, drawn rather than loaded: a folder, and a sheet with a red bar.
  /// </summary>
  private Bitmap Glyph(bool folder)
  {
    // Shapes are laid out on a 16-unit grid scaled by unit; at 32 device pixels unit is 2, so the
    // folder body starts at (3, 9) and is 26 by 18.
    int size = LogicalToDeviceUnits(16);
    Bitmap bmp = new(size, size);
    using Graphics g = Graphics.FromImage(bmp);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    float unit = size / 16f;
    using Pen pen = new(Chrome.TextMuted, Math.Max(1, unit));
    if (folder)
    {
      using SolidBrush fill = new(Color.FromArgb(60, Chrome.Accent));
      RectangleF body = new(1.5f * unit, 4.5f * unit, 13 * unit, 9 * unit);
      g.FillRectangle(fill, body);
      g.DrawRectangle(pen, body.X, body.Y, body.Width, body.Height);
      g.DrawLines(pen, new[]
      {
        new PointF(1.5f * unit, 4.5f * unit),
        new PointF(1.5f * unit, 2.5f * unit),
        new PointF(6f * unit, 2.5f * unit),
        new PointF(7.5f * unit, 4.5f * unit),
      });
    }
    else
    {
      PointF[] sheet =
      {
        new(3.5f * unit, 1.5f * unit),
        new(9.5f * unit, 1.5f * unit),
        new(12.5f * unit, 4.5f * unit),
        new(12.5f * unit, 14.5f * unit),
        new(3.5f * unit, 14.5f * unit),
      };
      g.DrawPolygon(pen, sheet);
      // The folded corner is drawn as two lines inside the sheet's cut-off top right edge.
      g.DrawLines(pen, new[] { new PointF(9.5f * unit, 1.5f * unit), new PointF(9.5f * unit, 4.5f * unit), new PointF(12.5f * unit, 4.5f * unit) });
      using SolidBrush bar = new(Color.FromArgb(200, 0xC4, 0x2B, 0x1C));
      g.FillRectangle(bar, 5f * unit, 9f * unit, 6f * unit, 3f * unit);
    }

    return bmp;
  }
}
