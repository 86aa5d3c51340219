namespace Allelin;

/// One column of the list spreadsheet: which column, how wide.
internal sealed record ListViewColumn(string Id, int Width);

/// How the list spreadsheet is arranged: sort, groups,
/// row filters, spreadsheet columns, and the PDF report's table options.
internal sealed record ListArrangement
{
	public string Sort { get; init; } = "order";
	public bool Groups { get; init; } = true;
	public bool ModifiedBy { get; init; }
	public string Filter { get; init; } = "";
	public DateTimeOffset? ChangedSince { get; init; }
	public IReadOnlyList<string> Statuses { get; init; } = [];
	public IReadOnlyList<string> Authors { get; init; } = [];
	public IReadOnlyList<string> Sheets { get; init; } = [];
	public IReadOnlyList<string> Layers { get; init; } = [];
	public bool MeasurementsOnly { get; init; }
	public bool PhotosOnly { get; init; }
	public bool WholeSet { get; init; }
	public IReadOnlyList<ListViewColumn> Columns { get; init; } = ListViews.DefaultColumns;
	public MarkupsTableLayout Table { get; init; } = new();

	/// True when a row filter narrows.
	public bool HasRowFilters => Statuses.Count > 0 || Authors.Count > 0 || Sheets.Count > 0 || Layers.Count > 0
		|| MeasurementsOnly || PhotosOnly;
}

/// A saved list view.
internal sealed record SavedListView(string Name, ListArrangement Arrangement);
