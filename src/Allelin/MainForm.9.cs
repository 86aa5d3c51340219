/*
 * Gives a nested search list entry a title, a hit index and its display text, and declares a
 * record holding a batch run's results, extra JSON and error.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private sealed partial class SearchListItem
    {
        public string Title { get; init; } = "";

        public int HitIndex { get; init; } = -1;

        /// <summary>
        /// A Hit item whose Hit is null falls through to the header form built from Title and
        /// Count.
        /// </summary>
        public override string ToString() => Kind switch
        {
            SearchItemKind.Hit when Hit != null => SearchText.Spoken(Hit),
            SearchItemKind.ModelHit => Title,
            _ => SearchText.SpokenHeader(Title, Count),
        };
    }

    private sealed record SetRun(List<BatchResult> Results, JsonObject? Extra, int Ms, string? Error);
}
