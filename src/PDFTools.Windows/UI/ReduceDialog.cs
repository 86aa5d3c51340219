/*
 * Shows a dialog for shrinking a document: it edits a ReduceModel's options, asks the check
 * callback to measure the result, and saves through one of two write callbacks. The constructor
 * builds and lays out the controls, then loads the model's options into them. Only after that does
 * it attach the change handlers. Every later edit goes through Changed, which writes the controls
 * back into the model, lets the model react, and shows the model's options again. UpdateState then
 * copies the model's result text, error state and Checking/CanWrite/CanReplace flags onto the
 * labels and buttons. Saving closes the dialog with OK only when the chosen write callback reports
 * success.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Reduce File Size: the options mirrored 1:1, the saving one deliberate gesture away</summary>
internal sealed class ReduceDialog : SheetForm
{
    private readonly ReduceModel _model;
    /// <summary>
    /// Receives the owner window and the options as JSON from ReduceOptions.ForPage, and its result
    /// is parsed as a ReduceReport on success.
    /// </summary>
    private readonly Func<IWin32Window, JsonObject, Task<PageCallResult>> _check;
    /// <summary>
    /// Both write callbacks return true only when something was written; false keeps the dialog
    /// open.
    /// </summary>
    private readonly Func<IWin32Window, Task<bool>> _saveAs;
    private readonly Func<IWin32Window, Task<bool>> _replace;
    /// <summary>
    /// Set while ShowOptions fills the controls, so the change events this raises don't re-enter
    /// Changed.
    /// </summary>
    private bool _loading;

    private readonly ComboBox _pictures = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _dpi = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _dedupe = new() { Text = "Remove unused objects, duplicate fonts and images", AutoSize = true };
    private readonly CheckBox _flatten = new() { Text = "Flatten markups into the sheets", AutoSize = true };
    private readonly CheckBox _thumbs = new() { Text = "Page thumbnails", AutoSize = true };
    private readonly CheckBox _embedded = new() { Text = "Embedded files (attachments)", AutoSize = true };
    private readonly CheckBox _private = new() { Text = "Other applications' private data", AutoSize = true };
    private readonly Label _result = new() { AutoSize = true };
    private readonly Label _detail = new() { AutoSize = true, ForeColor = Chrome.TextMuted };
    private readonly Button _checkButton = new() { Text = "Check Size", AutoSize = true };
    private readonly Button _saveAsButton = new() { Text = "Save As…", AutoSize = true };
    private readonly Button _replaceButton = new() { Text = "Replace", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
    private readonly ToolTip _tips = new ThemedToolTip();

    public ReduceDialog(ReduceModel model, string? documentPath, Func<IWin32Window, JsonObject, Task<PageCallResult>> check,
                        Func<IWin32Window, Task<bool>> saveAs, Func<IWin32Window, Task<bool>> replace)
    {
        _model = model;
        _check = check;
        _saveAs = saveAs;
        _replace = replace;
        Text = "Reduce File Size";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BuildControls(documentPath);
        BuildLayout();
        ShowOptions(model.Options);
        UpdateState();
        CancelButton = _cancel;
        // Handlers are attached only after ShowOptions has filled the controls, so the initial
        // selection raises no Changed call.
        _checkButton.Click += async (_, _) => await CheckAsync();
        _saveAsButton.Click += async (_, _) => await WriteAsync(_saveAs);
        _replaceButton.Click += async (_, _) => await WriteAsync(_replace);
        // Each combo box and check box reports edits through Changed; the switch picks the right
        // event for each control type.
        foreach (var edit in (Control[])[_pictures, _dpi, _quality, _dedupe, _flatten, _thumbs, _embedded, _private])
            switch (edit)
            {
                case ComboBox box: box.SelectedIndexChanged += (_, _) => Changed(); break;
                case CheckBox checkBox: checkBox.CheckedChanged += (_, _) => Changed(); break;
            }
    }

    /// <summary>
    /// Scales a logical size by the form's DPI; for example, at 150% scaling 250 becomes 375.
    /// </summary>
    private int Dp(int v) => LogicalToDeviceUnits(v);

    private void BuildControls(string? documentPath)
    {
        // Items are added in the same order as the ReduceOptions lists, so a combo's SelectedIndex
        // maps straight back to those lists in ReadOptions.
        foreach (var (_, title, _, _) in ReduceOptions.PicturePresets) _pictures.Items.Add(title);
        foreach (var dpi in ReduceOptions.CustomDpis) _dpi.Items.Add(ReduceOptions.DpiTitle(dpi));
        foreach (var quality in ReduceOptions.CustomQualities) _quality.Items.Add(ReduceOptions.QualityTitle(quality));
        _pictures.Width = Dp(250);
        _dpi.Width = Dp(100);
        _quality.Width = Dp(100);
        _pictures.AccessibleName = "Pictures";
        _dpi.AccessibleName = "Custom resolution";
        _quality.AccessibleName = "Custom JPEG quality";
        _tips.SetToolTip(_pictures, "Scans and photos drawn finer than this are averaged down and stored as JPEG; " +
                                    "gray stays gray. Black-and-white scans are stored as fax (CCITT G4), never under 200 dpi. " +
                                    "Line work, pictures with transparency and pictures under 150 KB are left as they are");
        _tips.SetToolTip(_private, "Data other programs keep for themselves (Illustrator's /PieceInfo); JalneTro's own data stays");
        _result.Font = new Font("Segoe UI Semibold", 12F);
        _result.AccessibleName = "Result";
        _detail.MaximumSize = new Size(Dp(440), 0);
        _detail.AccessibleName = "Summary";
        // With no document path the Replace button gets an empty tip. Otherwise the tip comes from
        // a ReducePlan built from the path and whether SafeWriter already backed that file up.
        _tips.SetToolTip(_replaceButton, documentPath is null ? ""
            : ReducePlan.For(documentPath, SafeWriter.WasBackedUp(documentPath)).ReplaceTip);
    }

    private void BuildLayout()
    {
        // Captions are right-anchored so they sit flush against the controls in the second column.
        Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };

        _result.Margin = new Padding(3, Dp(10), 3, 0);
        Controls.Add(new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Padding = new Padding(Dp(16)),
            Controls =
            {
                new Label { Text = "Reduce File Size", AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 3, Dp(6)) },
                new Label { Text = "Markups, links, bookmarks, page labels and measurements stay exactly as they are. " +
                                   "Check the size first; nothing is written until you save.",
                    AutoSize = true, MaximumSize = new Size(Dp(440), 0), ForeColor = Chrome.TextMuted,
                    Margin = new Padding(3, 3, 3, Dp(8)) },
                new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Controls =
                {
                    Caption("Pictures:"), _pictures, new Label { AutoSize = true }, new FlowLayoutPanel
                    {
                        AutoSize = true, WrapContents = false, Margin = new Padding(0),
                        Controls = { _dpi, _quality }
                    },
                    Caption("Clean up:"), _dedupe, new Label { AutoSize = true }, _flatten,
                    Caption("Discard".ToUpperInvariant()), _thumbs,
                    new Label { AutoSize = true }, _embedded, new Label { AutoSize = true }, _private
                } },
                _result,
                _detail,
                new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                    Margin = new Padding(0, Dp(10), 0, 0), Controls =
                {
                    _replaceButton, _saveAsButton, _checkButton, _cancel
                } }
            }
        });
    }

    private void ShowOptions(ReduceOptions o)
    {
        _loading = true;
        _pictures.SelectedIndex = o.PresetIndex;
        _dpi.SelectedIndex = o.CustomDpiIndex;
        _quality.SelectedIndex = o.CustomQualityIndex;
        _dedupe.Checked = o.Dedupe;
        _flatten.Checked = o.Flatten;
        _thumbs.Checked = o.Thumbnails;
        _embedded.Checked = o.Embedded;
        _private.Checked = o.PrivateData;
        _loading = false;
    }

    private ReduceOptions ReadOptions()
    {
        // SelectedIndex is -1 when nothing is selected, so Math.Max clamps it to the first entry.
        var options = _model.Options.WithPreset(Math.Max(0, _pictures.SelectedIndex));
        // The custom DPI and quality combos are read only when the preset is custom and WithPreset
        // left the options equal to the model's current ones. For example, changing just the DPI
        // combo keeps the preset, so the new DPI is taken. Otherwise the values WithPreset
        // produced stand.
        if (options.IsCustom && options == _model.Options)
            options = options with
            {
                CustomDpi = ReduceOptions.CustomDpis[Math.Max(0, _dpi.SelectedIndex)],
                CustomQuality = ReduceOptions.CustomQualities[Math.Max(0, _quality.SelectedIndex)]
            };
        // The check boxes are copied on every read, whichever preset is chosen.
        return options with
        {
            Dedupe = _dedupe.Checked, Flatten = _flatten.Checked, Thumbnails = _thumbs.Checked,
            Embedded = _embedded.Checked, PrivateData = _private.Checked
        };
    }

    private void Changed()
    {
        if (_loading) return;
        _model.Options = ReadOptions();
        // The model's options are shown again after it reacts, so the controls reflect whatever
        // the model settled on rather than the raw edit.
        _model.Changed();
        ShowOptions(_model.Options);
        UpdateState();
    }

    private void UpdateState()
    {
        _result.Text = _model.Result;
        _detail.Text = _model.Detail;
        // The detail text switches to a color from the theme's built-in table while the model
        // holds an error.
        _detail.ForeColor = _model.Error is not null ? Chrome.Hex(Theme.BuiltInHot[6].Item2) : Chrome.TextMuted;
        var checking = _model.Checking;
        _checkButton.Enabled = !checking;
        _saveAsButton.Enabled = _model.CanWrite;
        _replaceButton.Enabled = _model.CanReplace;
        // The custom DPI and quality combos stay disabled while a check runs, and whenever the
        // model doesn't allow custom values.
        _dpi.Enabled = _quality.Enabled = _model.CustomEnabled && !checking;
        // Enter triggers Save As… once a write is possible, and Check Size before that.
        AcceptButton = _model.CanWrite ? _saveAsButton : _checkButton;
    }

    /// <summary>Check Size runs the command and reads its report back</summary>
    private async Task CheckAsync()
    {
        _model.Options = ReadOptions();
        // The options are stored in the shared settings before the check, so they are kept even if
        // the check fails.
        DocToolsSettings.Shared.Reduce = _model.Options;
        _model.BeginCheck();
        UpdateState();
        var result = await _check(this, _model.Options.ForPage());
        // The dialog can be closed while the check is awaited; in that case the result is dropped
        // without touching the model or the controls.
        if (IsDisposed) return;
        if (result.Ok) _model.Succeed(ReduceReport.Parse(result.Value));
        else _model.Fail(result.Error);
        UpdateState();
    }

    private async Task WriteAsync(Func<IWin32Window, Task<bool>> write)
    {
        // Repeats the CanWrite test because the click can arrive even when the button state is out
        // of date.
        if (!_model.CanWrite) return;
        // Closes with OK only when the callback succeeded and the form still exists; a false
        // result leaves the dialog open for another try.
        if (await write(this) && !IsDisposed)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
