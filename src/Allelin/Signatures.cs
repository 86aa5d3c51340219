using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The one signature model: a drawn, typed or imported picture of a name - a stamp,
/// not a cryptographic signature. What's saved is a tool preset under a set of its own, with
/// the picture inside it, so the menu reads the Tool Chest instead of keeping a second copy.</summary>
internal static class Signatures
{
    /// <summary>The set every signature's preset names, apart from the generic picture sets.</summary>
    public const string SetName = "Signatures";

    /// <summary>The tool every signature's preset carries.</summary>
    public const string ToolName = "snapshot";

    /// <summary>The add-on settings key: whether placing one also writes today's date beside
    /// it. One key for the whole app rather than per signature: the date is about signing.</summary>
    public const string SettingsKey = "signatureDateBeside";

    /// <summary>The font a typed signature falls back to when no face is installed.</summary>
    public const string FallbackFace = "Segoe UI";

    public const string MenuTitle = "Signatures", NoneYet = "No Signatures Yet",
        DateBeside = "Date Beside Signature";
    public const string AddMenu = "Add Signature…", AddTitle = "Add Signature";

    /// <summary>What a saved signature is, under every way of making one.</summary>
    public const string AddNote = "Saved in the Tool Chest under Signatures. Placed, it is a picture of your signature, not a certified digital signature.";

    /// <summary>The Add Signature form's modes. Draw and type shape the picture;
    /// Image takes one as is - a scan or photo of a signature on paper.</summary>
    public const string DrawMode = "Draw", TypeMode = "Type", ImageMode = "Image";
    public const string NameLabel = "Name:";
    public const string NamePlaceholder = "Your name";
    public const string FontLabel = "Font:";
    public const string InitialsLabel = "Initials";
    public const string InkLabel = "Ink:";
    public const string PadPlaceholder = "Sign here", InitialsPadPlaceholder = "Initials (optional)", ClearButton = "Clear";

    /// <summary>The name the pad announces to accessibility tools.</summary>
    public const string PadLabel = "Signature pad: draw with the trackpad or mouse";
    public const string ChooseImage = "Choose Image…", ChooseImageMessage = "Choose a scan or photo of your signature on white paper.";
    public const string ThresholdLabel = "Remove paper lighter than";
    public const string SaveButton = "Save Signature";
    public const string InitialsTooDrawn = "Save the initials drawn", InitialsTooTyped = "Save initials too";
    public const string ImageCouldntOpen = "That picture couldn't be opened.";
    public const string ReaderTip = "Buy Allelin PDF to use this";

    /// <summary>The pad's size in device pixels, and the initials pad's.</summary>
    public const int PadWidth = 450, PadHeight = 140;
    public const int InitialsPadWidth = 150, InitialsPadHeight = 96;

    /// <summary>The typed preview's box.</summary>
    public const int TypedPreviewWidth = 450, TypedPreviewHeight = 110;

    /// <summary>The Image mode's preview height.</summary>
    public const int ImagePreviewHeight = 140;
    public const int InitialsPreviewWidth = 120, InitialsPreviewHeight = 70;

    /// <summary>The date as written beside a placed signature.</summary>
    public static string DateText(DateTime today) => today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string DateTip(DateTime today) => $"Adds the date ({DateText(today)}) beside a placed signature.";

    /// <summary>A typed name's initials: the first letter or digit of up to three words -
    /// "María-José" to "MJ", a mononym to its first letter, nothing to "".</summary>
    public static string InitialsOf(string name)
    {
        var letters = new List<string>();
        // The usual separators also treat the no-break space as whitespace: a name typed in
        // a word processor may have plenty.
        foreach (var word in (name ?? "").Split(new[] { ' ', '\t', '\r', '\n', '\u00A0', '-' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var rune in word.EnumerateRunes())
                if (Rune.IsLetterOrDigit(rune))
                {
                    letters.Add(Rune.ToUpperInvariant(rune).ToString());
                    break;
                }
        }
        return string.Concat(letters.Take(3));
    }

    /// <summary>Who a signature is named after: the name as typed, trimmed.</summary>
    public static string WhoIs(string name) => string.IsNullOrWhiteSpace(name) ? "Signature" : name.Trim();

    /// <summary>The picture as it's saved: its PNG as a data URL.</summary>
    public static string ImageUrl(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);

    /// <summary>The preset an entry holds. Its subject is the kind - Signature, Initials.</summary>
    public static JsonObject Entry(string name, byte[] png, double aspect, string kind, bool initials, string ink) => new()
    {
        ["name"] = initials ? $"{WhoIs(name)} (Initials)" : WhoIs(name),
        ["type"] = ToolName,
        ["set"] = SetName,
        // STYLE: none, because a placed signature's marks are its picture's alone, the
        // way a stamp's are.
        ["style"] = new JsonObject
        {
            ["stroke"] = null, ["fill"] = null, ["width"] = 0, ["opacity"] = 1,
        },
        ["preset"] = new JsonObject
        {
            ["subject"] = initials ? InitialsLabel : "Signature",
            ["contents"] = WhoIs(name),
            ["layer"] = null,
            ["image"] = ImageUrl(png),
            // A picture's size rides its aspect, as a stamp's does, rounded to three decimals.
            ["aspect"] = Math.Round((aspect > 0 ? aspect : 3.0) * 1000) / 1000,
            ["signature"] = new JsonObject { ["name"] = WhoIs(name), ["kind"] = kind, ["initials"] = initials, ["ink"] = ink },
        },
    };

    /// <summary>Whether an entry is one of ours: the signature tool, with a picture data URL.</summary>
    public static bool IsSignature(JsonObject entry) =>
        entry is not null && Markup.Text(entry, "type") == ToolName
        && entry["preset"] is JsonObject preset && Markup.Text(preset, "image").StartsWith("data:image/", StringComparison.Ordinal);

    public static bool IsSignature(ToolPreset preset) =>
        preset.ToolName == ToolName && preset.Preset is { } p && Markup.Text(p, "image").StartsWith("data:image/", StringComparison.Ordinal);

    /// <summary>The saved signatures among the stored Tool Chest entries, with their indices.</summary>
    public static List<(int Index, ToolPreset Preset)> Saved(IReadOnlyList<string> stored) =>
        ToolChest.Entries(stored).Where(e => IsSignature(e.Preset)).ToList();

    /// <summary>The stored entries with the given ones swapped in: every signature in the
    /// Signatures set under a name one of them bears is dropped, and the new ones appended.
    /// Every other entry, and every line that isn't valid JSON, stays untouched.</summary>
    public static List<string> Replacing(IEnumerable<string> stored, IEnumerable<JsonObject> entries)
    {
        var fresh = entries.ToList();
        var names = fresh.Select(e => Markup.Text(e, "name")).ToHashSet(StringComparer.Ordinal);
        var result = stored.Where(json =>
        {
            try { return JsonNode.Parse(json) is not JsonObject entry || !IsSignature(entry) || Markup.Text(entry, "set") != SetName || !names.Contains(Markup.Text(entry, "name")); }
            catch (JsonException) { return true; }
        }).ToList();
        result.AddRange(fresh.Select(e => e.ToJsonString()));
        return result;
    }

    /// <summary>The picture inside a signature's preset, decoded from its data URL, or null.</summary>
    public static byte[] Picture(ToolPreset preset)
    {
        var url = preset.Preset is { } p ? Markup.Text(p, "image") : "";
        var comma = url.IndexOf(',');
        if (comma < 0 || !url.StartsWith("data:image/", StringComparison.Ordinal)) return null;
        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The script that clears the selection and picks the signature tool with a copy
    /// of the signature's preset, the date setting riding along.</summary>
    public static string ApplyScript(ToolPreset preset, bool dateBeside)
    {
        var picked = (preset.Preset?.DeepClone() ?? new JsonObject())!;
        // The live add-on setting rides each pick, read fresh every time.
        picked["date"] = dateBeside;
        return Js.Statement("select", new JsonArray()) + Js.Statement("setTool", new object[] { ToolName, new JsonObject { ["preset"] = picked, ["sticky"] = false } }) + " 0";
    }

    public enum Mode { Draw, Type, Image }

    /// <summary>Save wants a name, and the picture's own mode's ink - the pad's, or the
    /// chosen image.</summary>
    public static bool CanSave(Mode mode, string name, bool padHasInk, bool hasImage) =>
        !string.IsNullOrWhiteSpace(name) && mode switch
        {
            Mode.Draw => padHasInk,
            Mode.Type => true,
            _ => hasImage,
        };

    public static string InitialsCheckText(Mode mode) => mode == Mode.Draw ? InitialsTooDrawn : InitialsTooTyped;

    /// <summary>An imported image is a scan or photo: no ink to choose, and no
    /// initials half either.</summary>
    public static bool UsesInk(Mode mode) => mode != Mode.Image;
    public static bool OffersInitials(Mode mode) => mode != Mode.Image;

    public static string Kind(Mode mode) => mode switch { Mode.Draw => "drawn", Mode.Type => "typed", _ => "image" };

    /// <summary>The installed faces a signature can be typed in: the installed
    /// <see cref="ScriptFaces"/> in their order, and the rest alphabetical.</summary>
    public static (List<string> Script, List<string> Other) Faces(IEnumerable<string> installed)
    {
        var all = installed.Where(f => f.Length > 0 && f[0] is not ('.' or '@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var script = ScriptFaces.Where(s => all.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
        var other = all.Where(f => !script.Contains(f, StringComparer.OrdinalIgnoreCase))
                       .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        return (script, other);
    }

    /// <summary>The face the Font box first shows: the first installed script one, else the
    /// first of any, else <see cref="FallbackFace"/>.</summary>
    public static string DefaultFace(IEnumerable<string> installed)
    {
        var (script, other) = Faces(installed);
        return script.FirstOrDefault() ?? other.FirstOrDefault() ?? FallbackFace;
    }

    /// <summary>The ink colors, in the order the box's entries hold them - Black first.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Inks =
    [
        ("Black", "#16181D"),
        ("Blue", "#1F3FAF"),
    ];

    /// <summary>The handwriting faces a typed signature prefers, best-first.</summary>
    public static readonly IReadOnlyList<string> ScriptFaces = new[]
    {
        "Segoe Script", "Ink Free", "Lucida Handwriting", "Brush Script MT", "Freestyle Script",
        "Mistral", "Segoe Print", "URW Chancery L", "Z003", "Monotype Corsiva", "Purisa",
        "Dancing Script", "Pacifico", "Caveat", "Comic Neue",
    };
}
