namespace Allelin;

/// <summary>The one page script the palette runs: go to the markup's sheet when another
/// one is in view, then reveal the markup.</summary>
internal static class PaletteScripts {
    /// <summary>The revealing script: the reveal call straight away when the page is in
    /// view, else after going to that page. The script ends in the expression 0.</summary>
    public static string Reveal(int page, int currentPage, string id) {
        string call = Js.Statement("reveal", new System.Text.Json.Nodes.JsonArray(id));
        return page == currentPage
            ? call + " 0"
            : "Promise.resolve(window.allelin.goTo(" + page.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")).then(function () { " + call + " }); 0";
    }
}
