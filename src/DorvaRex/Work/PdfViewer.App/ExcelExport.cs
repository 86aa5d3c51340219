using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static class ExcelText
{
	public const string ListMenu = "Export to Excel…";
	public const string FileMenu = "Export Markups to Excel…";
	public const string SetMenu = "Export Set to Excel…";
	public const string SaveTitle = "Export Markups to Excel";
	public const string FilterName = "Excel workbooks";
	public const string FilterPattern = "*.xlsx";
	public const string SheetPerGroupBox = "One worksheet per group";
	public const string FailedTitle = "Couldn't export to Excel";
	public const string ProTip = "Buy JalneTro to export";
	public const string ListTip = "Save the listed markups as an Excel workbook (.xlsx)";
	public const string OptionsPrompt = "The list is grouped. Put each group on a worksheet of its own, after an All Markups sheet, each with its totals?";
	public const string TakeoffMenu = "Export Take-off Summary…";
	public const string SetTakeoffMenu = "Export Set Take-off Summary…";
	public const string TakeoffSaveTitle = "Export Take-off Summary";
	public const string GroupColumnsBy = "Group columns by:";
	public const string TakeoffSheetBy = "Take-off sheet by:";
	public const string NoTakeoff = "None";
	public const string CsvFilterName = "CSV files";
	public const string CsvFilterPattern = "*.csv";
	public const string TakeoffFailedTitle = "Couldn't export the take-off";
	public const string TakeoffPrompt = "The listed measurements, a row per subject with its units and totals, a column per:";
	public const string TakeoffTip = "Group the take-off's columns by the markups' space, layer, sheet or status";
	public const string ExcelPrompt = "Add a Take-off sheet after the Markups sheet (the measurements summed per subject)?";

	/// The take-off's column choices: none when asked for, then space, layer, sheet and status, and the file across a set.
	public static IReadOnlyList<(string value, string label)> TakeoffChoices(bool set, bool none = false)
	{
		var list = new List<(string value, string label)>();
		if (none)
		{
			list.Add(("none", NoTakeoff));
		}
		list.AddRange(new[] { ("space", "Space"), ("layer", "Layer"), ("page", "Sheet"), ("status", "Status") });
		if (set)
		{
			list.Add(("file", "File"));
		}
		return list;
	}

	/// The saved choice's index; an absent or unknown one falls back to space.
	public static int TakeoffIndex(string? saved, bool set, bool none = false)
	{
		var all = TakeoffChoices(set, none);
		for (var i = 0; i < all.Count; i++)
		{
			if (all[i].value == (saved ?? "space"))
			{
				return i;
			}
		}
		for (var i = 0; i < all.Count; i++)
		{
			if (all[i].value == "space")
			{
				return i;
			}
		}
		return 0;
	}

	public static string SheetPerGroupTip(string? sort)
	{
		if (!MarkupList.Groups(sort))
		{
			return "Sort the list by subject, sheet, author, status, revision or space to group it";
		}
		return $"An All Markups sheet, then one sheet per {MarkupList.GroupField(sort).ToLowerInvariant()}, each with its totals";
	}
}

/// The files chosen for one workbook, and the key of the open set.
internal sealed record ExcelSet(IReadOnlyList<(string Doc, string Path)> Files, string OpenKey);

/// What building the workbook gave back: its bytes, the rows written, the sheets made in their order, and the files reported missing.
internal sealed record ExcelResult(byte[] Bytes, int Rows, IReadOnlyList<string> Sheets, int Missing);
