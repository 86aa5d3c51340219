/*
 * Gathers the picture files and the placement settings for inserting one sheet per image. The file
 * list starts as a copy of the files passed in and can be replaced through the Choose… picker.
 * After each change, Refresh_ redraws the list text and its tooltip, Insert's enablement and the
 * orientation state. The Sheet size list has two fixed entries ahead of the papers, picture size
 * at 0 and the current sheet at 1, so paper indexes are offset by two both when seeding and in
 * Options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace Allelin;

/// <summary>The Pages ▸ Insert Image Pages dialog: which pictures, the sheets, and the putting.</summary>
internal sealed class ImagePagesDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly ComboBox _fit, _position;
    /// <summary>
    /// Not readonly because the picker swaps in a whole new list.
    /// </summary>
    private List<string> _files;

    private readonly ComboBox _orientation = Popup(
        "Orientation", ImagePagesOptions.Orientations.Select(o => o.Item1));
    private readonly NumericUpDown _dpi = new()
    {
        Minimum = 10, Maximum = 4800, Value = 150, AccessibleName = "Resolution when the file gives none, in dots per inch",
    };
    private readonly Label _list = Muted("");
    private readonly Button _choose = new() { Text = "Choose…", AutoSize = true };
    private readonly Button _insert = new() { Text = "Insert", AutoSize = true, DialogResult = DialogResult.OK };

    public ImagePagesDialog(
        ImagePagesOptions remembered, IReadOnlyList<Paper> papers, SheetFrame here, string hereLabel,
        IReadOnlyList<string> files)
        : base(
            "Insert Image Pages",
            "One sheet per picture, named after its file. JPEGs go in as they are; a PNG's " +
            "transparency becomes white. Edit ▸ Undo removes them all.", 500)
    {
        _papers = papers;
        // ToList copies the caller's list, so replacing _files later leaves that list alone.
        _files = files.ToList();
        _fit = Popup("Sheet size", new[] { "Picture size (at its resolution)", ImagePagesOptions.CurrentTitle(here) }
            .Concat(papers.Select(p => p.Title)));
        int pick = -1;
        for (int i = 0; i < papers.Count; i++)
        {
            if (papers[i].Key == remembered.Fit) pick = i;
        }
        // A key match at papers[0] selects index 2. With no match, a remembered Fit of "current"
        // selects 1, and anything else, "picture" or an unknown key, selects 0.
        _fit.SelectedIndex = pick >= 0 ? pick + 2 : remembered.Fit == "current" ? 1 : 0;
        _orientation.SelectedIndex = remembered.OrientationIndex;
        // NumericUpDown throws ArgumentOutOfRangeException for a Value outside Minimum..Maximum,
        // so the remembered value is clamped to the same 10..4800.
        _dpi.Value = System.Math.Clamp(remembered.Dpi, 10, 4800);
        _dpi.Width = Dp(70);
        _position = Popup("Insert", ImagePagesOptions.PositionTitles(hereLabel));
        // Only a remembered End selects index 1; every other position selects 0.
        _position.SelectedIndex = remembered.Position == ImagePosition.End ? 1 : 0;

        // A width cap with height 0 lets the auto-sized label wrap at Dp(320) and grow downward.
        _list.MaximumSize = new Drawing.Size(Dp(320), 0);
        Row("Pictures:", Line(_list, _choose));
        Row("Sheet size:", _fit);
        Row("Orientation:", _orientation);
        Row("Resolution:", Line(_dpi, Muted("dpi, for pictures whose file doesn't say")));
        Row("Insert:", _position);
        Build(_insert, null, null);

        _fit.SelectedIndexChanged += (_, _) => Refresh_();
        _choose.Click += (_, _) =>
        {
            using var picker = Program.MakeOpenDialog();
            picker.Title = "Choose the pictures (JPEG, PNG or TIFF): one sheet each.";
            picker.Filter =
                "Pictures (*.jpg; *.png; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif|" +
                "All files (*.*)|*.*";
            picker.Multiselect = true;
            // Cancelling the picker keeps the current files.
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            _files = picker.FileNames.ToList();
            Refresh_();
        };
        Refresh_();
    }

    private void Refresh_()
    {
        _list.Text = ImagePagesFiles.ListText(_files);
        Tips.SetToolTip(_list, string.Join("\n", _files.Select(System.IO.Path.GetFileName)));
        // With no files, Insert cannot be used.
        _insert.Enabled = _files.Count > 0;
        // The common page shape only applies to papers: otherwise each sheet takes its
        // picture's shape or the current sheet's.
        _orientation.Enabled = Options.OrientationEnabled;
        Tips.SetToolTip(_orientation, _orientation.Enabled
            ? ""
            : "Used with a paper size: otherwise each sheet takes the picture's shape, or this sheet's.");
    }

    public IReadOnlyList<string> Files => _files;

    /// <summary>
    /// Fit is a paper key for index 2 or more, "current" for 1, and "picture" for 0 or an
    /// unselected -1.
    /// </summary>
    public ImagePagesOptions Options => new()
    {
        Fit = _fit.SelectedIndex >= 2 ? _papers[_fit.SelectedIndex - 2].Key
            : _fit.SelectedIndex == 1 ? "current" : "picture",
        Orientation = ImagePagesOptions.Orientations[System.Math.Max(0, _orientation.SelectedIndex)].Item2,
        Dpi = (int)_dpi.Value,
        Position = (ImagePosition)(_position.SelectedIndex == 1 ? 1 : 0),
    };
}
