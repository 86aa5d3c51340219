using System.Text.Json.Nodes;

namespace Allelin;

/// Small pure helpers shared by the shells' in-app tips.
internal static class TipScripts
{
    /// The script that shows a tip. JSONified through a node so a backslash in a
    /// Windows path, or a quote in either string, cannot break the string out of its quotes.
    public static string Show(string id, string text, string button) =>
        "window.allelin.tips && window.allelin.tips.show(" + new JsonObject
        {
            ["id"] = id, ["text"] = text, ["button"] = button,
        }.ToJsonString() + "); 0";

    /// True when the page's thumbnails would be squeezed below a useful size by the
    /// panel the currently visible tips will open: the panel takes roughly a quarter.
    ///
    /// Conservative by design. It only turns a tip off, and only in a window too narrow
    /// to keep the drawing beside it; anywhere else the panel costs nothing the user notices.
    public static bool ThumbnailsCrowd(int windowWidth, int stripSize, int windowSize) =>
        windowWidth > 0 && windowWidth < 1100 && windowSize > 0 && stripSize * 4 > windowSize;
}
