using Allelin;
using System.Linq;

namespace Allelin;

// The Site Report's photo helpers are kept apart from SitePhotosForm deliberately: what's here
// has no dependency on the window it runs from, so it can be tested without one.

/// <summary>The drawing view's photo list.</summary>
internal sealed record PhotoList(
    string Id,
    bool Takes,
    bool Locked,
    IReadOnlyList<PhotoRow> Photos
)
{
    /// <summary>What to show when the view wasn't answering, until it does.</summary>
    public static readonly PhotoList None = new("", false, true, Array.Empty<PhotoRow>());

    public static PhotoList Parse(System.Text.Json.JsonElement v)
    {
        if (v.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return None;
        }
        var photos = new List<PhotoRow>();
        if (v.TryGetProperty("photos", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var p in arr.EnumerateArray())
            {
                if (p.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }
                var refname = SitePhotos.Str(p, "ref");
                if (refname == null || refname.Length == 0)
                {
                    continue;
                }
                photos.Add(new PhotoRow(
                    SitePhotos.Int(p, "index"),
                    refname,
                    SitePhotos.Str(p, "caption"),
                    SitePhotos.Int(p, "w"),
                    SitePhotos.Int(p, "h"),
                    SitePhotos.Str(p, "name"),
                    // `missing` is what the drawing view writes only when
                    // it's set, so absence means it isn't.
                    SitePhotos.Bool(p, "missing")));
            }
        }
        return new PhotoList(
            SitePhotos.Str(v, "id"),
            SitePhotos.Bool(v, "takes"),
            SitePhotos.Bool(v, "locked"),
            photos);
    }
}

/// <summary>What the drawing view said about an <c>addPhotos</c> request.</summary>
internal sealed record PhotoAddResult(bool Ok, int Added, string Reason)
{
    /// <summary>Reads the drawing view's answer.</summary>
    /// <param name="v">
    /// Unreadable — silence, or anything but an object — is reported as a failure
    /// rather than as an empty success.
    /// </param>
    public static PhotoAddResult Parse(System.Text.Json.JsonElement v)
    {
        if (v.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return new(false, 0, "The drawing view didn't answer.");
        }
        return new(
            SitePhotos.Bool(v, "ok"),
            SitePhotos.Int(v, "added"),
            SitePhotos.Str(v, "reason"));
    }
}

/// <summary>
/// What's linked to the open project, by category.
/// </summary>
internal sealed record SiteReportCounts(int SiteItems, int Selection, int List);

/// <summary>
/// The Site Report dialog's choices — what the Report task returns when it runs.
/// </summary>
internal sealed record SiteReportOptions
{
    /// <summary>What gets reported.</summary>
    public static readonly string[] Scopes = ["siteItems", "ids", "selection"];

    public string Scope { get; init; } = "siteItems";
    public string Title { get; init; } = "Site Report";
    public string Project { get; init; } = "";
    public string Weather { get; init; } = "";
    public string Attendees { get; init; } = "";
    public string Notes { get; init; } = "";
    public string GroupBy { get; init; } = "sheet";
    public bool IncludeResolved { get; init; } = true;
    public string PageSize { get; init; } = "letter";
    public string PhotoSize { get; init; } = "medium";

    /// <summary>The per-scope counts <c>siteReportInfo</c> read.</summary>
    public SiteReportCounts Counts { get; init; } = new(0, 0, 0);

    /// <summary>How many items the chosen scope lists.</summary>
    public int Listed => Scope switch
    {
        "ids" => Counts.List,
        "selection" => Counts.Selection,
        _ => Counts.SiteItems
    };

    /// <summary>The exact options object the drawing view's <c>siteReport</c> expects.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson(
        IEnumerable<string>? listIds, string author, string firm)
    {
        var value = new System.Text.Json.Nodes.JsonObject
        {
            ["scope"] = Scope,
            ["title"] = Title.Trim().Length > 0 ? Title.Trim() : "Site Report",
            ["project"] = Project.Trim(),
            ["weather"] = Weather.Trim(),
            ["attendees"] = Attendees.Trim(),
            ["notes"] = Notes.Trim(),
            ["groupBy"] = GroupBy,
            ["includeResolved"] = IncludeResolved,
            ["pageSize"] = PageSize,
            ["photoSize"] = PhotoSize,
            ["author"] = author,
            ["firm"] = firm
        };
        if (Scope == "ids")
        {
            value["ids"] = new System.Text.Json.Nodes.JsonArray(
                (listIds ?? []).Select(id =>
                    (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(id)!)
                .ToArray());
        }
        return value;
    }

    /// <summary>Reads the dialog's remembered choices out of <c>siteReportInfo</c>.</summary>
    // Falls back to the fixed defaults where the project had nothing saved.
    // Also reads `counts`, the per-category totals, which decide the scope that
    // gets preselected. Zeros when the answer has none.
    public static SiteReportOptions FromDefaults(System.Text.Json.JsonElement v)
    {
        string Pick(string key, IEnumerable<string> allowed, string fallback)
        {
            var value = SitePhotos.Str(v, key);
            return value == null || !allowed.Contains(value) ? fallback : value;
        }
        if (v.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return new SiteReportOptions();
        }
        var counts = v.TryGetProperty("counts", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Object
            ? new SiteReportCounts(SitePhotos.Int(c, "siteItems"), SitePhotos.Int(c, "selection"), SitePhotos.Int(c, "list"))
            : new SiteReportCounts(0, 0, 0);
        var scope = Pick("scope", Scopes, "siteItems");
        // The saved string can outlive the data it named. A scope with nothing
        // in it would build an empty report, so it falls back rather than trusting it.
        if ((scope == "selection" && counts.Selection == 0)
            || (scope == "ids" && counts.List == 0))
        {
            scope = "siteItems";
        }
        if (scope == "siteItems" && counts.SiteItems == 0)
        {
            // Nothing on the project itself: take whichever other scope has items.
            scope = counts.List > 0 ? "ids" : counts.Selection > 0 ? "selection" : "siteItems";
        }
        return new SiteReportOptions
        {
            Scope = scope,
            Title = SitePhotos.Str(v, "title") is { Length: > 0 } title ? title : "Site Report",
            Project = SitePhotos.Str(v, "project") ?? "",
            Weather = SitePhotos.Str(v, "weather") ?? "",
            Attendees = SitePhotos.Str(v, "attendees") ?? "",
            Notes = SitePhotos.Str(v, "notes") ?? "",
            GroupBy = Pick("groupBy", SitePhotosText.GroupChoices.Select(g => g.Item1), "sheet"),
            // On unless it was saved as off.
            IncludeResolved = !v.TryGetProperty("includeResolved", out var ir)
                || ir.ValueKind != System.Text.Json.JsonValueKind.False,
            PageSize = Pick("pageSize", SitePhotosText.PageChoices.Select(p => p.Item1), "letter"),
            PhotoSize = Pick("photoSize", SitePhotosText.PhotoChoices.Select(p => p.Item1), "medium"),
            Counts = counts
        };
    }
}
