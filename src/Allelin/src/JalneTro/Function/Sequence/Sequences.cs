using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

// What the "Sequence…" dialog asks for: a name, a prefix, and the Start/Step/Padding fields as typed, plus the
// format and box kind as list indexes.
internal sealed record SequenceRequest(string Name, string Prefix, string Start, string Step, string Padding,
    int Format, int Kind, bool Keep)
{
    public SequenceDef Def =>
        SequenceDef.Make(Name, Prefix, "", ParseInt(Start, 1), ParseInt(Step, 1), ParseInt(Padding, 0),
            Sequences.FormatId(Format));

    public string Type => Sequences.KindId(Kind);

    // A typed field as an int; blank or unreadable is the fallback.
    private static int ParseInt(string text, int fallback) =>
        int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}

// The "Sequence…" dialog's texts and the helpers behind it: auto-numbered text boxes and callouts.
//
//   • A sequence is a list of box labels: a name, a prefix, and a stretch of numbers or letters with a fixed
//     padding (D-01, D-02, …, D-10 …). Each box knows the sequence it belongs to (sequence.attach), so
//     Renumber puts the numbering back in order after boxes are moved or deleted.
//   • The page script keeps the sequence book (name → next value, count); ParseBook reads it back.
//   • Renumber numbers boxes in the order they were placed, or by position (rows, left to right).
internal static class Sequences
{
    public const string MenuTitle = "Sequence…";
    public const string DialogTitle = "Sequence";
    public const string DialogBody =
        "Each click places the next value: D-01, D-02, D-03 … The document remembers where each " +
        "sequence is, and Properties ▸ Renumber puts them back in order.";
    public const string StartButton = "Start";
    public const string NameLabel = "Name";
    public const string PrefixLabel = "Prefix";
    public const string StartLabel = "Start";
    public const string StepLabel = "Step";
    public const string PaddingLabel = "Padding";
    public const string FormatLabel = "Format";
    public const string BoxLabel = "Box";
    public const string KeepLabel = "Keep in Tool Chest";
    public const string SuffixLabel = "Suffix";
    public const string NextLabel = "Next";
    public const string SequenceLabel = "Sequence";
    public const string SpacingLabel = "Spacing";
    public const string PreviewLabel = "Reads";
    public const string Caption = "Sequence";
    public const string NumberedLabel = "Numbered (sequence)";
    public const string NumberedTip =
        "Number this box: it takes the next value of its sequence, and Renumber keeps the sequence in order";
    public const string PrefixPlaceholder = "e.g. D-";
    public const string SuffixPlaceholder = "none";
    public const string NextTip =
        "The value the next box of this sequence gets (a number, or letters for A, B, C)";
    public const string StepTip = "How much each new box adds";
    public const string PaddingTip = "Digits, padded with zeros (2: 01, 02 …)";
    public const string RenumberLabel = "Renumber";
    public const string RenumberTip =
        "Number the selected boxes again from the sequence's start (all of the sequence when one box is selected)";
    public const string SpacingTip = "Space between lines, as a multiple of the font size";
    public const string MarginTip = "Space between the box's edge and its text, in points";
    public const string VerticalTip = "Where the text sits in the box: top, middle or bottom";

    public const string DefaultKey = "Sequence";
    public const int MaxKeyLength = 80;
    public const int MaxAffixLength = 40;
    public const int MaxPadding = 8;
    public const int MinNumberStart = -999999;
    public const int MinLetterStart = 1;

    public const string AttachFunction = "sequence.attach";
    public const string DetachFunction = "sequence.detach";
    public const string RenumberFunction = "renumber";
    public const string SelectAllFunction = "count.selectAll";
    public const string ByOrder = "order";
    public const string ByPosition = "position";

    // Which of the page script's functions exist: the five sequence functions, count.selectAll, then renumber.
    public const string DetectScript =
        "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], ['sequence', 'set'], " +
        "['sequence', 'members'], ['count', 'selectAll']].map(function (p) { return !!(window.allelin && " +
        "window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); }).concat([!!(window.allelin && " +
        "typeof window.allelin.renumber === 'function')]))";
    public const string ListExpression = "window.allelin.sequence.list()";

    public const double DefaultLineHeight = 1.2;
    public const double MinLineHeight = 0.5;
    public const double MaxLineHeight = 5.0;

    public static readonly IReadOnlyList<SequenceChoice> Formats = new SequenceChoice[]
    {
        new("number", "1, 2, 3"), new("upper", "A, B, C"), new("lower", "a, b, c"),
    };
    public static readonly IReadOnlyList<SequenceChoice> Kinds = new SequenceChoice[]
    {
        new("text", "Text box"), new("callout", "Callout"),
    };
    public static readonly IReadOnlyList<SequenceChoice> RenumberChoices = new SequenceChoice[]
    {
        new(ByOrder, "In Order (as placed)"), new(ByPosition, "By Position (rows, left to right)"),
    };

    // The form's defaults: a numbered text box the Tool Chest keeps (D-01, D-02 …).
    public static readonly SequenceRequest DialogDefaults = new(
        Name: "Door Tag", Prefix: "D-", Start: "1", Step: "1", Padding: "2",
        Format: 0, Kind: 0, Keep: true);

    public static readonly IReadOnlyList<(string Name, double LineHeight)> Spacings = new (string, double)[]
    {
        ("Single (1.0)", 1.0), ("1.15", 1.15), ("Default (1.2)", 1.2), ("1.5", 1.5), ("Double (2.0)", 2.0),
    };

    public static int FormatIndex(string id) =>
        Formats.ToList().FindIndex(f => f.Id == id) is var i && i >= 0 ? i : 0;

    public static string FormatId(int index) => Formats[Math.Clamp(index, 0, Formats.Count - 1)].Id;

    public static string KindId(int index) => Kinds[Math.Clamp(index, 0, Kinds.Count - 1)].Id;

    // A label with no line breaks, cut to max.
    internal static string Clip(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var oneLine = Regex.Replace(text, @"[\r\n]+", " ");
        return oneLine.Length <= max ? oneLine : oneLine[..max];
    }

    // A JSON value as an Int32: a number rounds, a numeric string parses, anything else — and anything out
    // of range — is the fallback.
    internal static int Int(JsonNode? node, int fallback)
    {
        double? value = Styles.Number(node);
        if (value is null && node is JsonValue scalar && scalar.TryGetValue<string>(out var text) &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            value = parsed;
        if (value is not { } number || !double.IsFinite(number)) return fallback;
        return (int)Math.Clamp(Math.Floor(number + 0.5), int.MinValue, int.MaxValue);
    }

    // 1..26 → A..Z, 27 → AA …; below 1 falls back to the plain number.
    public static string Letters(int n)
    {
        if (n < 1) return n.ToString(CultureInfo.InvariantCulture);
        var sb = "";
        for (long v = n; v > 0; v = (v - 1) / 26)
        {
            var c = (char)('A' + (v - 1) % 26);
            sb = c + sb;
        }
        return sb;
    }

    public static string ValueText(int n, string format, int padding)
    {
        if (format == "upper") return Letters(n);
        if (format == "lower") return Letters(n).ToLowerInvariant();
        var number = Math.Abs((long)n).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(padding, 0, 8), '0');
        return n < 0 ? "-" + number : number;
    }

    // Reads a label's value back into its number: plain digits (with an optional leading minus) within the
    // Int32 range, or for a letter sequence a run of at most four letters; anything else is null.
    public static int? ParseValue(string? text, string format = "number")
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        if (t.All(c => c is >= '0' and <= '9') ||
            (t.Length > 1 && t[0] == '-' && t.Skip(1).All(c => c is >= '0' and <= '9')))
            return long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var digits) &&
                   Math.Abs(digits) <= int.MaxValue ? (int)digits : null;
        if (format == "number" || t.Length > 4) return null;
        if (!t.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z')) return null;
        var n = 0;
        foreach (var c in t.ToUpperInvariant()) n = n * 26 + (c - 'A' + 1);
        return n;
    }

    // "D-1, D-2, D-3 …" for a definition's first few values (Reads).
    public static string Preview(SequenceDef def, int first, int count = 3) =>
        string.Join(", ", Enumerable.Range(0, Math.Max(1, count))
            .Select(i => def.Label(first + i * def.Step))) + " …";

    public static bool HasSequence(JsonObject markup) =>
        IsTextBox(Markup.Type(markup)) && markup["sequence"] is JsonObject;

    public static bool IsTextBox(string type) => type is "text" or "callout";

    public static string EntryName(SequenceDef def) =>
        $"{def.Key} ({def.Prefix}{ValueText(def.Start, def.Format, def.Padding)}…)";

    // Builds the Tool Chest entry: a copy of the tool's style, plus a preset carrying the sequence.
    public static ToolPreset NewEntry(SequenceRequest request, JsonObject? toolStyle)
    {
        var def = request.Def;
        var node = new JsonObject { ["name"] = EntryName(def), ["type"] = request.Type,
            ["style"] = toolStyle?.DeepClone() ?? new JsonObject(),
            ["preset"] = new JsonObject { ["subject"] = def.Key, ["contents"] = "",
                ["sequence"] = def.ToJson() } };
        return ToolPreset.Parse(node.ToJsonString());
    }

    // The sequence a Tool Chest entry carries (its preset's sequence{}), or null.
    public static SequenceDef? Of(ToolPreset preset) =>
        preset.Preset?["sequence"] is JsonObject s ? SequenceDef.From(s, Markup.Text(preset.Preset, "subject")) : null;

    // What the dialog is editing: the selected boxes when they're text boxes, or the tool that would place a
    // text box when nothing is selected. Callouts carry sequences too; other markup doesn't.
    public static TextRowSet TextRows(IReadOnlyList<JsonObject> selection, string tool)
    {
        var texts = selection.Count > 0 ? selection.All(m => IsTextBox(Markup.Type(m))) : IsTextBox(tool);
        var edit = texts && selection.Count > 0;
        return new TextRowSet(texts, edit, edit && selection.Any(HasSequence));
    }

    // The ids of selected boxes carrying a sequence.
    public static List<string> WithSequence(IEnumerable<JsonObject> selection) =>
        selection.Where(HasSequence).Select(Markup.Id).ToList();

    // One field of a markup's sequence object set to a copy of the value.
    public static void SetField(JsonObject markup, string field, JsonNode? value)
    {
        if (markup["sequence"] is not JsonObject sequence) return;
        sequence[field] = value?.DeepClone();
    }

    public static JsonObject FormatPatch(int index) =>
        new() { ["format"] = FormatId(index) };

    public static JsonObject PrefixPatch(string text) => new() { ["prefix"] = Clip(text, MaxAffixLength) };

    public static JsonObject SuffixPatch(string text) => new() { ["suffix"] = Clip(text, MaxAffixLength) };

    // The step, as a signed count; blank or unreadable leaves it where it is — and zero or a magnitude past
    // a million is refused as well.
    public static JsonObject? StepPatch(string text) =>
        int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var step) &&
        step != 0 && Math.Abs(step) <= 1_000_000
            ? new JsonObject { ["step"] = step }
            : null;

    // The padding, as a count up to 8 (plain digits only — NumberStyles.None, since a sign is nonsense).
    public static JsonObject? PaddingPatch(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var padding) && padding <= 8
            ? new JsonObject { ["padding"] = padding }
            : null;

    // The label the next box of a sequence gets (Reads ▸ next).
    public static string NextText(SequenceEntry entry) =>
        ValueText(entry.Next, entry.Def.Format, entry.Def.Padding);

    // What DetectScript found: all of the sequence functions, count.selectAll, renumber.
    public static (bool Docked, bool Page, bool Selection) ParseDetect(string? json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json) && JsonNode.Parse(json) is JsonArray arr && arr.Count >= 7)
            {
                bool Flag(int i) => arr[i] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
                return (Enumerable.Range(0, 5).All(Flag), Flag(5), Flag(6));
            }
        }
        catch (System.Text.Json.JsonException) { }
        return (false, false, false);
    }

    // Numbered on/off over ids, in one page-script call.
    public static string NumberedScript(IEnumerable<string> ids, bool on) =>
        $"window.allelin.sequence.{(on ? "attach" : "detach")}({Js.Arg(ids.ToArray())}); 0";

    // Renumber over boxes: one id of a box carrying a sequence → its whole sequence, otherwise just those ids.
    public static string RenumberScript(IReadOnlyList<JsonObject> selected,
        IReadOnlyList<string> ids, string by)
    {
        by = by == ByPosition ? ByPosition : ByOrder;
        if (ids.Count == 1 && selected.FirstOrDefault(HasSequence) is { } one)
        {
            var key = SequenceDef.From(one["sequence"], null)!.Key;
            return $"window.allelin.renumber(JSON.parse(window.allelin.sequence.members({Js.Arg(key)})), {Js.Arg(by)}); 0";
        }
        return $"window.allelin.renumber({Js.Arg(ids.ToArray())}, {Js.Arg(by)}); 0";
    }

    // The sequence console's Next: digits, or letters for a letter sequence; null when it doesn't read.
    public static string? SetNextScript(string key, string text, string format)
    {
        var t = text.Trim();
        if (t.Length == 0 || ParseValue(t, format) is not { } next) return null;
        return
            $"window.allelin.sequence.set({Js.Arg(key)}, {{ \"next\": {next.ToString(CultureInfo.InvariantCulture)} }}); 0";
    }

    // A sequence book into per-label entries.
    public static IReadOnlyDictionary<string, SequenceEntry> ParseBook(JsonNode? node)
    {
        var result = new Dictionary<string, SequenceEntry>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return result;
        foreach (var (label, value) in obj)
        {
            if (value is not JsonObject entry) continue;
            var def = SequenceDef.From(entry, label)!;
            var next = Int(entry["next"], def.Start);
            var nextLabel = Markup.Text(entry, "nextLabel");
            result[def.Key] = new SequenceEntry(def, next,
                nextLabel.Length > 0 ? nextLabel : def.Label(next), Math.Max(0, Int(entry["count"], 0)));
        }
        return result;
    }

    public static IReadOnlyDictionary<string, SequenceEntry> ParseBook(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, SequenceEntry>()
                : ParseBook(JsonNode.Parse(json));
        }
        catch (System.Text.Json.JsonException)
        {
            return new Dictionary<string, SequenceEntry>();
        }
    }

    // The line spacings the form offers, plus the spacing in effect. A height outside the list is added as an
    // entry, so the field always shows what's there.
    public static (IReadOnlyList<string> Entries, int Index) SpacingList(double lineHeight)
    {
        var entries = Spacings.Select(s => s.Name).ToList();
        var index = Spacings.ToList().FindIndex(s => Math.Abs(s.LineHeight - lineHeight) < 0.01);
        if (index >= 0) return (entries, index);
        entries.Add(lineHeight.ToString("0.00", CultureInfo.InvariantCulture));
        return (entries, entries.Count - 1);
    }

    // The line spacing for a spacing-list index — null at an unknown index.
    public static JsonObject? SpacingPatch(int index) =>
        index >= 0 && index < Spacings.Count ? new JsonObject { ["lineHeight"] = Spacings[index].LineHeight } : null;

    // The question after numbered boxes are deleted: Renumber puts the remaining boxes in order,
    // Leave the Gap leaves them as they are.

    public const string GapMessage = "sequenceGap";
    public const string GapRenumber = "Renumber";
    public const string GapLeave = "Leave the Gap";

    public static string GapTitle(SequenceGap gap) =>
        "Renumber " + (gap.Key.Length > 0 ? gap.Key : "the sequence") + "?";

    public static string GapBody(SequenceGap gap)
    {
        var removed = gap.Removed.Count > 0 ? string.Join(", ", gap.Removed) : "A box";
        var verb = gap.Removed.Count > 1 ? "were" : "was";
        var ask = gap.Ids.Count == 1
            ? "Renumber the one that's left?"
            : "Renumber the " + gap.Ids.Count.ToString(CultureInfo.InvariantCulture) +
                " that are left in the order they were placed?";
        return $"{removed} {verb} deleted, leaving a gap. {ask}";
    }

    public static string GapRenumberScript(SequenceGap gap) =>
        $"window.allelin.renumber({Js.Arg(gap.Ids.ToArray())}, {Js.Arg(ByOrder)}); 0";
}
