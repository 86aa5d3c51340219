/*
 * A modal dialog gathers the settings for one sealing run and hands them back as a SealSetChoices
 * record: the preset, the target (the open document or a set's files), the sheet pick, where to
 * write, signing and a verification page. The constructor seeds each control from the previous
 * choices. Sync then rebuilds the Write items and enables or relabels signing whenever the preset,
 * scope, sheets mode or Write changes. Closing with OK is refused while the sheets pick is
 * incomplete, which the SealSetChoicesRules extension checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Seal Set: collects the choices for putting one seal preset on the open document or, when there is a set,
/// on its files, with signing and a verification page. Opening it makes no change.
/// </summary>
internal sealed class SealSetForm : SheetForm
{
    readonly ComboBox _preset, _scope, _sheets;
    readonly TextBox _sheetsText;
    readonly CheckBox _skipCovers;
    readonly ComboBox _write;
    readonly CheckBox _sign, _verification;
    readonly Button _seal;
    /// <summary>
    /// Preset list in display order; the Preset combo's indices map straight onto it.
    /// </summary>
    readonly IReadOnlyList<SealPreset> _presets;
    /// <summary>
    /// Certificate names a preset's Certificate must appear in before signing is offered.
    /// </summary>
    readonly IReadOnlyList<string> _certificates;
    /// <summary>
    /// True when setFiles is above zero; only then does the scope combo get a second item, so scope
    /// index 1 always means the set.
    /// </summary>
    readonly bool _hasSet;
    readonly ThemedToolTip _tips = new();

    /// <summary>The last index of Write, kept while its items are rebuilt.</summary>
    int _writeIndex;

    public SealSetForm(IReadOnlyList<SealPreset> presets, SealSetChoices last, string file, int setFiles,
                       IReadOnlyList<string> certificates)
    {
        _presets = presets;
        _certificates = certificates;
        _hasSet = setFiles > 0;

        Text = "Seal Set";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // The two columns are filled in add order, label first and control second.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        // Adds exactly two controls per call, keeping each label in column 0 beside its control in
        // column 1. Unlabelled rows pass "" so the pairing still holds.
        void row(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                                          Margin = new Padding(3, 8, 8, 3) });
            grid.Controls.Add(c);
        }

        var headline = new Label { Text = "Seal Set", AutoSize = true,
                                    Font = new Font(Font, FontStyle.Bold) };
        var note = new Label { Text = "Puts the preset's seal, signature and statement on the chosen sheets, then signs "
                                     + "each file once and adds a verification page. The open document is one undo step; "
                                     + "a set's files are written as they go.",
                               AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(500), 0),
                               Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(8)) };
        // Spanning both columns lets the label/control pairs that follow start again in column 0.
        foreach (Control c in new Control[] { headline, note })
        {
            grid.Controls.Add(c);
            grid.SetColumnSpan(c, 2);
        }

        _preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(300),
                                   AccessibleName = "Preset" };
        foreach (var p in presets) _preset.Items.Add(p.Name);
        // FindIndex gives -1 when the last preset name is no longer present, and Math.Max turns
        // that into the first preset.
        _preset.SelectedIndex = Math.Max(0, presets.ToList().FindIndex(p => p.Name == last.Preset));
        _preset.SelectedIndexChanged += (_, _) => Sync();
        // Ignore closes the dialog without OK, so the sheets check in OnFormClosing does not block
        // it.
        var manage = new Button { Text = "Edit Presets…", AutoSize = true, DialogResult = DialogResult.Ignore };
        var presetRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        presetRow.Controls.AddRange(new Control[] { _preset, manage });
        row("Preset:", presetRow);

        _scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(400),
                                 AccessibleName = "Apply to" };
        _scope.Items.Add(SealText.ThisDocument(file));
        if (_hasSet) _scope.Items.Add(SealText.TheSet(setFiles));
        // The set is restored only if it was last chosen and a set exists now; otherwise this
        // falls back to the open document.
        _scope.SelectedIndex = last.Set && _hasSet ? 1 : 0;
        _scope.SelectedIndexChanged += (_, _) => Sync();
        row("Apply to:", _scope);

        _sheets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(400),
                                  AccessibleName = "Sheets" };
        foreach (var (name, _) in SealSheets.Modes) _sheets.Items.Add(name);
        // An unknown last mode gives -1 from FindIndex and is clamped to the first mode.
        _sheets.SelectedIndex = Math.Max(0, SealSheets.Modes.ToList().FindIndex(m => m.Mode == last.SheetsMode));
        _sheets.SelectedIndexChanged += (_, _) => Sync();
        row("Sheets:", _sheets);
        _sheetsText = new TextBox { Width = Units.X(400), AccessibleName = "Which sheets", Text = last.SheetsText };
        row("", _sheetsText);
        _skipCovers = new CheckBox { Text = "Skip cover and general sheets (G, T, CS, 00)", AutoSize = true,
                                      Checked = last.SkipCovers };
        _tips.SetToolTip(_skipCovers, "Leaves out sheets whose number starts with G, T, CS or 00, or whose title says cover or title sheet");
        row("", _skipCovers);

        // Left empty here because Sync fills it to match the scope.
        _write = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(400),
                                 AccessibleName = "Write" };
        row("Write:", _write);

        _sign = new CheckBox { Text = "Sign each file digitally", AutoSize = true, Checked = last.Sign };
        row("", _sign);
        _verification = new CheckBox { Text = "Add a verification page", AutoSize = true,
                                        Checked = last.Verification };
        row("", _verification);

        _seal = new Button { Text = "Seal", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { _seal, cancel });
        // An empty label takes column 0, so the buttons land under the controls in column 1.
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);

        Controls.Add(grid);
        AcceptButton = _seal;
        CancelButton = cancel;
        // Must run after every control exists, because Sync reads and changes _write, _sign and
        // _seal. _writeIndex starts at 0, so Write opens on its first item.
        Sync();
        Disposed += (_, _) => _tips.Dispose();
    }

    /// <summary>What to seal with.</summary>
    public SealPreset? Preset => _presets.Count == 0 ? null : _presets[Math.Max(0, _preset.SelectedIndex)];

    /// <summary>
    /// Rebuilt on each read. Scope index 1 is the set and Write index 1 is the copy option. An
    /// empty preset list yields an empty preset name.
    /// </summary>
    public SealSetChoices Choices => new(Preset?.Name ?? "", _scope.SelectedIndex == 1, SealSheets.Modes[Math.Max(0, _sheets.SelectedIndex)].Mode,
                                          _sheetsText.Text.Trim(), _skipCovers.Checked, _write.SelectedIndex == 1,
                                          _sign.Checked, _verification.Checked);

    void Sync()
    {
        // Math.Max guards an unselected combo (-1) before indexing Modes.
        var mode = SealSheets.Modes[Math.Max(0, _sheets.SelectedIndex)].Mode;
        // The "all" mode needs no sheet text, so the box is disabled for it.
        _sheetsText.Enabled = mode != "all";
        _sheetsText.PlaceholderText = SealSheets.Placeholder(mode);
        _tips.SetToolTip(_sheetsText, SealSheets.Tip(mode) ?? "");

        var set = _scope.SelectedIndex == 1;
        // Saves the current pick before Clear resets the selection.
        if (_write.SelectedIndex >= 0) _writeIndex = _write.SelectedIndex;
        // Detached so the rebuild and the SelectedIndex assignment below do not call WriteChanged
        // and re-enter Sync. It is attached again once the list is settled.
        _write.SelectedIndexChanged -= WriteChanged;
        _write.Items.Clear();
        _write.Items.AddRange(set ? ["In place (the set's own files)", "Copies in a folder…"]
                                   : ["In place (this document)", "A copy…"]);
        // Both lists hold two items, so the saved index stays valid. For example, "A copy…" (1)
        // becomes "Copies in a folder…" (1) when the scope changes to the set.
        _write.SelectedIndex = Math.Max(0, _writeIndex);
        _write.SelectedIndexChanged += WriteChanged;

        var preset = Preset;
        // Signing needs a preset that signs and whose certificate is in the known list; a missing
        // certificate gets its own label below.
        var canSign = preset?.SignOn == true && preset != null && _certificates.Contains(preset.Certificate);
        _sign.Enabled = canSign;
        _sign.Text = canSign ? SealText.SignAs(preset!.Certificate)
                              : preset?.SignOn == true ? SealText.SignMissing(preset.Certificate)
                              : "Sign each file digitally (the preset doesn't sign: see Edit Presets…)";
        // Clearing the box means Choices never reports signing for a preset that cannot sign.
        if (!canSign) _sign.Checked = false;
        // A set, or a written copy, gets a separate verification file; in place, the page is
        // appended to the document.
        _tips.SetToolTip(_verification, set || _write.SelectedIndex == 1
            ? "Writes “Seal Verification.pdf” beside the files, listing the sealed sheets, the licensee and the signature"
            : "Appends a page listing the sealed sheets, the licensee and the signature as the document's last sheet, before signing");
        // With no presets, Preset is null and sealing cannot start.
        _seal.Enabled = preset != null;
    }

    /// <summary>
    /// Records the user's Write pick and then rebuilds. Because Sync detaches this handler first,
    /// the rebuild does not loop back here.
    /// </summary>
    void WriteChanged(object? sender, EventArgs e)
    {
        _writeIndex = _write.SelectedIndex;
        Sync();
    }

    /// <summary>An incomplete sheets pick keeps the dialog open; see <see cref="SealSetChoicesRules"/>.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Covers the Seal button and Enter through AcceptButton. Cancelling the close keeps the
        // dialog open with focus on the sheets text.
        if (DialogResult == DialogResult.OK && !Choices.SheetsModeComplete())
        {
            System.Media.SystemSounds.Beep.Play();
            _sheetsText.Focus();
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}

/// <summary>
/// Extension used by OnFormClosing. It builds a SealSheets from the chosen mode, text and
/// skip-covers flag, and reports whether that pick is complete.
/// </summary>
internal static class SealSetChoicesRules
{
    /// <summary>Whether the sheets pick is complete; see <see cref="SealSheets.Complete"/>.</summary>
    public static bool SheetsModeComplete(this SealSetChoices c) => new SealSheets(c.SheetsMode, c.SheetsText, c.SkipCovers).Complete;
}
