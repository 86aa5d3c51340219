/*
 * Builds two modal dialogs on SheetForm. SignDigitallyForm fills its controls from a JsonObject of
 * earlier answers, and after it closes the caller reads Identity, Options and Remembered from it.
 * SignaturesForm is read only: it lays out the notes and per-signature rows that SignatureRow
 * derives from a result object. In the signing dialog, the _placements list and the Appearance
 * combo are filled in the same order, so a combo index maps straight to a placement key. Sync
 * keeps the Picture combo usable only while the box appearance is chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The Sign Digitally dialog: certificate, optional visible signature (a box with
/// an optional picture, or over the selected signature picture), the reason,
/// location and contact, and optional locking.
/// </summary>
internal sealed class SignDigitallyForm : SheetForm
{
    private readonly ComboBox _identity = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(380) };
    private readonly ComboBox _placement = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(380) };
    private readonly ComboBox _picture = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(380) };
    private readonly TextBox _reason = new() { Width = Units.X(380), PlaceholderText = "e.g. I approve this document" };
    private readonly TextBox _location = new() { Width = Units.X(380), PlaceholderText = "e.g. Seattle, WA" };
    private readonly TextBox _contact = new() { Width = Units.X(380), PlaceholderText = "e.g. phone or email" };
    private readonly CheckBox _lock = new() { Text = "Lock the document after signing", AutoSize = true };
    private readonly IReadOnlyList<SigningIdentity> _ids;
    /// <summary>
    /// Each entry is a display name and a file. The Picture combo puts "None" first, so combo index
    /// i refers to _pictures[i - 1].
    /// </summary>
    private readonly IReadOnlyList<(string name, string file)> _pictures;
    /// <summary>
    /// Holds the placement keys in step with the _placement items. With a selected picture, index 1
    /// is "box". Without one, index 1 is "invisible".
    /// </summary>
    private readonly List<string> _placements = [];
    private readonly JsonObject? _selectedPicture;
    private readonly int _page;
    private readonly ThemedToolTip _tips = new();

    public SignDigitallyForm(IReadOnlyList<SigningIdentity> ids, JsonObject? selectedPicture,
        bool signed, JsonObject last, IReadOnlyList<(string name, string file)> pictures, int page)
    {
        _ids = ids;
        _pictures = pictures;
        _selectedPicture = selectedPicture;
        _page = page;
        Text = "Sign Digitally";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        if (ids.Count == 0)
        {
            _identity.Items.Add("No signing certificate in your certificate store");
            _identity.Enabled = false;
        }
        else
        {
            foreach (var i in ids) _identity.Items.Add(i.Title);
            // FindIndex gives -1 when no certificate matches the remembered name, and Math.Max
            // turns that into the first certificate.
            var last2 = ids.ToList().FindIndex(i => i.Name == Markup.Text(last, "identity"));
            _identity.SelectedIndex = Math.Max(0, last2);
        }
        // With no certificates, this selects the single message item so the disabled combo shows
        // it instead of staying blank. Otherwise the index is already valid and nothing changes.
        _identity.SelectedIndex = Math.Max(0, _identity.SelectedIndex);
        _identity.AccessibleName = "Certificate";
        if (selectedPicture != null)
        {
            _placements.Add("picture");
            _placement.Items.Add("Over the selected signature picture");
        }
        // "box" and "invisible" are always offered. The default index 0 is therefore the selected
        // picture when one exists, and the box otherwise.
        _placements.AddRange(["box", "invisible"]);
        _placement.Items.AddRange(["Box at the bottom right of this sheet", "Invisible (no mark on the sheet)"]);
        _placement.SelectedIndex = 0;
        _placement.AccessibleName = "Appearance";
        // The handler is attached after the initial selection, so it doesn't fire for it. Sync is
        // called directly at the end of the constructor instead.
        _placement.SelectedIndexChanged += (_, _) => Sync();
        _picture.Items.Add("None");
        foreach (var p in pictures) _picture.Items.Add(p.name);
        // The lookup uses the display name that Remembered stores. A stored "None" matches index
        // 0, and an unknown name gives -1, which is clamped to "None".
        var chosen = _picture.Items.IndexOf(Markup.Text(last, "picture"));
        _picture.SelectedIndex = Math.Max(0, chosen);
        _picture.AccessibleName = "Signature picture";
        _reason.Text = Markup.Text(last, "reason");
        _location.Text = Markup.Text(last, "location");
        _contact.Text = Markup.Text(last, "contact");
        _reason.AccessibleName = "Reason";
        _location.AccessibleName = "Location";
        _contact.AccessibleName = "Contact";
        // The lock tooltip's wording follows the signed flag: it locks this signature's field or
        // it certifies the document.
        _tips.SetToolTip(_lock, signed
            ? "Locks this signature's field: changing it afterwards invalidates the signature."
            : "Certifies the document with no changes allowed after signing: any later change shows as invalidating it.");
        // The tooltip component isn't part of Controls, so it is disposed together with the form
        // here.
        Disposed += (_, _) => _tips.Dispose();
        // Sign can't be pressed without a certificate. Its DialogResult closes the dialog with OK.
        var sign = new Button { Text = "Sign", AutoSize = true, DialogResult = DialogResult.OK, Enabled = ids.Count > 0 };
        _tips.SetToolTip(sign, ids.Count > 0 ? "Sign and save the file" : "Import a signing certificate (an identity with its private key) into your certificate store first");
        if (ids.Count == 0) _tips.SetToolTip(_identity, "Import a signing certificate (an identity with its private key) into your certificate store first");
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([sign, cancel]);
        // Controls added one after another fill the left cell, then the right cell. So each Add
        // call forms one row, and the empty labels below fill the label column to put the lock box
        // and the buttons on the right.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        var heading = new Label { Text = "Sign Digitally", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
        var note = new Label
        {
            Text = "Signs the file with a certificate from your certificate store and saves it. Changes you haven't saved are saved with the signature; anyone can then check that nothing was changed after it.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(480), 0),
            Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(8))
        };
        // The heading and the note span both columns, above the labelled rows.
        foreach (Control c in new Control[] { heading, note })
        {
            grid.Controls.Add(c);
            grid.SetColumnSpan(c, 2);
        }
        Add("Certificate:", _identity);
        Add("Appearance:", _placement);
        Add("Picture:", _picture);
        Add("Reason:", _reason);
        Add("Location:", _location);
        Add("Contact:", _contact);
        grid.Controls.Add(new Label());
        grid.Controls.Add(_lock);
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);
        Controls.Add(grid);
        AcceptButton = sign;
        CancelButton = cancel;
        // Brings the Picture combo into line with the initial placement.
        Sync();

        void Add(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 8, 3) });
            grid.Controls.Add(c);
        }
    }

    /// <summary>
    /// Math.Max guards against -1 when nothing is selected.
    /// </summary>
    private string Placement => _placements[Math.Max(0, _placement.SelectedIndex)];

    private void Sync()
    {
        var box = Placement == "box";
        // A picture only applies to the box appearance, and the combo is disabled when there are
        // no pictures to choose.
        _picture.Enabled = box && _pictures.Count > 0;
        var tip = DigitalSignText.PictureTip(box, _pictures.Count > 0);
        _tips.SetToolTip(_picture, tip);
        _picture.AccessibleDescription = tip;
    }

    /// <summary>The certificate the file should be signed with.</summary>
    public SigningIdentity? Identity => _ids.Count == 0 ? null : _ids[Math.Max(0, _identity.SelectedIndex)];

    /// <summary>What to sign with: the reason, location and contact, the appearance, and the picture.</summary>
    public SignOptions Options
    {
        get
        {
            var placement = Placement;
            // Index 0 is "None" and gives no file. Index 2 gives _pictures[1].file. A picture left
            // selected is ignored unless the placement is "box".
            var file = placement == "box" && _picture.SelectedIndex > 0
                ? _pictures[_picture.SelectedIndex - 1].file : null;
            // The selected picture's id is passed only when signing over that picture.
            var id = placement == "picture" && _selectedPicture != null ? Markup.Text(_selectedPicture, "id") : null;
            return new(_reason.Text, _location.Text, _contact.Text, _lock.Checked, placement, _page, id, file);
        }
    }

    /// <summary>The answers to reuse next time this dialog opens.</summary>
    public JsonObject Remembered => new()
    {
        ["identity"] = Identity?.Name ?? "",
        ["reason"] = _reason.Text,
        ["location"] = _location.Text,
        ["contact"] = _contact.Text,
        ["picture"] = _picture.SelectedItem as string ?? "None"
    };
}

/// <summary>
/// The Signatures panel: every signature the open PDF carries, who signed it, status,
/// and what that means for trusting it now, in plain language. Read only.
/// </summary>
internal sealed class SignaturesForm : SheetForm
{
    /// <summary>
    /// Reads only the result object, through SignatureRow, and builds every control once. Nothing
    /// updates after the dialog is shown.
    /// </summary>
    public SignaturesForm(JsonObject result)
    {
        Text = "Signatures";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var width = LogicalToDeviceUnits(500);
        // The minimum and maximum widths are equal, so the panel's width is fixed. Its height
        // grows up to 420 logical units and scrolls beyond that.
        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoScroll = true,
            MaximumSize = new Size(width + LogicalToDeviceUnits(60), LogicalToDeviceUnits(420)),
            Padding = new Padding(LogicalToDeviceUnits(12)),
            MinimumSize = new Size(width + LogicalToDeviceUnits(60), 0)
        };
        body.Controls.Add(new Label { Text = "Signatures", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        // General notes come before the rows and wrap at the shared width.
        foreach (var n in SignatureRow.Notes(result))
            body.Controls.Add(new Label
            {
                Text = n,
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(6))
            });
        var muted = Chrome.TextMuted;
        // Each signature gets a two-column table: a fixed 30-unit glyph column spanning two rows,
        // then the signer in row 0 and the details below it in row 1.
        foreach (var s in SignatureRow.All(result))
        {
            var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LogicalToDeviceUnits(30)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The colour comes from an HTML colour string. StatusText becomes the accessible name,
            // so screen readers announce the status instead of the glyph.
            var glyph = new Label
            {
                Text = s.Glyph,
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size + 2F, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml(s.Colour),
                AccessibleName = s.StatusText,
                Margin = new Padding(3, 0, 6, 0)
            };
            var who = new Label
            {
                Text = s.Who,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                AccessibleDescription = s.StatusText
            };
            // The detail lines are joined with newlines and wrap 40 units narrower than the notes,
            // leaving room for the glyph column.
            var detail = new Label
            {
                Text = string.Join("\n", s.Lines),
                AutoSize = true,
                MaximumSize = new Size(width - LogicalToDeviceUnits(40), 0),
                ForeColor = muted
            };
            row.Controls.Add(glyph, 0, 0);
            row.SetRowSpan(glyph, 2);
            row.Controls.Add(who, 1, 0);
            row.Controls.Add(detail, 1, 1);
            body.Controls.Add(row);
        }
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(LogicalToDeviceUnits(12)) };
        buttons.Controls.Add(ok);
        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true };
        root.Controls.Add(body);
        root.Controls.Add(buttons);
        Controls.Add(root);
        AcceptButton = ok;
        // OK is both the accept and the cancel button, so Enter and Esc both close the panel.
        CancelButton = ok;
    }
}
