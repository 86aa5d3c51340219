/*
 * Builds the common layout for page-tool dialogs: a fixed, non-resizable, auto-sizing form centred
 * on its parent. A subclass creates its fields, places them with Row or Value into the two-column
 * Grid, then calls Build once, which stacks the title, note, Grid, any extra controls and a button
 * bar into the form. The note's wrap width and the button bar's minimum width both come from the
 * width given to the constructor. Helper factories make drop-down lists, captions and folder
 * pickers, and ScopePopup stops a disabled scope choice from staying selected.
 */
namespace Allelin;

/// The shape every page tool's dialog takes: one compact form with a title, a note, a grid
/// of captioned rows and the buttons below.
abstract class PageToolDialog : SheetForm
{
    /// <summary>
    /// Column 0 holds captions and column 1 holds fields; rows are appended by Place.
    /// </summary>
    protected readonly TableLayoutPanel Grid = new() { ColumnCount = 2, AutoSize = true, Margin = new(0) };
    protected readonly ToolTip Tips = new ThemedToolTip();
    protected readonly Button CancelBtn = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

    /// <summary>
    /// Kept for Build, which shows the title as a bold heading and the note as wrapped muted text.
    /// </summary>
    readonly string _title, _note;
    /// <summary>
    /// Logical pixels; Build uses _width minus 40, so a width of 400 gives a 360-pixel note wrap
    /// and button bar before DPI scaling.
    /// </summary>
    readonly int _width;
    /// <summary>
    /// Next free Grid row, advanced by each Place call so rows stack in call order.
    /// </summary>
    int _rows;

    protected PageToolDialog(string title, string note, int width)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Escape presses CancelBtn, which closes the form with DialogResult.Cancel.
        CancelButton = CancelBtn;
        _title = title;
        _note = note;
        _width = width;
    }

    /// Logical pixels to device pixels at the form's DPI.
    protected int Dp(int v) => LogicalToDeviceUnits(v);

    /// <summary>
    /// A drop-down list, so the user can only pick an item and can't type one; a width of 0 or less
    /// keeps the default width.
    /// </summary>
    protected static ComboBox Popup(string name, IEnumerable<string> items, int width = 0)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name };
        foreach (var i in items) box.Items.Add(i);
        if (width > 0) box.Width = width;
        return box;
    }

    /// <summary>
    /// The right anchor pushes the caption against its field in the next column.
    /// </summary>
    protected static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Anchor = AnchorStyles.Right,
        TextAlign = System.Drawing.ContentAlignment.MiddleRight,
    };

    protected static Label Muted(string text = "") => new() { Text = text, AutoSize = true, ForeColor = Chrome.TextMuted };

    /// <summary>
    /// The caption is returned so a caller can hide it together with its field.
    /// </summary>
    protected Label Row(string caption, Control field)
    {
        var label = Caption(caption);
        field.Anchor = AnchorStyles.Left;
        Place(label, field);
        return label;
    }

    /// A row without a caption, aligned with the fields of the captioned ones.
    protected void Value(Control field)
    {
        field.Anchor = AnchorStyles.Left;
        // The empty label fills the caption column so the field still lands in column 1.
        Place(new Label { AutoSize = true }, field);
    }

    void Place(Control caption, Control field)
    {
        var row = _rows++;
        // RowCount only grows, so it is never smaller than the rows already placed.
        Grid.RowCount = Math.Max(Grid.RowCount, _rows);
        Grid.Controls.Add(caption, 0, row);
        Grid.Controls.Add(field, 1, row);
    }

    /// Several controls on one line, so a field and its caption can share a row.
    protected static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0) };
        foreach (var c in controls)
        {
            // Labels inside a line get a left anchor and small margins so they sit beside their
            // neighbours rather than centred.
            if (c is Label l) { l.Anchor = AnchorStyles.Left; l.Margin = new(6, 6, 2, 0); }
            line.Controls.Add(c);
        }
        return line;
    }

    /// The chrome every dialog ends with; `Build` adds it once the fields exist.
    protected void Build(Button ok, IEnumerable<Control>? below = null, IEnumerable<Control>? leading = null)
    {
        // Enter presses ok.
        AcceptButton = ok;
        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new(Dp(16)) };
        root.Controls.Add(new Label { Text = _title, AutoSize = true, Font = new(Font, FontStyle.Bold), Margin = new(3, 3, 3, Dp(6)) });
        root.Controls.Add(new Label
        {
            Text = _note, AutoSize = true,
            MaximumSize = new(Dp(_width - 40), 0), ForeColor = Chrome.TextMuted, Margin = new(3, 3, 3, Dp(8)),
        });
        root.Controls.Add(Grid);
        // Extra controls go between the Grid and the buttons; null counts as none.
        foreach (var c in below ?? []) root.Controls.Add(c);
        var buttons = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, Dp(10), 0, 0),
            MinimumSize = new(Dp(_width - 40), 0),
        };
        buttons.ColumnStyles.Add(new(SizeType.Percent, 100)); // the gap between them opens up first
        // An auto-size column that fits the trailing buttons exactly.
        buttons.ColumnStyles.Add(new());
        var lead = new FlowLayoutPanel { AutoSize = true, Margin = new(0), WrapContents = false };
        foreach (var c in leading ?? []) lead.Controls.Add(c);
        // Right-to-left flow puts ok, added first, at the far right with Cancel to its left.
        var trailing = new FlowLayoutPanel { AutoSize = true, Margin = new(0), WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        trailing.Controls.Add(ok);
        trailing.Controls.Add(CancelBtn);
        buttons.Controls.Add(lead, 0, 0);
        buttons.Controls.Add(trailing, 1, 0);
        root.Controls.Add(buttons);
        Controls.Add(root);
    }

    protected static ComboBox ScopePopup(SheetScopeModel scope, string name)
    {
        var box = Popup(name, scope.Choices.Select(c => c.Title));
        box.SelectedIndex = scope.IndexOf(scope.Initial);
        // The index to fall back to when a disabled choice is picked.
        var last = box.SelectedIndex;
        box.SelectedIndexChanged += (_, _) =>
        {
            // An index of -1 means nothing is selected, which is let through.
            if (box.SelectedIndex >= 0 && !scope.Choices[box.SelectedIndex].Enabled)
            {
                box.SelectedIndex = last; // a disabled choice can't be picked
                return;
            }
            last = box.SelectedIndex;
        };
        return box;
    }

    /// The two widgets of a folder row: a label showing the chosen folder and a button
    /// that asks for one.
    protected (Label Path, Button Button) FolderControls() => (new()
    {
        AutoSize = false, AutoEllipsis = true, Width = Dp(260), Height = Dp(20),
        ForeColor = Chrome.TextMuted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
    }, new() { Text = "Choose…", AutoSize = true });

    /// <summary>
    /// Returns null when the user cancels; the current folder is used as the start only if it still
    /// exists.
    /// </summary>
    protected string? AskFolder(string prompt, string? current)
    {
        using var pick = new FolderBrowserDialog
        {
            Description = prompt,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        if (current != null && Directory.Exists(current)) pick.SelectedPath = current;
        return pick.ShowDialog(this) == DialogResult.OK ? pick.SelectedPath : null;
    }

    protected void ShowFolder(Label label, string? folder)
    {
        // The label shows a shortened path and the tooltip the full one; with no folder it shows a
        // prompt and an empty tooltip.
        label.Text = folder != null ? PageTools.ShortPath(folder) : "Choose a folder";
        Tips.SetToolTip(label, folder ?? "");
    }
}
