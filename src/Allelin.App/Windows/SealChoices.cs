using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Allelin.Markup;

namespace Allelin;

/// <summary>
/// The picks in Seal Set…: the choice-only values as an immutable record, so "the dialog, pre-filled" is
/// one expression and "what the dialog returned" is another. ToJson is the picks document (preset,
/// scope: set/document, sheets, sheetsText, skipCovers, copies, sign, verification).
/// </summary>
internal sealed record SealSetChoices(string Preset, bool Set, string SheetsMode, string SheetsText,
    bool SkipCovers, bool Copies, bool Sign, bool Verification)
{
    public static readonly SealSetChoices Default = new(Preset: "", Set: false, SheetsMode: "all", SheetsText: "",
        SkipCovers: false, Copies: false, Sign: true, Verification: true);

    public JsonObject ToJson() => new()
    {
        ["preset"] = Preset, ["scope"] = Set ? "set" : "document", ["sheets"] = SheetsMode, ["sheetsText"] = SheetsText,
        ["skipCovers"] = SkipCovers, ["copies"] = Copies, ["sign"] = Sign, ["verification"] = Verification,
    };

    public static SealSetChoices From(JsonObject? o)
    {
        if (o is null) return Default;
        var mode = Text(o, "sheets");
        bool Bool(string k, bool d) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : d;
        return new(
            Preset: Text(o, "preset"), Set: Text(o, "scope") == "set",
            SheetsMode: SealSheets.Modes.Any(m => m.Item2 == mode) ? mode : "all",
            SheetsText: Text(o, "sheetsText"), SkipCovers: Bool("skipCovers", false), Copies: Bool("copies", false),
            Sign: Bool("sign", true), Verification: Bool("verification", true));
    }
}
