/*
 * Checks PrintRange.Parse, which turns the text typed in the Print dialog into zero-based sheet
 * indexes. Pages are kept in the order given and each appears once. Sheet labels are matched
 * before numbers, and any text it cannot read, or any page out of range, gives null for the whole
 * range.
 */
namespace Allelin.Tests;

/// <summary>The page range typed in the Print dialog: which sheets are printed.</summary>
public class PrintRangeTests
{
    [Fact]
    public void Reads_pages_and_spans_in_the_order_given_each_once()
    {
        // Commas and semicolons both separate entries. Pages 3, 1, 5–7 become indexes 2, 0, 4, 5,
        // 6, and the repeated 6 is dropped.
        Assert.Equal([2, 0, 4, 5, 6], PrintRange.Parse("3, 1; 5-7, 6", 10));
    }

    [Fact]
    public void An_open_span_runs_from_the_first_or_to_the_last_page()
    {
        // An open start runs from page 1, and an open end runs to the last page.
        Assert.Equal([0, 1], PrintRange.Parse("-2", 4));
        Assert.Equal([2, 3], PrintRange.Parse("3-", 4));
    }

    [Fact]
    public void A_page_label_is_looked_up_before_the_numbers()
    {
        // "a-101" resolves to index 0, whose label differs only in case, rather than to index 2,
        // and it is not read as a span. "2" matches the label on index 1.
        var labels = new Dictionary<int, string> { [0] = "A-101", [1] = "2", [2] = "a-101" };
        Assert.Equal([0, 1], PrintRange.Parse("a-101, 2", 3, labels));
    }

    [Theory]
    [InlineData("")]
    [InlineData("0")]
    [InlineData("4")]
    [InlineData("3-2")]
    [InlineData("one")]
    public void Anything_not_understood_is_no_range(string text)
    {
        // 0 and 4 are outside pages 1–3, 3-2 runs backwards, and "one" is not a number.
        Assert.Null(PrintRange.Parse(text, 3));
    }
}
