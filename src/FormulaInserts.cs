namespace Allelin;

/// <summary>What the Insert pop-up lists in a column's formula: the identifiers the engine takes, the other columns as [Name], and the functions.</summary>
internal static class FormulaInserts
{
    /// <summary>The pop-up's entries: every row is a title and the token inserted at the field's selection.</summary>
    public sealed record Item(string Title, string Insert, int Group);

    /// <summary>The identifier rows that lead the list.</summary>
    public static readonly IReadOnlyList<Item> Variables =
    [
        new("length: Length (ft, or the scale's unit)", "length", 0),
        new("area: Area (SF)", "area", 0),
        new("volume: Volume (CY)", "volume", 0),
        new("count: Count (EA; 1 for one markup)", "count", 0),
    ];

    /// <summary>The function signatures, inserted as a template: round, if(cond, a, b), min/max, abs.</summary>
    public static readonly IReadOnlyList<string> Functions = ["round(x, 2)", "if(cond, a, b)", "min(a, b)", "max(a, b)", "abs(x)"];

    /// <summary>The whole list: the identifier rows, then every other column as [Name] (the column being edited isn't one), then the functions — the grouping makes the separators the pop-up draws. Columns with a blank name are left out.</summary>
    public static List<Item> Items(IEnumerable<ColumnDef> defs, string selectedKey)
    {
        var items = new List<Item>(Variables);
        items.AddRange(defs.Where(d => d.Key != selectedKey && d.Name.Trim().Length > 0)
            .Select(d => new Item("[" + d.Name.Trim() + "]", "[" + d.Name.Trim() + "]", 1)));
        items.AddRange(Functions.Select(f => new Item(f, f, 2)));
        return items;
    }

    /// <summary>The formula with a token added at the end, space-separated — the Insert button's fallback when the field's selection can't be read.</summary>
    public static string Append(string formula, string token)
        => formula.Length == 0 || formula.EndsWith(' ') || formula.EndsWith('(') ? formula + token : formula + " " + token;
}
