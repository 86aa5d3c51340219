namespace Allelin;

/// <summary>What "Reduce file size" found: how the file got smaller. Parsed from the engine's JSON;
/// byte counts are long, item counts are int.</summary>
internal sealed record ReduceReport(
    long Before, long After, int Downsampled, int Recompressed, int Deduped, int Dropped, int Markups,
    int Pictures = 0, long PicturesBefore = 0, long PicturesAfter = 0,
    int Bilevel = 0, int Scans = 0, long ScansBefore = 0, long ScansAfter = 0, bool NotSmaller = false)
{
    public static ReduceReport Parse(System.Text.Json.JsonElement value) => From(DocToolsPage.Object(value));

    public static ReduceReport From(System.Text.Json.Nodes.JsonObject o)
    {
        var img = o["images"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        var fnt = o["fonts"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        var pics = o["pictures"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        return new ReduceReport(
            DocToolsPage.Long(o, "before"), DocToolsPage.Long(o, "after"),
            DocToolsPage.Int(img, "downsampled"), DocToolsPage.Int(img, "recompressed"),
            DocToolsPage.Int(img, "deduped") + DocToolsPage.Int(fnt, "deduped"),
            DocToolsPage.Int(o, "dropped"), DocToolsPage.Int(o, "markups"),
            DocToolsPage.Int(pics, "recompressed"), DocToolsPage.Long(pics, "before"), DocToolsPage.Long(pics, "after"),
            DocToolsPage.Int(pics, "bilevel"), DocToolsPage.Int(pics, "scans"),
            DocToolsPage.Long(pics, "scansBefore"), DocToolsPage.Long(pics, "scansAfter"),
            DocToolsPage.Flag(o, "notSmaller"));
    }

    /// <summary>Whether there is a smaller file to write: the engine produced bytes and the
    /// result is actually smaller.</summary>
    public bool CanWrite => After > 0 && !NotSmaller;

    /// <summary><see cref="NotSmaller"/> made human: the stock answer (the file can't be made
    /// smaller), apostrophe included, for the status line and the result tile alike.</summary>
    public const string NotSmallerResult = "can't be made smaller";
    public const string NotSmallerDetail = "This file can't be made smaller. It is kept as it is.";

    /// <summary>The whole finding in place of the file size: "Before 1.2 MB → After 207 KB".
    /// <paramref name="diskBefore"/> is the size the file has right now, or zero to use the
    /// engine's own measurement.</summary>
    public string Result(long diskBefore) =>
        "Before " + DocToolsSize.Format(diskBefore > 0 ? diskBefore : Before) + " → " +
        (NotSmaller ? NotSmallerResult : "After " + DocToolsSize.Format(After));

    public int Percent(long diskBefore)
    {
        var before = diskBefore > 0 ? diskBefore : Before;
        return before > 0 ? (int)System.Math.Round((1 - (double)After / before) * 100, System.MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>The result sheet: the same finding in short, separated parts. A file that can't be
    /// made smaller reads as <see cref="NotSmallerDetail"/>; a saving of zero percent or less reads
    /// as no smaller than the original.</summary>
    public string Detail(long diskBefore)
    {
        if (NotSmaller) return NotSmallerDetail;
        var percent = Percent(diskBefore);
        var parts = new System.Collections.Generic.List<string>
        {
            percent > 0 ? $"{percent} % smaller" : "No smaller than the original",
        };
        if (Pictures > 0) parts.Add($"{Pictures} picture{(Pictures == 1 ? "" : "s")} recompressed: {DocToolsSize.Format(PicturesBefore)} → {DocToolsSize.Format(PicturesAfter)}");
        if (Scans > 0) parts.Add($"{Scans} black-and-white scan{(Scans == 1 ? "" : "s")} recompressed: {DocToolsSize.Format(ScansBefore)} → {DocToolsSize.Format(ScansAfter)}");
        if (Bilevel > 0) parts.Add($"{Bilevel} JBIG2 scan{(Bilevel == 1 ? "" : "s")} left as {(Bilevel == 1 ? "it is" : "they are")}");
        if (Downsampled > 0) parts.Add($"{Downsampled} image{(Downsampled == 1 ? "" : "s")} resampled");
        if (Recompressed > 0) parts.Add($"{Recompressed} recompressed");
        if (Deduped > 0) parts.Add($"{Deduped} duplicate{(Deduped == 1 ? "" : "s")} removed");
        if (Dropped > 0) parts.Add($"{Dropped} unused object{(Dropped == 1 ? "" : "s")} dropped");
        parts.Add($"{Markups} markups checked");
        return string.Join(" · ", parts);
    }
}

/// <summary>The lines for the Tools view: the result line, its detail, and whether the result
/// can be written. Nothing checked yet reads "Before" and the size on disk until the first check
/// answers; an error outranks any finding.</summary>
internal sealed class ReduceModel
{
    public ReduceModel(ReduceOptions options, long diskBytes, bool hasFile)
    {
        Options = options;
        DiskBytes = diskBytes;
        HasFile = hasFile;
    }

    public ReduceOptions Options { get; set; }
    public long DiskBytes { get; }
    public bool HasFile { get; }
    public ReduceReport? Report { get; private set; }
    public bool Checking { get; private set; }
    public string? Error { get; private set; }

    public bool CanWrite => Report is { } r && r.CanWrite && !Checking;
    public bool CanReplace => CanWrite && HasFile;

    public void Changed() { Report = null; Error = null; }
    public void BeginCheck() { Checking = true; Report = null; Error = null; }
    public void Succeed(ReduceReport report) { Checking = false; Report = report; Error = null; }
    public void Fail(string error) { Checking = false; Report = null; Error = error.Length > 0 ? error : "The drawing view reported an error."; }

    public string Result => Checking ? "Checking…" : Error is null
        ? Report is null ? "Before " + DocToolsSize.Format(DiskBytes) : Report.Result(DiskBytes)
        : "Couldn't reduce this file";
    public string Detail => Error ?? Report?.Detail(DiskBytes) ?? "";
    public bool CustomEnabled => Options.IsCustom;
}
