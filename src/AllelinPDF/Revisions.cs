using System.Text.Json.Nodes;

namespace Allelin;

// The viewer's revision schedule, kept in the document rather than a
// sidecar so it travels with the PDF: `current`, `schedule` and
// `orphans`.

/// <summary>
/// The revision schedule as the viewer reads it: the current revision,
/// the schedule entries, and the orphans, sheets with clouds but no
/// revision number.
/// </summary>
internal sealed record RevisionSchedule(
    string Current,
    IReadOnlyList<RevisionEntry> Entries,
    IReadOnlyList<RevisionOrphan> Orphans)
{
    /// <summary>
    /// Reads the schedule from its JSON form; anything unreadable gives the
    /// empty schedule.
    /// </summary>
    public static RevisionSchedule Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Empty;
        }
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                return Empty;
            }
            var entries = new List<RevisionEntry>();
            if (root["schedule"] is JsonArray schedule)
            {
                foreach (var item in schedule.OfType<JsonObject>())
                {
                    // A blank number is not an entry.
                    var number = Markup.Text(item, "number");
                    if (number is not { Length: > 0 })
                    {
                        continue;
                    }
                    entries.Add(new RevisionEntry(
                        number,
                        Markup.Text(item, "date"),
                        Markup.Text(item, "description"),
                        Count(item["clouds"])));
                }
            }
            // The orphans: sheets that carry clouds but no revision.
            var orphans = new List<RevisionOrphan>();
            if (root["orphans"] is JsonArray stray)
            {
                foreach (var item in stray.OfType<JsonObject>())
                {
                    // A blank sheet number is skipped too.
                    var number = Markup.Text(item, "number");
                    if (number is not { Length: > 0 })
                    {
                        continue;
                    }
                    orphans.Add(new RevisionOrphan(number, Count(item["clouds"])));
                }
            }
            return new RevisionSchedule(
                Markup.Text(root, "current"), entries, orphans);
        }
        catch (System.Text.Json.JsonException)
        {
            return Empty;
        }
    }

    public static RevisionSchedule Empty { get; } = new(
        "", Array.Empty<RevisionEntry>(), Array.Empty<RevisionOrphan>());

    /// <remarks>
    /// A cloud count; a missing or negative value counts as none.
    /// </remarks>
    static int Count(JsonNode? node)
    {
        var count = Styles.Number(node);
        return count is >= 0 ? (int)count.Value : 0;
    }

    /// <summary>
    /// Every scheduled entry as a row, then every orphaned sheet as an
    /// orphan row.
    /// </summary>
    public IReadOnlyList<RevisionRow> Rows =>
        Entries
            .Select(e => new RevisionRow(e.Number, e.Date, e.Description, e.Clouds,
                Revisions.SameNumber(e.Number, Current), false))
            .Concat(Orphans.Select(o => new RevisionRow(o.Number, "", "", o.Clouds,
                false, true)))
            .ToList();

    public bool Has(string number) =>
        Entries.Any(e => Revisions.SameNumber(e.Number, number));

    /// <summary>
    /// The schedule's own next number (Revisions.NextNumber).
    /// </summary>
    public string NextNumber =>
        Revisions.NextNumber(Entries.Select(e => e.Number));
}
