using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// Reads the sheet numbers off the title blocks and puts them where the
/// viewer looks for a sheet's name, and what the name box does with what a
/// user types into it.
/// </summary>
/// <remarks>
/// The detection itself runs in the page; what the host does with the
/// answer is this.
/// </remarks>
internal static class SheetNaming
{
    public const string ConfirmTitle = "Detect sheet numbers?";
    public const string DetectButton = "Detect";

    /// <summary>
    /// What the detection does, said before it runs.
    /// </summary>
    public const string ConfirmBody =
        "Every sheet whose title block shows a sheet number " +
        "(like A-101 or A1.01) is renamed to it, replacing names " +
        "from the file and names edited by hand. Sheets without " +
        "one keep their names. Save to write the names into the PDF.";

    public const string RenameTitle = "Rename Sheet";

    /// <summary>
    /// How typed names work, said where the box is.
    /// </summary>
    public const string RenamePrompt =
        "Sheet name (empty goes back to the sheet's number):";

    public const string RenameMenu = "Rename Sheet…";
    public const string DetectMenu = "Detect Sheet Numbers…";

    /// <summary>
    /// The detection's script: awaits the page's detection and returns its
    /// parsed result.
    /// </summary>
    public const string DetectBody = "return JSON.parse(await window.allelin.detectSheetNumbers());";

    /// <summary>What a name typed into the rename box means.</summary>
    public static RenameDecision Decide(string shown, string? typed)
    {
        if (typed == null)
        {
            return new RenameDecision(RenameKind.None, "");
        }

        var name = typed.Trim();
        // Trimming both sides means padding or a trailing space doesn't
        // turn an untouched dialog into a rename.
        if (name == shown.Trim())
        {
            return new RenameDecision(RenameKind.None, "");
        }

        return name.Length > 0
            ? new RenameDecision(RenameKind.Set, name)
            : new RenameDecision(RenameKind.Clear, "");
    }

    /// <summary>
    /// Where the sheet at <paramref name="index"/> is once <c>order</c>
    /// holds: the position in <c>order</c> that names it, the index itself
    /// when there is no order, and null when the sheet isn't in it.
    /// </summary>
    public static int? Follow(IReadOnlyList<int?> order, int index)
    {
        if (order.Count == 0)
        {
            return index;
        }

        for (var at = 0; at < order.Count; at++)
        {
            if (order[at] == index)
            {
                return at;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a detection or rename result: each sheet keyed by position, the
    /// value null when the sheet has no name, and whether the document was
    /// marked edited. Non-numeric or negative keys are dropped.
    /// </summary>
    public static SheetLabelUpdate ParseLabels(JsonElement m)
    {
        var edited = PageMessage.Bool(m, "edited");
        var labels = new Dictionary<int, string?>();
        if (m.ValueKind == JsonValueKind.Object &&
            m.TryGetProperty("labels", out var list) &&
            list.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in list.EnumerateObject())
            {
                if (!int.TryParse(
                        property.Name,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var index) ||
                    index < 0)
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    var label = property.Value.GetString();
                    if (label is { Length: > 0 })
                    {
                        labels[index] = label;
                        continue;
                    }
                }

                // A null or empty entry clears the name, but only on an
                // edited document.
                if (edited && property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.String)
                {
                    labels[index] = null;
                }
            }
        }

        return new SheetLabelUpdate(labels, edited, ParseTitles(m));
    }

    /// <summary>
    /// The optional titles field: one title (or null) per sheet that should
    /// change, keyed by position like the labels. No titles field at all
    /// means null. Non-numeric or negative keys are dropped.
    /// </summary>
    public static IReadOnlyDictionary<int, string?>? ParseTitles(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty("titles", out var titles) ||
            titles.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var parsed = new Dictionary<int, string?>();
        foreach (var property in titles.EnumerateObject())
        {
            if (!int.TryParse(
                    property.Name,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var index) ||
                index < 0)
            {
                continue;
            }

            if (property.Value.ValueKind == JsonValueKind.String)
            {
                var title = property.Value.GetString();
                parsed[index] = title is { Length: > 0 } ? title : null;
            }
            else if (property.Value.ValueKind == JsonValueKind.Null)
            {
                parsed[index] = null;
            }
        }

        return parsed;
    }

    /// <summary>
    /// The heading for a detection's result.
    /// </summary>
    public static string ResultTitle(DetectResult r, bool failed = false) => failed
        ? "Couldn't read the title blocks"
        : r.Found == 0
            ? "No sheet numbers found"
            : r.Changed == 0
                ? "Sheet names already match"
                : r.Changed == 1
                    ? "Renamed 1 sheet"
                    : $"Renamed {r.Changed} sheets";

    /// <summary>
    /// The text for a detection's result: the error when there is one,
    /// otherwise how many sheets showed a number, counted against the pages
    /// reported or, failing that, the sheets.
    /// </summary>
    public static string ResultBody(DetectResult r, int sheets, string? error = null)
    {
        if (error != null)
        {
            return error;
        }

        var count = r.Pages > 0 ? r.Pages : sheets;
        return r.Found == 0
            ? (count == 1 ? "This sheet has no sheet number" : $"None of the {count} sheets has a sheet number") +
              " in the bottom-right title block area. Rename sheets by double-clicking them in the Sheets list."
            : $"Found a sheet number on {r.Found} of {count} sheets.";
    }
}
