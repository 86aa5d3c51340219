using System.Windows.Forms;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the Add overlay page needs from its host.
/// </summary>
/// <param name="Context">Whatever the host wants handed back at release.</param>
/// <param name="UrlFor">Returns a page's URL.</param>
/// <param name="CountSheets">Counts the sheets, returning the count and a description for the status line.</param>
/// <param name="Preview">Renders a preview from the given JSON request.</param>
/// <param name="SourceImage">Renders the source page image from the given JSON request.</param>
/// <param name="AskSavePath">A save dialog path, or "".</param>
/// <param name="Release">Runs when the frame closes.</param>
internal sealed record OverlayHost(
    OverlayContext Context,
    Func<string, string> UrlFor,
    Func<string, Task<(int Sheets, string Description)>> CountSheets,
    Func<JsonObject, Task<PageCallResult>> Preview,
    Func<JsonObject, Task<PageCallResult>> SourceImage,
    Func<IWin32Window, string, string> AskSavePath,
    Action Release);
