namespace Allelin;

/// <summary>
/// Scale regions: a sheet can carry drawings with their own scales, and measurements that start inside one
/// use its scale. This class holds the strings the scale dialog and the menu rows show, and the viewer
/// statements that add and clear a sheet's regions.
/// </summary>
internal static class ScaleRegions
{
    /// <summary>The dialog's title at the sheet scale.</summary>
    public const string SheetTitle = "Sheet Scale";

    /// <summary>The prompt under the sheet scale's title.</summary>
    public const string SheetPrompt = "The drawing scale used for measurements on this sheet.";

    /// <summary>The dialog's title at a region's scale.</summary>
    public const string RegionTitle = "Scale for This Region";

    /// <summary>The prompt under the region form.</summary>
    public const string RegionPrompt =
        "Measurements that start inside the region you drew use this scale; the rest of the sheet keeps its own.";

    /// <summary>The calibration's menu row.</summary>
    public const string CalibrateInstead = "Calibrate Instead…";

    /// <summary>The clear-all row.</summary>
    public const string RemoveMenu = "Remove Scale Regions on This Sheet";

    /// <summary>The statement recording one region's scale (the viewer's <c>addViewport</c>).</summary>
    public static string Add(ViewportRequest region, Scale scale) =>
        Js.Statement(
            "addViewport",
            region.PageIndex,
            new System.Text.Json.Nodes.JsonArray(region.Rect.Select(v => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(v)!).ToArray()),
            scale.ToJson());

    /// <summary>The statement clearing a sheet's regions (the viewer's <c>removeViewports</c>).</summary>
    public static string Remove(int pageIndex) =>
        Js.Statement("removeViewports", pageIndex);
}
