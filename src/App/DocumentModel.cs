using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The open document as the page describes it: its markups in document order, its sheets, the custom
/// columns and the revision the page gave it. Read from the page's <c>getModel()</c> answer,
/// <c>{ rev, markups: [...], pages: [{ index, width, height, rotate, label, title, sheet, rev, scale,
/// viewports }...], labels: [...], columns: [...], loading: { done, total } }</c>; every field may be
/// missing. A <c>labels</c> entry names its sheet over the sheet's own <c>label</c>.
/// </summary>
/// <remarks>
/// A delta (<c>getModelDelta(rev)</c>, or pushed with a markups message) has the same fields plus
/// <c>from</c>, the revision it was made on, and <c>removed</c>, the ids that went: its markups are
/// the changed and the new ones, and pages, labels and columns come only when they changed. A delta
/// from no revision (<c>from</c> missing or -1) is the whole model.
/// </remarks>
internal sealed class DocumentModel
{
    private readonly List<JsonObject> _markups = [];
    private readonly Dictionary<string, JsonObject> _byId = new(StringComparer.Ordinal);
    private JsonArray _pages = [];

    /// <summary>No document: no markups and no sheets.</summary>
    public static DocumentModel Empty { get; } = new();

    private DocumentModel() { }

    /// <summary>The revision the page gave this model; null when it gives none, and deltas can't be asked for.</summary>
    public long? Rev { get; private set; }

    public IReadOnlyList<JsonObject> Markups => _markups;

    /// <summary>The sheets' entries, one per page, in page order.</summary>
    public JsonArray Pages => _pages;

    public int PageCount => _pages.Count;

    public IReadOnlyList<ColumnDef> Columns { get; private set; } = [];

    /// <summary>How far the page is through loading the markups, while it loads them in parts.</summary>
    public (int Done, int Total)? Loading { get; private set; }

    /// <summary>What the list's totals band says while the markups load; null once they are in.</summary>
    public string? LoadingText => Loading is (var done, var total)
        ? total > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Loading markups · {Math.Min(done, total)} of {total}")
            : "Loading markups…"
        : null;

    /// <summary>Reads the page's model.</summary>
    /// <exception cref="FormatException">The answer is not a JSON object.</exception>
    public static DocumentModel Parse(string json)
    {
        var model = new DocumentModel();
        model.Take(Read(json), whole: true);
        return model;
    }

    /// <summary>A model of the given sheets, markups and column definitions.</summary>
    public static DocumentModel FromParts(JsonArray pages, JsonArray markups, JsonNode? columns)
    {
        var model = new DocumentModel { _pages = pages, Columns = CustomColumns.Parse(columns) };
        foreach (var markup in markups.OfType<JsonObject>()) model.Add(markup);
        return model;
    }

    /// <summary>Applies a delta the page pushed. A whole model replaces <paramref name="model"/>; a
    /// delta made on another revision than the model's is not applied, and gives null.</summary>
    /// <exception cref="FormatException">The delta is not a JSON object.</exception>
    public static ModelDelta? Push(ref DocumentModel model, string delta)
    {
        var o = Read(delta);
        if (From(o) is not null) return model.Apply(o);
        model = new DocumentModel();
        model.Take(o, whole: true);
        return new ModelDelta([.. model._byId.Keys], false);
    }

    /// <summary>Applies the page's answer to <c>getModelDelta(Rev)</c>; null when it was not made on
    /// this model's revision, and the whole model has to be read.</summary>
    /// <exception cref="FormatException">The answer is not a JSON object.</exception>
    public ModelDelta? ApplyDelta(string json) => Apply(Read(json));

    /// <summary>The markup with this id, or null.</summary>
    public JsonObject? Find(string id) => _byId.TryGetValue(id, out var markup) ? markup : null;

    /// <summary>The markups on a sheet, in document order.</summary>
    public IEnumerable<JsonObject> OnPage(int page) => _markups.Where(m => Markup.Page(m) == page);

    /// <summary>How many markups each sheet carries; the page's unknown annotations are not counted.</summary>
    public IReadOnlyDictionary<int, int> CountsByPage()
    {
        var counts = new Dictionary<int, int>();
        foreach (var markup in _markups.Where(m => Markup.Type(m) != "unknown"))
        {
            var page = Markup.Page(markup);
            counts[page] = counts.TryGetValue(page, out var n) ? n + 1 : 1;
        }
        return counts;
    }

    /// <summary>A sheet's entry, or null past the last sheet.</summary>
    public JsonObject? PageInfo(int index) => index >= 0 && index < _pages.Count ? _pages[index] as JsonObject : null;

    /// <summary>The sheet's name as the document has it; "" when it has none.</summary>
    public string RawLabelFor(int index) => Markup.Text(PageInfo(index), "label");

    /// <summary>The sheet's name, or its number from 1 when it has none.</summary>
    public string LabelFor(int index)
        => RawLabelFor(index) is { } label && !string.IsNullOrWhiteSpace(label)
            ? label
            : (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The sheet's title; "" when it has none.</summary>
    public string TitleFor(int index) => Markup.Text(PageInfo(index), "title");

    /// <summary>Whether the sheet measures at the default scale, having no scale of its own.</summary>
    public bool UsesDefaultScale(int index) => PageInfo(index)?["scale"] is not JsonObject;

    /// <summary>The sheet's own scale, with <paramref name="fallback"/> where it has none or leaves a field out.</summary>
    public Scale ScaleOrDefault(int index, Scale fallback) => Scale.FromJson(PageInfo(index)?["scale"], fallback);

    /// <summary>The sheet's own scale, or where it has none the first default, 1/8" = 1'-0" shown to the 1/16.</summary>
    public Scale ScaleFor(int index) => ScaleOrDefault(index, Measure.Presets[2].ToScale(16));

    /// <summary>The sheet's scale and its scale regions as JSON (<c>{ scale, viewports }</c>, each
    /// when the sheet has it), so two readings compare as text.</summary>
    public string ScalesJson(int index)
    {
        var scales = new JsonObject();
        if (PageInfo(index) is { } page)
            foreach (var key in new[] { "scale", "viewports" })
                if (page[key] is { } value) scales[key] = value.DeepClone();
        return scales.ToJsonString();
    }

    /// <summary>Renames sheets: a name, or null to show the sheet's number. Sheets left out keep theirs.</summary>
    public void ApplyLabels(IReadOnlyDictionary<int, string?> labels) => SetAll("label", labels);

    /// <summary>Retitles sheets the same way.</summary>
    public void ApplyTitles(IReadOnlyDictionary<int, string?> titles) => SetAll("title", titles);

    private void SetAll(string key, IReadOnlyDictionary<int, string?> values)
    {
        foreach (var (index, value) in values)
        {
            if (PageInfo(index) is not { } page) continue;
            if (value is null) page.Remove(key);
            else page[key] = value;
        }
    }

    private static JsonObject Read(string json)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException error)
        {
            throw new FormatException("The drawing view's model is not JSON.", error);
        }
        return node as JsonObject ?? throw new FormatException("The drawing view's model is not an object.");
    }

    // The revision a delta was made on; null for a whole model.
    private static long? From(JsonObject o) => Whole(o["from"]) is { } from && from >= 0 ? from : null;

    private ModelDelta? Apply(JsonObject delta)
    {
        if (From(delta) is not { } from || from != Rev) return null;
        var inPlace = true;
        var changed = new List<string>();
        if (delta["removed"] is JsonArray removed)
        {
            var gone = new HashSet<string>(removed.Select(id => id is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
                .Where(id => id.Length > 0 && _byId.ContainsKey(id)), StringComparer.Ordinal);
            if (gone.Count > 0)
            {
                inPlace = false;
                _markups.RemoveAll(m => gone.Contains(Markup.Id(m)));
                foreach (var id in gone) _byId.Remove(id);
            }
        }
        foreach (var markup in (delta["markups"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = Markup.Id(markup);
            if (id.Length > 0 && _byId.TryGetValue(id, out var old))
            {
                _markups[_markups.IndexOf(old)] = markup;
                _byId[id] = markup;
            }
            else
            {
                Add(markup);
                inPlace = false;
            }
            if (id.Length > 0) changed.Add(id);
        }
        if (delta.ContainsKey("pages") || delta.ContainsKey("labels") || delta.ContainsKey("columns")) inPlace = false;
        Take(delta, whole: false);
        return new ModelDelta(changed.Distinct(StringComparer.Ordinal).ToList(), inPlace);
    }

    // The fields a model and a delta share; a whole model also brings its markups, and a delta only
    // the sheets and columns it names.
    private void Take(JsonObject o, bool whole)
    {
        Rev = Whole(o["rev"]);
        Loading = o["loading"] is JsonObject loading ? (Count(loading["done"]), Count(loading["total"])) : null;
        if (whole)
            foreach (var markup in (o["markups"] as JsonArray ?? []).OfType<JsonObject>())
                Add(markup);
        if (whole || o.ContainsKey("pages"))
        {
            _pages = o["pages"] as JsonArray ?? [];
            o.Remove("pages"); // the sheets are the model's own now, free to be handed on
        }
        if (whole || o.ContainsKey("columns"))
            Columns = CustomColumns.Parse(o["columns"]);
        if (o["labels"] is JsonArray labels)
            for (var i = 0; i < labels.Count && i < _pages.Count; i++)
                if (labels[i] is JsonValue v && v.TryGetValue<string>(out var label) && label.Length > 0
                    && _pages[i] is JsonObject page)
                    page["label"] = label;
    }

    private void Add(JsonObject markup)
    {
        _markups.Add(markup);
        var id = Markup.Id(markup);
        if (id.Length > 0 && !_byId.ContainsKey(id)) _byId[id] = markup;
    }

    private static int Count(JsonNode? node) => (int)Math.Max(0, Math.Min(Whole(node) ?? 0, int.MaxValue));

    // A whole number; null when absent, not a number or not whole.
    private static long? Whole(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return v.TryGetValue<double>(out var d) && double.IsFinite(d) && d == Math.Floor(d)
            && Math.Abs(d) < 9e15 ? (long)d : null;
    }
}
