using System.Text.Json.Nodes;

namespace Allelin;

/// The one thing either side of the endpoint says: a hello naming the client's session, and the answer that decides whether to relay from here on. A type rather than two spellings, so a key changed in one place has to be changed in the other by compiling.
internal static class McpHello
{
    public static string Line(string token, int pid, int parent, string exe) =>
        McpRpc.Text(new JsonObject { ["allelin"] = 1, ["token"] = token, ["pid"] = pid, ["parent"] = parent, ["exe"] = exe });

    /// Unknown and malformed become zero and empty strings rather than throwing, since this is read before anything is decided about who is asking.
    public static (int Version, string Token, string Exe) Parse(string line)
    {
        try
        {
            if (JsonNode.Parse(line) is not JsonObject o) return (0, "", "");
            var version = o["allelin"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
            var token = o["token"] is JsonValue t && t.TryGetValue<string>(out var s) ? s : "";
            // Recorded and nothing more, so it is trimmed and capped at 64 characters.
            var exe = o["exe"] is JsonValue x && x.TryGetValue<string>(out var e) ? e.Trim() : "";
            return (version, token, exe.Length > 64 ? exe[..64] : exe);
        }
        catch (Exception) { return (0, "", ""); }
    }

    public static JsonObject Ok(string session) => new() { ["ok"] = true, ["session"] = session };
    public static JsonObject Refused(string reason) => new() { ["ok"] = false, ["reason"] = reason };
}
