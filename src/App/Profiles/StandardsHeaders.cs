using System.Text.Json.Nodes;

namespace Allelin;

// The header options' place in the standards.
internal static class StandardsHeaders
{
    // Where the standard's header lands on a store: each text, the sizing and
    // the Bates settings, wholesale.
    public static void Load(HeadersSpec into, JsonObject stored)
    {
        HeadersSpec from = HeadersSpec.FromStored(stored);
        for (int i = 0; i < into.Text.Length; i++) into.Text[i] = from.Text[i];
        into.SizeIndex = from.SizeIndex;
        into.MarginIndex = from.MarginIndex;
        into.IntoContent = from.IntoContent;
        into.BatesStart = from.BatesStart;
        into.BatesDigits = from.BatesDigits;
        into.BatesPrefix = from.BatesPrefix;
        into.BatesSuffix = from.BatesSuffix;
    }
}
