using System.Globalization;

namespace Allelin;

/// The rows a search produced, with the total the count line reports.
internal sealed record PaletteResult(IReadOnlyList<PaletteRow> Rows, int Total, string? Scope)
{
    /// The first selectable row, or -1 when there is none.
    public int First => Rows.ToList().FindIndex(r => !r.IsHeader);

    /// The selectable row `step` places from `current`, skipping headers and stopping at the ends.
    public int Step(int current, int step)
    {
        List<int> selectable = Enumerable.Range(0, Rows.Count).Where(i => !Rows[i].IsHeader).ToList();

        if (selectable.Count == 0)
        {
            return -1;
        }

        int index = selectable.IndexOf(current);
        int next = Math.Clamp(index < 0 ? (step > 0 ? step - 1 : 0) : index + step, 0, selectable.Count - 1);

        return selectable[next];
    }

    public string CountText =>
        Rows.Count == 0
            ? ""
            : Total.ToString(CultureInfo.CurrentCulture) + (Total == 1 ? " result" : " results");
}
