/*
 * Holds an architect's seal preset: licensee details, a statement, placement in points, names of
 * marks kept in the chest, and signing options. Presets round-trip through JSON: ToJson writes a
 * nested object, Parse reads it back with defaults and clamped numbers, and Load and Save handle a
 * whole array. At export, Resolve swaps mark names for inline data taken from the chest, and
 * throws SealUnresolved when a mark is absent or nothing would be placed. SignOptions and
 * VerificationInfo build the signing request and the record kept beside the file, while SealSheets
 * turns a sheet choice into generation options.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Seal is the architect's seal stamped onto a drawing set at export time.
/// </summary>
internal sealed class SealPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Name { get; set; } = "Untitled seal";
    public string LicenseeName { get; set; } = "";
    public string License { get; set; } = "";
    public string State { get; set; } = "";
    public string Firm { get; set; } = "";

    public string Statement { get; set; } = "";

    // Placement: corner plus inset; width and type size in points.
    public string Corner { get; set; } = "bottomRight";
    /// <summary>
    /// Defaults are 36 points (half an inch) in from the corner, 108 points (1.5 inches) wide, with
    /// 7-point type; Parse clamps these to 0–2000, 0–2000, 18–1000 and 4–36.
    /// </summary>
    public double Dx { get; set; } = 36;
    public double Dy { get; set; } = 36;
    public double Width { get; set; } = 108;
    public double FontSize { get; set; } = 7;

    // Mark references — shape names resolving in the chest.
    public string? SealName { get; set; }
    /// <summary>
    /// Null means no mark, and Parse turns an empty name into null, so HasContent and Resolve never
    /// see an empty string here.
    /// </summary>
    public string? SignatureName { get; set; }

    public string Certificate { get; set; } = "";
    public string Reason { get; set; } = "I am the architect of record for this document";
    public string Location { get; set; } = "";
    public string Contact { get; set; } = "";

    /// <summary>
    /// Parse and SignOptions keep only "box"; any other value is treated as "invisible".
    /// </summary>
    public string Appearance { get; set; } = "invisible"; // invisible | box

    /// <summary>
    /// Each pair is (label, stored value); Parse checks a stored corner against the second item and
    /// falls back to bottomRight when it matches none.
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Corners =
        [("Bottom right", "bottomRight"), ("Bottom left", "bottomLeft"), ("Top right", "topRight"), ("Top left", "topLeft")];

    public static readonly IReadOnlyList<(string, string)> Appearances =
        [("Invisible (no mark on the sheet)", "invisible"), ("Box at the bottom right of the first sheet", "box")];

    public bool SignOn { get; set; }
    public bool Lock { get; set; }

    /// <summary>
    /// A number of zero or less gives the bare default name; number 2 gives "Untitled seal 2".
    /// </summary>
    public static SealPreset New(string author, int number = 0) =>
        new() { Name = number > 0 ? $"{"Untitled seal"} {number}" : "Untitled seal", LicenseeName = author };

    /// <summary>
    /// The copy is made through ToJson and Parse, so it keeps the same Id and gets its numbers
    /// clamped again.
    /// </summary>
    public SealPreset Clone() => Parse(ToJson()) ?? new SealPreset();

    /// <summary>
    /// A mark is written as {kind: "chest", name} only when its name is non-empty, otherwise as
    /// null, which Parse reads back as no mark.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["name"] = Name,
        ["seal"] = SealName is { Length: > 0 } s ? new JsonObject { ["kind"] = "chest", ["name"] = s } : null,
        ["signature"] = SignatureName is { Length: > 0 } g ? new JsonObject { ["kind"] = "chest", ["name"] = g } : null,
        ["licensee"] = new JsonObject { ["name"] = LicenseeName, ["license"] = License, ["state"] = State, ["firm"] = Firm },
        ["statement"] = Statement,
        ["placement"] = new JsonObject { ["corner"] = Corner, ["dx"] = Dx, ["dy"] = Dy, ["width"] = Width, ["fontSize"] = FontSize },
        ["sign"] = new JsonObject
        {
            ["on"] = SignOn, ["certificate"] = Certificate, ["reason"] = Reason,
            ["location"] = Location, ["contact"] = Contact, ["lock"] = Lock, ["appearance"] = Appearance,
        },
    };

    /// <summary>
    /// A licensee, placement or sign object that is absent or not an object is replaced by an empty
    /// one, so each field below falls back to its default. An empty id gets a fresh GUID and an
    /// empty name gets the default name.
    /// </summary>
    public static SealPreset? Parse(JsonObject? o)
    {
        if (o is null) return null;
        var lic = o["licensee"] as JsonObject ?? new JsonObject();
        var pl = o["placement"] as JsonObject ?? new JsonObject();
        var sg = o["sign"] as JsonObject ?? new JsonObject();

        var p = new SealPreset
        {
            Id = Markup.Text(o, "id") is { Length: > 0 } id ? id : Guid.NewGuid().ToString("n"),
            Name = Markup.Text(o, "name") is { Length: > 0 } n ? n : "Untitled seal",
            SealName = o["seal"] is JsonObject sr ? Markup.Text(sr, "name") : null,
            SignatureName = o["signature"] is JsonObject gr ? Markup.Text(gr, "name") : null,
            LicenseeName = Markup.Text(lic, "name"),
            License = Markup.Text(lic, "license"),
            State = Markup.Text(lic, "state"),
            Firm = Markup.Text(lic, "firm"),
            Statement = Markup.Text(o, "statement"),
            Corner = Corners.Any(c => c.Item2 == Markup.Text(pl, "corner")) ? Markup.Text(pl, "corner") : "bottomRight",
            Dx = Num(pl["dx"], 36, 0, 2000),
            Dy = Num(pl["dy"], 36, 0, 2000),
            Width = Num(pl["width"], 108, 18, 1000),
            FontSize = Num(pl["fontSize"], 7, 4, 36),
            SignOn = Bool(sg["on"]),
            Certificate = Markup.Text(sg, "certificate"),
            Reason = Markup.Text(sg, "reason"),
            Location = Markup.Text(sg, "location"),
            Contact = Markup.Text(sg, "contact"),
            Lock = Bool(sg["lock"]),
            Appearance = Markup.Text(sg, "appearance") == "box" ? "box" : "invisible",
        };
        // An empty name read from a mark object becomes null, matching what ToJson writes for no
        // mark.
        if (string.IsNullOrEmpty(p.SealName)) p.SealName = null;
        if (string.IsNullOrEmpty(p.SignatureName)) p.SignatureName = null;
        return p;
    }

    /// <summary>
    /// Only a finite number is accepted; a missing, non-numeric or non-finite value gives the
    /// default. An accepted value is clamped, so a width of 10 becomes 18 and a dx of 5000 becomes
    /// 2000.
    /// </summary>
    static double Num(JsonNode? n, double def, double lo, double hi) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? Math.Clamp(d, lo, hi) : def;

    /// <summary>
    /// Only a JSON true gives true; a missing value, a number or the string "true" all give false.
    /// </summary>
    static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Whether there is anything to place at all.</summary>
    public bool HasContent => SealName is not null || SignatureName is not null || Statement.Trim().Length > 0;

    /// <summary>
    /// Blank text, malformed JSON or a top-level value that isn't an array all give an empty list.
    /// Array items that aren't objects are skipped.
    /// </summary>
    public static List<SealPreset> Load(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return [.. (JsonNode.Parse(json) as JsonArray ?? [])
            .OfType<JsonObject>().Select(Parse).OfType<SealPreset>()]; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// Writes the array that Load reads back.
    /// </summary>
    public static string Save(IEnumerable<SealPreset> presets) =>
        new JsonArray(presets.Select(p => (JsonNode?)p.ToJson()).ToArray()).ToJsonString();

    /// <summary>The placement source after resolving marks: chest shapes become
    /// inline shapes; a missing mark or an empty seal throws.</summary>
    public JsonObject Resolve(IReadOnlyList<string> chest)
    {
        // The seal lookup below accepts pictures and signature shapes, the same set that
        // SealChoices offers.
        var shapes = ToolChest.Entries(chest).Select(e => e.Preset).ToList();
        var src = new JsonObject
        {
            ["name"] = Name,
            ["licensee"] = new JsonObject { ["name"] = LicenseeName, ["license"] = License, ["state"] = State, ["firm"] = Firm },
            ["statement"] = Statement,
            ["placement"] = new JsonObject { ["corner"] = Corner, ["dx"] = Dx, ["dy"] = Dy, ["width"] = Width, ["fontSize"] = FontSize },
            ["seal"] = null, ["signature"] = null,
        };
        if (SealName is not null)
        {
            // If several shapes share the name, the first one wins. An aspect that isn't greater
            // than zero becomes 1.0.
            var p = shapes.FirstOrDefault(p => p.Name == SealName && (Stamps.IsPicture(p) || Signatures.IsSignature(p)))
                ?? throw new SealUnresolved(SealText.SealMissing(SealName));
            src["seal"] = new JsonObject
            {
                ["image"] = Markup.Text(p.Preset, "image"),
                ["aspect"] = Styles.Number(p.Preset["aspect"]) is > 0 and var a ? a : 1.0,
            };
        }
        if (SignatureName is not null)
        {
            // Signatures are looked up only among saved signatures. The preset is deep-cloned
            // because a JsonNode can have only one parent, so attaching the chest's own node would
            // fail.
            var sig = Signatures.Saved(chest).Select(x => x.Preset).FirstOrDefault(p => p.Name == SignatureName)
                ?? throw new SealUnresolved(SealText.SignatureMissing(SignatureName));
            src["signature"] = sig.Preset.DeepClone();
        }
        // This check runs after the mark lookups, so a missing mark is reported before an empty
        // preset is.
        if (!HasContent) throw new SealUnresolved(SealText.NothingToPlace(Name));
        return src;
    }

    /// <summary>Everything a seal preset may name as marks, for pickers: pictures
    /// and signature shapes.</summary>
    public static List<(string Label, string Name)> SealChoices(IReadOnlyList<string> chest)
    {
        var shapes = ToolChest.Entries(chest).Select(e => e.Preset).ToList();
        // A shape that is both a picture and a signature is listed twice: once by its plain name
        // and once with the "(signature)" suffix.
        var all = shapes.Where(Stamps.IsPicture).Select(p => (p.Name, p.Name)).ToList();
        all.AddRange(shapes.Where(Signatures.IsSignature).Select(p => (p.Name + " (signature)", p.Name)));
        return all;
    }

    /// <summary>
    /// Names come from the same saved-signature list that Resolve searches.
    /// </summary>
    public static List<string> SignatureChoices(IReadOnlyList<string> chest) =>
        [.. Signatures.Saved(chest).Select(e => e.Preset.Name)];

    /// <summary>The signing options for a seal; the sign url is included only
    /// when one is given.</summary>
    public JsonObject SignOptions(string signer, string? signUrl)
    {
        // Page 0 is the first sheet. The signing options carry the signer passed in rather than
        // LicenseeName.
        var opts = new JsonObject
        {
            ["name"] = signer, ["reason"] = Reason, ["location"] = Location,
            ["contact"] = Contact, ["lock"] = Lock,
            ["appearance"] = Appearance == "box" ? "box" : "invisible",
            ["page"] = 0, // first sheet
        };
        // Only null leaves out the key; an empty string is still sent.
        if (signUrl is not null) opts["signUrl"] = signUrl;
        return opts;
    }

    /// <summary>The record a verifier reads beside the file.</summary>
    public JsonObject VerificationInfo(string? signer)
    {
        // The date is local time, written as yyyy-MM-dd with the invariant culture.
        var info = new JsonObject
        {
            ["licensee"] = new JsonObject { ["name"] = LicenseeName, ["license"] = License, ["state"] = State, ["firm"] = Firm },
            ["statement"] = Statement,
            ["date"] = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
        // With no signer the signature field is explicit null, so readers always find the key.
        info["signature"] = signer is null ? null : new JsonObject
        {
            ["name"] = signer, ["reason"] = Reason, ["location"] = Location,
            ["lock"] = Lock, ["appearance"] = Appearance,
        };
        return info;
    }

    /// <summary>The chest entry that makes an imported picture into a stamp mark.</summary>
    public static string PictureEntry(string file, string image, double aspect)
    {
        // Returns the entry as JSON text. The aspect is rounded to three decimals and a
        // non-positive value becomes 1, so 1.41421 is stored as 1.414.
        var name = SealText.ImportedName(file);
        return new JsonObject
        {
            ["name"] = name, ["type"] = "stamp", ["set"] = "Stamps",
            ["style"] = new JsonObject { ["stroke"] = null, ["fill"] = null, ["width"] = 0, ["opacity"] = 1 },
            ["preset"] = new JsonObject
            {
                ["subject"] = name, ["contents"] = name, ["layer"] = null, ["stamp"] = null,
                ["image"] = image, ["aspect"] = Math.Round(aspect > 0 ? aspect : 1, 3),
                ["picture"] = new JsonObject { ["name"] = name },
            },
        }.ToJsonString();
    }

    /// <summary>
    /// Uses 72 points per inch, so 108 points gives "1.50".
    /// </summary>
    public static string Inches(double points) =>
        (points / 72).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A comma is read as a decimal point, so "1,5" gives 108 points. Negative or unparsable text
    /// returns the fallback.
    /// </summary>
    public static double Points(string text, double fallback) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0 ? v * 72 : fallback;
}

/// <summary>A seal mark that can't be found.</summary>
internal sealed class SealUnresolved(string message) : Exception(message);

/// <summary>Which sheets a seal lands on.</summary>
internal sealed record SealSheets(string Mode, string Text, bool SkipCovers)
{
    /// <summary>
    /// Each pair is (label, mode); the mode is the value that ToPage sends.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Mode)> Modes =
        [("All sheets", "all"), ("Sheets by number or name…", "range"), ("Sheets whose number matches…", "pattern")];

    /// <summary>The sheet-selection options for generation.</summary>
    public JsonObject ToPage()
    {
        // The text is sent under the key that matches the mode; "all" sends neither range nor
        // pattern.
        var opts = new JsonObject { ["sheets"] = Mode, ["skipCovers"] = SkipCovers };
        if (Mode == "range") opts["range"] = Text;
        else if (Mode == "pattern") opts["pattern"] = Text;
        return opts;
    }

    /// <summary>
    /// The range and pattern modes need non-blank text; "all" needs none.
    /// </summary>
    public bool Complete => Mode == "all" || Text.Trim().Length > 0;

    /// <summary>
    /// Any mode other than "pattern" gets the range example.
    /// </summary>
    public static string Placeholder(string mode) => mode == "pattern" ? "A-*, S-1??" : "1-3, 7 or A-101";

    /// <summary>
    /// "all" has no tip and returns null.
    /// </summary>
    public static string? Tip(string mode) =>
        mode == "range" ? "Sheet numbers from 1 (1-3, 7, 9-) or sheet names (A-101), comma-separated"
        : mode == "pattern" ? "Sheet-number patterns, comma-separated: * for any run of characters, ? for one" : null;
}
