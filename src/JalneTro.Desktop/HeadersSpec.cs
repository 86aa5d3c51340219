using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>The Headers &amp; footers panel's state, and the rules behind it: what gets stamped where, and
/// the object that goes to the page.</summary>
internal sealed class HeadersSpec
{
    /// <summary>The six zones, in the order they are offered and sent: row by row, left to right.</summary>
    public static readonly IReadOnlyList<(string Key, string Row, string Column)> Zones =
    [
        ("headerLeft", "Header", "Left"),
        ("headerCenter", "Header", "Centre"),
        ("headerRight", "Header", "Right"),
        ("footerLeft", "Footer", "Left"),
        ("footerCenter", "Footer", "Centre"),
        ("footerRight", "Footer", "Right"),
    ];

    public static readonly IReadOnlyList<(string Label, string Macro)> Macros =
    [
        ("Page number", "{page}"),
        ("Page count", "{pages}"),
        ("Sheet label", "{label}"),
        ("Document title", "{title}"),
        ("Date", "{date}"),
        ("File name", "{file}"),
        ("Bates number", "{bates}"),
    ];

    public static readonly IReadOnlyList<int> Sizes = [7, 8, 9, 10, 12, 14, 18, 24];
    public static readonly IReadOnlyList<(string Label, double Points)> Margins = [("¼ in", 18), ("½ in", 36), ("¾ in", 54), ("1 in", 72)];

    private static readonly HashSet<string> KnownMacros = new(["page", "pages", "label", "title", "date", "file", "bates"], StringComparer.OrdinalIgnoreCase);
    private static readonly Regex Braces = new(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);

    /// <summary>The hint an empty zone shows: "Header left".</summary>
    public static string Placeholder(int zone) => Zones[zone].Row + " " + Zones[zone].Column.ToLowerInvariant();

    public HeadersSpec() { for (var i = 0; i < 6; i++) Text[i] = ""; }

    /// <summary>One text per zone, in the order of <see cref="Zones"/>.</summary>
    public string[] Text { get; } = new string[6];
    public int SizeIndex { get; set; } = 3;
    public int MarginIndex { get; set; } = 1;
    public bool IntoContent { get; set; }
    public bool Range { get; set; }
    public string BatesStart { get; set; } = "1";
    public string BatesDigits { get; set; } = "6";
    public string BatesPrefix { get; set; } = "";
    public string BatesSuffix { get; set; } = "";
    public string From { get; set; } = "1";
    public string To { get; set; } = "";

    public int FontSize => Sizes[Math.Clamp(SizeIndex, 0, Sizes.Count - 1)];
    public double Margin => Margins[Math.Clamp(MarginIndex, 0, Margins.Count - 1)].Points;

    public bool IsEmpty => Text.All(t => t.Length == 0);

    /// <summary>A starter set of headers and footers; the Bates number only when asked for.</summary>
    public void FillStarter(bool bates = false)
    {
        Text[0] = "{title}";
        Text[2] = "{date}";
        Text[3] = "{file}";
        Text[4] = "Sheet {label} · {page} of {pages}";
        Text[5] = bates ? "{bates:RS000123}" : "";
    }

    /// <summary>The macro written into the text at its caret, and where the caret goes to.</summary>
    public static (string Text, int Caret) InsertMacro(string text, int caret, string macro)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        return (text.Insert(caret, macro), caret + macro.Length);
    }

    /// <summary>What's wrong with the settings, for the panel to say under its controls and for the document
    /// actions to refuse by. An unparseable number stays and is replaced by its default at the send, so one
    /// stray character doesn't throw the whole thing away.</summary>
    public IReadOnlyList<string> Problems(int pageCount)
    {
        var problems = new List<string>();
        if (BatesStart.Trim().Length > 0 && !long.TryParse(BatesStart.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            problems.Add("Bates start is a whole number, 0 or more.");
        if (BatesDigits.Trim().Length > 0
            && !(int.TryParse(BatesDigits.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var digits) && digits is >= 1 and <= 12))
            problems.Add("Bates digits is a whole number from 1 to 12.");
        if (Range)
        {
            HeadersRange.Parse(From, To, pageCount, out var problem);
            if (problem != null) problems.Add(problem);
        }
        return problems;
    }

    /// <summary>Braces in a header or footer that aren't macros this app knows: those words stay where they
    /// are, printed exactly as typed, and the panel says so. Empty list, no warnings.</summary>
    public IReadOnlyList<string> Warnings()
    {
        var warnings = new List<string>();
        foreach (var zone in Text)
            foreach (Match m in Braces.Matches(zone))
            {
                var inner = m.Groups[1].Value;
                var colon = inner.IndexOf(':');
                var name = colon < 0 ? inner : inner[..colon];
                string? warning;
                if (KnownMacros.Contains(name))
                {
                    if (name.Equals("bates", StringComparison.OrdinalIgnoreCase) && colon >= 0 && inner.Length > colon + 1
                        && BatesPattern.Parse(inner[(colon + 1)..]) is null)
                        warning = m.Value + " has no digits; the Bates settings are used.";
                    else continue;
                }
                else warning = m.Value + " isn't a macro; it is printed as typed.";
                if (!warnings.Contains(warning)) warnings.Add(warning);
            }
        return warnings;
    }

    /// <summary>The JSON object for the page; Bates numbering falls back to starting at 1 with six digits.</summary>
    public JsonObject ToJson(int pageCount)
    {
        var start = long.TryParse(BatesStart.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : 1;
        var digits = int.TryParse(BatesDigits.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, 1, 12) : 6;
        var json = new JsonObject
        {
            ["fontSize"] = FontSize,
            ["margin"] = Margin,
            ["mode"] = IntoContent ? "content" : "markups",
            ["bates"] = new JsonObject { ["start"] = start, ["digits"] = digits, ["prefix"] = BatesPrefix, ["suffix"] = BatesSuffix },
        };
        for (var i = 0; i < 6; i++) json[Zones[i].Key] = Text[i];
        if (Range && HeadersRange.Parse(From, To, Math.Max(1, pageCount), out _) is { } range)
            json["pages"] = new JsonObject { ["from"] = range.From, ["to"] = range.To };
        return json;
    }

    /// <summary>The same settings without a range, for keeping: the range belongs to one document only.</summary>
    public JsonObject ToStored()
    {
        var json = ToJson(1);
        json.Remove("pages");
        return json;
    }

    /// <summary>Back from a saved object: zones, size and margin (kept only where they match a step the panel
    /// offers), mode, Bates. Unknown members are ignored.</summary>
    public static HeadersSpec FromStored(JsonObject? o)
    {
        var spec = new HeadersSpec();
        if (o is null) return spec;
        for (var i = 0; i < 6; i++) spec.Text[i] = Styles.Text(o[Zones[i].Key]) ?? "";
        if (Styles.Number(o["fontSize"]) is { } size && Sizes.ToList().IndexOf((int)size) is var si and >= 0) spec.SizeIndex = si;
        if (Styles.Number(o["margin"]) is { } mg && Margins.ToList().FindIndex(m => Math.Abs(m.Points - mg) < 0.001) is var mi and >= 0) spec.MarginIndex = mi;
        spec.IntoContent = Styles.Text(o["mode"]) == "content";
        if (o["bates"] is JsonObject bates)
        {
            if (Styles.Number(bates["start"]) is { } start) spec.BatesStart = ((long)start).ToString(CultureInfo.InvariantCulture);
            if (Styles.Number(bates["digits"]) is { } digits) spec.BatesDigits = ((int)digits).ToString(CultureInfo.InvariantCulture);
            spec.BatesPrefix = Styles.Text(bates["prefix"]) ?? "";
            spec.BatesSuffix = Styles.Text(bates["suffix"]) ?? "";
        }
        return spec;
    }
}
