using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the Title Block dialogue hands back: the rows, the label format, what to write, and the range
/// that was read.</summary>
internal sealed record TitleBlockChoice(IReadOnlyList<TitleBlockRow> Rows, LabelFormat Format, bool Labels,
	bool Bookmarks, bool Replace, string Range, bool PickAgain = false);

/// <summary>The dialogue's half of Sheet Labels from Title Block: the texts it shows, the arguments for the
/// document side, and the parsing of what the document side returns.</summary>
internal static class TitleBlockLabels
{
	/// <summary>the menu's name, also the dialogue's</summary>
	public const string MenuTitle = "Sheet Labels from Title Block…";
	/// <summary>the dialogue's own title</summary>
	public const string DialogTitle = "Sheet Labels from Title Block";
	/// <summary>the menu's tooltip</summary>
	public const string MenuTip = "Show where the sheet number and title are on one sheet; every sheet is named from the same places";

	/// <summary>the document side of the choice: the bodies the dialogue evaluates against the open document</summary>
	public const string PickBody = "return await window.allelin.regionLabels.pick(o);";
	public const string ReadBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); "
		+ "return JSON.parse(await window.allelin.regionLabels.read(o));";
	public const string PreviewBody = "return JSON.parse(window.allelin.regionLabels.preview(o));";
	public const string ApplyBody = "return JSON.parse(await window.allelin.regionLabels.apply(o));";

	// Which sheets are read: all, or the ranges typed.
	public const string RangeAll = "All sheets";
	public const string RangeSome = "Sheets:";
	public const string RangePlaceholder = "1-3, 7 or A-101";
	public const string ReadButton = "Read";

	/// <summary>the choice's own controls</summary>
	public const string FormatLabel = "Label:";
	public const string SheetColumn = "Sheet", NumberColumn = "Number", TitleColumn = "Title", LabelColumn = "Label";
	public const string FlagColumn = "";
	public const string LabelsBox = "Name the sheets (the Sheets list, the strip and page labels in the PDF)";
	public const string BookmarksBox = "Make a bookmark for each sheet, named “Number - Title”";
	public const string ReplaceBox = "Rename each sheet’s existing bookmark instead of adding new ones";
	public const string ReplaceTip = "A bookmark that goes to the whole sheet takes the new name in place; "
		+ "bookmarks to a place on a sheet keep theirs";
	public const string PickAgainButton = "Change Boxes…", ApplyButton = "Apply";
	public const string RowsLabel = "Sheets and the labels they get";

	/// <summary>the result, and the one situation where the read found nothing worth naming from</summary>
	public const string ReadingTitle = "Reading the title blocks…";
	public const string NoNumberTitle = "Nothing to read";
	public const string CouldntReadTitle = "Couldn't read the sheets";
	public const string NoNumberBody = "None of the sheets has text in the boxes. Change the boxes, or for "
		+ "scanned sheets choose Document \u25b8 Recognize Text (OCR)\u2026 first.";

	/// <summary>how long the picker is waited on</summary>
	public static readonly TimeSpan PickTimeout = TimeSpan.FromHours(4);

	/// <summary>how long a read of the text may take</summary>
	public static readonly TimeSpan ReadTimeout = TimeSpan.FromMinutes(10);

	/// <summary>the orders a label can be built in: the number, the number and the title, or the title alone</summary>
	public static readonly IReadOnlyList<LabelFormat> Formats = [LabelFormat.Number, LabelFormat.NumberTitle, LabelFormat.Title];

	/// <summary>a pick of the boxes, starting from the ones given</summary>
	public static JsonObject PickArgs(string regions) => new()
	{
		["o"] = new JsonObject
		{
			["regions"] = ParseRegions(regions),
			["guess"] = true,
		}
	};

	/// <summary>a read of the text in the sheets' boxes; an empty range is every sheet</summary>
	public static JsonObject ReadArgs(string regions, string range) => new()
	{
		["o"] = new JsonObject
		{
			["regions"] = ParseRegions(regions),
			["range"] = range.Trim(),
		}
	};

	/// <summary>the names the rows would give, nothing drawn over a page</summary>
	public static JsonObject PreviewArgs(IEnumerable<TitleBlockRow> rows, LabelFormat format) =>
		new() { ["o"] = new JsonObject { ["rows"] = RowsJson(rows, false), ["format"] = FormatId(format) } };

	/// <summary>the naming over the choice's own rows and settings.</summary>
	public static JsonObject ApplyArgs(TitleBlockChoice c) => new()
	{
		["o"] = new JsonObject
		{
			["rows"] = RowsJson(c.Rows, true),
			["format"] = FormatId(c.Format),
			["labels"] = c.Labels, ["bookmarks"] = c.Bookmarks, ["replace"] = c.Replace,
		}
	};

	/// <summary>The rows as JSON: one object per entry of <paramref name="rows"/>, with the sheet's identifier
	/// when <paramref name="ids"/> is set and the row carries one.</summary>
	static JsonArray RowsJson(IEnumerable<TitleBlockRow> rows, bool ids)
	{
		var array = new JsonArray();
		foreach (var r in rows)
		{
			var o = new JsonObject
			{
				["index"] = r.Index, ["number"] = r.Number, ["title"] = r.Title,
			};
			if (ids && r.Sheet is { Length: > 0 } sheet) o["sheet"] = sheet;

			array.Add(o);
		}
		return array;
	}

	/// <summary>the boxes in <paramref name="json"/>, null unless they hold a number box.</summary>
	public static JsonNode? ParseRegions(string json)
	{
		if (string.IsNullOrWhiteSpace(json)) return null;
		try { return JsonNode.Parse(json) is JsonObject o && o["number"] is JsonObject ? o : null; }
		catch (JsonException) { return null; }
	}

	/// <summary>The boxes the picker returned, as JSON text, or null if there are none.
	/// A value the page handed back serialized as object or the string carrying it is the same record.</summary>
	public static string? PickedRegions(JsonElement value)
	{
		var json = value.ValueKind == JsonValueKind.String ? value.GetString() :
			value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
		return ParseRegions(json) is JsonObject o ? o.ToJsonString() : null;
	}

	public static TitleBlockRead ParseRead(JsonElement m)
	{
		var rows = new List<TitleBlockRow>();
		if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("rows", out var array)
			&& array.ValueKind == JsonValueKind.Array)
			foreach (var row in array.EnumerateArray())
			{
				if (row.ValueKind != JsonValueKind.Object) continue;
				var index = PageMessage.Int(row, "index");
				if (index < 0) continue; // a sheet identified by nothing cannot be handed back

				var sheet = PageMessage.Str(row, "sheet");
				rows.Add(new TitleBlockRow(index, sheet.Length is 0 ? null : sheet, PageMessage.Str(row, "current"),
					PageMessage.Str(row, "number"), PageMessage.Str(row, "title"),
					PageMessage.Bool(row, "noText"), PageMessage.Bool(row, "scanned")));
			}

		return m.ValueKind != JsonValueKind.Object
			? new TitleBlockRead(rows, 0, 0, 0, 0)
			: new TitleBlockRead(rows, Math.Max(0, PageMessage.Int(m, "count")), Math.Max(0, PageMessage.Int(m, "noText")),
				Math.Max(0, PageMessage.Int(m, "scanned")), Math.Max(0, PageMessage.Int(m, "bookmarks")));
	}

	public static LabelPreview ParsePreview(JsonElement m)
	{
		if (m.ValueKind != JsonValueKind.Object) return LabelPreview.Empty;

		var rows = new List<LabelPreviewRow>();
		if (m.TryGetProperty("rows", out var array) && array.ValueKind == JsonValueKind.Array)
			foreach (var row in array.EnumerateArray())
				if (row.ValueKind == JsonValueKind.Object)
					rows.Add(new LabelPreviewRow(PageMessage.Int(row, "index"), PageMessage.Str(row, "label"),
						PageMessage.Str(row, "bookmark"), PageMessage.Bool(row, "blank"),
						PageMessage.Bool(row, "duplicate")));

		return new LabelPreview(rows, Math.Max(0, PageMessage.Int(m, "blanks")),
			Math.Max(0, PageMessage.Int(m, "duplicates")));
	}

	public static TitleBlockOutcome ParseOutcome(JsonElement m) => m.ValueKind != JsonValueKind.Object
		? new TitleBlockOutcome(0, 0, 0, 0, 0)
		: new TitleBlockOutcome(PageMessage.Int(m, "labelled"), PageMessage.Int(m, "titled"),
			PageMessage.Int(m, "added"), PageMessage.Int(m, "renamed"), PageMessage.Int(m, "skipped"));

	public static string FormatId(LabelFormat f) => f switch
	{
		LabelFormat.NumberTitle => "number-title", LabelFormat.Title => "title", _ => "number",
	};

	public static string FormatName(LabelFormat f) => f switch
	{
		LabelFormat.NumberTitle => "Number - Title", LabelFormat.Title => TitleColumn, _ => NumberColumn,
	};

	public static LabelFormat DefaultFormat => LabelFormat.Number;

	/// <summary>What a row's text box is worth: its words, with any run of spaces or line breaks counted once,
	/// since a value typed out wraps inside the grid and nobody asked for that to be two values.</summary>
	public static string Edited(string? text) => string.Join(' ',
		(text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

	/// <summary>A row with a different number, by value.</summary>
	public static TitleBlockRow WithNumber(TitleBlockRow r, string text) => r with { Number = Edited(text) };

	/// <summary>A row with a different title, by value.</summary>
	public static TitleBlockRow WithTitle(TitleBlockRow r, string text) => r with { Title = Edited(text) };

	/// <summary>the rows with the number and title of each row the user corrected put in instead.</summary>
	public static IEnumerable<TitleBlockRow> KeepEdits(IEnumerable<TitleBlockRow> rows,
		IReadOnlyDictionary<int, TitleBlockRow> edited) =>
		rows.Select(r => edited.TryGetValue(r.Index, out var e) ? r with { Number = e.Number, Title = e.Title } : r);

	/// <summary>the sheet cell: its position, then its current label or, without one, "Sheet" and the position</summary>
	public static string SheetCell(TitleBlockRow r) => $"{r.Index + 1} · "
		+ (r.Current.Length > 0 ? r.Current : "Sheet " + (r.Index + 1));

	public static string FlagCell(TitleBlockRow r, LabelPreviewRow? p) => !r.NoText ? p is { Blank: true }
		? "Blank: left as it is" : p is { Duplicate: true } ? "Duplicate" : ""
		: r.Scanned ? "Scanned: no text" : "Nothing in the boxes";

	/// <summary>Whether anything the choice ticked would write: labels or bookmarks are chosen and at least one
	/// sheet's name is not blank.</summary>
	public static bool CanApply(LabelPreview preview, bool labels, bool bookmarks) =>
		(labels || bookmarks) && preview.Rows.Any(r => !r.Blank);

	/// <summary>what was read, and anything that keeps a sheet from being named</summary>
	public static string Summary(TitleBlockRead read, LabelPreview preview)
	{
		var rows = read.Rows.Count;
		var parts = new List<string>
		{
			$"Read {Plural(rows, "sheet")}" + (read.Count > rows ? " of " + read.Count : "")
				+ ". Correct a number or title by double-clicking it.",
		};
		if (read.NoText > 0) parts.Add(read.Scanned > 0
			? $"{Plural(read.NoText, "sheet")} had nothing in the boxes ({read.Scanned} scanned: Document ▸ Recognize Text (OCR)… reads them)."
			: $"{Plural(read.NoText, "sheet")} had nothing in the boxes.");

		if (preview.Duplicates > 0) parts.Add($"{Plural(preview.Duplicates, "label")} "
			+ $"{(preview.Duplicates == 1 ? "is" : "are")} used twice.");

		if (preview.Blanks > 0) parts.Add($"{Plural(preview.Blanks, "blank sheet")} "
			+ $"will be left as {(preview.Blanks == 1 ? "it is" : "they are")}.");

		return string.Join(" ", parts);
	}

	public static string ReportTitle(TitleBlockOutcome o, bool failed) => failed ? "Couldn't name the sheets"
		: o.Labelled + o.Added + o.Renamed + o.Titled > 0 ? "Sheets named" : "Nothing changed";

	public static string ReportBody(TitleBlockOutcome o, TitleBlockChoice c, string? error)
	{
		if (error is not null) return error;

		var parts = new List<string>();
		if (c.Labels) parts.Add(o.Labelled is 0 ? "The sheets already had these names." : "Named " + Plural(o.Labelled, "sheet")
			+ (o.Titled > 0 ? " and stored " + Plural(o.Titled, "title") + "." : "."));

		if (c.Bookmarks)
		{
			var changes = new List<string>();
			if (o.Renamed > 0) changes.Add("renamed " + Plural(o.Renamed, "bookmark"));
			if (o.Added > 0) changes.Add("added " + Plural(o.Added, "bookmark"));
			var did = string.Join(" and ", changes);
			parts.Add(changes.Count is 0 ? "No bookmarks changed." : char.ToUpper(did[0]) + did[1..] + " (Edit ▸ Undo takes the bookmarks back).");
		}

		if (o.Skipped > 0) parts.Add($"{Plural(o.Skipped, "sheet")} with a blank label {(o.Skipped == 1 ? "was" : "were")} left as {(o.Skipped == 1 ? "it was" : "they were")}.");
		parts.Add("Save to write the names into the PDF.");
		return string.Join("\n\n", parts);
	}

	static string Plural(int n, string word) => n + " " + (n == 1 ? word : word + "s");
}
