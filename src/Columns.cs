using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The custom per-markup columns the markup editor's dialog manages: the column types, the dialog's texts, and the column definitions' JSON.</summary>
internal static class CustomColumns
{
    // The column types, in the order the Type pop-up shows them.
    public const string TextType = "text";
    public const string NumberType = "number";
    public const string ChoiceType = "choice";
    public const string FormulaType = "formula";
    public const string CheckboxType = "checkbox";

    /// <summary>The (type, label) pairs the Type pop-up shows.</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> Types =
    [
        (TextType, "Text"), (NumberType, "Number"), (ChoiceType, "Choice"), (FormulaType, "Formula"), (CheckboxType, "Checkbox"),
    ];

    /// <summary>The unit pop-up's entries, the empty one first. Stored as the column's "unit"; "$" and the other currency signs put the sign before the value when the grids show it, anything else after it.</summary>
    public static readonly IReadOnlyList<string> Units = ["", "$", "£", "€", "LF", "SF", "SY", "CY", "EA", "hr"];

    /// <summary>The decimals pop-up's entries — "Auto" stores no decimals.</summary>
    public static readonly IReadOnlyList<string> DecimalsChoices = ["Auto", "0", "1", "2", "3", "4"];

    public const string Title = "Custom Columns";

    /// <summary>The dialog's one-line instructions.</summary>
    public const string Prompt = "Every markup gets these columns in the Markups List, the Properties pane and the PDF's custom column data. Formula columns are computed from the markup's length, area, volume and count and the other columns. Removing a column drops its values.";
    public const string SaveButton = "Save Columns";
    public const string AddTip = "Add a column";
    public const string RemoveTip = "Remove the selected column and its values";
    public const string NamePlaceholder = "Column name";
    public const string ChoicesPlaceholder = "Tile, Carpet, Vinyl";
    public const string FormulaPlaceholder = "area * [Unit Cost]";
    public const string ChoicesTip = "The choices, separated by commas";
    public const string FormulaTip = "length, area, volume, count; other columns as [Name]; + − * / ( ); round(x, n), if(cond, a, b), comparisons";
    public const string UnitTip = "Shown with the value: a currency sign before it ($1,250.00), anything else after it (12 LF)";
    public const string InsertTitle = "Insert";
    public const string CheckFunction = "checkFormula";

    /// <summary>The pop-up's label for a type, or "Text" for anything unknown.</summary>
    public static string TypeTitle(string type)
        => Types.FirstOrDefault(t => t.Key == type).Title ?? "Text";

    /// <summary>A type the dialog knows (or Text), whatever the project file says.</summary>
    public static string NormalType(string type)
        => Types.Any(t => t.Key == type) ? type : TextType;

    /// <summary>Numeric columns show a column total in the grids' footer.</summary>
    public static bool Sums(string type) => type is NumberType or FormulaType;

    /// <summary>Only choice columns use the choices field.</summary>
    public static bool UsesOptions(string type) => type == ChoiceType;

    /// <summary>Only formula columns use the formula field.</summary>
    public static bool UsesFormula(string type) => type == FormulaType;

    /// <summary>Numbers and formulas have a unit; the other types show bare values.</summary>
    public static bool UsesUnit(string type) => type is NumberType or FormulaType;

    // ---------------------------------------------------- The project file schema

    /// <summary>Reads the column list ([{ key, name, type, [options], [unit], [decimals], [formula] }…]); malformed entries are skipped.</summary>
    public static List<ColumnDef> Parse(JsonNode? columns)
    {
        var defs = new List<ColumnDef>();
        if (columns is not JsonArray list)
            return defs;
        foreach (var node in list.OfType<JsonObject>())
        {
            var key = Str(node["key"]).Trim();
            if (key.Length == 0 || defs.Any(d => d.Key == key))
                continue;
            var name = Str(node["name"]).Trim();
            var type = NormalType(Str(node["type"]));
            List<string> options = node["options"] is JsonArray arr ? [.. arr.Select(x => Str(x).Trim()).Where(x => x.Length > 0)] : [];
            int? decimals = node["decimals"] is JsonValue dv && dv.TryGetValue<double>(out var d) && double.IsFinite(d)
                ? Math.Clamp((int)d, 0, 4) : null;
            defs.Add(new ColumnDef(key, name.Length > 0 ? name : DefaultName(key), type,
                options.Count > 0 ? options : null, Str(node[FormulaType]), Str(node["unit"]).Trim(), decimals));
        }
        return defs;
    }

    static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>The column definitions as JSON ([{ key, name, type, options?, formula?, unit?, decimals? }…]) — options only on choice columns.</summary>
    public static JsonArray ToJson(IEnumerable<ColumnDef> defs)
        => new(defs.Select((d, i) =>
        {
            var node = new JsonObject
            {
                ["key"] = d.Key,
                ["name"] = d.Name.Trim().Length > 0 ? d.Name.Trim() : "Column " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["type"] = NormalType(d.Type),
            };
            var options = d.Choices.Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
            if (UsesOptions(d.Type) && options.Count > 0)
                node["options"] = new JsonArray([.. options.Select(o => (JsonNode)o)]);
            if (UsesFormula(d.Type))
                node[FormulaType] = d.Formula;
            if (UsesUnit(d.Type) && d.Unit.Trim().Length > 0)
                node["unit"] = d.Unit.Trim();
            if (UsesUnit(d.Type) && d.Decimals is { } dec)
                node["decimals"] = Math.Clamp(dec, 0, 4);
            return (JsonNode)node;
        }).ToArray());

    // -------------------------------------------------- Pure helpers

    /// <summary>What a new column with this key is called until it's renamed.</summary>
    public static string DefaultName(string key) =>
        key.StartsWith("col", StringComparison.Ordinal) && int.TryParse(key.AsSpan(3), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? "Column " + (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : key;

    /// <summary>The columns the dialog shows: the defined ones, plus — as Text columns — the keys drawings already use but don't define, sorted by key.</summary>
    public static List<ColumnDef> Effective(IEnumerable<ColumnDef> defs, IEnumerable<string> usedKeys)
    {
        var list = defs.ToList();
        var defined = new HashSet<string>(list.Select(d => d.Key), StringComparer.Ordinal);
        list.AddRange(usedKeys.Where(k => !defined.Contains(k)).Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase).Select(k => new ColumnDef(k, DefaultName(k), TextType)));
        return list;
    }

    /// <summary>A new column: its key is the first "col" + n the list doesn't use.</summary>
    public static ColumnDef NewColumn(IReadOnlyCollection<ColumnDef> defs)
    {
        var keys = new HashSet<string>(defs.Select(d => d.Key), StringComparer.Ordinal);
        var n = 0;
        while (keys.Contains("col" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            n++;
        return new ColumnDef("col" + n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Column " + (defs.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), TextType);
    }

    /// <summary>The name column of a columns-list cell: the name, or "Untitled" for an empty one.</summary>
    public static string ListName(ColumnDef d) => d.Name.Trim().Length > 0 ? d.Name.Trim() : "Untitled";

    /// <summary>The choices as the comma-separated text the choices field edits.</summary>
    public static string ChoicesText(ColumnDef d) => string.Join(", ", d.Choices);

    /// <summary>"name  Type" two-column cells still read name first when cut or copied.</summary>
    public static string ListText(ColumnDef d) => ListName(d) + "  " + TypeTitle(d.Type);

    public static IReadOnlyList<string> ParseChoices(string text)
        => text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>The decimals pop-up's index from a column's decimals value (null = index 0, Auto).</summary>
    public static int DecimalsIndex(int? decimals) => decimals is { } d ? Math.Clamp(d, 0, 4) + 1 : 0;

    /// <summary>The decimals value a pop-up index stands for (null at index 0).</summary>
    public static int? DecimalsFromIndex(int index) => index <= 0 ? null : Math.Min(index - 1, 4);

    /// <summary>The definitions with <paramref name="def"/> stored at <paramref name="index"/> (unchanged when the index is out of range).</summary>
    public static List<ColumnDef> Replace(IReadOnlyList<ColumnDef> defs, int index, ColumnDef def)
    {
        var list = defs.ToList();
        if (index >= 0 && index < list.Count)
            list[index] = def;
        return list;
    }

    /// <summary>The message under a formula definition, and whether it's a problem: the prompt when it's empty, nothing while unchecked, the problem, or that it reads.</summary>
    public static FormulaCheck Check(string formula, string? problem)
        => formula.Trim().Length == 0 ? new FormulaCheck("Type a formula, e.g. area * [Unit Cost]", false)
            : problem is null ? new FormulaCheck("", false)
            : problem.Length != 0 ? new FormulaCheck("#ERR: " + problem, true) : new FormulaCheck("✓ The formula reads", false);

    /// <summary>The call that asks the view to check a formula — checkFormula(formula, columns, key), where key is the column being edited ("" for a new one) so it can't reference itself.</summary>
    public static string CheckScript(string formula, IEnumerable<ColumnDef> defs, string key)
        => Js.Value(CheckFunction, formula, ToJson(defs), key);
}

/// <summary>A formula definition's message under its field, and whether it reports a problem.</summary>
internal sealed record FormulaCheck(string Text, bool IsError);
