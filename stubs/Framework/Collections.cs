// Replaces collection members that came after .NET Framework 4.8: ReferenceEqualityComparer,
// ConditionalWeakTable.AddOrUpdate and ChannelReader.ReadAllAsync.
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace System.Collections.Generic
{
    /// <summary>Compares objects by reference, whatever their own Equals says.</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>, IEqualityComparer
    {
        private ReferenceEqualityComparer() { }

        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
    }
}

namespace System.Runtime.CompilerServices
{
    public static class ConditionalWeakTableMembers
    {
        extension<TKey, TValue>(ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
        {
            /// <summary>Sets the key's value, replacing any it had.</summary>
            public void AddOrUpdate(TKey key, TValue value)
            {
                lock (table)
                {
                    table.Remove(key);
                    table.Add(key, value);
                }
            }
        }
    }
}

namespace System.Threading.Channels
{
    public static class ChannelReaderMembers
    {
        extension<T>(ChannelReader<T> reader)
        {
            /// <summary>Every item, as it is written, until the channel is completed.</summary>
            public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                    while (reader.TryRead(out var item))
                        yield return item;
            }
        }
    }
}
