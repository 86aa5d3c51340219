using System.Text.Json;

namespace Allelin;

/// Progress message from the batch worker — every field optional.
internal sealed record BatchProgressMessage(string Op, int? Done, int? Total, string? File, int? Step, int? Steps, bool Cancelled)
{
    /// Only numbers that fit an Int32 count.
    public static BatchProgressMessage Parse(JsonElement m)
    {
        int? Opt(string name) => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v)
                                  && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i : null;
        return new BatchProgressMessage(
            PageMessage.Str(m, "op"), Opt("done"), Opt("total"),
            PageMessage.Str(m, "file"), Opt("step"), Opt("steps"), PageMessage.Bool(m, "cancelled"));
    }
}
