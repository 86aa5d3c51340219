/*
 * Holds the batch compare options and moves them between saved prefs JSON, the dialog's combo
 * indices and the engine argument object. Parse checks each stored value against the allowed lists
 * on CompareDocs and BatchCompare and falls back field by field to Default. FromDialog clamps each
 * combo index into its list. The index properties map values back to combo positions, and ToJson
 * writes the same keys that Parse reads.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// Options for comparing revisions of the same record.
///
/// - <c>Newer</c> decides where <c>current</c> sits in the timeline.
/// - <c>Cloud</c> and <c>Report</c> are passed on with the engine arguments.
sealed record BatchCompareSettings
  ( string Newer,
    string Sensitivity,
    double MinSide,
    double Dpi,
    double Offset,
    string Stroke,
    bool Cloud,
    bool Report )
{
  /// <summary>
  /// Parse uses these values as the per-field fallbacks and returns this instance itself when the
  /// whole input is unusable.
  /// </summary>
  public static BatchCompareSettings Default { get; } = new("open", "medium", 3, 100, 6, "#E5007D", true, true);

  /// Missing or unknown keys keep the default.
  public static BatchCompareSettings Parse(string json)
  {
    var defaults = Default;
    // Null, empty or whitespace-only input returns the defaults without attempting to parse.
    if (string.IsNullOrWhiteSpace(json)) return defaults;

    try
    {
      // Valid JSON that is not an object, such as an array or a bare number, also yields the
      // defaults. Malformed JSON throws JsonException, which the catch at the end turns into the
      // defaults.
      if (JsonNode.Parse(json) is not JsonObject prefs) return defaults;

      string Pick(string key, IEnumerable<string> allowed, string fallback)
      {
        var value = Markup.Text(prefs, key);
        // A value outside the allowed keys, such as "newer": "foo", replaces only that field with
        // its fallback, so one bad key leaves the other fields as stored.
        return allowed.Contains(value) ? value : fallback;
      }
      double Count(string key, IEnumerable<double> allowed, double fallback)
      {
        var value = Styles.Number(prefs[key]);
        // Membership uses exact double equality. A number that appears in the list is kept, but
        // any other number or a non-number falls back.
        return value is double number && allowed.Contains(number) ? number : fallback;
      }
      // Only a real JSON boolean counts. A string "true" or a number 1 keeps the fallback.
      bool Flag(string key, bool fallback) =>
          prefs[key] is JsonValue node && node.TryGetValue<bool>(out var flag) ? flag : fallback;

      // Unknown colours map back to the default.
      var stroke = CompareDocs.Colours.FirstOrDefault(c =>
                       string.Equals(c.Tint, Markup.Text(prefs, "stroke"), StringComparison.OrdinalIgnoreCase)).Tint ??
                   defaults.Stroke;

      // The stroke colour is matched ignoring case but is stored in the list's own spelling of
      // Tint, not in the spelling from the prefs.
      return new(
          Pick("newer", CompareDocs.NewerChoices.Select(c => c.Key), defaults.Newer),
          Pick("sensitivity", CompareDocs.Sensitivities.Select(c => c.Key), defaults.Sensitivity),
          Count("minSide", CompareDocs.Sizes.Select(s => s.Side), defaults.MinSide),
          Count("dpi", BatchCompare.Resolutions.Select(r => r.Value), defaults.Dpi),
          Count("offset", BatchCompare.Offsets.Select(r => r.Value), defaults.Offset),
          stroke,
          Flag("cloud", defaults.Cloud),
          Flag("report", defaults.Report));
    }
    catch (System.Text.Json.JsonException) { return defaults; }
  }

  /// Settings assembled in <see cref="BatchCompareDialog"/>.
  public static BatchCompareSettings FromDialog(
      int newer,
      int sensitivity,
      int size,
      int dpi,
      int offset,
      int colour,
      bool cloud,
      bool report) =>
      new(
          CompareDocs.NewerChoices[Math.Clamp(newer, 0, CompareDocs.NewerChoices.Count - 1)].Key,
          CompareDocs.Sensitivities[Math.Clamp(sensitivity, 0, CompareDocs.Sensitivities.Count - 1)].Key,
          CompareDocs.Sizes[Math.Clamp(size, 0, CompareDocs.Sizes.Count - 1)].Side,
          BatchCompare.Resolutions[Math.Clamp(dpi, 0, BatchCompare.Resolutions.Count - 1)].Value,
          BatchCompare.Offsets[Math.Clamp(offset, 0, BatchCompare.Offsets.Count - 1)].Value,
          CompareDocs.Colours[Math.Clamp(colour, 0, CompareDocs.Colours.Count - 1)].Tint,
          cloud,
          report);

  // Index lookups for the dialog's combos (fallback to the first entry).

  public int NewerIndex => Math.Max(0, CompareDocs.NewerChoices.ToList().FindIndex(c => c.Key == Newer));
  public int SensitivityIndex => Math.Max(0, CompareDocs.Sensitivities.ToList().FindIndex(c => c.Key == Sensitivity));
  /// <summary>
  /// FindIndex returns -1 when nothing matches, and Math.Max turns that into 0. Values produced by
  /// Parse or FromDialog are taken from these lists, so they match exactly.
  /// </summary>
  public int SizeIndex => Math.Max(0, CompareDocs.Sizes.ToList().FindIndex(s => s.Side == MinSide));
  public int DpiIndex => Math.Max(0, BatchCompare.Resolutions.ToList().FindIndex(r => r.Value == Dpi));
  public int OffsetIndex => Math.Max(0, BatchCompare.Offsets.ToList().FindIndex(r => r.Value == Offset));
  /// <summary>
  /// Ignores case, as Parse does for the stroke.
  /// </summary>
  public int ColourIndex => Math.Max(0, CompareDocs.Colours.ToList().FindIndex(c =>
                                     string.Equals(c.Tint, Stroke, StringComparison.OrdinalIgnoreCase)));

  /// Persisted into <c>compare</c> prefs.
  public string ToJson() => new JsonObject
  {
    ["newer"] = Newer,
    ["sensitivity"] = Sensitivity,
    ["minSide"] = MinSide,
    ["dpi"] = Dpi,
    ["offset"] = Offset,
    ["stroke"] = Stroke,
    ["cloud"] = Cloud,
    ["report"] = Report,
  }.ToJsonString();

  /// The <c>options</c> object for the analysis.
  public JsonObject ToDiffOptions() => new()
  {
    ["sensitivity"] = Sensitivity,
    ["minArea"] = MinSide * MinSide,
    ["dpi"] = Dpi,
    ["search"] = BatchCompare.SearchPx(Offset, Dpi),
  };

  /// The full argument for the engine-side operation.
  public JsonObject ToArgs(JsonArray previous, string? openKey, string? reportUrl, string currentName, string previousName)
  {
    // The previous array is deep-cloned because a JsonNode can have only one parent. Cloning also
    // leaves the caller's array unchanged. In the options, minArea is MinSide squared, so a
    // MinSide of 3 gives 9. A null openKey is sent as an empty string.
    var args = new JsonObject
    {
      ["previous"] = previous.DeepClone(),
      ["options"] = ToDiffOptions(),
      ["newer"] = Newer,
      ["cloud"] = Cloud,
      ["style"] = new JsonObject { ["stroke"] = Stroke, ["width"] = 1.5 },
      ["openKey"] = openKey ?? "",
      ["title"] = "Compare Report",
      ["current"] = currentName,
      ["previousName"] = previousName,
    };
    // The report key is added only when a URL is given. Otherwise it is left out of the object
    // rather than set to null.
    if (reportUrl != null) args["report"] = reportUrl;
    return args;
  }
}

/// One field of the batch compare options dialog.
sealed record BatchCompareField(string Label, string[] Items, int Selected, string Tip);
