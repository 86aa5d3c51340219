/*
 * Turns a JSON message from the page into a progress record, reading each numeric field so that a
 * missing or malformed value becomes null rather than an error.
 */
using System.Text.Json;

namespace Allelin;

/// <summary>Progress of a document tool, as the page reports it.</summary>
internal sealed record DocToolsProgressMessage(
    string? Op,
    int? Done,
    int? Total,
    string? File,
    int? Step,
    int? Steps,
    string? Label,
    bool Cancelled,
    bool Finished)
{
    public static DocToolsProgressMessage Parse(JsonElement m)
    {
        // Null unless m is an object whose property is a number that fits an int, so 3.5 or
        // 3000000000 yield null.
        int? Opt(string name) =>
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
                ? i
                : null;

        return new DocToolsProgressMessage(
            PageMessage.Str(m, "op"),
            Opt("done"),
            Opt("total"),
            PageMessage.Str(m, "file"),
            Opt("step"),
            Opt("steps"),
            PageMessage.Str(m, "label"),
            PageMessage.Bool(m, "cancelled"),
            PageMessage.Bool(m, "finished"));
    }
}
