using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Naming sequence definition. The label a def produces for a value is
// Prefix + number + Suffix, unpadded unless Padding says otherwise.
internal sealed record SequenceDef(string Key, string Prefix, string Suffix,
                                   int Start, int Step, int Padding, string Format)
{
    // Clips and clamps the values; a zero step would strand the counter, so it becomes +1
    public static SequenceDef Make(string key, string prefix, string suffix,
                                   int start, int step, int padding, string format)
    {
        var fmt = format is "number" or "upper" or "lower" ? format : format == "letters" ? "upper" : "number";
        var name = Sequences.Clip(key, 80).Trim();
        return new(name.Length > 0 ? name : "Sequence", Sequences.Clip(prefix, 40), Sequences.Clip(suffix, 40),
                   Math.Max(fmt == "number" ? -999_999 : 1, start),
                   step == 0 ? 1 : step, Math.Clamp(padding, 0, 8), fmt);
    }

    // Reads a def from JSON (key falls back when unnamed); values flow through
    // Make, so whatever arrives is canonicalised
    public static SequenceDef From(JsonNode? node, string? keyFallback = null)
    {
        var obj = node as JsonObject ?? [];
        var key = Markup.Text(obj, "key");
        return Make(!string.IsNullOrEmpty(key) ? key : keyFallback, Markup.Text(obj, "prefix"), Markup.Text(obj, "suffix"),
                    Sequences.Int(obj["start"], 1), Sequences.Int(obj["step"], 1),
                    Sequences.Int(obj["padding"], 0), Markup.Text(obj, "format"));
    }

    public JsonObject ToJson() => new() { ["key"] = Key, ["prefix"] = Prefix, ["suffix"] = Suffix,
                                          ["start"] = Start, ["step"] = Step, ["padding"] = Padding, ["format"] = Format };

    public string Label(int value) => Prefix + Sequences.ValueText(value, Format, Padding) + Suffix;

    public int FormatIndex => Sequences.FormatIndex(Format);
}

// A key's next value plus that next value's formatted label, and the key's use count
internal sealed record SequenceEntry(SequenceDef Def, int Next, string NextLabel, int Count);

// The selection's sequence settings folded into the toolbar's single view.
internal sealed record SequenceView(SequenceCheck Check, string Key, string Prefix, string Suffix,
                                    int FormatIndex, int Step, int Padding)
{
    public bool HasSequence => Check is not SequenceCheck.NoneSet;

    // The saved sequences of the selections that have one. NoneSet when none
    // does; Mixed when only some selections carry a sequence
    public static SequenceView From(IReadOnlyList<JsonObject> selection)
    {
        var saved = selection.Where(Sequences.HasSequence).ToList();
        var check = saved.Count == 0 ? SequenceCheck.NoneSet : saved.Count == selection.Count ? SequenceCheck.Saved : SequenceCheck.Mixed;
        if (saved.Count == 0) return new(check, "", "", "", 0, 1, 0);
        var f = SequenceDef.From(saved[0]["sequence"]);
        return new(check, f.Key, f.Prefix, f.Suffix, f.FormatIndex, f.Step, f.Padding);
    }
}

internal sealed record TextRowSet(bool Spacing, bool Numbered, bool Details);
