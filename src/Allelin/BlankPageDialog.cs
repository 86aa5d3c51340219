/*
 * Collects the settings for inserting blank sheets: paper style, size, orientation, position and
 * count. The controls start from the remembered BlankPageOptions, and the caller reads them back
 * through Options once the dialog closes. The Size list puts a same-as-this-sheet entry at index
 * 0, ahead of the papers, so every paper index there is one higher than in _papers. Orientation is
 * enabled or disabled from a fresh Options snapshot, once at construction and again whenever the
 * size changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The Pages ▸ Insert Blank Page dialog: what a new page is made of, and where it goes.
/// </summary>
internal sealed class BlankPageDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly ComboBox _size, _position;

    private readonly ComboBox _paper = Popup("Paper", BlankPageOptions.Papers.Select(p => p.Title));
    private readonly ComboBox _orientation = Popup("Orientation", BlankPageOptions.Orientations);
    private readonly NumericUpDown _count = new()
    {
        Minimum = 1, Maximum = 50, Value = 1, AccessibleName = "How many",
    };
    private readonly Button _insert = new() { Text = "Insert", AutoSize = true, DialogResult = DialogResult.OK };

    public BlankPageDialog(
        BlankPageOptions remembered, IReadOnlyList<Paper> papers, SheetFrame here, string hereLabel)
        : base(
            "Insert Blank Page",
            "A new sheet takes the sheet scale of new documents. Grid, Lined and Dot grid are drawn " +
            "in inches, or in millimetres on A sizes. Edit ▸ Undo removes it.",
            460)
    {
        _papers = papers;
        _size = Popup("Size",
            new[] { BlankPageOptions.SameTitle(here) }.Concat(papers.Select(p => p.Title)));
        // If no paper key matches remembered.Size, selected stays -1 and the list lands on index
        // 0, the same-as-this-sheet entry. A match at papers[2] selects index 3. If two papers
        // share a key, the later one wins.
        int selected = -1;
        for (int i = 0; i < papers.Count; i++)
        {
            if (papers[i].Key == remembered.Size) selected = i;
        }
        _size.SelectedIndex = selected + 1;
        // Portrait is nullable here, so both null and false select index 0.
        _orientation.SelectedIndex = remembered.Portrait == true ? 1 : 0;
        _position = Popup("Insert", BlankPageOptions.PositionTitles(hereLabel));
        _position.SelectedIndex = 0;
        _count.Width = Dp(60);
        _paper.SelectedIndex = BlankPageOptions.PaperIndex(remembered.Paper);

        Row("Paper:", _paper);
        Row("Size:", _size);
        Row("Orientation:", _orientation);
        Row("Insert:", _position);
        Row("Sheets:", _count);
        Build(_insert, null, null);
        // Options is rebuilt from every control on each change, and BlankPageOptions alone decides
        // whether orientation applies to the chosen size.
        _size.SelectedIndexChanged += (_, _) => { _orientation.Enabled = Options.OrientationEnabled; };
        _orientation.Enabled = Options.OrientationEnabled;
    }

    /// <summary>
    /// Size index 0 maps back to "same", and other indexes subtract one to reach _papers. Max(0, …)
    /// turns an unselected -1 into the first entry.
    /// </summary>
    public BlankPageOptions Options => new()
    {
        Size = _size.SelectedIndex > 0 ? _papers[_size.SelectedIndex - 1].Key : "same",
        Portrait = _orientation.SelectedIndex == 1,
        Position = (BlankPosition)System.Math.Max(0, _position.SelectedIndex),
        Count = (int)_count.Value,
        Paper = BlankPageOptions.Papers[System.Math.Max(0, _paper.SelectedIndex)].Key,
    };
}
