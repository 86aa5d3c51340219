namespace Allelin.Tests;

/// <summary>
/// The Site Report's photo helpers live in <see cref="SitePhotos" /> rather
/// than inside the WinForms host, so these are plain unit tests with no form
/// to construct. They exist mainly to pin the parsing down: the drawing view
/// answers in shapes that differ in small ways (a <c>missing</c> flag that can
/// be absent, photos that may or may not carry a <c>ref</c>), and an unreadable
/// answer must not look like an empty, valid one.
/// </summary>
public class SitePhotosTests
{
    private static System.Text.Json.JsonElement Json(string s)
        => System.Text.Json.JsonDocument.Parse(s).RootElement.Clone();

    // -- Reading a photo list -------------------------------------------

    [Fact]
    public void Parses_the_photo_list_the_drawing_view_answers_with()
    {
        var list = PhotoList.Parse(Json(@"{
            ""id"": ""photo_AB12"", ""takes"": true, ""locked"": false,
            ""photos"": [
                { ""index"": 0, ""ref"": ""media/a.jpg"", ""name"": ""a.jpg"",  ""caption"": ""South wall"", ""w"": 4032, ""h"": 3024 },
                { ""index"": 1, ""ref"": ""media/b.jpg"", ""name"": ""b.jpg"",  ""caption"": """" },
                { ""index"": 2, ""ref"": ""media/x.jpg"", ""name"": ""x.jpg"",  ""caption"": ""Attic"", ""missing"": true }
            ]
        }"));

        Assert.True(list.Takes);
        Assert.False(list.Locked);
        Assert.Equal("photo_AB12", list.Id);
        Assert.Equal(3, list.Photos.Count);
        Assert.Equal("South wall", list.Photos[0].Caption);
        Assert.Equal(4032, list.Photos[0].Width);
        Assert.True(list.Photos[2].Missing);
    }

    [Fact]
    public void ParsePhotoList_reads_nothing_when_the_drawing_view_does_()
    {
        // An answer that isn't an object gives the `None` placeholder.
        Assert.Equal(PhotoList.None, PhotoList.Parse(default(System.Text.Json.JsonElement)));

        var bad = PhotoList.Parse(Json("""{ "ok": false }"""));
        Assert.Empty(bad.Photos);
    }

    [Fact]
    public void Ignores_photo_rows_without_a_ref_and_tolerates_a_missing_missing_flag()
    {
        var list = PhotoList.Parse(Json("""
            { "id": "", "takes": false, "photos": [
                { "index": 0, "caption": "no ref, dropped" },
                { "index": 1, "ref": "media/a.jpg", "caption": "ok" }
            ] }
            """));
        var row = Assert.Single(list.Photos);
        Assert.Equal("media/a.jpg", row.Ref);
        Assert.False(row.Missing);
    }

    [Fact]
    public void The_placeholder_for_no_list_is_locked_and_takes_nothing()
    {
        // An unreadable answer must not be pickable — hence Locked = true here.
        var none = PhotoList.None;
        Assert.False(none.Takes);
        Assert.True(none.Locked);
        Assert.Empty(none.Photos);
    }

    // -- Reading an add result ------------------------------------------

    [Fact]
    public void ParseAddResult_reads_the_record_and_treats_silence_as_a_refusal()
    {
        // An empty answer must be a refusal the *caller* notices — not zero
        // photos added, which is indistinguishable from the user cancelling.
        var got = PhotoAddResult.Parse(Json("""{ "ok": true, "added": 3 }"""));
        Assert.True(got.Ok);
        Assert.Equal(3, got.Added);
        Assert.Equal("", got.Reason);

        var busy = PhotoAddResult.Parse(Json("""{ "ok": false, "reason": "A dialog is open." }"""));
        Assert.False(busy.Ok);
        Assert.Equal("A dialog is open.", busy.Reason);

        var dead = PhotoAddResult.Parse(default(System.Text.Json.JsonElement));
        Assert.False(dead.Ok);
        Assert.Equal(0, dead.Added);
        Assert.NotEmpty(dead.Reason);
    }
}
