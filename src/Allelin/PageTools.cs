using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Pure helpers behind the sheets list and the Document ▸ Page Tools dialogs — presentation,
/// argument building and formatting, nothing that touches the viewer.</summary>
internal static class PageTools
{
    /// <summary>What the list shows for a sheet: its own heading when the drawing has one, else
    /// "Sheet N".</summary>
    public static string Label(string raw, int index)
        => string.IsNullOrWhiteSpace(raw) ? $"Sheet {index + 1}" : raw.Trim();

    /// <summary>Points, shown in inches (72pt per inch) to two decimals, trailing zeros trimmed.</summary>
    public static string Inches(double pt)
    {
        double inches = Math.Round(pt / 72d * 100d) / 100d;
        return inches == Math.Round(inches)
            ? ((long)inches).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : inches.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string SizeText(SheetFrame f) => $"{Inches(f.W)} × {Inches(f.H)} in";

    /// <summary>The home-abbreviated form of a folder path for display.</summary>
    /// <remarks>
    /// Never applied on Windows. This is display only; the path sent to the script stays full. The home
    /// can be passed in; otherwise the user profile folder is used.
    /// </remarks>
    public static string ShortPath(string folder, string? home = null)
    {
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(home)) return folder;
        string h = home.TrimEnd('/');
        if (folder == h) return "~";
        return folder.StartsWith(h + "/", StringComparison.Ordinal) ? "~" + folder[h.Length..] : folder;
    }

    /// <summary>The tools' <c>value</c> property as a JSON node — a string value is parsed as JSON
    /// text, anything else from its raw text; a malformed one is simply dropped.</summary>
    public static JsonNode? Node(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        try
        {
            return value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() ?? "")
                : JsonNode.Parse(value.GetRawText());
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A node's number, or the fallback — so a crafted message is ignored, never thrown with.</summary>
    public static double Num(JsonNode? n, double fallback = 0) => Styles.Number(n) is double d && double.IsFinite(d) ? d : fallback;

    /// <summary>A node's whole number, or the fallback — clamped into int range before the cast.</summary>
    public static int Int(JsonNode? n, int fallback = 0)
        => Styles.Number(n) is double d && double.IsFinite(d) ? (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue) : fallback;

    /// <summary>A node's string content, or "" (for non-string members).</summary>
    public static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>The host-side parse of a typed number: invariant culture, with a comma taken as the
    /// decimal point; 0 when it does not parse to a finite number.</summary>
    public static double ParseNumber(string? text)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : 0;

    public static int ParseInt(string? text, int fallback)
        => int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback;
}
