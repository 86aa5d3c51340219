using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// What the engine reports about one change to the outline. The whole
// outline is always in the same message and is what this side uses; the
// reason names what happened, for bookkeeping and the log.
internal sealed record OutlineChanged(string Reason, JsonArray Tree)
{
    public const string Type = "outline";
    public static OutlineChanged Parse(JsonElement m)
    {
        JsonArray tree = null;
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("tree", out JsonElement t) && t.ValueKind == JsonValueKind.Array)
            tree = JsonNode.Parse(t.GetRawText()) as JsonArray;
        return new(PageMessage.Str(m, "reason"), tree);
    }
}

// What a reload settles on: the tree read back off the disk, and the
// selection carried over onto it.
internal sealed record OutlineReloaded(OutlineTree Tree, IReadOnlyList<OutlineNode> Selection);

// The editing side of the outline panel.
//
// The tree the box edits is always the one on this side. Shipping the whole
// table every time an entry is keyed is what let two rewrites chase each
// other (the slowest one won, and the slower one was the keystroke that
// arrived late); a message carrying the full tree is honoured only when it
// is for the document the tree was read from.
internal sealed class OutlineSession
{
    private int _ticket;

    // Published now -- or not, when nothing has reached the engine to
    // receive it, or the engine has gone away since this side last heard
    // from it.
    public Func<JsonArray, bool> Send { get; set; }
    public OutlineTree Tree { get; private set; } = new();
    public int Sent { get; private set; }

    public void Show(OutlineTree tree)
    {
        _ticket++; // Anything already in the air is now answering the wrong document.
        Tree = tree;
    }

    // The tree this side holds has been authored as it stands; the box
    // will ask to be written back. Only a send the engine answered counts.
    public bool Commit()
    {
        _ticket++;
        if (Send == null || !Send(Tree.ToJson())) return false;
        Sent++;
        return true;
    }

    // A document reopen is getting an outline back. The ticket keeps a read
    // that had already been overtaken by an edit from building a tree the
    // box then refuses.
    public int BeginReload() => ++_ticket;
    public bool IsCurrent(int ticket) => ticket == _ticket;

    // The tree that came back off the disk, with what the reader had already
    // done to the one being replaced carried over. Null when the document it
    // was read for is no longer open.
    public OutlineReloaded Reload(int ticket, OutlineTree fresh, IEnumerable<OutlineNode> selected)
    {
        if (ticket != _ticket) return null;
        OutlineTree earlier = Tree;
        // Counterparts are worked out from the earlier tree while it is still
        // in place, since that is the one their paths were taken from.
        List<OutlineNode> kept = selected.Select(n => fresh.Counterpart(earlier, n)).OfType<OutlineNode>().Distinct().ToList();
        fresh.CarryOver(earlier);
        Tree = fresh;
        return new(fresh, kept);
    }

    // What a report carries this time, else what the document now says.
    public static OutlineTree TreeFor(OutlineChanged change, PageCallResult answer)
    {
        if (change.Tree != null) return OutlineTree.Parse(change.Tree.ToJsonString());
        return answer is { Ok: true } ? OutlineTree.Parse(answer.Value) : null;
    }
}
