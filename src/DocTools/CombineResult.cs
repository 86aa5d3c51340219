using System.Text.Json;

namespace Allelin;

/// <summary>What Combine made, and the message bar's strings for it.</summary>
internal sealed record CombineResult(long Bytes, int Pages, int Files, int Bookmarks,
                                      bool Cancelled) {

    public static CombineResult Parse(JsonElement value) => From(DocToolsPage.Object(value));

    // What the page answers with; `cancelled` marks a save the person declined.
    public static CombineResult From(System.Text.Json.Nodes.JsonObject o) => new(
        DocToolsPage.Long(o, "bytes"), DocToolsPage.Int(o, "pages"), DocToolsPage.Int(o, "files"),
        DocToolsPage.Int(o, "bookmarks"), DocToolsPage.Flag(o, "cancelled"));

    public static string DoneTitle(int files) => $"Combined {files} files";
    /// <summary>The message bar's "Done" line.</summary>
    public string DoneBody(string fileName)
        => $"\u201c{fileName}\u201d: {SetText.Plural(Pages, "sheet")}, {DocToolsSize.Format(Bytes)}, "
         + $"{SetText.Plural(Bookmarks, "bookmark")}.";

    public static string NameProblemTitle => "Choose another name";
}
