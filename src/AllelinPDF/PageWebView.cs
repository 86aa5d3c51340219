using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Builds the script text for calls into the page's <c>window.allelin</c> functions:
/// the function name checked as an identifier, the arguments JSON-encoded.
/// </summary>
internal static class Js
{
    /// <summary>
    /// A call as a statement followed by "0", so a function returning undefined
    /// still yields a value to the script's result.
    /// </summary>
    public static string Call(string fn, params object[] args) => Statement(fn, args) + " 0";

    /// <summary>The same call without the trailing value.</summary>
    public static string Statement(string fn, params object[] args) => $"window.allelin.{Name(fn)}({Args(args)});";

    /// <summary>A command whose value is wanted: the call's own expression.</summary>
    public static string Value(string fn, params object[] args) => $"window.allelin.{Name(fn)}({Args(args)})";

    /// <summary>
    /// What goes over the wire, whichever shape it is in: a node is already JSON
    /// text and must not be encoded again, anything else is.
    /// </summary>
    private static string Args(object[] args) => string.Join(", ", args.Select(Arg));
    public static string Arg(object? value) => value switch
    {
        null => "null",
        JsonNode node => node.ToJsonString(),
        _ => JsonSerializer.Serialize(value),
    };

    /// <summary>
    /// These are identifiers on the page, never data, never a way to get
    /// arguments past the JSON encoder above.
    /// </summary>
    private static string Name(string fn)
    {
        if (fn.Length == 0 || (!char.IsLetter(fn[0]) && fn[0] != '_') || !fn.All(
            c => char.IsLetterOrDigit(c) || c == '_'))
            throw new ArgumentException("Not a page function name: " + fn, nameof(fn));
        return fn;
    }

    /// <summary>Reads a JSON string literal; null when the text is empty or not a string.</summary>
    public static string? DecodeString(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<string>(json); }
        catch (JsonException) { return null; }
    }
}
