/*
 * Checks the command palette's search. Fuzzy.Match either rejects a candidate, by returning null,
 * or returns a score and the positions of the matched characters. PaletteQuery.Parse strips a
 * leading sign from the typed text and turns it into the set of entry kinds to search.
 */
namespace Allelin.Tests;

/// <summary>The palette's search: which entries a query finds and which ranks first.</summary>
public class FuzzyTests
{
    [Fact]
    public void Every_query_character_must_appear_in_order()
    {
        // The letters s, v, a occur in that order in "Save As", but v, s, a do not.
        Assert.NotNull(Fuzzy.Match("sva", "Save As"));
        Assert.Null(Fuzzy.Match("vsa", "Save As"));
    }

    [Fact]
    public void Matches_that_start_a_word_and_run_together_rank_first()
    {
        // In "Save As", "sa" matches the first two characters, S and a, one after the other. In
        // "Measure Area" the same two letters match far apart.
        var words = Fuzzy.Match("sa", "Save As")!.Value;
        var scattered = Fuzzy.Match("sa", "Measure Area")!.Value;
        Assert.True(words.score > scattered.score);
        // The hits are the character indexes of the matched letters in the candidate.
        Assert.Equal([0, 1], words.hits);
    }

    [Fact]
    public void A_leading_sign_limits_the_search_to_its_kinds()
    {
        // The sign is stripped, and the rest is lower-cased with its space removed.
        var tools = PaletteQuery.Parse("@Red Cloud");
        Assert.Equal("redcloud", tools.Query);
        Assert.Equal([PaletteKind.Tool, PaletteKind.Stamp], tools.Kinds!.OrderBy(k => k));
        Assert.Equal([PaletteKind.Sheet], PaletteQuery.Parse(">A-101").Kinds!);
        // Text with no sign leaves Kinds null rather than naming a set of kinds.
        Assert.Null(PaletteQuery.Parse("Save As").Kinds);
    }
}
