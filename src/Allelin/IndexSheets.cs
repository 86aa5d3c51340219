using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One row of a drawing index as read: whether it is used, the sheet's number,
/// title, revision and date, and what it matched, if anything.
/// </summary>
internal sealed record IndexRow(
    bool Use, string Number, string Title, string Rev, string Date, int? Match = null);

/// <summary>
/// One sheet entry of the index, as the panel, the assistant tools and the
/// command line read it.
/// </summary>
/// <param name="File">The document's file name.</param>
/// <param name="Label">The row as the panel shows it — number, optionally revision.</param>
/// <param name="Sheet">The row's stable name as typed, or <c>null</c> — omitted
/// from the JSON then, so no key reads as nothing.</param>
internal sealed record IndexSheet(
    string Key, string File, int Page, string Label, string Title,
    string Rev = "", string? Sheet = null)
{
    /// <summary>
    /// The model-facing entry.
    /// </summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["key"] = Key, ["file"] = File, ["name"] = File, ["page"] = Page,
            ["label"] = Label, ["title"] = Title, ["rev"] = Rev,
        };
        // Omitted, not null, so a sheet without one reads no `sheet` key at all.
        if (!string.IsNullOrEmpty(Sheet))
            json["sheet"] = Sheet;
        return json;
    }

    /// <summary>
    /// The panel's click target — the stable <see cref="Sheet"/> name when there is
    /// one, otherwise the page.
    /// </summary>
    public JsonNode Ref => string.IsNullOrEmpty(Sheet)
        ? JsonValue.Create(Page) : JsonValue.Create(Sheet);
}
