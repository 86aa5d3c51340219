using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The per-file save log: what saving a set's file records as ONE save. The file's markups
/// before the job are diffed against its entry after it, so a batch edit's record names what
/// the job changed. Pure: nothing touches the disk.
/// </summary>
internal static class SetSaveLog
{
    /// <summary>One file's diffed save entry, as operations; <c>[]</c> when the entry has
    /// no markups to compare.</summary>
    public static List<JsonObject> Ops(IEnumerable<JsonObject>? before, JsonNode entry,
        string by, DateTimeOffset at)
    {
        if (entry is not JsonObject m || m["markups"] is not JsonArray live) return [];
        var log = new SaveLog();
        log.SetBaseline(DocumentModel.FromParts([], Clean(before ?? []), null));
        return log.Diff(DocumentModel.FromParts([], Clean(live.OfType<JsonObject>()), null), by, at);
    }

    /// <summary>The stored projection: measure and column text are left out of the log.</summary>
    private static JsonArray Clean(IEnumerable<JsonObject> markups)
    {
        var a = new JsonArray();
        foreach (var m in markups)
        {
            var c = (JsonObject)m.DeepClone();
            c.Remove("measureText"); c.Remove("columnText");
            a.Add(c);
        }
        return a;
    }
}
