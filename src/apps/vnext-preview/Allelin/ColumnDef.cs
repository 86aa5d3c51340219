namespace Allelin;

/// <summary>Column definition. <see cref="Choices"/> names the permitted values of a select column.</summary>
internal sealed record ColumnDef(
    string Key, string Name, string Type = "text",
    IReadOnlyList<string>? Options = null, string Formula = "", string Unit = "",
    int? Decimals = null)
{
    public IReadOnlyList<string> Choices => Options ?? [];

    /// <summary>Whether this column's numbers add up.</summary>
    public bool Sums => CustomColumns.Sums(Type);

    /// <summary>Compares the permitted values by content rather than by list reference.</summary>
    public bool Equals(ColumnDef? other) =>
        other is not null && Key == other.Key && Name == other.Name && Type == other.Type &&
        Formula == other.Formula && Unit == other.Unit && Decimals == other.Decimals &&
        Choices.SequenceEqual(other.Choices);

    public override int GetHashCode() =>
        HashCode.Combine(Key, Name, Type, Formula, Unit, Decimals, Choices.Count);
}
