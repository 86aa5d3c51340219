using System.Text.Json;

namespace Allelin;

internal static class Ocr
{
    /// <summary>A JSON property as a double; 0 when it is missing or not a finite number.</summary>
    public static double Num(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v)
                                            && v.ValueKind == JsonValueKind.Number
                                            && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : 0;

    /// <summary>A JSON value as text: a string as it is, null or missing as "", anything else as its raw JSON.</summary>
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => value.GetRawText()
    };

    /// <summary>A box's four numbers, or null when the value is not four numbers.</summary>
    public static double[]? Box(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)
            || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 4)
            return null;
        var box = new double[4]; var i = 0;
        foreach (var n in v.EnumerateArray())
        {
            if (n.ValueKind != JsonValueKind.Number || !n.TryGetDouble(out var d) || !double.IsFinite(d)) return null;
            box[i++] = d;
        }
        return box;
    }
}
