using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A detector's answer about the printed index: the rows it read and the page they
/// sit on. <c>Page</c> is null when the detector did not name one.</summary>
internal sealed record DetectedIndex(IReadOnlyList<IndexRow> Rows, int? Page)
{
    public IReadOnlyList<IndexRow> Rows { get; init; } = Rows;
    public int? Page { get; init; } = Page;
}

/// <summary>Matching printed index rows to exactly one sheet each, so sheets with the same
/// number, and index rows naming a sheet the set does not carry, cannot land anywhere unsaid.</summary>
internal static class SheetIndexModel
{
    /// <summary>Case, spacing, and dash glyphs do not make a sheet number a different number:
    /// matching is done on this, and only ever assigned from one row to one sheet.</summary>
    public static string Normalize(string s)
    {
        string t = (s ?? "").ToUpperInvariant();
        foreach (char dash in "‐‑‒–—―−")
            t = t.Replace(dash, '-');
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*-\s*", "-");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ");
        return t.Trim();
    }

    /// <summary>Loose match: "G-063.01" and "G063.01" are one sheet.</summary>
    public static string Loose(string s) => Normalize(s).Replace(" ", "").Replace("-", "");

    /// <summary>Pairs each row to at most one sheet, exact before loose, each sheet taken once
    /// — a row on two sheets, or two rows on one sheet, is a footgun this ends.</summary>
    public static int?[] Match(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets)
    {
        HashSet<int> taken = new();
        string[] exact = [.. sheets.Select(s => Normalize(s.Label))];
        string[] loose = [.. sheets.Select(s => Loose(s.Label))];
        int?[] result = new int?[rows.Count];
        for (int ri = 0; ri < rows.Count; ri++)
        {
            IndexRow row = rows[ri];
            if (!row.Use || row.Number is not { Length: > 0 } number) continue;
            string n = Normalize(number), l = Loose(number);
            int? hit = null;
            for (int i = 0; i < sheets.Count && hit is null; i++)
                if (!taken.Contains(i) && exact[i].Length > 0 && exact[i] == n) hit = i;
            for (int i = 0; i < sheets.Count && hit is null; i++)
                if (!taken.Contains(i) && loose[i].Length > 0 && loose[i] == l) hit = i;
            if (hit is int j) taken.Add(j);
            result[ri] = hit;
        }
        return result;
    }

    /// <summary>The rows with <see cref="IndexRow.Match"/> recomputed from scratch.</summary>
    public static List<IndexRow> Rematch(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets)
    {
        int?[] m = Match(rows, sheets);
        return rows.Select((r, i) => r with { Match = m[i] }).ToList();
    }

    /// <summary>Reads a detector reply — a JSON object, or a string holding one — into rows
    /// matched against <paramref name="sheets"/>. Anything unreadable yields no rows and no page.</summary>
    public static DetectedIndex ParseDetected(JsonElement value, IReadOnlyList<IndexSheet> sheets)
    {
        JsonNode? node;
        try
        {
            node = value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() ?? "null")
                : JsonNode.Parse(value.GetRawText());
        }
        catch (JsonException)
        {
            return new DetectedIndex(Array.Empty<IndexRow>(), null);
        }
        if (node is not JsonObject obj)
            return new DetectedIndex(Array.Empty<IndexRow>(), null);

        List<IndexRow> rows = new();
        JsonArray list = obj["rows"] as JsonArray ?? new JsonArray();
        foreach (JsonObject row in list.OfType<JsonObject>())
            rows.Add(new IndexRow(true, Markup.Text(row, "number"), Markup.Text(row, "title"),
                Markup.Text(row, "rev"), Markup.Text(row, "date"), null));

        int? page = Styles.Number(obj["page"]) is double p && double.IsFinite(p) && p >= 0 ? (int)p : null;
        return new DetectedIndex(Rematch(rows, sheets), page);
    }

    /// <summary>A copy of the reply's non-empty <c>rows</c> array, or null when there is none.</summary>
    public static JsonArray? CoverRows(JsonElement value)
    {
        try
        {
            JsonNode? node = value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() ?? "null")
                : JsonNode.Parse(value.GetRawText());
            if (node is JsonObject obj && obj["rows"] is JsonArray rows && rows.Count > 0)
                return (JsonArray)rows.DeepClone();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A number typed into the grid, tidied the way matching sees it.</summary>
    public static string EditedNumber(string typed) => Normalize(CollapseSpaces(typed));

    public static string EditedText(string typed) => CollapseSpaces(typed);

    private static string CollapseSpaces(string s)
        => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();

    public static int MatchedCount(IReadOnlyList<IndexRow> rows) => rows.Count(r => r.Use && r.Match.HasValue);

    public static int UsedCount(IReadOnlyList<IndexRow> rows) => rows.Count(r => r.Use);

    public static bool CanApply(IReadOnlyList<IndexRow> rows) => MatchedCount(rows) > 0;

    /// <summary>Numbers of used rows that found no sheet.</summary>
    public static List<string> RowsWithoutSheet(IReadOnlyList<IndexRow> rows)
        => rows.Where(r => r.Use && !r.Match.HasValue).Select(r => r.Number).ToList();

    /// <summary>Sheets no used row was matched to.</summary>
    public static List<int> UnlistedSheets(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets)
    {
        HashSet<int> taken = rows.Where(r => r.Use && r.Match.HasValue).Select(r => r.Match!.Value).ToHashSet();
        return Enumerable.Range(0, sheets.Count).Where(i => !taken.Contains(i)).ToList();
    }

    /// <summary>How a sheet is named to the user; in a set, with its file in front.</summary>
    public static string SheetName(IndexSheet sheet, bool set)
    {
        string name = sheet.Label.Length > 0
            ? sheet.Label
            : "Sheet " + (sheet.Page + 1).ToString(CultureInfo.InvariantCulture);
        if (!set)
            return name + " (sheet " + (sheet.Page + 1).ToString(CultureInfo.InvariantCulture) + ")";
        return sheet.File + " · " + name;
    }

    public static IndexOutcome Plan(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set)
        => new()
        {
            Unmatched = RowsWithoutSheet(rows),
            Unindexed = UnlistedSheets(rows, sheets).Select(i => SheetName(sheets[i], set)).ToList(),
        };

    /// <summary>The labels (and, when asked, titles) each file gets, keyed by page, in the
    /// order of <paramref name="fileKeys"/>; files with nothing matched are left out.</summary>
    public static List<FileShare> PerFile(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets,
        IReadOnlyList<string> fileKeys, bool titles)
    {
        Dictionary<string, FileShare> by = new(SetPaths.Comparer);
        foreach (IndexRow row in rows.Where(r => r.Use))
        {
            if (row.Match is not int i || i < 0 || i >= sheets.Count) continue;
            IndexSheet sheet = sheets[i];
            if (!by.TryGetValue(sheet.Key, out FileShare? share))
                by[sheet.Key] = share = new FileShare(sheet.Key, new Dictionary<string, string>(), new Dictionary<string, string>());
            string page = sheet.Page.ToString(CultureInfo.InvariantCulture);
            share.Labels[page] = Normalize(row.Number);
            if (titles && row.Title.Length > 0)
                share.Titles[page] = row.Title;
        }
        return fileKeys.Select(k => by.GetValueOrDefault(k)).OfType<FileShare>().ToList();
    }

    /// <summary>Files in the order their first matched row appears, then the rest as they were.</summary>
    public static List<string> FileOrder(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets,
        IReadOnlyList<string> fileKeys)
    {
        List<string> order = new();
        HashSet<string> seen = new(SetPaths.Comparer);
        foreach (IndexRow row in rows.Where(r => r.Use))
        {
            if (row.Match is not int i || i < 0 || i >= sheets.Count) continue;
            string? key = fileKeys.FirstOrDefault(k => SetPaths.Comparer.Equals(k, sheets[i].Key));
            if (key != null && seen.Add(key))
                order.Add(key);
        }
        foreach (string key in fileKeys)
            if (seen.Add(key))
                order.Add(key);
        return order;
    }

    /// <summary>How many positions hold a different file after reordering.</summary>
    public static int Moved(IReadOnlyList<string> before, IReadOnlyList<string> after)
        => before.Zip(after, (a, b) => !SetPaths.Comparer.Equals(a, b)).Count(x => x);

    public sealed record FileShare(string Key, Dictionary<string, string> Labels, Dictionary<string, string> Titles);
}

internal sealed class IndexOutcome
{
    public int Labelled, Titled, Moved, Files;
    public string Error;
    public List<string> Unmatched = [], Unindexed = [];
}
