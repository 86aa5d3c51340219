// Replaces System.Collections.Generic.IReadOnlySet<T> (.NET 5+), which net48 lacks.
// net48's HashSet<T> cannot be made to implement a new interface, so this is a read-only view
// that a HashSet<T> converts to, holding the set and answering from it.
using System.Collections;

namespace System.Collections.Generic;

/// <summary>A read-only view of a set.</summary>
public sealed class IReadOnlySet<T>(ISet<T> set) : IReadOnlyCollection<T>
{
    public int Count => set.Count;

    public bool Contains(T item) => set.Contains(item);

    public IEnumerator<T> GetEnumerator() => set.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
}
