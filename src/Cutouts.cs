using System.Text.Json.Nodes;

namespace Allelin;

// Cutouts — polygons a markup area or volume subtracts: the drawing tool, the properties pane's texts, and the markup's holes.
internal static class Cutouts
{
    /// <summary>The drawing tool's internal name.</summary>
    public const string ToolName = "cutout";

    /// <summary>The view function that cuts a drawn polygon out of an area or volume.</summary>
    public const string Function = "cutOut";

    /// <summary>The markup menu's item.</summary>
    public const string MenuItem = "Cut Out from Area";

    /// <summary>The pane's row label.</summary>
    public const string RowLabel = "Cut-outs";

    /// <summary>The pane's cut-out button.</summary>
    public const string CutOutButton = "Cut Out";

    /// <summary>The pane's remove button.</summary>
    public const string RemoveButton = "Remove";

    /// <summary>The pane's perimeter toggle's name.</summary>
    public const string EdgesLabel = "Cut-out edges in perimeter";

    /// <summary>The cut-out button's tip: drawing a polygon and what'll happen with it.</summary>
    public const string CutOutTip = "Draw a polygon to subtract from this area (Markups ▸ Cut Out from Area; Alt with the Area tool)";

    /// <summary>The remove button's tip.</summary>
    public const string RemoveTip = "Remove this area's cut-outs";

    /// <summary>The perimeter toggle's tip — what it changes.</summary>
    public const string EdgesTip = "Count the cut-outs' edges in the perimeter (length) as well as the outline";

    /// <summary>The menu item's tip.</summary>
    public const string MenuTip = "Draw a polygon to subtract from the selected area or volume (or the one it starts in)";

    /// <summary>The title shown with a refused cut-out.</summary>
    public const string RefusedTitle = "Couldn't cut out";

    // ------------------------------------------------------------ The markup's cut-outs

    /// <summary>Whether a markup type takes cut-outs — areas and volumes.</summary>
    public static bool Applies(string type) => type is "measureArea" or "measureVolume";

    /// <summary>How many cut-out polygons an area or volume has (geometry.holes; nought when it has none).</summary>
    public static int Count(JsonObject markup) => Markup.Holes(markup).Count;

    /// <summary>The pane's count text.</summary>
    public static string CountText(int count) => count == 0 ? "None" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether cut-out edges count in the perimeter — the markup's own measure.includeHolePerimeter.</summary>
    public static bool IncludeEdges(JsonObject markup) => Markup.IncludeHolePerimeter(markup);

    /// <summary>Removes the area's cut-outs — geometry.holes goes.</summary>
    public static void Remove(JsonObject markup)
    {
        if (markup["geometry"] is JsonObject geometry) geometry.Remove("holes");
    }

    /// <summary>Sets the markup's "count edges in perimeter" toggle (the caller updates the markup itself).</summary>
    public static void SetIncludeEdges(JsonObject markup, bool on)
    {
        if (markup["measure"] is not JsonObject measure) markup["measure"] = measure = new JsonObject();
        measure["includeHolePerimeter"] = on;
    }

    /// <summary>The call that selects the Cut out tool, not sticky.</summary>
    public static string ToolScript => Js.Call("setTool", ToolName, new JsonObject { ["sticky"] = false });

    // ------------------------------------------------------------ View messages

    /// <summary>Parses a cut-out message: the markup's id, whether it was made, and the reason when it wasn't.</summary>
    public static CutoutResult Parse(System.Text.Json.JsonElement m)
        => new(PageMessage.Str(m, "id"), PageMessage.Bool(m, "ok"), PageMessage.Str(m, "reason"));

    /// <summary>The refusal text — the reason, tidied, or the standard one when there is none.</summary>
    public static string RefusedText(string reason)
    {
        reason = reason.Trim().TrimEnd('.');
        return reason.Length == 0 ? "The cut-out could not be made."
            : char.ToUpperInvariant(reason[0]) + reason[1..] + ".";
    }
}
