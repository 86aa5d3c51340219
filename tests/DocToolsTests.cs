using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin.Tests;

/// <summary>Combine, Reduce, Headers &amp; Footers and Rasterize: reading the page's answers, and who may run them.</summary>
public class DocToolsTests
{
    static JsonElement Answer(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void An_answer_is_read_as_an_object_whether_sent_as_one_or_as_json_text()
    {
        var o = DocToolsPage.Object(Answer("""{ "bytes": 5000000000, "pages": 12, "cancelled": true }"""));
        Assert.Equal(5_000_000_000L, DocToolsPage.Long(o, "bytes"));
        Assert.Equal(12, DocToolsPage.Int(o, "pages"));
        Assert.True(DocToolsPage.Flag(o, "cancelled"));

        var text = DocToolsPage.Object(Answer("\"{\\\"files\\\": 3}\""));
        Assert.Equal(3, DocToolsPage.Int(text, "files"));

        foreach (var other in new[] { "null", "[1, 2]", "42", "\"not json\"" })
            Assert.Empty(DocToolsPage.Object(Answer(other)));
    }

    [Fact]
    public void A_field_that_is_absent_or_of_another_kind_reads_as_zero_or_false()
    {
        var o = DocToolsPage.Object(Answer(
            """{ "pages": "12", "files": null, "bookmarks": 2.6, "huge": 1e30, "cancelled": "true", "replaced": 1 }"""));
        Assert.Equal(0, DocToolsPage.Int(o, "pages"));
        Assert.Equal(0, DocToolsPage.Int(o, "files"));
        Assert.Equal(0L, DocToolsPage.Long(o, "missing"));
        Assert.Equal(3, DocToolsPage.Int(o, "bookmarks"));
        Assert.Equal(int.MaxValue, DocToolsPage.Int(o, "huge"));
        Assert.False(DocToolsPage.Flag(o, "cancelled"));
        Assert.False(DocToolsPage.Flag(o, "replaced"));
        Assert.False(DocToolsPage.Flag(o, "missing"));
        Assert.Equal(7, DocToolsPage.Int(new JsonObject { ["made"] = 7 }, "made"));
    }

    [Fact]
    public void Combine_sends_its_files_in_order_and_the_headers_preview_comes_back_as_png_bytes()
    {
        var registered = new List<string>();
        var args = DocToolsPage.CombineArgs(["/d/A-101.pdf", "/d/B-201.pdf"], file =>
        {
            registered.Add(file);
            return "https://docs/" + registered.Count;
        }, new JsonObject { ["to"] = "https://docs/out" });
        Assert.Equal(["/d/A-101.pdf", "/d/B-201.pdf"], registered);
        Assert.Equal("""[{"url":"https://docs/1","name":"A-101.pdf"},{"url":"https://docs/2","name":"B-201.pdf"}]""",
            args["sources"]!.ToJsonString());
        Assert.Equal("https://docs/out", (string?)args["options"]!["to"]);

        Assert.Equal([0x89, 0x50, 0x4E, 0x47], DocToolsPage.PreviewPng(Answer("\"data:image/png;base64,iVBORw==\"")));
        Assert.Null(DocToolsPage.PreviewPng(Answer("\"data:image/png,iVBORw==\"")));
        Assert.Null(DocToolsPage.PreviewPng(Answer("\"data:image/png;base64,%%%\"")));
        Assert.Null(DocToolsPage.PreviewPng(Answer("""{ "png": "iVBORw==" }""")));
    }

    [Fact]
    public void Rasterize_needs_a_licence_and_a_saved_document_with_sheets_and_no_other_tool_running()
    {
        Assert.True(RasterizeMenu.Enabled(true, true, true, true, 3, false));
        Assert.False(RasterizeMenu.Enabled(false, true, true, true, 3, false));
        Assert.False(RasterizeMenu.Enabled(true, false, true, true, 3, false));
        Assert.False(RasterizeMenu.Enabled(true, true, true, false, 3, false));
        Assert.False(RasterizeMenu.Enabled(true, true, true, true, 0, false));
        Assert.False(RasterizeMenu.Enabled(true, true, true, true, 3, true));
        Assert.Equal("", RasterizeMenu.Tooltip(true));
        Assert.StartsWith("Buy ", RasterizeMenu.Tooltip(false));
    }
}
