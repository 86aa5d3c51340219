namespace Allelin;

/// <summary>A set of markups listed together under one heading.</summary>
internal sealed record MarkupGroup(string Key, string Title, IReadOnlyList<MarkupRow> Members)
{
    /// <summary>Whether any member is a measurement or stands for a group holding one.</summary>
    public bool HasMeasure => Members.Any(r => Measure.IsMeasureType(r.Type) || r.GroupMeasure);

    /// <summary>Loaded but not shown, i.e. part of a group that brought others along with it.</summary>
    public int Hidden => Members.Sum(r => Math.Max(1, r.GroupCount) - 1);

    /// <summary>Not just how many rows there are, since a group brings its other members in too.</summary>
    public int Count => Members.Count + Hidden;
}

/// <summary>A row in the flat listing, tagged with the index of the group it belongs to.</summary>
internal readonly record struct MarkupListItem(int Group, MarkupRow Row)
{
    /// <summary>A section's heading, which carries no row of its own.</summary>
    public bool IsHeader => Row is null;
}

/// <summary>The change between two versions of a listing. <see cref="Totals"/> says whether the totals need reading
/// again. <see cref="Items"/> names rows by their index in the flat listing rather than carrying them.</summary>
internal sealed record RowPatch(IReadOnlyList<int> Items, bool Totals);
