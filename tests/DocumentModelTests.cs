using System.Text.Json.Nodes;

namespace Allelin.Tests;

/// <summary>Reading the page's model and its markups, and keeping the model current with deltas.</summary>
public class DocumentModelTests
{
    // What the drawing view answers getModel() with: a revision, two markups, three sheets (the
    // second named by the labels list, the third by its own entry) and one custom column.
    private const string Model = """
        { "rev": 4,
          "markups": [
            { "id": "a", "type": "rect", "page": 0, "subject": "Door", "status": "Accepted",
              "created": "2024-05-01T09:30:00.000Z", "columns": { "col0": "Oak", "col1": 12 } },
            { "id": "b", "type": "measureCount", "page": 2, "geometry": { "points": [[1, 2], [3, 4], [5, 6]] } },
            { "id": "c", "type": "unknown", "page": 2 } ],
          "pages": [ { "index": 0, "width": 612, "height": 792 }, { "index": 1 }, { "index": 2, "label": "A-103", "title": "Roof plan" } ],
          "labels": [ null, "A-102" ],
          "columns": [ { "key": "col0", "name": "Finish", "type": "text" } ] }
        """;

    [Fact]
    public void The_stand_in_page_answer_is_a_model()
    {
        var model = DocumentModel.Parse("""{ "rev": 0, "markups": [], "pages": [{ "index": 0 }, { "index": 1 }], "labels": [], "columns": [] }""");
        Assert.Equal(0, model.Rev);
        Assert.Equal(2, model.PageCount);
        Assert.Empty(model.Markups);
        Assert.Equal("2", model.LabelFor(1));
    }

    [Fact]
    public void A_model_reads_its_sheets_markups_and_columns()
    {
        var model = DocumentModel.Parse(Model);
        Assert.Equal(3, model.PageCount);
        Assert.Equal(["1", "A-102", "A-103"], Enumerable.Range(0, 3).Select(model.LabelFor));
        Assert.Equal("", model.RawLabelFor(0));
        Assert.Equal("Roof plan", model.TitleFor(2));
        Assert.Equal("Door", Markup.Subject(model.Find("a")!));
        Assert.Null(model.Find("z"));
        Assert.Equal("Finish", Assert.Single(model.Columns).Name);
        Assert.Equal([(0, 1), (2, 1)], model.CountsByPage().OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
        Assert.Equal(["b", "c"], model.OnPage(2).Select(Markup.Id));
        Assert.Null(model.PageInfo(3));
    }

    [Fact]
    public void Missing_or_odd_fields_read_as_empty_but_an_answer_that_is_not_an_object_does_not()
    {
        var model = DocumentModel.Parse("""{ "markups": 3, "pages": "none", "rev": "4" }""");
        Assert.Null(model.Rev);
        Assert.Equal(0, model.PageCount);
        Assert.Empty(model.Markups);
        Assert.Empty(model.Columns);
        Assert.Throws<FormatException>(() => DocumentModel.Parse("not json"));
        Assert.Throws<FormatException>(() => DocumentModel.Parse("[]"));
    }

    [Fact]
    public void A_markup_field_that_is_absent_or_of_another_kind_reads_as_empty()
    {
        var m = JsonNode.Parse("""{ "id": "a", "subject": 7, "page": "2", "locked": "yes", "status": "", "modified": "yesterday" }""")!.AsObject();
        Assert.Equal("a", Markup.Text(m, "id"));
        Assert.Equal("", Markup.Text(m, "subject"));
        Assert.Equal("", Markup.Text(m, "contents"));
        Assert.Equal("", Markup.Text(null, "id"));
        Assert.Equal(0, Markup.Page(m));
        Assert.False(Markup.Locked(m));
        Assert.Null(Markup.Status(m));
        Assert.Null(Markup.Modified(m));
        Assert.Empty(Markup.Holes(m));
        Assert.Empty(Markup.Columns(m));
    }

    [Fact]
    public void A_markup_reads_its_dates_counts_and_column_values()
    {
        var model = DocumentModel.Parse(Model);
        var door = model.Find("a")!;
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 9, 30, 0, TimeSpan.Zero), Markup.Created(door));
        Assert.Equal("2024-05-01T09:30:00.000Z", Markup.Iso(Markup.Created(door)!.Value));
        Assert.Equal("Accepted", Markup.Status(door));
        Assert.Equal("12", Markup.Columns(door)["col1"]);
        Assert.Equal(3, Markup.Points(model.Find("b")!).Count);
    }

    [Fact]
    public void A_delta_that_only_changes_markups_patches_them_in_place()
    {
        var model = DocumentModel.Parse(Model);
        var change = model.ApplyDelta("""{ "from": 4, "rev": 5, "markups": [ { "id": "a", "type": "rect", "page": 0, "subject": "Window" } ] }""");
        Assert.NotNull(change);
        Assert.True(change.InPlace);
        Assert.Equal(["a"], change.Changed);
        Assert.Equal(5, model.Rev);
        Assert.Equal("Window", Markup.Subject(model.Find("a")!));
        Assert.Equal(["a", "b", "c"], model.Markups.Select(Markup.Id));
        Assert.Equal(3, model.PageCount);
    }

    [Fact]
    public void A_delta_that_adds_removes_or_renames_sheets_rebuilds()
    {
        var model = DocumentModel.Parse(Model);
        var change = model.ApplyDelta("""{ "from": 4, "rev": 5, "removed": ["b"], "markups": [ { "id": "d", "page": 1 } ], "labels": [ "A-101" ] }""")!;
        Assert.False(change.InPlace);
        Assert.Equal(["a", "c", "d"], model.Markups.Select(Markup.Id));
        Assert.Null(model.Find("b"));
        Assert.Equal("A-101", model.LabelFor(0));
        Assert.False(change.Then(new ModelDelta(["a"], true)).InPlace);
    }

    [Fact]
    public void A_delta_made_on_another_revision_is_not_applied()
    {
        var model = DocumentModel.Parse(Model);
        Assert.Null(model.ApplyDelta("""{ "from": 3, "rev": 5, "removed": ["a"] }"""));
        Assert.Null(model.ApplyDelta("""{ "rev": 5, "markups": [] }"""));
        Assert.Equal(4, model.Rev);
        Assert.Equal(3, model.Markups.Count);
    }

    [Fact]
    public void A_pushed_whole_model_replaces_the_model_and_says_when_loading_ends()
    {
        var model = DocumentModel.Empty;
        var first = DocumentModel.Push(ref model, """{ "from": -1, "rev": 1, "markups": [ { "id": "a" } ], "pages": [ {} ], "loading": { "done": 1, "total": 2 } }""");
        Assert.NotSame(DocumentModel.Empty, model);
        Assert.Empty(DocumentModel.Empty.Markups);
        Assert.False(first!.InPlace);
        Assert.Equal((1, 2), model.Loading);
        Assert.NotNull(model.LoadingText);
        var rest = DocumentModel.Push(ref model, """{ "from": 1, "rev": 2, "markups": [ { "id": "b" } ] }""");
        Assert.Equal(["b"], rest!.Changed);
        Assert.Null(model.Loading);
        Assert.Null(model.LoadingText);
        Assert.Equal(2, model.Markups.Count);
        Assert.Null(DocumentModel.Push(ref model, """{ "from": 7, "rev": 8 }"""));
    }

    [Fact]
    public void The_page_takes_pushed_deltas_only_when_it_says_so()
    {
        Assert.True(ModelPush.Took("""{ "modelDeltas": true, "chunkedLoad": true }"""));
        Assert.False(ModelPush.Took("""{ "modelDeltas": false }"""));
        Assert.False(ModelPush.Took(""));
        Assert.False(ModelPush.Took(null));
        Assert.False(ModelPush.Took("yes"));
    }
}
