namespace Allelin;

/// <summary>
/// Which stamp each file's search index was last noted under this session, so a file whose
/// stamp has changed no longer reads as held. Keyed with the set's path comparer.
/// </summary>
internal sealed class TextIndexMemory
{
    public bool Holds(string key, string stamp)
    {
        lock (_gate)
        {
            return _held.TryGetValue(key, out string? held) && held == stamp;
        }
    }

    public void Note(string key, string stamp)
    {
        lock (_gate)
        {
            _held[key] = stamp;
        }
    }

    /// <summary>Drops what was noted for this file.</summary>
    public void Forget(string key)
    {
        lock (_gate)
        {
            _held.Remove(key);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _held.Clear();
        }
    }

    /// <summary>How many files are noted.</summary>
    public int Count
    {
        get { lock (_gate) { return _held.Count; } }
    }

    public bool Has(string key)
    {
        lock (_gate)
        {
            return _held.ContainsKey(key);
        }
    }

    private readonly Dictionary<string, string> _held = new(SetPaths.Comparer);
    private readonly object _gate = new();
}
