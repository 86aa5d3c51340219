using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Combine writes into the document it makes: how pages are labelled, whether sources'
/// bookmarks are carried over, and whether markups are left as markups or burnt into the page.</summary>
internal sealed record CombineOptions(bool Bookmarks, bool Flatten, bool LabelsFromFiles,
                                       bool OpenAfter) {

    public static readonly CombineOptions Default = new(true, false, false, true);

    /// <summary>The combine section of the page's job.</summary>
    public JsonObject ForPage(string toUrl) => new() {
        ["bookmarks"] = Bookmarks,
        ["markups"] = Flatten ? "flatten" : "keep",
        ["labels"] = LabelsFromFiles ? "files" : "own",
        ["to"] = toUrl
    };

    /// <summary>The form in which the choices are stored.</summary>
    public JsonObject ToStored() => new() {
        ["bookmarks"] = Bookmarks, ["markups"] = Flatten ? "flatten" : "keep",
        ["labels"] = LabelsFromFiles ? "files" : "own", ["open"] = OpenAfter
    };

    public static CombineOptions FromStored(JsonObject? o) {
        if (o is null) return Default;
        bool Bool(string key, bool fallback)
            => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
        return new CombineOptions(Bool("bookmarks", true), Styles.Text(o["markups"]) is "flatten",
            Styles.Text(o["labels"]) is "files", Bool("open", true));
    }
}
