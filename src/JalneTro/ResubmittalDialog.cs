/*
 * Builds a modal dialog that gathers the resubmittal report's sheet labels, comparison settings
 * and reviewer comments, and returns them as a ResubmittalSettings. Callers go through the static
 * Ask. It builds the form from the previous settings, shows it, and on OK reads every control back
 * through ResubmittalSettings.FromForm; any other result gives null. The constructor fills the
 * fields from the last settings, except the date, which is set afresh, and lays them out in a
 * two-column label/field grid. PickPdf records the chosen marked-up PDF in _reviewer, which Ask
 * passes on next to the typed comments.
 */
using System.Drawing;
using System.Windows.Forms;
using static Allelin.CompareDocs;

namespace Allelin;

// Asks for what the resubmittal report's sheets are called (which project,
// which submission, when, and by whom), how the comparison runs, and the
// reviewer's comments, typed or read from a marked-up PDF. Fields start from
// the last values used.
sealed class ResubmittalDialog : SheetForm
{
    readonly TextBox _project, _submission, _date, _firm, _comments;
    readonly ComboBox _sensitivity, _dpi;
    readonly Button _pick;
    readonly Label _pdfNote;
    readonly CheckBox _xlsx;
    /// <summary>
    /// Starting directory for the PDF picker; it only sets where the file dialog opens.
    /// </summary>
    readonly string _folder;
    /// <summary>
    /// Full path of the picked PDF. It stays null unless a file is actually chosen, and a cancelled
    /// pick leaves an earlier choice in place.
    /// </summary>
    string _reviewer;

    /// <summary>
    /// The hint is a placeholder, so it shows only while the box is empty and never becomes the
    /// field's text. AccessibleName gives screen readers a name, since the visible label is a
    /// separate control.
    /// </summary>
    static TextBox Field(string name, string hint) => new() { AccessibleName = name, PlaceholderText = hint };

    /// <summary>
    /// DropDownList forbids typing, so SelectedIndex always matches a position in the source
    /// sequence, and Ask hands that index on. Items are cast to object because AddRange takes an
    /// object array.
    /// </summary>
    static ComboBox Popup(string name, IEnumerable<string> items)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name };
        box.Items.AddRange(items.Select(i => (object)i).ToArray());
        return box;
    }

    ResubmittalDialog(string previousName, string folder, ResubmittalSettings last)
    {
        _project = Field("Project", "Project name and address");
        _submission = Field("Submission", "Resubmittal 2 · Permit B-2026-0412");
        _date = Field("Date", "");
        _firm = Field("Prepared by", "Your firm");
        _sensitivity = Popup("Sensitivity", Sensitivities.Select(c => c.Title));
        _dpi = Popup("Resolution", BatchCompare.Resolutions.Select(r => r.Name));
        _comments = new TextBox
        {
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            AccessibleName = "Reviewer comments",
            AccessibleDescription = "One comment per line, numbered as the reviewer numbered them (1. … / 2) … / #3 …). A line starting with > is your response to the comment above. Name the sheet in the comment (A-201) and the report links it to that sheet's changes.",
            WordWrap = true,
        };
        _pick = new Button { Text = "Read Comments from PDF…", AutoSize = true };
        _pdfNote = new Label { Text = "No marked-up PDF chosen.", AutoSize = true, ForeColor = SystemColors.GrayText };
        _xlsx = new CheckBox { Text = "Also save the responses as an Excel workbook", AutoSize = true };
        _folder = folder;

        Text = "Resubmittal Report";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var tips = new ThemedToolTip();
        // Layout sizes are given in logical units and scaled to this form's DPI, so 420 becomes
        // 840 pixels at 200% scaling.
        var wide = LogicalToDeviceUnits(420);
        _project.Text = last.Project;
        _submission.Text = last.Submission;
        _firm.Text = last.Firm;
        _date.Text = ResubmittalReport.Today;    // today, every time
        _project.Width = _submission.Width = _firm.Width = wide;
        _date.Width = LogicalToDeviceUnits(120);
        // Choices are restored by index, so Sensitivities and Resolutions must keep their order or
        // a saved index will pick a different entry.
        ComboBoxes.SelectClamped(_sensitivity, last.SensitivityIndex);
        ComboBoxes.SelectClamped(_dpi, last.DpiIndex);
        _sensitivity.Width = _dpi.Width = LogicalToDeviceUnits(170);
        tips.SetToolTip(_sensitivity, "Higher finds fainter changes (and more noise)");
        tips.SetToolTip(_dpi, "Higher finds smaller changes and takes longer");

        _comments.Width = wide;
        _comments.Height = LogicalToDeviceUnits(132);
        tips.SetToolTip(_pick, "Choose the reviewer's marked-up PDF: every markup with words is read as a comment, numbered as its words start, on the sheet it sits on");
        tips.SetToolTip(_xlsx, "Writes the comment-response table as an .xlsx beside the report");
        _xlsx.Checked = last.Xlsx;
        _pick.Click += (_, _) => PickPdf();

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)) };
        // With two columns the grid fills left to right, so each label/field pair forms one row
        // and the order of the Row calls is the order on screen.
        void Row(string label, Control field)
        {
            var text = new Label { Text = label + ":", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0) };
            // The minimum width is the measured text plus a small margin, so the label column
            // never gets narrow enough to wrap or clip the label.
            text.MinimumSize = new Size(TextRenderer.MeasureText(text.Text, Font).Width + LogicalToDeviceUnits(2), 0);
            grid.Controls.Add(text);
            field.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(field);
        }
        // An empty label takes the left cell so the control lines up under the fields column
        // instead of under the labels.
        void Wide(Control field)
        {
            grid.Controls.Add(new Label { AutoSize = true });
            field.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(field);
        }
        Row("Project", _project);
        Row("Submission", _submission);
        Row("Date", _date);
        Row("Prepared by", _firm);
        Row("Sensitivity", _sensitivity);
        Row("Resolution", _dpi);
        Row("Reviewer comments", _comments);
        // This is the same guidance as the comments box's AccessibleDescription, shown here for
        // sighted users and capped at the field width so it wraps.
        Wide(new Label { Text = "One comment per line, numbered as the reviewer numbered them (1. … / 2) … / #3 …). A line starting with > is your response to the comment above. Name the sheet in the comment (A-201) and the report links it to that sheet's changes.", AutoSize = true, MaximumSize = new Size(wide, 0), ForeColor = SystemColors.GrayText });
        var way = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty };
        _pdfNote.Margin = new Padding(LogicalToDeviceUnits(8), LogicalToDeviceUnits(6), 0, 0);
        way.Controls.AddRange(new Control[] { _pick, _pdfNote });
        Wide(way);
        Wide(_xlsx);

        // A button with a DialogResult closes the modal form with that result. Setting
        // AcceptButton and CancelButton below also lets Enter and Escape do the same, although
        // Enter inside the multiline comments box adds a line instead.
        var save = new Button { Text = "Save Report…", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        bar.Controls.AddRange(new Control[] { cancel, save });

        var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        // The intro text comes from the previous report name and is capped in width so long text
        // wraps rather than widening the dialog.
        stack.Controls.Add(new Label { Text = ResubmittalReport.SheetBody(previousName), AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(540), 0) });
        stack.Controls.Add(grid);
        stack.Controls.Add(bar);
        Controls.Add(stack);
        AcceptButton = save;
        CancelButton = cancel;
    }

    void PickPdf()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose the reviewer's marked-up PDF. Its markups with words become numbered comments.",
            Filter = "PDF documents (*.pdf)|*.pdf",
            InitialDirectory = _folder,
        };
        // Cancelling the file dialog returns early and leaves the note, button text and any
        // earlier path as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _reviewer = dialog.FileName;
        // The note shows only the file name, not the full path.
        _pdfNote.Text = ResubmittalReport.PdfNote(Path.GetFileName(_reviewer));
        _pick.Text = "Change PDF…";
    }

    // Null if cancelled.
    public static ResubmittalSettings? Ask(IWin32Window? owner, string previousName, string folder, ResubmittalSettings last)
    {
        // The controls are read inside the using scope, before the form is disposed at the end of
        // the method.
        using var dialog = new ResubmittalDialog(previousName, folder, last);
        // Closing through the title bar gives a result other than OK, so it is treated as a cancel
        // too.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        return ResubmittalSettings.FromForm(
            dialog._project.Text, dialog._submission.Text, dialog._date.Text, dialog._firm.Text,
            dialog._sensitivity.SelectedIndex, dialog._dpi.SelectedIndex, dialog._comments.Text, dialog._reviewer,
            dialog._xlsx.Checked);
    }
}
