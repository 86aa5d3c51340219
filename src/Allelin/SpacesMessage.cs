using System.Text.Json;

namespace Allelin;

/// <summary>One space listed by the page: its id, name and colour.</summary>
internal sealed record SpaceInfo(string Id, string Name, string Colour);

/// <summary>A message listing the spaces of a page, as sent by the web view.</summary>
internal sealed record SpacesMessage(int? Page, IReadOnlyList<SpaceInfo> Spaces)
{
    /// <summary>Parse a spaces message.  An absent or non-integer page gives
    /// <c>null</c>; a colour that <see cref="Styles.Rgb"/> does not accept falls back
    /// to the stock colour.  An entry without an id is dropped.</summary>
    public static SpacesMessage Parse(JsonElement m)
    {
        var page = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("page", out var pg) && pg.ValueKind == JsonValueKind.Number && pg.TryGetInt32(out var pageNum) ? (int?)pageNum : null;
        var spaces = new List<SpaceInfo>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("spaces", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                var id = PageMessage.Str(item, "id");
                if (id.Length == 0)
                {
                    continue;
                }

                var colour = PageMessage.Str(item, "colour");
                spaces.Add(new SpaceInfo(id, PageMessage.Str(item, "name"), Styles.Rgb(colour) is not null ? colour : "#2563C9"));
            }
        }

        return new SpacesMessage(page, spaces);
    }
}

/// <summary>A message naming a newly added space: its id, name and page.</summary>
internal sealed record SpaceAddedMessage(string Id, string Name, int Page)
{
    public static SpaceAddedMessage? Parse(JsonElement m)
    {
        var id = PageMessage.Str(m, "id");
        return string.IsNullOrEmpty(id) ? null : new SpaceAddedMessage(id, PageMessage.Str(m, "name"), PageMessage.Int(m, "page"));
    }
}
