using System.Text.Json.Nodes;

namespace Allelin;

// The whole document outline, as an editable tree.
//
// Built from the engine's flat pre-order listing: entry i is the child of the
// nearest preceding entry with a smaller depth. That is the form PDF.js
// returns and the form it takes back, and every mutation works on the tree
// rather than on that list, so the depth a row is displayed at cannot
// disagree with the nesting it is saved at.
internal sealed class OutlineTree
{
    public List<OutlineNode> Roots { get; } = new();

    // Nothing to display. True for a document that genuinely has no
    // outline and for one whose outline failed to read: both get the same
    // overlay, and neither may run the background parse for it, which in a
    // broken document hangs the app rather than failing.
    public bool IsEmpty => Roots.Count == 0;

    // The unedited tree is exactly what the engine sent, which is what
    // keeps `open` and `newWindow` alive.
    public bool Edited { get; private set; }

    // Every node in the tree.
    public int Count => Walk().Count();

    public static OutlineTree Parse(string json)
    {
        OutlineTree tree = new();
        if (string.IsNullOrWhiteSpace(json)) return tree;
        try { tree.Load(JsonNode.Parse(json) as JsonArray); } catch (System.Text.Json.JsonException) { tree.Roots.Clear(); }
        return tree;
    }

    // The tree straight off the wire. Anything else is an empty outline.
    public static OutlineTree Parse(System.Text.Json.JsonElement value) => Parse(value.ValueKind == System.Text.Json.JsonValueKind.Array
        ? value.GetRawText() : null);

    // Tolerant of both shapes that cross the seam: the editor's own writes
    // arrive as nested children, a file the engine numbered arrives flat.
    // Nested entries win when both are present.
    private void Load(JsonArray items)
    {
        Roots.Clear();
        Edited = false;
        if (items == null) return;
        bool flat = items.OfType<JsonObject>().Any(o => o.ContainsKey("depth"))
            && !items.OfType<JsonObject>().Any(o => o["children"] is JsonArray);
        if (!flat)
        {
            foreach (JsonObject o in items.OfType<JsonObject>()) Roots.Add(Build(o, null));
            return;
        }
        List<(int Depth, OutlineNode Node)> stack = new();
        foreach (JsonObject o in items.OfType<JsonObject>())
        {
            int depth = o["depth"] is JsonValue d && d.TryGetValue<int>(out int n) ? Math.Max(0, n) : 0;
            OutlineNode node = new(o);
            while (stack.Count > 0 && stack[^1].Depth >= depth) stack.RemoveAt(stack.Count - 1);
            if (stack.Count > 0) { node.Parent = stack[^1].Node; stack[^1].Node.Children.Add(node); }
            else Roots.Add(node);
            stack.Add((depth, node));
        }
    }

    private static OutlineNode Build(JsonObject o, OutlineNode parent)
    {
        OutlineNode node = new(o) { Parent = parent };
        if (o["children"] is JsonArray children)
            foreach (JsonObject c in children.OfType<JsonObject>()) node.Children.Add(Build(c, node));
        return node;
    }

    // Pre-order, the order the import and the writer both use.
    public IEnumerable<OutlineNode> Walk() => Walk(Roots);

    private static IEnumerable<OutlineNode> Walk(IEnumerable<OutlineNode> nodes)
    {
        foreach (OutlineNode n in nodes)
        {
            yield return n;
            foreach (OutlineNode c in Walk(n.Children)) yield return c; 
        }
    }

    public IReadOnlyList<BookmarkRow> Rows() => Walk().Select(n => n.Row).ToList();

    // Substring match on the title, case-insensitive: "mid" finds
    // "Midship Section". Order is preserved, so matches still nest the way
    // they did in the whole document.
    public IReadOnlyList<OutlineNode> Match(string query)
    {
        string q = (query ?? "").Trim();
        return q.Length == 0
            ? Walk().ToList()
            : Walk().Where(n => n.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    public JsonArray ToJson() => new(Roots.Select(r => (JsonNode)r.ToJson()).ToArray());

    public IReadOnlyList<OutlineNode> SiblingsOf(OutlineNode n) => n.Parent?.Children ?? (IReadOnlyList<OutlineNode>)Roots;

    // Ordinal addresses: a node's position among its siblings, from the
    // root down, stable across every edit to either tree.
    public List<int> PathOf(OutlineNode node)
    {
        List<int> path = new();
        for (OutlineNode n = node; n != null; n = n.Parent)
        {
            int at = (n.Parent?.Children ?? Roots).IndexOf(n);
            if (at < 0) return null;
            path.Insert(0, at);
        }
        return path;
    }

    public OutlineNode NodeAt(IReadOnlyList<int> path)
    {
        IReadOnlyList<OutlineNode> level = Roots;
        OutlineNode node = null;
        foreach (int i in path)
        {
            if (i < 0 || i >= level.Count) return null;
            node = level[i];
            level = node.Children;
        }
        return node;
    }

    // The same outline on another tree: the node carrying the label at this
    // ordinal path when it is still there, otherwise a label match. A retitled
    // outline can carry the same title any number of times, so the title alone
    // cannot say which of several identically titled nodes to light up; the
    // open document's position in this one is what that bookkeeping still has.
    public OutlineNode Counterpart(OutlineTree other, OutlineNode node)
    {
        List<int> path = other.PathOf(node);
        if (path != null)
        {
            OutlineNode candidate = NodeAt(path);
            if (candidate != null && candidate.Title == node.Title) return candidate; 
        }
        List<OutlineNode> matches = Walk().Where(n => n.Title == node.Title).ToList();
        return matches.FirstOrDefault(n => n.Page == node.Page && n.Url == node.Url) ?? matches.FirstOrDefault();
    }

    // What a tree that was just re-read off the disk still knows about the one
    // on screen: whether it has unwritten changes, and which branches the
    // reader had opened. The label is the anchor where an ordinal path has
    // stopped meaning the same thing. The freshly built tree keeps its own
    // `open` and `newWindow` bits for everything else.
    public void CarryOver(OutlineTree earlier)
    {
        Edited = earlier.Edited;
        // Keyed by position together with the label: a retitled outline can
        // carry the same title any number of times, and the label alone cannot
        // say which of those branches the reader had opened.
        foreach (OutlineNode n in Walk())
        {
            if (n.Children.Count == 0) continue;
            List<int> path = PathOf(n);
            if (path == null) continue;
            OutlineNode mine = earlier.NodeAt(path);
            if (mine is { Children.Count: > 0 } && mine.Title == n.Title) n.Open = mine.Open;
        }
    }

    // Insert an entry next to the selection or under it.
    public OutlineNode Insert(JsonObject item, OutlineNode selected, bool asChild)
    {
        OutlineNode node = new(item);
        if (asChild && selected != null)
        {
            node.Parent = selected;
            selected.Children.Add(node);
            selected.Open = true;
        }
        else if (selected != null)
        {
            node.Parent = selected.Parent;
            List<OutlineNode> siblings = selected.Parent?.Children ?? Roots;
            int at = siblings.IndexOf(selected);
            siblings.Insert(at < 0 ? siblings.Count : at + 1, node);
        }
        else Roots.Add(node);
        Edited = true;
        return node;
    }

    // Set a list of entries at the top level: in place of the whole tree
    // when replacing, otherwise after what is already there. Either way it
    // is one edit.
    public void SetAll(IEnumerable<JsonObject> items, bool replace)
    {
        List<OutlineNode> added = items.Select(i => new OutlineNode(i)).ToList();
        if (replace) Roots.Clear();
        Roots.AddRange(added);
        Edited = true;
    }

    // Delete takes what is selected, top level of that selection only: a
    // selected child rides along with its own selected parent instead of
    // being removed twice.
    public static List<OutlineNode> TopLevel(IEnumerable<OutlineNode> nodes)
    {
        List<OutlineNode> all = nodes.ToList();
        return all.Where(n => !all.Any(o => !ReferenceEquals(o, n) && o.IsAncestorOf(n))).ToList();
    }

    public int Delete(IEnumerable<OutlineNode> nodes)
    {
        List<OutlineNode> gone = TopLevel(nodes);
        foreach (OutlineNode n in gone) Remove(n);
        if (gone.Count > 0) Edited = true;
        return gone.Count;
    }

    private void Remove(OutlineNode n)
    {
        (n.Parent?.Children ?? Roots).Remove(n);
        n.Parent = null;
    }

    // The title a rename settles on, or null when nothing should change.
    public static string RenameTitle(string original, string typed)
    {
        if (typed == null) return null;
        string title = typed.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        return title.Length == 0 || title == original ? null : title;
    }

    // Cancel writes nothing: the title stays.
    public bool Rename(OutlineNode node, string typed)
    {
        string title = RenameTitle(node.Title, typed);
        if (title == null) return false;
        node.Title = title;
        Edited = true;
        return true;
    }

    // A node cannot be moved onto itself or under one of its own descendants.
    public static bool CanMove(IEnumerable<OutlineNode> moving, OutlineNode parent)
        => parent == null || !moving.Any(m => ReferenceEquals(m, parent) || m.IsAncestorOf(parent));

    // Where a whole-height drop lands under the cursor: the target's own
    // parent, at the end, or at the target's place among its siblings.
    public (OutlineNode Parent, int Index) Place(OutlineNode target, DropZone zone)
    {
        if (zone == DropZone.Onto) return (target, -1);
        int at = (target.Parent?.Children ?? Roots).IndexOf(target);
        return (target.Parent, zone == DropZone.Before ? at : at + 1);
    }

    // Which part of a row the cursor is on: the outer quarters place the
    // dragged rows relative to it, the middle half nests them inside. The
    // two lines and the nested frame are one picture.
    public static DropZone ZoneAt(double fraction)
        => fraction < 0.25 ? DropZone.Before : fraction > 0.75 ? DropZone.After : DropZone.Onto;

    // Drag-and-drop writes the tree like every other edit. A move into a
    // node's own subtree is refused.
    public bool Move(IEnumerable<OutlineNode> nodes, OutlineNode parent, int index)
    {
        List<OutlineNode> moving = TopLevel(nodes);
        if (moving.Count == 0 || !CanMove(moving, parent)) return false;
        List<OutlineNode> siblings = parent?.Children ?? Roots;
        int at = index < 0 ? siblings.Count : Math.Min(index, siblings.Count);
        at -= moving.Count(m => ReferenceEquals(m.Parent, parent) && siblings.IndexOf(m) is var i && i >= 0 && i < at);
        foreach (OutlineNode n in moving) Remove(n);
        for (int i = 0; i < moving.Count; i++)
        {
            moving[i].Parent = parent;
            List<OutlineNode> into = parent?.Children ?? Roots;
            into.Insert(Math.Min(at + i, into.Count), moving[i]);
        }
        if (parent != null) parent.Open = true;
        Edited = true;
        return true;
    }
}
