using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The outcome of 'Split into several files'.</summary>
internal sealed record SplitResult(bool Cancelled, int Files, int Pages, long Bytes)
{
    /// <summary>The label of the row that shows the folder, on Windows and on Linux.</summary>
    public const string ShowInFolderWindows = "Show in Explorer";
    public const string ShowInFolderLinux = "Show in Files";

    /// <summary>What the engine answered.</summary>
    public static SplitResult Parse(JsonElement value)
    {
        var o = PageTools.Node(value) as JsonObject ?? new JsonObject();
        return new SplitResult(DocToolsPage.Flag(o, "cancelled"),
            DocToolsPage.Int(o, "files"), DocToolsPage.Int(o, "pages"), DocToolsPage.Long(o, "bytes"));
    }

    public string DoneTitle(int planned) =>
        $"Split into {SetText.Plural(Files > 0 ? Files : planned, "file")}";

    public string DoneBody(string folder) =>
        $"{SetText.Plural(Pages, "sheet")}, {DocToolsSize.Format(Bytes)}, in “{Path.GetFileName(folder.TrimEnd('/', '\\'))}”.";
}
