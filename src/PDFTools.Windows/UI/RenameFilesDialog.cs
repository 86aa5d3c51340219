namespace Allelin;

/// <summary>The preview for naming a set's files from the sheets: nothing on disk changes until Rename is pressed, and a clash is shown before it can happen</summary>
internal sealed class RenameFilesDialog : SheetForm
{
    private readonly IReadOnlyList<RenameSource> _sources;
    private readonly string _setFolder;
    private readonly TextBox _pattern;
    private readonly ListView _list;
    private readonly Label _summary;
    private readonly Button _apply;
    private readonly ToolTip _tips;

    /// <summary>The rows and the pattern, on Rename; cancelled, nothing was asked of the drive</summary>
    public (IReadOnlyList<RenameRow> Rows, string Pattern)? Result { get; private set; }

    /// <summary>The plan on screen, for the caller to act on</summary>
    public IReadOnlyList<RenameRow> Rows { get; private set; } = [];

    private string Pattern => string.IsNullOrWhiteSpace(_pattern.Text) ? "{number} - {title}" : _pattern.Text;

    private void Refresh_()
    {
        Rows = RenameFiles.Plan(_sources, Pattern, RenameFiles.Listing);
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var row in Rows)
        {
            var to = row.Status == RenameStatus.NoNumber ? "—" : SetPaths.Relative(_setFolder, row.To);
            var item = new ListViewItem([SetPaths.Relative(_setFolder, row.From), to, RenameFiles.StatusText(row)])
            {
                ForeColor = row.Status == RenameStatus.Conflict ? Chrome.Hex(Theme.BuiltInHot[6].Item2)
                    : row.Status == RenameStatus.Rename ? Chrome.Text : Chrome.TextMuted,
                ToolTipText = row.Reason.Length > 0 ? row.Reason : to
            };
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _summary.Text = RenameFiles.Summary(Rows);
        _apply.Enabled = Rows.Any(r => r.Status == RenameStatus.Rename);
    }

    private void ApplyClicked(object? sender, EventArgs e)
    {
        Result = (Rows, Pattern);
        DialogResult = DialogResult.OK;
    }

    private void PatternChanged(object? sender, EventArgs e)
    {
        Refresh_();
    }
}
