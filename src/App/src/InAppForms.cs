/*
 * Provides three modal editing pieces for the app's document view. LinkForm loads a LinkDraft into
 * controls and writes them back only when the user confirms or leaves to pick a region or view,
 * then reports through Result how it closed. MarkupListBox is a multi-select list whose header
 * rows can't be selected: it intercepts mouse presses and plain or shift up and down arrows before
 * the native list box sees them. MarkupEditDialog builds one label and text box per field and
 * returns the edited values keyed by property. LinkForm changes the draft it was given in place,
 * so callers read the draft after Ask returns.
 */
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// Creating and editing a link, without leaving the document.
/// </summary>
internal sealed class LinkForm : SheetForm
{
    /// <summary>
    /// Only Read writes to the draft, and only Pick and Confirm call Read, so cancelling leaves the
    /// draft exactly as it was passed in.
    /// </summary>
    private readonly LinkDraft _draft;
    private readonly string _document;

    private readonly RadioButton[] _radios;
    private readonly ComboBox _sheetBox;
    private readonly ComboBox _fitBox;
    private readonly Label _regionNote;
    private readonly Label _viewNote;
    private readonly TextBox _url;
    private readonly TextBox _file;
    private readonly TextBox _filePage;
    private readonly ComboBox _borderBox;
    private readonly Button _colour;
    private readonly IReadOnlyList<string> _labels;
    /// <summary>
    /// The colour lives here as the hex string Styles parses and formats; it reaches the draft only
    /// through Read.
    /// </summary>
    private string _colourHex;

    public LinkDialogResult Result { get; private set; }

    private LinkForm(LinkDraft draft, IReadOnlyList<string> labels, int sheetCount, string document)
    {
        _draft = draft;
        _labels = labels;
        _document = document;
        _colourHex = draft.Colour;

        Text = draft.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // There is one radio per entry of Links.Kinds, in that order. The code below uses indices
        // 0 to 3 for the sheet, view, web address and file rows, so at least four kinds must
        // exist.
        _radios = Links.Kinds.Select(k => new RadioButton
        {
            Text = k.Title,
            AutoSize = true,
            Checked = k.Kind == draft.Kind,
            Margin = new Padding(3, 6, 12, 3),
        }).ToArray();

        _sheetBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Units.X(150),
            AccessibleName = "Sheet",
        };
        _sheetBox.Items.AddRange(Links.SheetChoices(labels, sheetCount).Select(s => (object)s).ToArray());
        ComboBoxes.SelectClamped(_sheetBox, draft.Sheet);

        _fitBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Units.X(110),
            AccessibleName = "How to show the sheet",
        };
        _fitBox.Items.AddRange(Links.Fits.Select(f => (object)f.Title).ToArray());
        _fitBox.SelectedIndex = Links.FitIndex(draft.Fit);

        _regionNote = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };
        _viewNote = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };

        _url = new TextBox { Width = Units.X(300), PlaceholderText = "https://", AccessibleName = "Web address" };
        _file = new TextBox
        {
            Width = Units.X(220),
            PlaceholderText = "A-201.pdf (next to this document) or a full path",
            AccessibleName = "File",
        };
        _filePage = new TextBox { Width = Units.X(40), PlaceholderText = "1", AccessibleName = "Page of the file" };

        _borderBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Units.X(110),
            AccessibleName = "Border",
        };
        _borderBox.Items.AddRange(Links.Borders.Select(b => (object)b.Title).ToArray());
        _borderBox.SelectedIndex = Links.BorderIndex(draft.Border);

        _colour = new Button { Width = Units.X(44), Height = Units.X(22), FlatStyle = FlatStyle.Flat, AccessibleName = "Colour" };

        _url.Text = draft.Url;
        _file.Text = draft.File;
        // A page of 1 is shown as an empty box so the "1" placeholder appears; Read turns an empty
        // box back into 1.
        _filePage.Text = draft.FilePage > 1 ? draft.FilePage.ToString(CultureInfo.CurrentCulture) : "";
        ShowColour();
        ShowNotes();

        var pickRegion = new Button { Text = "Choose Region…", AutoSize = true };
        var pickView = new Button { Text = "Choose View…", AutoSize = true };
        var browse = new Button { Text = "Choose…", AutoSize = true };

        // Choosing a sheet selects the view radio if that one was already checked, and the sheet
        // radio otherwise. For example, with "view" checked, changing the sheet keeps "view".
        _sheetBox.SelectedIndexChanged += (_, _) => Check(_radios[1].Checked ? 1 : 0);
        // The fit only matters for a sheet link, so touching it checks the first radio.
        _fitBox.SelectedIndexChanged += (_, _) => Check(0);
        _url.Enter += (_, _) => Check(2);
        _file.Enter += (_, _) => Check(3);
        pickRegion.Click += (_, _) => Pick(LinkDialogResult.PickRegion);
        pickView.Click += (_, _) => Pick(LinkDialogResult.PickView);
        browse.Click += (_, _) => ChooseFile();
        _colour.Click += (_, _) => ChooseColour();

        // Widen adds a left cell and then a right cell, so in this two-column grid each Widen call
        // is one row, in call order.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        Widen(grid, _radios[0], Row(_sheetBox, _fitBox, pickRegion));
        // The blank label fills the left column so the region note sits under the sheet controls.
        Widen(grid, new Label { AutoSize = true }, _regionNote);
        Widen(grid, _radios[1], Row(pickView, _viewNote));
        Widen(grid, _radios[2], _url);
        Widen(grid, _radios[3], Row(_file, browse, Caption("Page"), _filePage));
        Widen(grid, new Label { Text = "Border:", AutoSize = true, Margin = new Padding(3, 12, 3, 0) },
              Row(_borderBox, Caption("Colour:"), _colour));
        foreach (Control c in new Control[] { _borderBox, _colour })
            c.Margin = new Padding(3, 8, 3, 3);

        var confirm = new Button { Text = draft.ConfirmButton, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
        buttons.Controls.AddRange(new Control[] { cancel, confirm });

        // The padding is converted from logical to device units, so it scales with the display DPI
        // like the rest of the form.
        var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        body.Controls.Add(new Label { Text = "What happens when someone clicks the link.", AutoSize = true });
        body.Controls.Add(grid);
        body.Controls.Add(buttons);
        Controls.Add(body);

        // The confirm button has no DialogResult of its own, so Enter runs Confirm, and the form
        // closes only when the draft has no problem.
        AcceptButton = confirm;
        CancelButton = cancel;
        confirm.Click += (_, _) => Confirm();

        // This is a local helper shared by the event handlers above.
        void Check(int index) => _radios[index].Checked = true;
    }

    private void Read()
    {
        // FindIndex gives -1 when no radio is checked, and Math.Max turns that into the first
        // kind; the combo boxes fall back the same way when nothing is selected.
        _draft.Kind = Links.Kinds[Math.Max(0, Array.FindIndex(_radios, r => r.Checked))].Kind;
        _draft.SetSheet(Math.Max(0, _sheetBox.SelectedIndex));
        _draft.Fit = Links.Fits[Math.Max(0, _fitBox.SelectedIndex)].Kind;
        _draft.Url = _url.Text.Trim();
        _draft.File = _file.Text.Trim();
        // Empty text, "0", "-3" or "abc" all give page 1, while "12" gives 12.
        _draft.FilePage = int.TryParse(_filePage.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int p) && p >= 1 ? p : 1;
        _draft.Border = Links.Borders[Math.Max(0, _borderBox.SelectedIndex)].Kind;
        _draft.Colour = _colourHex;
    }

    /// <summary>Go away and drag a rectangle, then come back with it.</summary>
    private void Pick(LinkDialogResult how)
    {
        // Reading first keeps every edit made so far, because setting DialogResult below closes
        // the form.
        Read();
        // What frame the link follows is decided by how it was made, not by a
        // radio button next to it that opened the question and closed it again.
        _draft.Kind = how == LinkDialogResult.PickRegion ? "sheet" : "view";
        if (how == LinkDialogResult.PickRegion)
            _draft.Fit = "region";   // a picked region is only ever the part that was picked
        Result = how;
        DialogResult = DialogResult.OK;
    }

    private void Confirm()
    {
        Read();
        // A non-empty problem keeps the form open. Focus goes to the web address box for a "url"
        // link and to the file box for every other kind.
        string? problem = _draft.Problem;
        if (!string.IsNullOrEmpty(problem))
        {
            SystemSounds.Beep.Play();
            Alert.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            (_draft.Kind == "url" ? (Control)_url : _file).Focus();
            return;
        }
        Result = LinkDialogResult.Save;
        DialogResult = DialogResult.OK;
    }

    private void ChooseFile()
    {
        _radios[3].Checked = true;
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a PDF",
            Filter = "PDF documents (*.pdf)|*.pdf|All files (*.*)|*.*",
        };
        // The file dialog opens in the document's folder when there is one; an empty document path
        // leaves the dialog's default folder.
        if (_document is { Length: > 0 })
        {
            string? folder = Path.GetDirectoryName(_document);
            if (!string.IsNullOrEmpty(folder)) dialog.InitialDirectory = folder;
        }
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _file.Text = Links.RelativePath(dialog.FileName, _document);
    }

    private void ChooseColour()
    {
        using var dialog = new ColorDialog { FullOpen = true, AnyColor = true };
        // When the stored hex can't be parsed, Rgb yields no tuple and the dialog opens on its
        // default colour.
        if (Styles.Rgb(_colourHex) is var (r, g, b))
            dialog.Color = Color.FromArgb(r, g, b);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // The new colour is stored as hex and the button is repainted through ShowColour.
        _colourHex = Styles.Hex(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        ShowColour();
    }

    private void ShowColour()
    {
        // An unparsable hex leaves the button's colour unchanged.
        if (Styles.Rgb(_colourHex) is var (r, g, b))
            _colour.BackColor = Color.FromArgb(r, g, b);
    }

    /// <summary>
    /// The notes are computed from the draft as it was opened; nothing in this form refreshes them
    /// later.
    /// </summary>
    private void ShowNotes()
    {
        _regionNote.Text = Links.RegionNote(_draft, _labels);
        _viewNote.Text = Links.ViewNote(_draft, _labels);
    }

    /// <summary>Shows the form and reports how the user left it.</summary>
    public static LinkDialogResult Ask(IWin32Window owner, LinkDraft draft, IReadOnlyList<string> labels, int sheetCount, string document)
    {
        // The using statement disposes the form once it closes. Closing by Cancel or the window
        // frame never sets Result, so Ask then returns the default LinkDialogResult.
        using var form = new LinkForm(draft, labels, sheetCount, document);
        form.ShowDialog(owner);
        return form.Result;
    }

    /// <summary>
    /// WrapContents is off, so the controls stay on one line and the panel widens to fit them.
    /// </summary>
    internal static FlowLayoutPanel Row(params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// The left margin separates the caption from the control before it in a Row.
    /// </summary>
    internal static Label Caption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(6, 6, 3, 0),
    };

    private static void Widen(TableLayoutPanel grid, Control left, Control right)
    {
        grid.Controls.Add(left);
        grid.Controls.Add(right);
    }
}

/// <summary>
/// A list with header rows between its items. Clicking a header selects
/// nothing, and the arrow keys step over headers.
/// </summary>
internal sealed class MarkupListBox : ListBox
{
    /// <summary>
    /// These are the native list box messages that get and set the caret and the anchor.
    /// </summary>
    private const int LbSetCaretIndex = 0x19E;
    private const int LbGetCaretIndex = 0x19F;
    private const int LbSetAnchorIndex = 0x19C;

    public event Action<int, Point>? HeaderClicked;
    /// <summary>
    /// By default nothing is a header, so the control behaves as an ordinary multi-select list
    /// until a caller sets IsHeader.
    /// </summary>
    public Func<int, bool> IsHeader { get; set; } = _ => false;

    public MarkupListBox()
    {
        DrawMode = DrawMode.OwnerDrawVariable;
        SelectionMode = SelectionMode.MultiExtended;
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
    }

    /// <summary>
    /// Where the keyboard cursor is, whether or not it is selected.
    /// </summary>
    public int Caret
    {
        // Before the window handle exists there is no caret, so this returns -1.
        get => IsHandleCreated ? (int)SendMessage(Handle, LbGetCaretIndex, IntPtr.Zero, IntPtr.Zero) : -1;
        set
        {
            // Out-of-range values and calls made before the handle exists are ignored.
            if (!IsHandleCreated || value < 0 || value >= Items.Count) return;
            // Anchor and cursor together: this moves one row and selects nothing.
            SendMessage(Handle, LbSetAnchorIndex, value, IntPtr.Zero);
            SendMessage(Handle, LbSetCaretIndex, value, IntPtr.Zero);
        }
    }

    protected override void WndProc(ref Message m)
    {
        const int WmKeyDown = 0x100, WmLButtonDown = 0x201, WmLButtonDblClk = 0x203;
        if (m.Msg is WmLButtonDown or WmLButtonDblClk)
        {
            // The mouse position is packed into lParam, with x in the low 16 bits and y in the
            // high 16. Casting each half to short keeps negative coordinates negative.
            long pos = m.LParam.ToInt64();
            var point = new Point((short)(pos & 0xFFFF), (short)((pos >> 16) & 0xFFFF));
            int index = IndexFromPoint(point);
            // The rectangle check makes sure the press lies on that row itself, not just near it.
            if (index >= 0 && index < Items.Count && GetItemRectangle(index).Contains(point) && IsHeader(index))
            {
                // The base window procedure never sees this press, so focus has to be taken here.
                Focus();
                // Presses on a header never reach the control; only the first
                // press of a click reports the header.
                if (m.Msg == WmLButtonDown)
                    HeaderClicked?.Invoke(index, point);
                // Returning without calling the base procedure swallows the press, so the header's
                // selection never changes.
                return;
            }
        }

        // The arrow keys skip a header in the direction they move.
        if (m.Msg == WmKeyDown && StepOverHeader((Keys)(int)(long)m.WParam))
            return;

        base.WndProc(ref m);
    }

    /// <returns>True when the key was handled here.</returns>
    private bool StepOverHeader(Keys key)
    {
        // Only Up and Down are handled here; every other key goes to the base list box.
        if (key is not (Keys.Up or Keys.Down) || Items.Count == 0)
            return false;

        Keys modifiers = ModifierKeys & Keys.Modifiers;
        // Anything with alt or control in it belongs to someone else's shortcut.
        if (modifiers is not (0 or Keys.Shift))
            return false;

        int step = key == Keys.Down ? 1 : -1;
        // Without a handle Caret is -1, so Down targets row 0.
        int target = Caret + step;
        if (target < 0 || target >= Items.Count || !IsHeader(target))
            return false;
        // The loop walks past consecutive headers. For example, with the caret on row 2, rows 3
        // and 4 headers, and Down pressed, the target becomes 5.
        while (target >= 0 && target < Items.Count && IsHeader(target))
            target += step;
        // When only headers lie between the caret and the end, the key is swallowed and the caret
        // stays put rather than landing on a header.
        if (target < 0 || target >= Items.Count)
            return true;

        // A plain arrow replaces the selection with the target and moves the anchor with the
        // caret. With shift, the anchor stays and the selection grows from it.
        if (modifiers == 0) ClearSelected();
        SetSelected(target, true);
        // With shift only the cursor moves, so the anchor stays and the
        // selection extends.
        if (modifiers == 0) Caret = target;
        else SendMessage(Handle, LbSetCaretIndex, target, IntPtr.Zero);
        return true;
    }

    /// <summary>
    /// The int message and index arguments passed above widen implicitly to nint.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
}

/// <summary>
/// Editing a markup's fields.
/// </summary>
internal sealed class MarkupEditDialog : SheetForm
{
    /// <summary>
    /// Only editable fields are kept here, so read-only fields are shown but never returned from
    /// Ask.
    /// </summary>
    private readonly List<(string Property, TextBox Box)> _boxes = new();

    private MarkupEditDialog(string title, IReadOnlyList<(string Property, string Label, string Value, bool Multiline, bool ReadOnly)> fields)
    {
        // An empty title falls back to "Markup".
        Text = title.Length > 0 ? title : "Markup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var table = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(12)),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        foreach (var field in fields)
        {
            var name = new Label
            {
                Text = field.Label,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(3, LogicalToDeviceUnits(6), 3, 3),
                UseMnemonic = false,
            };
            // Both "\r\n" and a lone "\n" become "\r\n", which a multi-line TextBox needs to show
            // a line break. Replacing "\r\n" first stops it from turning into "\r\r\n". Ask
            // converts the text back to "\n".
            var value = new TextBox
            {
                Text = field.Value.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = field.Multiline,
                AccessibleName = field.Label,
                AcceptsReturn = field.Multiline,
                ReadOnly = field.ReadOnly,
                ScrollBars = field.Multiline ? ScrollBars.Vertical : ScrollBars.None,
                Width = LogicalToDeviceUnits(280),
                Height = field.Multiline ? LogicalToDeviceUnits(64) : 0,
            };
            table.Controls.Add(name);
            table.Controls.Add(value);
            // A read-only box is still added to the table, so its row shows, but it is left out of
            // the result.
            if (!field.ReadOnly)
                _boxes.Add((field.Property, value));
        }

        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
        buttons.Controls.AddRange(new Control[] { cancel, save });
        // The empty label fills the left column so the buttons line up under the text boxes.
        table.Controls.Add(new Label { AutoSize = true });
        table.Controls.Add(buttons);
        Controls.Add(table);

        AcceptButton = save;
        CancelButton = cancel;
        // When the dialog appears, the first editable box gets focus with its text selected; if no
        // field is editable, nothing is focused.
        Shown += (_, _) =>
        {
            if (_boxes.Count == 0) return;
            _boxes[0].Box.Focus();
            _boxes[0].Box.SelectAll();
        };
    }

    /// <summary>Shows the dialog; <c>null</c> when it was cancelled.</summary>
    public static Dictionary<string, string>? Ask(IWin32Window owner, string title,
        IReadOnlyList<(string Property, string Label, string Value, bool Multiline, bool ReadOnly)> fields)
    {
        using var form = new MarkupEditDialog(title, fields);
        if (form.ShowDialog(owner) != DialogResult.OK)
            return null;
        // The keys compare ordinally, so they are case-sensitive, and ToDictionary throws if two
        // editable fields share a property name.
        return form._boxes.ToDictionary(f => f.Property, f => f.Box.Text.Replace("\r\n", "\n"), StringComparer.Ordinal);
    }
}
