using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the person chooses in Reduce, and how it is kept. Reduce remembers this between visits:
/// a workflow of "make everything small for email" repeated is not served by starting at "Keep as they
/// are" each time.</summary>
internal sealed record ReduceOptions(string Pictures, int CustomDpi, int CustomQuality, bool Dedupe,
                                     bool Flatten, bool Thumbnails, bool Embedded,
                                     bool PrivateData) {

    /// <summary>The picture choices: key, label, and the dpi and JPEG quality they stand for (0 where
    /// pictures are left alone or the custom numbers apply).</summary>
    public static readonly IReadOnlyList<(string Choice, string Label, int Dpi, int Quality)>
        PicturePresets = [
            ("keep", "Keep as they are", 0, 0),
            ("sharing", "Good for sharing (150 dpi, JPEG 80)", 150, 80),
            ("email", "Small for email (100 dpi, JPEG 65)", 100, 65),
            ("custom", "Custom", 0, 0)
        ];

    /// <summary>The custom list behind the dpi and quality fields' pickers.</summary>
    public static readonly IReadOnlyList<int> CustomDpis = [72, 100, 150, 200, 300];
    public static readonly IReadOnlyList<int> CustomQualities = [50, 65, 80, 90];

    public static readonly ReduceOptions Default = new("sharing", 150, 80, Dedupe: true,
        Flatten: false, Thumbnails: true, Embedded: false, PrivateData: true);

    /// <summary>The group's title including the unit: "150" and "65" alone say nothing in a control at the
    /// end of a line.</summary>
    public static string DpiTitle(int dpi) => $"{dpi} dpi";
    public static string QualityTitle(int quality) => $"JPEG {quality}";

    public int PresetIndex {
        get { int i = PicturePresets.ToList().FindIndex(p => p.Choice == Pictures);
              return i < 0 ? 0 : i; }
    }
    public bool IsCustom => Pictures == "custom";
    public int Dpi => IsCustom ? CustomDpi : PicturePresets[PresetIndex].Dpi;
    public int Quality => IsCustom ? CustomQuality : PicturePresets[PresetIndex].Quality;

    /// <summary>Position in <see cref="CustomDpis"/>/<see cref="CustomQualities"/>: a value that list does
    /// not contain selects its first entry, so whatever the page stored still opens to something real.</summary>
    public int CustomDpiIndex => Math.Max(0, CustomDpis.ToList().IndexOf(Dpi > 0 ? Dpi : CustomDpi));
    public int CustomQualityIndex => Math.Max(0, CustomQualities.ToList().IndexOf(Quality > 0 ? Quality
                                                                                              : CustomQuality));

    /// <summary>The tool's section of the page's job.</summary>
    public JsonObject ForPage() => new() {
        ["pictures"] = Pictures,
        ["pictureDpi"] = Dpi,
        ["pictureQuality"] = Quality / 100.0,
        ["dedupe"] = Dedupe,
        ["unused"] = Dedupe,
        ["flatten"] = Flatten,
        ["thumbnails"] = Thumbnails,
        ["embedded"] = Embedded,
        ["privateData"] = PrivateData
    };

    /// <summary>What is stored is the page's job, except that where the choice gives no dpi (pictures are
    /// left alone) the custom numbers are stored instead, so they are not lost.</summary>
    public JsonObject ToStored() {
        var o = ForPage();
        if (Dpi == 0) { o["pictureDpi"] = CustomDpi; o["pictureQuality"] = CustomQuality / 100.0; }
        return o;
    }

    public static ReduceOptions FromStored(System.Text.Json.Nodes.JsonObject? o) {
        if (o is null) return Default;
        bool Bool(string key, bool fallback)
            => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
        // The stored numbers are read as doubles and kept only if they are among the custom choices;
        // otherwise the defaults are used.
        string pictures = o["pictures"] is JsonValue p && p.TryGetValue(out string? key)
                          && PicturePresets.Any(x => x.Choice == key) ? key! : Default.Pictures;
        int dpi = Styles.Number(o["pictureDpi"]) is { } d && CustomDpis.Contains((int)d)
            ? (int)d : Default.CustomDpi;
        int quality = Styles.Number(o["pictureQuality"]) is { } q && CustomQualities.Contains((int)Math.Round(q * 100))
            ? (int)Math.Round(q * 100) : Default.CustomQuality;
        return new ReduceOptions(pictures, dpi, quality,
            Bool("dedupe", true), Bool("flatten", false), Bool("thumbnails", true),
            Bool("embedded", false), Bool("privateData", true));
    }

    /// <summary>Switching to <i>Custom</i> from a preset that changes pictures starts from that preset's
    /// numbers; otherwise the custom numbers already held stay.</summary>
    public ReduceOptions WithPreset(int index) {
        string choice = PicturePresets[Math.Clamp(index, 0, PicturePresets.Count - 1)].Choice;
        if (choice == Pictures) return this;
        return choice == "custom" && Dpi > 0
            ? this with { Pictures = choice, CustomDpi = Dpi, CustomQuality = Quality }
            : this with { Pictures = choice };
    }
}
