using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's answer to the shell's offer of pushed model deltas
/// (<c>setShellCapabilities({ modelDeltas, chunkedLoad })</c>).</summary>
internal static class ModelPush
{
    /// <summary>Whether the page took the offer: its answer is JSON naming <c>modelDeltas: true</c>.
    /// No answer, or any other one, means it will not push deltas.</summary>
    public static bool Took(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer)) return false;
        try
        {
            return JsonNode.Parse(answer!) is JsonObject o
                && o["modelDeltas"] is JsonValue v && v.TryGetValue<bool>(out var took) && took;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
