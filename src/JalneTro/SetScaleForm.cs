/*
 * Shows a modal dialog that returns a drawing scale, either a preset or a custom ratio typed as
 * two lengths, with a precision and, when offered, a scope. The constructor fills the controls
 * from the current scale, then calls Sync, which is called again whenever the preset or world unit
 * changes so the precision menu matches fractional or decimal units. Result turns the current
 * control state into a Scale or null; the Apply button closes the form only when Result is not
 * null. The Ask methods show the form, then read Result and the scope after it closes, and Retry
 * means the user chose to calibrate.
 */
using System.Globalization;

namespace Allelin;

/// <summary>Picks a scale: any of the ratios a drawing's title block names as well as a custom one.</summary>
internal sealed class SetScaleForm : SheetForm
{
    /// <summary>The Scale combobox entry that opens the custom ratio.</summary>
    private const string CustomItem = "Custom…";

    /// <summary>
    /// Holds ScalePreset objects followed by the CustomItem string, so the type of the selected
    /// item is what tells preset mode from custom mode.
    /// </summary>
    private readonly ComboBox _preset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(200) };
    private readonly TextBox _paper = new() { Width = Units.X(70) };
    private readonly TextBox _world = new() { Width = Units.X(70) };
    private readonly ComboBox _paperUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(60) };
    private readonly ComboBox _worldUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(60) };
    private readonly ComboBox _precision = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(120) };
    private readonly ComboBox _scope = Scopes.Box();
    private readonly FlowLayoutPanel _customRow = new() { AutoSize = true, WrapContents = false };

    /// <summary>Use <see cref="Ask"/> or <see cref="AskForMeasuring"/>.</summary>
    private SetScaleForm(Scale current, Scale defaults, IReadOnlyList<ScaleScopeChoice> scopes,
        string title = "Set Scale", string? prompt = null)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _preset.Items.AddRange([.. Measure.Presets]);
        _preset.Items.Add(CustomItem);
        _paperUnit.Items.AddRange(["in", "mm", "cm"]);
        _worldUnit.Items.AddRange(Measure.WorldUnits.ToArray());
        _customRow.Controls.AddRange([
            _paper, _paperUnit,
            new Label { Text = "=", AutoSize = true, Margin = new Padding(6, 6, 6, 0) },
            _world, _worldUnit]);
        Scopes.Fill(_scope, scopes);

        // Looks for a preset whose name matches the current scale first; if none matches and the
        // current scale is not custom, it falls back to the preset named by the defaults. A custom
        // current scale therefore always selects the Custom entry.
        var match = Measure.Presets.FirstOrDefault(p => p.Name == current.Name) ??
            (current.Kind == "custom" ? null : Measure.FindPreset(defaults.Name ?? string.Empty));
        _preset.SelectedItem = match ?? (object)CustomItem;
        // The current lengths are shown only when the page unit is in, mm or cm; otherwise the
        // custom fields start at 1 in = 10, in the current world unit if it is listed and in ft if
        // not.
        var inches = current.PageUnit == "in" || current.PageUnit == "mm" || current.PageUnit == "cm";
        _paper.Text = Measure.Number(inches ? (double)current.PageLength! : 1, 4);
        _paperUnit.SelectedItem = inches ? current.PageUnit : "in";
        _world.Text = Measure.Number(inches ? (double)current.WorldLength! : 10, 4);
        _worldUnit.SelectedItem = Measure.WorldUnits.Contains(current.WorldUnit) ? current.WorldUnit : "ft";
        // Every call passes the original precision, but Sync keeps the previously selected text
        // when the new list still contains it, so that value matters mainly on the first fill and
        // when the unit system changes.
        _preset.SelectedIndexChanged += (_, _) => Sync(current.Precision);
        _worldUnit.SelectedIndexChanged += (_, _) => Sync(current.Precision);
        Sync(current.Precision);

        var apply = new Button { Text = "Set Scale", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([cancel, apply]);
        // Only AskForMeasuring and AskRegion pass a prompt, so only they get the Retry button that
        // signals calibration.
        if (prompt is not null)
        {
            // A second way to answer the same question. DialogResult alone closes the form with that value.
            buttons.Controls.Add(new Button { Text = "Calibrate Instead…", DialogResult = DialogResult.Retry, AutoSize = true });
        }
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        if (prompt is not null)
        {
            var note = new Label
            {
                // MaximumSize is in device units, like Size.
                Text = prompt, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
                Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(8)),
            };
            grid.Controls.Add(note);
            grid.SetColumnSpan(note, 2);
        }
        Row("Scale:", _preset);
        Row("Custom:", _customRow);
        Row("Precision:", _precision);
        var apply_to = Row("Apply to:", _scope);
        // With fewer than two scope choices the row's label is hidden.
        if (_scope.Items.Count < 2)
        {
            apply_to.Visible = false;
        }
        // An empty label fills the first of the two columns so the buttons sit under the input
        // column.
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);
        Controls.Add(grid);
        AcceptButton = apply;
        CancelButton = cancel;
        // Apply sets no DialogResult of its own, so an unusable custom entry shows a message and
        // leaves the dialog open instead of closing it.
        apply.Click += (_, _) =>
        {
            if (Result is not null)
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                Alert.Show(this, "Enter both lengths of the custom scale as numbers greater than zero.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        };

        /// <summary>Adds a labelled row and returns its label.</summary>
        Label Row(string label, Control control)
        {
            var text = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 8, 8, 3) };
            grid.Controls.Add(text);
            grid.Controls.Add(control);
            return text;
        }
    }

    /// <summary>True when the numeric fields are in use.</summary>
    private bool Custom => _preset.SelectedItem is string;

    /// <summary>The unit of the workings, whichever entry decides it.</summary>
    private string WorldUnit => Custom ? (string)_worldUnit.SelectedItem! : ((ScalePreset)_preset.SelectedItem!).WorldUnit;

    /// <summary>The chosen preset, or null for a custom scale.</summary>
    private ScalePreset? Preset => _preset.SelectedItem as ScalePreset;

    /// <summary>True when precision means fractions of an inch.</summary>
    private bool FeetInches => Custom ? WorldUnit == "ft" : Preset?.Kind == "architectural";

    /// <summary>Refills precision for the scale's system, keeping the old value.</summary>
    private void Sync(double precision)
    {
        // The custom fields are editable only while the Custom entry is selected.
        _customRow.Enabled = Custom;
        var dimensional = FeetInches;
        var old = _precision.SelectedItem as string;
        _precision.Items.Clear();
        if (dimensional)
        {
            _precision.Items.AddRange(["1/2\"", "1/4\"", "1/8\"", "1/16\"", "1/32\"", "1/64\""]);
        }
        else
        {
            _precision.Items.AddRange(["0", "0.0", "0.00", "0.000", "0.0000"]);
        }
        // In the fraction list, index i stands for 1/2^(i+1) of an inch, so a precision of 16 maps
        // to index 3 (1/16"). In the decimal list the precision is the number of places and is the
        // index itself. A value outside either list, such as 16 after switching to decimals, falls
        // back to 1/16" or 0.00.
        var index = dimensional ? Array.IndexOf(new[] { 2, 4, 8, 16, 32, 64 }, (int)precision) : (int)precision;
        _precision.SelectedIndex = old is not null && _precision.Items.Contains(old) ? _precision.Items.IndexOf(old)
            : index is >= 0 && index < _precision.Items.Count ? index
            : dimensional ? 3 : 2;
    }

    /// <summary>The precision the menu is currently pointing at.</summary>
    private double PrecisionValue => FeetInches
        ? Math.Pow(2, _precision.SelectedIndex + 1)
        : Math.Max(0, _precision.SelectedIndex);

    /// <summary>The chosen scale, or null until it is usable.</summary>
    private Scale? Result
    {
        get
        {
            // A preset ignores the custom fields entirely, so their text cannot make the result
            // null.
            if (Preset is { } preset)
            {
                return preset.ToScale(PrecisionValue);
            }
            var culture = CultureInfo.CurrentCulture;
            // Both lengths are parsed in the current culture, so "1,5" reads as 1.5 where the
            // comma is the decimal separator. A length that is not a number, is zero or negative,
            // or is infinite gives null.
            return double.TryParse(_paper.Text, NumberStyles.Float, culture, out var paper) && paper > 0 && double.IsFinite(paper) &&
                double.TryParse(_world.Text, NumberStyles.Float, culture, out var world) && world > 0 && double.IsFinite(world)
                ? Measure.Custom(paper, (string)_paperUnit.SelectedItem!, world, WorldUnit, PrecisionValue)
                : null;
        }
    }

    /// <summary>The chosen scale and the span it reaches, or null.</summary>
    public static (Scale Scale, ScaleScope Scope)? Ask(IWin32Window? owner, Scale current, Scale defaults, IReadOnlyList<ScaleScopeChoice> scopes)
    {
        using var form = new SetScaleForm(current, defaults, scopes);
        // Result is computed again from the closed form's controls before the using block disposes
        // the form; a null Result yields null even after OK.
        return form.ShowDialog(owner) == DialogResult.OK && form.Result is { } scale ? (scale, Scopes.Selected(form._scope)) : null;
    }

    /// <summary>Same, but for a sheet that has none, with the other way of answering spelled out.</summary>
    public static (Scale Scale, ScaleScope Scope)? AskForMeasuring(IWin32Window? owner, Scale current, Scale defaults, IReadOnlyList<ScaleScopeChoice> scopes,
        out bool calibrate)
    {
        using var form = new SetScaleForm(current, defaults, scopes, "This Sheet Has No Scale",
            "Pick the drawing's scale, or calibrate from a distance you know. Until then measurements use the default scale from Settings.");
        var shown = form.ShowDialog(owner);
        // Calibrate is true only when the Retry button closed the dialog, and the returned scale
        // is then null.
        calibrate = shown == DialogResult.Retry;
        return shown == DialogResult.OK && form.Result is { } scale ? (scale, Scopes.Selected(form._scope)) : null;
    }

    /// <summary>Asks for the scale a region's measurements use.</summary>
    /// <param name="calibrate">The user chose to calibrate the region instead.</param>
    /// <returns>The scale, or null when cancelled.</returns>
    public static Scale? AskRegion(IWin32Window? owner, Scale current, Scale defaults, out bool calibrate)
    {
        // An empty scope list leaves fewer than two scope choices, so the scope row's label is
        // hidden and only the scale is returned.
        using var form = new SetScaleForm(current, defaults, [], "Scale for This Region",
            "Measurements that start inside the region you drew use this scale; the rest of the sheet keeps its own.");
        var shown = form.ShowDialog(owner);
        calibrate = shown == DialogResult.Retry;
        return shown == DialogResult.OK ? form.Result : null;
    }
}
