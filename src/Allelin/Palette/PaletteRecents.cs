namespace Allelin;

/// <summary>The recents bookkeeping: the run to the front, the rest in their order,
/// twelve kept; reopening the palette shows the newest six. Pure — the store and the
/// window own the persistence.</summary>
internal static class PaletteRecents {

    /// <summary>How many recents survive a run — twice what reopening shows.</summary>
    public const int Kept = 12;

    /// <summary>The list after run <paramref name="id"/>: it first, the earlier order
    /// after it, twelve kept, the rest forgotten.</summary>
    public static List<string> Note(IEnumerable<string> recents, string id)
        => new[] { id }.Concat(recents.Where(r => r != id)).Take(Kept).ToList();
}
