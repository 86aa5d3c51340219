namespace Allelin;

// The place a copied or moved sheet is drawn into: the document it goes to,
// which of its pages, whether a run of pages follows it, whether it keeps its
// size or fits the page, and, between sheets drawn to different scales,
// whether it keeps its real size.
internal sealed class TraceCopyDialog : SheetForm
{
    private readonly ComboBox _doc = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "To" };
    private readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Page" };
    private readonly ComboBox _to = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Through page" };
    private readonly CheckBox _range = new() { Text = "All pages in range", AutoSize = true };
    private readonly RadioButton _keep = new() { Text = "Keep size", AutoSize = true, Checked = true }, _fit = new() { Text = "Fit to the page", AutoSize = true };
    private readonly CheckBox _real = new() { Text = "Keep real size (by the two sheets' scales)", AutoSize = true };
    private readonly ToolTip _tips = new ThemedToolTip();

    // Each open file's pages — the first of them this form's own document's —
    // and which page of it the sheet stands on.
    private readonly IReadOnlyList<IReadOnlyList<TracePageInfo>> _pages;

    private readonly int _here;

    private readonly bool _move;

    private TraceCopyDialog(IReadOnlyList<string> documents, IReadOnlyList<IReadOnlyList<TracePageInfo>> pages, int here, bool move)
    {
        _pages = pages;
        _here = here;
        _move = move;
        Text = move ? "Move Sheet To" : "Copy Sheet To";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Disposed += (_, _) => _tips.Dispose();

        _doc.Items.Add("This document");
        foreach (var path in documents.Skip(1))
        {
            _doc.Items.Add(path);
        }

        _doc.Items.Add("Another File…");
        _from.Width = _to.Width = _doc.Width = LogicalToDeviceUnits(260);
        _tips.SetToolTip(_real, "A 10' line stays 10' when the two sheets are drawn to different scales");

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };

        var goBox = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty };
        goBox.Controls.AddRange(new Control[] { _keep, _fit });
        AddRow("To:", _doc, ref grid); AddRow("Page:", _from, ref grid); AddRow(string.Empty, _range, ref grid); AddRow("Through page:", _to, ref grid); AddRow("On a page of another size:", goBox, ref grid); AddRow(string.Empty, _real, ref grid);

        var ok = new Button { Text = move ? "Move" : "Copy", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        root.Controls.Add(grid);
        root.Controls.Add(buttons);
        Controls.Add(root);
        AcceptButton = ok;
        CancelButton = cancel;

        _doc.SelectedIndexChanged += (_, _) => FillPages();
        _range.CheckedChanged += (_, _) => _to.Enabled = _range.Checked && _range.Enabled;
        _doc.SelectedIndex = 0; // This document
    }

    // Adds a labelled row after `grid` 's own, its label left of its control.
    private static void AddRow(string label, Control c, ref TableLayoutPanel grid)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false });
        grid.Controls.Add(c);
    }

    private bool AnotherFile => _doc.SelectedIndex == _doc.Items.Count - 1;

    // Fills the page boxes from the chosen document's pages; another file
    // offers only the number of the page the sheet stands on.
    private void FillPages()
    {
        var which = AnotherFile ? [] : _pages[Math.Min(_doc.SelectedIndex, _pages.Count - 1)];
        foreach (var box in new[] { _from, _to })
        {
            box.Items.Clear();
            foreach (var candidate in which)
            {
                box.Items.Add(candidate.Title);
            }
        }

        if (AnotherFile)
        {
            _from.Items.Add((_here + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (_from.Items.Count > 0)
        {
            _from.SelectedIndex = AnotherFile ? 0 : TraceSheets.FirstOffered(_doc.SelectedIndex == 0, _here, which.Count);
        }

        if (_to.Items.Count > 0)
        {
            _to.SelectedIndex = _to.Items.Count - 1;
        }

        _from.Enabled = !AnotherFile;
        _range.Enabled = !AnotherFile && !_move && which.Count > 1;
        if (!_range.Enabled)
        {
            _range.Checked = false;
        }

        _to.Enabled = _range.Checked && _range.Enabled;
    }

    private TraceCopyChoice Choice()
    {
        var file = _doc.SelectedIndex;
        var another = AnotherFile;
        var pages = !AnotherFile
            ? TraceSheets.Range(Math.Max(0, _from.SelectedIndex), _range.Checked ? Math.Max(0, _to.SelectedIndex) : null)
            : [_here];
        return new(file, another, pages, _fit.Checked, _real.Checked);
    }

    // The chosen place, or null on Cancel.
    public static TraceCopyChoice? Ask(IWin32Window? owner, IReadOnlyList<string> documents, IReadOnlyList<IReadOnlyList<TracePageInfo>> pages, int here, bool move)
    {
        using var dialog = new TraceCopyDialog(documents, pages, here, move);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Choice() : null;
    }
}
