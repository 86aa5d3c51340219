using System.Globalization;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The PDF importer's option screen: which page to place, and whether to match the current sheet's
/// scale. The page list shows only when the file has more than one page.
/// </summary>
sealed class PlacePdfDialog : SheetForm
{
    private readonly ComboBox _pages = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Page" };
    private readonly CheckBox _match = new() { Text = "Match the sheet's scale", AutoSize = true };
    private readonly Label _note = new() { AutoSize = true };
    private readonly PlacePdf.Probe _probe;

    /// <summary>The chosen page, 0-based.</summary>
    public int Page => Math.Max(0, _pages.SelectedIndex);

    /// <summary>Match the sheet's scale - only ever true when the chosen page carries a scale to match.</summary>
    public bool Match => _match.Checked && _match.Enabled;

    public PlacePdfDialog(string fileName, PlacePdf.Probe probe)
    {
        _probe = probe;

        Text = "Place PDF";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var metric = RegionInfo.CurrentRegion.IsMetric;
        for (var i = 0; i < probe.Pages.Count; i++) _pages.Items.Add(PlacePdf.PageTitle(i, probe.Pages[i], metric));
        _pages.SelectedIndex = 0;
        _pages.Width = LogicalToDeviceUnits(340);

        _note.MaximumSize = new Size(LogicalToDeviceUnits(340), 0);
        _note.ForeColor = Chrome.TextMuted;

        _match.Checked = probe.CanMatch(0);
        _pages.SelectedIndexChanged += (_, _) => Refresh(pageChanged: true);

        var place = new Button { Text = "Place", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        buttons.Controls.AddRange([cancel, place]);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(12)),
            AutoSize = true,
        };
        layout.Controls.Add(new Label
        {
            Text = $"Place a page of \"{fileName}\" on this sheet.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
        });
        if (probe.Pages.Count > 1) layout.Controls.Add(_pages);
        layout.Controls.Add(_match);
        layout.Controls.Add(_note);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        AcceptButton = place;
        CancelButton = cancel;
        Refresh(pageChanged: false);
    }

    /// <summary>
    /// Keep the match box honest: it's enabled only for a page that carries a scale, and switching to such a
    /// page turns it on.
    /// </summary>
    private void Refresh(bool pageChanged)
    {
        var page = Page;
        _match.Enabled = _probe.CanMatch(page);
        if (!_match.Enabled) _match.Checked = false;
        else if (pageChanged) _match.Checked = true;
        _note.Text = PlacePdf.ScaleNote(_probe, page);
    }
}
