namespace Allelin;

/// <summary>The pure fuzzy matching and ranking of the palette's query. The row order is
/// the contract: rows are grouped by kind in the kinds' fixed order, each group sorted by
/// score. An empty query shows the recents first; a typed query keeps the matches scoring
/// a third of the best or more.</summary>
internal static class PaletteSearch {

    /// <summary>The recents the empty query shows.</summary>
    public const int RecentShown = 6;

    /// <summary>The matching, ranking and rows of one query over the whole catalogue.</summary>
    public static PaletteResult Run(IReadOnlyList<PaletteEntry> catalog, string text,
        IReadOnlyList<string> recents) {
        PaletteQuery query = PaletteQuery.Parse(text);
        (string needle, IReadOnlySet<PaletteKind>? kinds, string actionText) = query;

        // 1. Every entry that survives its kind scope, with its strongest score; a
        //    name search also reaches an item's keywords, whose hit earns half its
        //    weight when that beats the title's own score.
        var scored = new List<(PaletteEntry Entry, int Score, int[] Spots, bool ViaKeyword)>();
        foreach (PaletteEntry entry in catalog) {
            if (!(kinds is not null ? kinds.Contains(entry.Kind) : entry.Kind != PaletteKind.Markup)) continue;
            int score = 0;
            int[] spots = Array.Empty<int>();
            bool keywordHit = false;
            if (needle.Length > 0) {
                (int Score, int[] Spots)? name = Fuzzy.Match(needle, entry.Title);
                int? word = entry.Keywords.Length > 0 && needle.Length >= 2
                    && new string(entry.Keywords.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray())
                        .Contains(needle, StringComparison.Ordinal)
                    ? 8 + 4 * needle.Length
                    : null;
                if (name is null && word is null) continue;
                keywordHit = word is not null;
                if (name is { } named) { score = named.Score; spots = named.Spots; }
                if (word is { } kept && kept / 2 > score) { score = kept / 2; spots = Array.Empty<int>(); }
            }
            scored.Add((entry, score, spots, keywordHit));
        }

        // 2. The quality cut: the strongest match and all that are a third of it or
        //    better. A Setting reached through its keywords stays on a query of four
        //    letters or more whatever the floor.
        int floor = needle.Length == 0 || scored.Count == 0
            ? int.MinValue
            : scored.Max(s => s.Score) / 3;
        var groups = new Dictionary<PaletteKind, List<(PaletteEntry Entry, int Score, int[] Spots)>>();
        foreach ((PaletteEntry entry, int score, int[] spots, bool viaKeyword) in scored) {
            if (score < floor && !(viaKeyword && entry.Kind == PaletteKind.Setting && needle.Length >= 4)) continue;
            int total = score;
            if (!entry.Enabled) total -= 40;
            PaletteEntry shown = entry;
            int recentAt = IndexOf(recents, entry.Id);
            if (kinds is null && entry.Remembered && recentAt is >= 0 and < RecentShown) {
                // A recent leads on an empty query, and on a typed one while it still scores.
                if (needle.Length == 0 || total > 0) {
                    shown = entry with { Kind = PaletteKind.Recent };
                    total += 100 - recentAt;
                }
            }
            if (!groups.TryGetValue(shown.Kind, out List<(PaletteEntry, int, int[])>? bucket))
                groups[shown.Kind] = bucket = [];
            bucket.Add((shown, total, spots));
        }

        // 3. Rows in fixed group order, each group capped to its best (stable sort,
        //    so ties keep catalogue order): six recents and 400 of every other kind on
        //    an empty query, 12 menu items and 8 of every other kind on a typed one,
        //    200 inside a kind scope.
        var rows = new List<PaletteRow>();
        int found = 0;
        foreach (PaletteKind kind in Enum.GetValues<PaletteKind>()) {
            if (!groups.TryGetValue(kind, out List<(PaletteEntry, int, int[])>? items) || items.Count == 0) continue;
            int cap = needle.Length == 0
                ? kind == PaletteKind.Recent ? RecentShown : 400
                : kinds is not null
                    ? 200
                    : kind == PaletteKind.Menu ? 12 : 8;
            rows.Add(new PaletteRow(kind, items.Count, null, []));
            rows.AddRange(items.OrderByDescending(x => x.Item2).Take(cap)
                .Select(x => new PaletteRow(kind, 0, x.Item1, x.Item3)));
            found += items.Count;
        }
        return new PaletteResult(rows, found, actionText);
    }

    private static int IndexOf(IReadOnlyList<string> list, string id) {
        for (int index = 0; index < list.Count; index++) if (list[index] == id) return index;
        return -1;
    }
}
