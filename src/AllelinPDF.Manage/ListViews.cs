using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Shared table views: named arrangements of the smart markups list — sort,
/// groups, filters, columns — saved on this computer and here (§13.2).
/// </summary>
internal static class ListViews
{
    /// <summary>The view every copy of the viewer starts on.</summary>
    public const string DefaultName = "Default", ReviewName = "Review", TakeoffName = "Take-off";

    public static readonly IReadOnlyList<ListViewColumn> DefaultColumns =
    [
        new("subject", 150), new("sheet", 70), new("author", 110), new("date", 130),
        new("status", 80), new("comments", 240), new("replies", 60),
        new("measurement", 100), new("space", 90), new("label", 90), new("layer", 80),
    ];

    /// <summary>The views that cannot be deleted. They appear in every list so
    /// they can always be reached; if the studio has saved one under the same
    /// name it replaces the template.</summary>
    public static readonly IReadOnlyList<SavedListView> Builtins =
    [
        new(DefaultName, new ListArrangement()),
        new(ReviewName, new ListArrangement
        {
            Sort = "status",
            Columns =
            [
                new("subject", 150), new("author", 110), new("date", 130),
                new("status", 80), new("comments", 240),
            ],
        }),
        new(TakeoffName, new ListArrangement
        {
            Sort = "subject", MeasurementsOnly = true,
            Columns =
            [
                new("subject", 150), new("measurement", 100), new("sheet", 70), new("space", 90),
            ],
        }),
    ];

    /// <summary>A built-in is never a user's view, whatever case it's typed in:
    /// <c>Review</c> and <c>review</c> are the same name, and saving one under
    /// another's name would leave two listed.</summary>
    public static bool IsBuiltin(string name) => Builtins.Any(b => Same(b.Name, name));

    public static SavedListView? Builtin(string name) => Builtins.FirstOrDefault(b => Same(b.Name, name));

    private static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Each built-in under its canonical name, with the studio's copy
    /// of it if there is one — else the scheme everyone starts from. The
    /// studio's copy replaces the template in place, so the three always
    /// lead the list (§13.2).</summary>
    public static List<SavedListView> Effective(IReadOnlyList<SavedListView> stored)
    {
        var all = Builtins.Select(b => stored.FirstOrDefault(s => Same(s.Name, b.Name)) is { } s
            ? s with { Name = b.Name }
            : b).ToList();
        all.AddRange(stored.Where(s => !IsBuiltin(s.Name)));
        return all;
    }

    public static SavedListView? Find(IReadOnlyList<SavedListView> stored, string name) =>
        Effective(stored).FirstOrDefault(v => Same(v.Name, name));

    /// <summary>Whether a built-in has been moved off the studio master, and
    /// could be put back (§13.2, 'Default ● changed').</summary>
    public static bool IsChanged(IReadOnlyList<SavedListView> stored, string name) =>
        IsBuiltin(name) && stored.Any(s => Same(s.Name, name));

    public static string? CleanName(string? name)
    {
        var n = (name ?? "").Trim();
        return n.Length == 0 ? null : n.Length <= 60 ? n : n[..60].TrimEnd();
    }

    /// <summary>Saving over a built-in stores under its name — which makes it
    /// the studio's copy. What was there is gone;
    /// <see cref="Reset"/> puts it back.</summary>
    public static List<SavedListView> Save(IReadOnlyList<SavedListView> stored, string name, ListArrangement arrangement)
    {
        var n = CleanName(name) ?? DefaultName;
        if (Builtin(n) is { } b) n = b.Name;
        var all = stored.ToList();
        var i = all.FindIndex(s => Same(s.Name, n));
        var view = new SavedListView(i >= 0 ? all[i].Name : n, arrangement);
        if (i >= 0) all[i] = view; else all.Add(view);
        return all;
    }

    /// <summary>To a name no other view has — built-in names included, in any
    /// case. Null if that's not a rename to make.</summary>
    public static List<SavedListView>? Rename(IReadOnlyList<SavedListView> stored, string from, string to)
    {
        var n = CleanName(to);
        if (n is null || IsBuiltin(from) || IsBuiltin(n)) return null;
        if (Effective(stored).Any(v => Same(v.Name, n) && !Same(v.Name, from))) return null;
        var i = stored.ToList().FindIndex(s => Same(s.Name, from));
        if (i < 0) return null;
        var all = stored.ToList();
        all[i] = all[i] with { Name = n };
        return all;
    }

    /// <summary>Built-ins aren't deleted — <see cref="Reset"/> puts back what
    /// they came from.</summary>
    public static List<SavedListView> Delete(IReadOnlyList<SavedListView> stored, string name) =>
        IsBuiltin(name) ? stored.ToList() : stored.Where(s => !Same(s.Name, name)).ToList();

    /// <summary>A built-in you've moved off goes back to whatever you started
    /// from; the others are simply deleted (§13.2). Dormant under pins.</summary>
    public static List<SavedListView> Reset(IReadOnlyList<SavedListView> stored, string name) =>
        IsBuiltin(name) ? stored.Where(s => !Same(s.Name, name)).ToList() : stored.ToList();

    /// <summary>The studio's views first, then any yours it hasn't saved (by
    /// name). What the list's menu shows — switching to one copies it here.</summary>
    public static List<SavedListView> Merge(IReadOnlyList<SavedListView> profile, IReadOnlyList<SavedListView> mine)
    {
        var all = profile.ToList();
        all.AddRange(mine.Where(m => !profile.Any(p => Same(p.Name, m.Name))));
        return all;
    }

    /// <summary>What's different between two arrangements, by the kind of
    /// thing it is — for 'Default ● × sort, columns changed' (§13.2). Empty if
    /// they're the same.</summary>
    /// <param name="setOpen">Whether <see cref="ListArrangement.WholeSet"/>
    /// means anything: not in a report tab, where both reports are already
    /// open and neither choice could be applied.</param>
    public static List<string> Diff(ListArrangement a, ListArrangement b, bool setOpen = true)
    {
        var d = new List<string>();
        if (NormSort(a.Sort) != NormSort(b.Sort)) d.Add("sort");
        if (a.Groups != b.Groups) d.Add("groups");
        if (a.ModifiedBy != b.ModifiedBy) d.Add("modifiedBy");
        if (a.Filter.Trim() != b.Filter.Trim()) d.Add("filter");
        if (Iso(a.ChangedSince) != Iso(b.ChangedSince)) d.Add("changedSince");
        if (!SameSet(a.Statuses, b.Statuses)) d.Add("statuses");
        if (!SameSet(a.Authors, b.Authors)) d.Add("authors");
        if (!SameSet(a.Sheets, b.Sheets)) d.Add("sheets");
        if (!SameSet(a.Layers, b.Layers)) d.Add("layers");
        if (a.MeasurementsOnly != b.MeasurementsOnly) d.Add("measurementsOnly");
        if (a.PhotosOnly != b.PhotosOnly) d.Add("photosOnly");
        if (setOpen && a.WholeSet != b.WholeSet) d.Add("wholeSet");
        if (!NormColumns(a.Columns).SequenceEqual(NormColumns(b.Columns))) d.Add("columns");
        if (a.Table is not null && b.Table is not null && !MarkupsTable.Same(a.Table, b.Table)) d.Add("table");
        return d;
    }

    /// <summary>The view a tab is on: the one it last chose, while its
    /// arrangement still matches it — so two views with the same shape stay
    /// apart; otherwise whichever one does, so a view the studio tidies still
    /// counts as the tab's.</summary>
    public static string? Current(IReadOnlyList<SavedListView> stored, ListArrangement now, string? last, bool setOpen)
    {
        var all = Effective(stored);
        if (last is not null && all.FirstOrDefault(v => Same(v.Name, last)) is { } lv
            && Diff(now, lv.Arrangement, setOpen).Count == 0) return lv.Name;
        return all.FirstOrDefault(v => Diff(now, v.Arrangement, setOpen).Count == 0)?.Name;
    }

    /// <summary>The rows a view keeps — a quick detail lookup for §7.5's
    /// coverage check. Explicit lists are case-sensitive, like the list's own
    /// filters.</summary>
    public static List<MarkupRow> FilterRows(IEnumerable<MarkupRow> rows, ListArrangement a)
    {
        if (!a.HasRowFilters) return rows.ToList();
        var statuses = Set(a.Statuses.Select(s => s.Trim() == "None" ? "" : s));
        var authors = Set(a.Authors);
        var sheets = Set(a.Sheets);
        var layers = Set(a.Layers.Select(l => ListFilter.IsNoLayer(l) ? "" : l));
        return rows.Where(r =>
            (statuses.Count == 0 || statuses.Contains(r.Status.Trim() == "None" ? "" : r.Status.Trim())) &&
            (authors.Count == 0 || authors.Contains(r.Author.Trim())) &&
            (sheets.Count == 0 || sheets.Contains(r.Sheet.Trim()) || sheets.Contains((r.Page + 1).ToString(CultureInfo.InvariantCulture))) &&
            (layers.Count == 0 || layers.Contains(r.Layer.Trim())) &&
            (!a.MeasurementsOnly || Measure.IsMeasureType(r.Type) || r.GroupMeasure) &&
            (!a.PhotosOnly || r.Photos > 0)).ToList();
    }

    private static HashSet<string> Set(IEnumerable<string> xs) => xs.Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static bool SameSet(IReadOnlyList<string> a, IReadOnlyList<string> b) => Set(a).SetEquals(Set(b));

    private static IEnumerable<ListViewColumn> NormColumns(IReadOnlyList<ListViewColumn> cols) =>
        (cols.Count > 0 ? cols : DefaultColumns).Select(c => c with { Width = Math.Clamp(c.Width, 30, 800) });

    private static string NormSort(string s) => MarkupList.Sorts.Any(x => x.Id == s) ? s : "order";

    private static string Iso(DateTimeOffset? d) => d?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? "";

    public static JsonObject ToJson(SavedListView v)
    {
        var a = v.Arrangement;
        var o = new JsonObject
        {
            ["authors"] = Strings(a.Authors),
            ["columns"] = new JsonArray([.. a.Columns.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["width"] = c.Width })]),
            ["filter"] = a.Filter,
            ["groups"] = a.Groups,
            ["layers"] = Strings(a.Layers),
            ["measurementsOnly"] = a.MeasurementsOnly,
            ["modifiedBy"] = a.ModifiedBy,
            ["name"] = v.Name,
            ["sheets"] = Strings(a.Sheets),
            ["sort"] = NormSort(a.Sort),
            ["statuses"] = Strings(a.Statuses),
            ["wholeSet"] = a.WholeSet,
        };
        if (a.ChangedSince is not null) o["changedSince"] = Iso(a.ChangedSince);
        if (a.PhotosOnly) o["photosOnly"] = true;
        if (a.Table is not null) o["table"] = MarkupsTable.ToJson(a.Table);
        return o;
    }

    private static JsonArray Strings(IEnumerable<string> xs) => new([.. xs.Select(x => (JsonNode)JsonValue.Create(x)!)]);

    /// <summary>One entry from the studio's profile or a local file — or null.
    /// The studio's own checks are the right ones: nothing is corrected here
    /// (§13.2).</summary>
    public static SavedListView? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o || CleanName(Str(o, "name")) is not { } nm) return null;
        var cols = (o["columns"] as JsonArray)?.OfType<JsonObject>().Select(c =>
        {
            var id = Str(c, "id");
            return id is { Length: > 0 } ? new ListViewColumn(id, Math.Clamp(Int(c["width"]) ?? 100, 30, 800)) : null;
        }).OfType<ListViewColumn>().ToList();
        var arrangement = new ListArrangement
        {
            Sort = NormSort(Str(o, "sort")),
            Groups = Bool(o["groups"]) ?? true,
            ModifiedBy = Bool(o["modifiedBy"]) ?? false,
            Filter = Str(o, "filter"),
            ChangedSince = DateTimeOffset.TryParse(Str(o, "changedSince"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var cs) ? cs : null,
            Statuses = List(o["statuses"]),
            Authors = List(o["authors"]),
            Sheets = List(o["sheets"]),
            Layers = List(o["layers"]),
            MeasurementsOnly = Bool(o["measurementsOnly"]) ?? false,
            PhotosOnly = Bool(o["photosOnly"]) ?? false,
            WholeSet = Bool(o["wholeSet"]) ?? false,
        };
        arrangement.Columns = cols is { Count: > 0 } ? cols : DefaultColumns;
        arrangement.Table = MarkupsTable.FromJson(o["table"]);
        return new SavedListView(nm, arrangement);
    }

    public static JsonArray ToJsonArray(IEnumerable<SavedListView> views) =>
        new([.. views.Select(v => (JsonNode)ToJson(v))]);

    public static List<SavedListView> FromJsonArray(JsonNode? node)
    {
        var list = new List<SavedListView>();
        if (node is not JsonArray arr) return list;
        foreach (var v in arr.Select(FromJson).OfType<SavedListView>())
            if (!list.Any(x => Same(x.Name, v.Name))) list.Add(v);
        return list;
    }

    public static List<SavedListView> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return FromJsonArray(JsonNode.Parse(json)); }
        catch (System.Text.Json.JsonException) { return []; }
    }

    public static string Serialize(IEnumerable<SavedListView> views) => ToJsonArray(views).ToJsonString();

    private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    private static int? Int(JsonNode? n) => n is not JsonValue v ? null
        : v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)Math.Round(d) : null;
    private static IReadOnlyList<string> List(JsonNode? n) => n is JsonArray a
        ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "").Where(s => s.Length > 0).ToList()
        : [];

    /// <summary>What's saved on this computer, in the app settings.</summary>
    public static List<SavedListView> Stored
    {
        get => Parse(AppSettings.ListViewsJson);
        set => AppSettings.ListViewsJson = Serialize(value);
    }

    /// <summary>One plain-words line on how rows fall out of a view — for
    /// when an export's missing one (§13.2).</summary>
    public static string Describe(SavedListView v)
    {
        var a = v.Arrangement;
        var words = new List<string> { MarkupList.Sorts.FirstOrDefault(s => s.Id == NormSort(a.Sort)).Item2 ?? "As Drawn" };
        if (MarkupList.Groups(NormSort(a.Sort)) && a.Groups) words.Add("grouped");
        if (a.MeasurementsOnly) words.Add("measurements only");
        if (a.PhotosOnly) words.Add("with photos");
        if (a.Statuses.Count > 0) words.Add("status " + string.Join(", ", a.Statuses));
        if (a.Authors.Count > 0) words.Add("by " + string.Join(", ", a.Authors));
        if (a.Sheets.Count > 0) words.Add("sheets " + string.Join(", ", a.Sheets));
        if (a.Layers.Count > 0) words.Add("layer " + string.Join(", ", a.Layers));
        if (a.Filter.Trim().Length > 0) words.Add("“" + a.Filter.Trim() + "”");
        if (a.ChangedSince is { } c) words.Add("changed since " + c.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture));
        if (a.ModifiedBy) words.Add("modified by");
        if (a.WholeSet) words.Add("Whole Set");
        words.Add(a.Columns.Count + " columns");
        return string.Join(" · ", words);
    }
}
