/*
 * Edits the CropModel passed in, in place. The constructor shows the model's lengths in its
 * current units, Read parses the text boxes back into the model as points, and the Model getter
 * calls Read so callers get the fields' latest text. A change of units reads first, then switches
 * UnitIndex, then reformats, so the same lengths reappear in the new units. Changed shows the
 * margin rows only for Margins and the width and height row only for Size. Draw on Sheet closes
 * with Retry, so the caller can tell it apart from Crop's OK.
 */
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The Pages ▸ Crop Pages dialog: how to crop, the numbers, the units.</summary>
internal sealed class CropDialog : PageToolDialog
{
    private readonly CropModel _model;
    private readonly SheetScopeModel _scope;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _how = Popup("Crop", CropModel.HowTitles);
    private readonly ComboBox _units = Popup("Units", CropModel.Units.Select(u => u.Title));
    private readonly TextBox _top = Field("Top margin"), _bottom = Field("Bottom margin");
    private readonly TextBox _left = Field("Left margin"), _right = Field("Right margin");
    private readonly TextBox _width = Field("Width"), _height = Field("Height");
    private readonly Label _marginsCaption, _sizeCaption, _blankCaption;
    private readonly Control _marginsLine1, _marginsLine2, _sizeLine;
    private readonly Button _crop = new() { Text = "Crop", AutoSize = true, DialogResult = DialogResult.OK };
    private readonly Button _draw = new()
    {
        Text = "Draw on Sheet", AutoSize = true, DialogResult = DialogResult.Retry,
    };

    private static TextBox Field(string name) =>
        new() { AccessibleName = name, Width = Units.X(64) };

    public CropDialog(CropModel model, SheetScopeModel scope)
        : base(
            "Crop Pages",
            "The crop sets what each sheet shows and prints (its crop box). Markups stay where " +
            "they are on the sheet; Edit ▸ Undo or Remove the crop brings the rest back.", 480)
    {
        _model = model;
        _scope = scope;
        _scopeBox = ScopePopup(scope, "Apply to");
        // The index and the CropHow value are cast into each other here, in Read and in Changed,
        // so the order of HowTitles has to follow the CropHow values.
        _how.SelectedIndex = (int)model.How;
        _units.SelectedIndex = model.UnitIndex;
        foreach (TextBox box in new[] { _top, _bottom, _left, _right, _width, _height }) box.Width = Dp(64);
        // The boxes are filled before the rows are laid out, so they open holding the model's
        // values in its units.
        ShowNumbers();
        Tips.SetToolTip(_draw, "Drag a rectangle over the sheet; this sheet comes back with the margins it leaves");

        Row("Apply to:", _scopeBox);
        Row("Crop:", _how);
        _marginsLine1 = Line(new Label { Text = "top", AutoSize = true }, _top,
            new Label { Text = "bottom", AutoSize = true }, _bottom);
        _marginsLine2 = Line(new Label { Text = "left", AutoSize = true }, _left,
            new Label { Text = "right", AutoSize = true }, _right);
        _sizeLine = Line(new Label { Text = "width", AutoSize = true }, _width,
            new Label { Text = "height", AutoSize = true }, _height);
        // Row returns the caption label. Keeping it lets Changed hide the caption together with
        // its line; the second margins line has an empty caption so it sits under the first.
        _marginsCaption = Row("Margins:", _marginsLine1);
        _blankCaption = Row("", _marginsLine2);
        _sizeCaption = Row("Size:", _sizeLine);
        Row("Units:", _units);
        Build(_crop, null, new[] { _draw });

        _how.SelectedIndexChanged += (_, _) => Changed();
        _units.SelectedIndexChanged += (_, _) =>
        {
            // Read has to run while UnitIndex still names the old units, because Points parses the
            // text in them. Changing the index first would parse the old numbers as if they were
            // already in the new units.
            Read();
            _model.UnitIndex = System.Math.Max(0, _units.SelectedIndex);
            ShowNumbers();
        };
        // Run once so the visible rows and the units state match the initial How before the dialog
        // is shown.
        Changed();
    }

    /// <summary>The crop as the dialog's fields give it.</summary>
    public CropModel Model
    {
        get
        {
            // The caller gets back the same model object it passed in, now overwritten from the
            // fields.
            Read();
            return _model;
        }
    }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    private void Read()
    {
        // Max(0, …) maps an unselected -1 to the first CropHow value.
        _model.How = (CropHow)System.Math.Max(0, _how.SelectedIndex);
        // Points turns the text into points using the model's current UnitIndex; all six lengths
        // are read whether or not the chosen How uses them.
        _model.Top = _model.Points(_top.Text);
        _model.Bottom = _model.Points(_bottom.Text);
        _model.Left = _model.Points(_left.Text);
        _model.Right = _model.Points(_right.Text);
        _model.Width = _model.Points(_width.Text);
        _model.Height = _model.Points(_height.Text);
    }

    private void ShowNumbers()
    {
        _top.Text = _model.Format(_model.Top);
        _bottom.Text = _model.Format(_model.Bottom);
        _left.Text = _model.Format(_model.Left);
        _right.Text = _model.Format(_model.Right);
        _width.Text = _model.Format(_model.Width);
        _height.Text = _model.Format(_model.Height);
    }

    private void Changed()
    {
        CropHow how = (CropHow)System.Math.Max(0, _how.SelectedIndex);
        _marginsCaption.Visible = _blankCaption.Visible = _marginsLine1.Visible =
            _marginsLine2.Visible = how == CropHow.Margins;
        _sizeCaption.Visible = _sizeLine.Visible = how == CropHow.Size;
        // The units only do something when there are numbers: Reset has none.
        _units.Enabled = how != CropHow.Reset;
    }
}
