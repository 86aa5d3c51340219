namespace Allelin;

/// <summary>Asks how long the two clicked points are in real life once a scale is drawn on the plan. Modal, themed, and
/// obvious: a length in a unit this app understands, then the scope to apply it to.</summary>
internal sealed class CalibrateDialog : SheetForm
{
    private readonly TextBox _length;
    private readonly ComboBox _unit, _scope;

    private CalibrateDialog(string unit, IReadOnlyList<ScaleScopeChoice> scopes)
    {
        _length = new TextBox { Width = Units.X(90) };
        _unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(70) };
        _scope = Scopes.Box();

        Text = "Calibrate";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _unit.Items.AddRange(Measure.WorldUnits.ToArray<object>());
        _unit.SelectedItem = Measure.WorldUnits.Contains(unit) ? unit : "ft";
        Scopes.Fill(_scope, scopes);

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.Add(_length);
        row.Controls.Add(_unit);

        var ok = new Button { Text = "Set Scale", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(12)) };
        layout.Controls.Add(new Label { Text = "The two points you picked are this far apart:", AutoSize = true });
        layout.Controls.Add(row);
        if (_scope.Items.Count > 1)
        {
            layout.Controls.Add(_scope);
        }

        layout.Controls.Add(buttons);
        Controls.Add(layout);

        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            if (Length is > 0)
            {
                DialogResult = DialogResult.OK;
                return;
            }

            Alert.Show(this, "Enter the distance as a number greater than zero, like 10, 12.5 or 12'-6\".", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            _length.Focus();
        };
    }

    // One parse for the two questions it asks: a length nobody can type is no answer, and OK says so
    // instead of folding "foo" into "1 unit = 1 unit" — a scale that changes nothing at all.
    private (double Length, string Unit)? Answer
    {
        get
        {
            var unit = (string)_unit.SelectedItem!;
            return Measure.ParseLength(_length.Text, ref unit) is { } length ? (length, unit) : null;
        }
    }

    private double? Length => Answer?.Length;

    /// <summary>Asks over <paramref name="owner"/>: the length in <paramref name="unit"/>, and the sheets it applies
    /// to — one of <paramref name="scopes"/>; null when they back out.</summary>
    public static (double Length, string Unit, ScaleScope Scope)? Ask(
        IWin32Window owner, string unit, IReadOnlyList<ScaleScopeChoice> scopes)
    {
        using var dialog = new CalibrateDialog(unit, scopes);
        return dialog.ShowDialog(owner) == DialogResult.OK && dialog.Answer is (var length, var text)
            ? (length, text, Scopes.Selected(dialog._scope))
            : default((double, string, ScaleScope)?);
    }
}
