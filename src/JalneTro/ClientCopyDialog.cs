/*
 * Builds the "Send to Client" dialog, where the user picks what a copy of the markups keeps. The
 * checkboxes and the markups choice start from the previous ClientCopyOptions. The three lists are
 * filled from ClientCopySummary rows, and their ticks are seeded from the remembered exclude
 * lists. Every change rebuilds Options and shows the summary's count line for it. Callers read
 * Options after the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

// What shows in the lists is what the page will strip.
internal sealed class ClientCopyDialog : SheetForm
{
    /// <summary>
    /// Kept only so UpdateCount can ask it to describe the current Options.
    /// </summary>
    readonly ClientCopySummary _summary;

    readonly CheckBox _comments = new() { Text = "Comments, replies and column values", AutoSize = true };
    readonly CheckBox _status = new() { Text = "Markup status (Accepted, Rejected…)", AutoSize = true };
    readonly CheckBox _authors = new() { Text = "Who made each markup", AutoSize = true };
    readonly CheckBox _dates = new() { Text = "When", AutoSize = true };
    readonly CheckedListBox _statuses = List();
    readonly CheckedListBox _layers = List();
    readonly CheckedListBox _subjects = List();
    readonly ComboBox _markups = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Width 520 with height 0 makes the label wrap at 520 pixels and grow downward.
    /// </summary>
    readonly Label _count = new() { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = new Size(520, 0) };
    /// <summary>
    /// With a DialogResult set, clicking closes the form with OK without a handler. AcceptButton
    /// also fires it on Enter.
    /// </summary>
    readonly Button _save = new() { Text = "Save Copy…", AutoSize = true, DialogResult = DialogResult.OK };
    readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
    readonly ToolTip _tips = new ThemedToolTip();

    /// <summary>
    /// Each list is parallel to its control's items, so item i is row i; Checked relies on this. A
    /// list with no rows holds only a placeholder item and no row.
    /// </summary>
    readonly List<ClientCopyRow> _statusRows;
    readonly List<ClientCopyRow> _layerRows;
    readonly List<ClientCopyRow> _subjectRows;

    public ClientCopyDialog(ClientCopySummary summary, ClientCopyOptions last)
    {
        _summary = summary;
        Text = "Send to Client";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _comments.Checked = last.Comments;
        _status.Checked = last.Status;
        _authors.Checked = last.Authors;
        _dates.Checked = last.Dates;

        _tips.SetToolTip(_comments, "Notes typed on markups, their replies and custom column values. A text box's or a measurement's own text always stays.");
        _tips.SetToolTip(_status, "The review status set on each markup. Off, every kept markup is sent without one.");
        _markups.Items.AddRange(ClientCopyText.MarkupChoices.ToArray());
        // SelectedIndex throws ArgumentOutOfRangeException unless MarkupsIndex is a valid index
        // into MarkupChoices.
        _markups.SelectedIndex = last.MarkupsIndex;

        _statusRows = Fill(_statuses, summary.Statuses, last.ExcludeStatuses, rememberedIsList: true, empty: "No statuses in use");
        // Layers take rememberedIsList from last.LayersRemembered, while statuses and subjects
        // always pass true. ClientCopySummary.Ticked decides what that flag changes.
        _layerRows = Fill(_layers, summary.Layers, last.ExcludeLayers, last.LayersRemembered, empty: "No markup layers");
        _subjectRows = Fill(_subjects, summary.Subjects, last.ExcludeSubjects, rememberedIsList: true, empty: "No markups");

        _statuses.AccessibleName = "Markups with these statuses";
        _layers.AccessibleName = "Markups on these layers";
        _subjects.AccessibleName = "Markups with these subjects";
        _markups.AccessibleName = "Markups";

        AcceptButton = _save;
        CancelButton = _cancel;
        BuildLayout();

        // Handlers are wired only after every value is seeded. Otherwise, setting Checked or
        // SelectedIndex above would run UpdateCount while the row lists are still null, and
        // Checked would fail on them.
        foreach (var c in new Control[] { _comments, _status, _authors, _dates, _markups })
        {
            switch (c)
            {
                case CheckBox b: b.CheckedChanged += (_, _) => UpdateCount(); break;
                case ComboBox k: k.SelectedIndexChanged += (_, _) => UpdateCount(); break;
            }
        }
        foreach (var list in new[] { _statuses, _layers, _subjects })
            // ItemCheck fires before CheckedItems has settled; count on the next message pump turn
            list.ItemCheck += (_, _) => BeginInvoke(UpdateCount);

        // No event has fired yet, so this one call fills the count line for the starting state.
        UpdateCount();
    }

    static CheckedListBox List() => new()
    {
        CheckOnClick = true,
        IntegralHeight = false,
        Height = 76,
        Width = 400,
        BorderStyle = BorderStyle.FixedSingle,
    };

    /// <summary>
    /// Adds one item per row, titled by RowTitle and ticked per Ticked. With no rows it adds a
    /// single unticked placeholder, disables the list and returns an empty list, so Checked loops
    /// zero times and never reads the placeholder as a name.
    /// </summary>
    static List<ClientCopyRow> Fill(CheckedListBox list, IReadOnlyList<ClientCopyRow> rows, IReadOnlyList<string> remembered, bool rememberedIsList, string empty)
    {
        var out_ = new List<ClientCopyRow>();
        if (rows.Count == 0) { list.Items.Add(empty, false); list.Enabled = false; return out_; }
        foreach (var r in rows)
        {
            list.Items.Add(ClientCopyText.RowTitle(r.Name, r.Count, r.Hidden), ClientCopySummary.Ticked(r, remembered, rememberedIsList));
            out_.Add(r);
        }
        return out_;
    }

    /// <summary>
    /// Walks the rows, not the items, so a placeholder is never returned. For example, rows A, B, C
    /// with items 0 and 2 ticked give [A, C].
    /// </summary>
    static IReadOnlyList<string> Checked(CheckedListBox list, List<ClientCopyRow> rows)
    {
        var named = new List<string>();
        for (var i = 0; i < rows.Count; i++) if (list.GetItemChecked(i)) named.Add(rows[i].Name);
        return named;
    }

    /// <summary>
    /// Built fresh on every read. The first value is true only when the second markup choice (index
    /// 1) is selected, and Flatten is always true.
    /// </summary>
    public ClientCopyOptions Options => new(
        _markups.SelectedIndex == 1,
        _comments.Checked,
        _status.Checked,
        _authors.Checked,
        _dates.Checked,
        Checked(_statuses, _statusRows),
        Checked(_layers, _layerRows),
        Checked(_subjects, _subjectRows),
        Flatten: true);

    void UpdateCount()
    {
        // The ItemCheck path queues this call with BeginInvoke, so it may run after the dialog has
        // closed and been disposed.
        if (IsDisposed) return;
        _count.Text = _summary.CountLine(Options);
    }

    /// <summary>
    /// Scales logical pixels by the control's DPI over 96; at 144 DPI, Dp(16) gives 24.
    /// </summary>
    int Dp(int v) => LogicalToDeviceUnits(v);

    // The preview sits above the buttons.
    void BuildLayout()
    {
        // A single column stacks the heading, description, grid, count line and buttons in the
        // order they are added.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(Dp(16)),
        };

        panel.Controls.Add(new Label
        {
            Text = "Send to Client",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, Dp(6)),
        });
        panel.Controls.Add(new Label
        {
            Text = "A copy for someone outside the firm. Only what you choose here goes with the markups; " +
                   "everything else is taken out of the copy, not just hidden. The original is not changed.",
            AutoSize = true,
            MaximumSize = new Size(Dp(540), 0),
            ForeColor = Chrome.TextMuted,
            Margin = new Padding(0, 0, 0, Dp(8)),
        });

        // lists beside captions, one line per concern
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };

        // Adds a caption cell and then the control cell, which fills one row of the two-column
        // grid.
        void Row(string caption, Control c)
        {
            grid.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right });
            grid.Controls.Add(c);
        }
        // Adds only one cell, so each call is preceded by a blank label that takes the left cell
        // and puts the subcaption in the right column.
        void Sub(string caption) => grid.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            ForeColor = Chrome.TextMuted,
            Margin = new Padding(3, Dp(6), 3, 0),
        });

        Row("They see:", _comments);
        Row("", _status);
        Row("", _authors);
        Row("", _dates);
        // A zero-height label fills the right cell, so "Leave out:" gets a row to itself.
        Row("Leave out:", new Label { AutoSize = true, Height = 0 });
        grid.Controls.Add(new Label { AutoSize = true });
        Sub("Markups with these statuses");
        Row("", _statuses);
        grid.Controls.Add(new Label { AutoSize = true });
        Sub("Markups on these layers");
        Row("", _layers);
        grid.Controls.Add(new Label { AutoSize = true });
        Sub("Markups with these subjects");
        Row("", _subjects);
        _markups.Width = Dp(300);
        Row("Markups:", _markups);

        panel.Controls.Add(grid);
        _count.Margin = new Padding(0, Dp(8), 0, 0);
        panel.Controls.Add(_count);

        // RightToLeft places the first-added _save at the right edge, with _cancel to its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, Dp(12), 0, 0) };
        buttons.Controls.Add(_save);
        buttons.Controls.Add(_cancel);
        panel.Controls.Add(buttons);

        Controls.Add(panel);
    }
}
