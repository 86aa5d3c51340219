namespace Allelin;

/// <summary>
/// A broken numbering run reported by the viewer: the numbers that went missing, the ids still
/// left to renumber, and the number the run continues after.
/// </summary>
internal sealed record SequenceGap(
    string Key,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Ids,
    int After)
{
    /// <summary>
    /// The renumber can act when something is left to renumber.
    /// </summary>
    public bool Offer { get => Ids.Count > 0; }

    public static SequenceGap Parse(System.Text.Json.JsonElement m)
    {
        static IReadOnlyList<string> Strings(
            System.Text.Json.JsonElement e, string name)
        {
            var result = new List<string>();
            if (e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(name, out var a)
                && a.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var x in a.EnumerateArray())
                    if (x.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var s = x.GetString();
                        if (s is { Length: > 0 }) result.Add(s);
                    }
            return result;
        }
        return new SequenceGap(
            PageMessage.Str(m, "key"),
            Strings(m, "removed"),
            Strings(m, "ids"),
            PageMessage.Int(m, "after"));
    }
}
