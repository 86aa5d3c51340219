using System.Text.Json;

namespace Allelin;

/// <summary>What Remove headers &amp; footers took off, for the one-line summary.</summary>
internal sealed record HeadersRemoved(int Markups, int Pages)
{
    public static HeadersRemoved Parse(JsonElement value)
    {
        var o = DocToolsPage.Object(value);
        return new HeadersRemoved(DocToolsPage.Int(o, "markups"), DocToolsPage.Int(o, "pages"));
    }

    public bool None => Markups == 0 && Pages == 0;
}
