namespace Allelin;

/// Progress for the page tools. A split or an image export counts its files, which are shown
/// as steps rather than as a done-of-total count.
static class PageToolsProgress
{
    public const string SplitVerb = "Splitting";
    public const string ImagesVerb = "Exporting";

    public static DocToolsProgressMessage Adapt(DocToolsProgressMessage p) =>
        p.Op is "split" or "images" && p.Done is { } done && p.Total is { } total
            ? p with { Done = null, Total = null, Step = done, Steps = total }
            : p;
}
