using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The reader helpers every provider shares. Every field is taken leniently: a missing value is the empty string,
/// zero or <c>null</c>, never a parse exception.
/// </summary>
internal static class CloudJson
{
    /// <summary>A string field; a number is rendered as its exact text, anything else is empty.</summary>
    public static string Str(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            };
        }
        return "";
    }

    /// <summary>An integer field; JSON numbers and numeric strings both count.</summary>
    public static long? Long(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
        return null;
    }

    public static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>A nested object, or the default element (<c>ValueKind == Undefined</c>) when absent.</summary>
    public static JsonElement Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    /// <summary>An array field; an absent or non-array field enumerates as empty.</summary>
    public static IEnumerable<JsonElement> Arr(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    public static bool Has(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;

    /// <summary>
    /// The human-readable message out of an error answer: <c>error.message</c>, then <c>error_summary</c> (trailing
    /// separators trimmed), <c>error_description</c>, <c>message</c>, <c>developerMessage</c>, <c>detail</c>,
    /// <c>error</c>, then the first <c>errors[].detail</c>/<c>message</c>, then a string <c>errors</c>.
    /// Empty when no field carries one.
    /// </summary>
    public static string ErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "";
            var error = Obj(root, "error");
            if (error.ValueKind == JsonValueKind.Object && Str(error, "message") is { Length: > 0 } inner) return inner;
            foreach (var name in new[] { "error_summary", "error_description", "message", "developerMessage", "detail", "error" })
            {
                if (Str(root, name) is { Length: > 0 } text)
                    return name == "error_summary" ? text.TrimEnd('/', '.', '_') : text;
            }
            foreach (var item in Arr(root, "errors"))
            {
                if (Str(item, "detail") is { Length: > 0 } detail) return detail;
                if (Str(item, "message") is { Length: > 0 } message) return message;
            }
            if (Str(root, "errors") is { Length: > 0 } text2) return text2;
        }
        catch (JsonException) { /* not a JSON body */ }
        return "";
    }
}
