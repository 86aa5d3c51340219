/*
 * Builds the sheet scopes a dialog offers (this sheet, selected sheets and all sheets) and picks
 * the one that starts chosen. Callers convert between a choice's position and its kind with
 * IndexOf and KindAt. Key stores a kind as a string, and Indexes reads the page indexes for a
 * kind.
 */
namespace Allelin;

/// Which sheets a drawing or measurement looks at.
internal sealed class SheetScopeModel
{
    private readonly int _current;
    private readonly int _count;
    private readonly IReadOnlyList<int> _selected;
    public IReadOnlyList<Choice> Choices { get; }
    public SheetScopeKind Initial { get; }

    public SheetScopeModel(int current, int count, IEnumerable<int> selected,
        Func<int, string> label, bool offerThis = true, bool defaultAll = false,
        string? remembered = null, string? keep = null)
    {
        _count = Math.Max(0, count);
        // A current sheet outside 0 to count-1 falls back to the first sheet.
        _current = current >= 0 && current < _count ? current : 0;
        var picked = selected.Where(i => i >= 0 && i < _count).Distinct().OrderBy(i => i).ToList();
        // A single selected sheet counts as no selection, so the Selected choice stays disabled
        // unless two or more sheets are picked.
        _selected = picked.Count > 1 ? picked : Array.Empty<int>();
        var choices = new List<Choice>();
        if (offerThis) choices.Add(new Choice(SheetScopeKind.This, "This sheet (" + label(_current) + ")", true));
        choices.Add(new Choice(SheetScopeKind.Selected,
            _selected.Count > 0 ? $"Selected sheets ({_selected.Count})" : "Selected sheets (select them in Sheets)",
            Enabled: _selected.Count > 0));
        choices.Add(new Choice(SheetScopeKind.All, $"All sheets ({_count})", true));
        Choices = choices;
        // The default goes to a multi-sheet selection first, then to All when it is asked for or
        // "all" was remembered, then to this sheet if it is offered.
        var kind = _selected.Count > 0 ? SheetScopeKind.Selected
            : defaultAll || remembered == "all" ? SheetScopeKind.All
            : offerThis ? SheetScopeKind.This : SheetScopeKind.All;
        // A kept choice overrides the default only while it is still available, so "selected" is
        // ignored when nothing is selected.
        kind = (keep switch
        {
            "this" when offerThis => SheetScopeKind.This,
            "selected" when _selected.Count > 0 => SheetScopeKind.Selected,
            "all" => SheetScopeKind.All,
            _ => kind
        });
        Initial = kind;
    }

    public int IndexOf(SheetScopeKind kind)
    {
        for (var i = 0; i < Choices.Count; i++) if (Choices[i].Kind == kind) return i;
        // An unknown kind maps to the last entry, which is always All.
        return Choices.Count - 1;
    }

    /// <summary>
    /// Choices always has at least two entries, so the clamped index is valid.
    /// </summary>
    public SheetScopeKind KindAt(int index) => Choices[Math.Clamp(index, 0, Choices.Count - 1)].Kind;

    /// <summary>
    /// Produces the same strings the constructor accepts for remembered and keep.
    /// </summary>
    public static string Key(SheetScopeKind kind) => kind switch
    {
        SheetScopeKind.This => "this",
        SheetScopeKind.Selected => "selected",
        _ => "all"
    };

    /// The 0-based page indexes a scope refers to, in document order.
    public IReadOnlyList<int> Indexes(SheetScopeKind kind) => kind switch
    {
        SheetScopeKind.This => new[] { _current },
        SheetScopeKind.Selected => _selected,
        _ => Enumerable.Range(0, _count).ToList()
    };

    public sealed record Choice(SheetScopeKind Kind, string Title, bool Enabled);
}
