using System.Text.Json.Nodes;

namespace Allelin;

// One row of the PDF's own outline, kept as the engine sent it. Every field
// the viewer did not change - the target, its zoom and view parameters, any
// key Allelin has never heard of - is preserved untouched on save.
internal sealed class OutlineNode
{
    public OutlineNode(JsonObject item)
    {
        JsonObject copy = (JsonObject)item.DeepClone();
        copy.Remove("depth");
        copy.Remove("children");
        Item = copy;
    }

    public JsonObject Item { get; }
    public List<OutlineNode> Children { get; } = new();
    public OutlineNode Parent { get; set; }
    public string Title
    {
        get => Item["title"] is JsonValue v && v.TryGetValue<string>(out string s) && s.Length > 0 ? s : "Untitled";
        set => Item["title"] = value;
    }
    public int? Page
    {
        get => Item["page"] is JsonValue v && v.TryGetValue<int>(out int page) && page >= 0 ? page : null;
    }
    public string Url => Item["url"] is JsonValue v && v.TryGetValue<string>(out string s) ? s : "";
    public bool Open
    {
        get => Item["open"] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : true;
        set => Item["open"] = value;
    }
    public int Depth
    {
        get { int d = 0; for (OutlineNode p = Parent; p != null; p = p.Parent) d++; return d; }
    }
    public BookmarkRow Row => new(Title, Page, Depth, Url, (JsonObject)Item.DeepClone());

    // Always written as `children`, never flattened: the box round-trips an
    // outline it does not support, and a tree the input cannot show is read
    // back the same way.
    public JsonObject ToJson()
    {
        JsonObject copy = (JsonObject)Item.DeepClone();
        if (Children.Count == 0) copy.Remove("open");
        else copy["children"] = new JsonArray(Children.Select(c => (JsonNode)c.ToJson()).ToArray());
        return copy;
    }

    public bool IsAncestorOf(OutlineNode other)
    {
        for (OutlineNode p = other.Parent; p != null; p = p.Parent)
            if (ReferenceEquals(p, this)) return true;
        return false;
    }
}
