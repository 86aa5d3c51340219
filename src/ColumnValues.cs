using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The pure rules behind the markup list and Properties column inputs: checkbox words, number parsing, and the dropdown choices.</summary>
internal static class ColumnValues
{
    /// <summary>The words a checkbox stores that mean checked.</summary>
    static readonly string[] CheckedWords = ["yes", "y", "true", "1", "x", "✓", "✔"];

    /// <summary>The raw value reads as a checked box.</summary>
    public static bool IsChecked(string raw) => Array.IndexOf(CheckedWords, raw.Trim().ToLowerInvariant()) >= 0;

    /// <summary>The text of a checked box.</summary>
    public const string Yes = "Yes";

    /// <summary>The detail pane's column lines: every number or formula column that has a value — its title and value, the way the sum columns show.</summary>
    public static List<string> DetailBits(MarkupRow row, IReadOnlyList<MarkupColumn> columns)
    {
        var bits = new List<string>();
        foreach (var c in columns)
        {
            if (!c.Custom || !CustomColumns.Sums(c.Type)) continue;
            string text = row.Text(c.Key, System.Globalization.CultureInfo.InvariantCulture);
            if (ShowsOnDetail(text)) bits.Add(c.Title + " " + text);
        }
        return bits;
    }

    ///<summary>Whether a value should show as a detail line — errors and numbers with a nonzero digit.</summary>
    public static bool ShowsOnDetail(string text)
        => text == Error || text.IndexOfAny("123456789".ToCharArray()) >= 0;

    /// <summary>The columns grid's error string.</summary>
    public const string Error = "#ERR";

    /// <summary>Whether a number or formula column's text is a negative number cell: a minus sign, then a digit, a currency sign or a decimal point.</summary>
    public static bool IsNumberCell(string type, string text)
        => CustomColumns.Sums(type) && text.Length > 1 && text[0] == '-'
           && (char.IsDigit(text[1]) || Array.IndexOf(Currency, text[1]) >= 0 || text[1] == '.');

    static readonly char[] Currency = ['$', '£', '€', '¥'];

    /// <summary>The value the markup stores for this key, or "" when it has none.</summary>
    public static string Stored(JsonObject markup, string key) => Markup.Columns(markup).GetValueOrDefault(key) ?? "";

    /// <summary>The text the grids show for this key, or "" when there is none.</summary>
    public static string Shown(JsonObject markup, string key) => Markup.ColumnCells(markup).GetValueOrDefault(key) ?? "";

    /// <summary>Stores a column value in the markup's "columns" object; an empty value removes the key.</summary>
    public static void Set(JsonObject markup, string key, string value)
    {
        if (markup["columns"] is not JsonObject columns)
        {
            if (value.Length == 0) return;
            markup["columns"] = columns = new JsonObject();
        }
        if (value.Length == 0)
            columns.Remove(key);
        else
            columns[key] = value;
    }

    /// <summary>The dropdown's entry that clears the value.</summary>
    public const string NoChoice = "—";

    /// <summary>The dropdown's items: "—" (clear) first, then the column's options.</summary>
    public static List<string> ChoiceItems(ColumnDef def, string current)
    {
        var items = new List<string> { "—" };
        items.AddRange(def.Choices);
        // A value the column's definition no longer lists still reads as itself.
        if (current.Length > 0 && !items.Contains(current))
            items.Add(current);
        return items;
    }

    /// <summary>The number cell's placeholder — the unit when the column has one ("$ 0", "SF 0"), so the grid shows what a number goes in.</summary>
    public static string NumberPlaceholder(ColumnDef def) => def.Unit.Length > 0 ? def.Unit + " 0" : "0";

    /// <summary>The number cell's tip: what the column is (and its unit).</summary>
    public static string NumberTip(ColumnDef def) => "A number" + (def.Unit.Length > 0 ? " (" + def.Unit + ")" : "");

    /// <summary>A formula cell's tip: the formula it's computed from.</summary>
    public static string FormulaTipFor(ColumnDef def) => "= " + def.Formula + " (computed)";

    /// <summary>A number typed into a column's text box, as invariant text. Blank clears; thousands separators and a $/£/€/¥ prefix (or suffix) are accepted; anything else is refused.</summary>
    public static bool TryParseNumber(string text, out string stored)
    {
        stored = "";
        text = text.Trim();
        if (text.Length == 0) return true;
        var digits = text.Replace(" ", "").Trim(Currency);
        if (!double.TryParse(InvariantDigits(digits, System.Globalization.CultureInfo.CurrentCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n))
            return false;
        stored = n == Math.Round(n) && Math.Abs(n) < 1e15 ? ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : n.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Rewrites the digits with invariant separators: with a dot present, the later separator is the decimal one and the other is dropped ("1.234,56", "1,234.56"); several commas are thousands separators; a sole comma followed by exactly three digits is a thousands separator unless the culture's decimal separator is a comma, otherwise it is the decimal point ("12,5" → 12.5).</summary>
    public static string InvariantDigits(string text, System.Globalization.CultureInfo culture)
    {
        int comma = text.LastIndexOf(','), dot = text.LastIndexOf('.');
        if (comma < 0) return text;
        if (dot >= 0) return comma > dot ? text.Replace(".", "").Replace(',', '.') : text.Replace(",", "");
        if (text.IndexOf(',') != comma) return text.Replace(",", "");
        int digits = 0;
        while (digits < text.Length - comma - 1 && char.IsAsciiDigit(text[comma + 1 + digits])) digits++;
        return digits != 3 || culture.NumberFormat.NumberDecimalSeparator == "," ? text.Replace(',', '.') : text.Replace(",", "");
    }
}
