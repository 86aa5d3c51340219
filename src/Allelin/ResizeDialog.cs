/*
 * Picks the paper, the orientation, how the drawing is treated and where it sits when resizing
 * sheets. The controls start from the remembered ResizeOptions, and the caller reads them back
 * through Scope and Options. "archD" is the fallback paper key both when seeding and when the
 * paper list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The Pages ▸ Resize Pages dialog: the paper, the orientation, the drawing, the place.</summary>
internal sealed class ResizeDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly SheetScopeModel _scope;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _paper;
    private readonly ComboBox _orientation = Popup("Orientation", ResizeOptions.OrientationTitles);
    private readonly ComboBox _content = Popup("Drawing", ResizeOptions.ContentTitles);
    private readonly ComboBox _position = Popup("Position", ResizeOptions.PositionTitles);
    private readonly Button _resize = new() { Text = "Resize", AutoSize = true, DialogResult = DialogResult.OK };

    public ResizeDialog(ResizeOptions remembered, IReadOnlyList<Paper> papers, SheetScopeModel scope)
        : base(
            "Resize Pages",
            "Each sheet goes onto the new paper. Its markups move and scale with the drawing; " +
            "Edit ▸ Undo puts the sheets back.", 480)
    {
        _papers = papers;
        _scope = scope;
        _scopeBox = ScopePopup(scope, "Apply to");
        _paper = Popup("Paper", papers.Select(p => p.Title));
        // With no papers, the list is left unselected; otherwise Papers.IndexOf looks up the
        // remembered key, with "archD" as the fallback.
        if (papers.Count > 0) _paper.SelectedIndex = Papers.IndexOf(papers, remembered.Paper, "archD");
        // Clamped to 0..2 so a remembered value outside that range still selects one of the
        // orientation entries.
        _orientation.SelectedIndex = System.Math.Clamp(remembered.Orientation, 0, 2);
        // Keep and TopLeft are nullable here; only true selects index 1.
        _content.SelectedIndex = remembered.Keep == true ? 1 : 0;
        _position.SelectedIndex = remembered.TopLeft == true ? 1 : 0;
        Tips.SetToolTip(_content, "Scaling changes the sheet's scale with it, so measurements read the same");

        Row("Apply to:", _scopeBox);
        Row("Paper:", _paper);
        Row("Orientation:", _orientation);
        Row("Drawing:", _content);
        Row("Position:", _position);
        Build(_resize, null, null);
    }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    /// <summary>
    /// Max(0, …) turns an unselected -1 into the first paper, and an empty paper list yields
    /// "archD".
    /// </summary>
    public ResizeOptions Options => new()
    {
        Paper = _papers.Count > 0 ? _papers[System.Math.Max(0, _paper.SelectedIndex)].Key : "archD",
        Orientation = System.Math.Max(0, _orientation.SelectedIndex),
        Keep = _content.SelectedIndex == 1,
        TopLeft = _position.SelectedIndex == 1,
    };
}
