using System.Windows.Forms;

namespace Allelin;

/// <summary>What the options column shows: a title and its option groups. With no groups
/// the column title comes from OptionsBarRules.</summary>
internal sealed record OptionsState(string Title, IReadOnlyList<OptionGroup> Groups, bool Stamp = false, bool Selection = false)
{
    public bool NoOptions => Groups.Count == 0;

    public string ColumnTitle => NoOptions ? OptionsBarRules.NoOptionsTitle(Title) : Title;

    public string Key => string.Join(",", Groups) + "|" + Title + (Stamp ? "|stamp" : "");
}
