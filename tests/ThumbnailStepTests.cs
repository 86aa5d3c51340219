/*
 * Checks ThumbnailStep, the Larger and Smaller Thumbnails commands. Next returns the new strip
 * paper size or the new list size, leaving the other null, and it returns two nulls when there is
 * no further step. Can reports whether a step exists. ListThumbnails stores the list size as a key
 * and gives the size of each well.
 */
namespace Allelin.Tests;

/// <summary>Larger and Smaller Thumbnails: the strip's paper steps and the Sheets list's sizes.</summary>
public class ThumbnailStepTests
{
    [Fact]
    public void The_strip_steps_through_the_paper_sizes_and_a_dragged_size_lands_on_a_step()
    {
        // The first argument picks the strip. It moves from 72 to the next paper step, 96, and the
        // list size is ignored.
        Assert.Equal((96, null), ThumbnailStep.Next(true, 72, ListThumbnailSize.Medium, 1));
        // A dragged 118 is not a step, so stepping up lands on 128 and stepping down lands on 96,
        // the nearest step each way.
        Assert.Equal((128, null), ThumbnailStep.Next(true, 118, ListThumbnailSize.Medium, 1));
        Assert.Equal((96, null), ThumbnailStep.Next(true, 118, ListThumbnailSize.Medium, -1));
        // The smallest step, 72, cannot go smaller, and the largest, 320, cannot go larger.
        Assert.Equal((null, null), ThumbnailStep.Next(true, 72, ListThumbnailSize.Medium, -1));
        Assert.Equal((null, null), ThumbnailStep.Next(true, 320, ListThumbnailSize.Medium, 1));
        // For the strip, Can depends only on the paper size, not on the list size.
        Assert.False(ThumbnailStep.Can(true, 320, ListThumbnailSize.Small, 1));
        Assert.True(ThumbnailStep.Can(true, 320, ListThumbnailSize.Small, -1));
    }

    [Fact]
    public void The_list_steps_through_its_sizes_and_stops_at_either_end()
    {
        // For the list, Medium steps to Large or to Small, and the paper size plays no part.
        Assert.Equal((null, ListThumbnailSize.Large), ThumbnailStep.Next(false, 72, ListThumbnailSize.Medium, 1));
        Assert.Equal((null, ListThumbnailSize.Small), ThumbnailStep.Next(false, 72, ListThumbnailSize.Medium, -1));
        Assert.False(ThumbnailStep.Can(false, 72, ListThumbnailSize.Large, 1));
        Assert.False(ThumbnailStep.Can(false, 320, ListThumbnailSize.Small, -1));
    }

    [Fact]
    public void A_list_size_is_stored_by_its_key_and_a_strange_key_is_medium()
    {
        foreach (var size in new[] { ListThumbnailSize.Small, ListThumbnailSize.Medium, ListThumbnailSize.Large })
            Assert.Equal(size, ListThumbnails.Parse(ListThumbnails.Key(size)));
        Assert.Equal(ListThumbnailSize.Medium, ListThumbnails.Parse(null));
        // A null or unknown key falls back to Medium.
        Assert.Equal(ListThumbnailSize.Medium, ListThumbnails.Parse("huge"));
        Assert.True(ListThumbnails.Well(ListThumbnailSize.Small).Width < ListThumbnails.Well(ListThumbnailSize.Large).Width);
    }
}
