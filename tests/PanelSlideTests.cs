/*
 * Drives PanelSlide on a real, shown SplitContainer and pumps the message loop until the slide
 * stops. Run takes a direction, a width and a callback to call once the slide lands. The test
 * records whether the slide reports Running at every SplitterMoved event and at each callback and
 * Completed event.
 */
namespace Allelin.Tests;

/// <summary>A side panel's slide: it lands where it was sent, a shut panel collapses, and every
/// divider move it makes reads as the slide's, so the windows never remember one as a drag.</summary>
public class PanelSlideTests
{
    [Fact]
    public void A_column_slides_open_to_its_width_and_shut_into_a_collapse_moving_the_divider_only_while_running()
    {
        // The form is shown so the split container gets a real size and handle before the splitter
        // is moved.
        using var form = new Form { ClientSize = new Size(900, 400), ShowInTaskbar = false };
        // FixedPanel.Panel2 keeps the right column at its width when the form resizes, so that
        // column is the one that slides.
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        form.Controls.Add(split);
        form.Show();
        split.SplitterDistance = 500;
        // The column starts collapsed, and the slide must open it.
        split.Panel2Collapsed = true;
        var slide = new PanelSlide(split, collapsePanel1: false);
        var moves = new List<bool>();
        // Records whether the slide was Running at each splitter move. The assertion below
        // requires every move to happen while it runs.
        split.SplitterMoved += (_, _) => moves.Add(slide.Running);
        var events = new List<string>();
        slide.Completed += () => events.Add($"completed running={slide.Running}");

        // The callback records Running as well, and the event list shows it runs before Completed.
        slide.Run(true, 260, () => events.Add($"then running={slide.Running}"));
        Wait(slide);
        Assert.False(split.Panel2Collapsed);
        Assert.Equal(260, split.Panel2.Width);
        // Panel2MinSize ends at 25, the SplitContainer default, both after opening and after
        // shutting.
        Assert.Equal(25, split.Panel2MinSize);

        slide.Run(false, 260, () => events.Add($"then running={slide.Running}"));
        Wait(slide);
        Assert.True(split.Panel2Collapsed);
        Assert.Equal(25, split.Panel2MinSize);

        Assert.NotEmpty(moves);
        Assert.All(moves, running => Assert.True(running));
        // For each slide, the callback sees Running still true, and Completed fires only after
        // Running has turned false.
        Assert.Equal(["then running=True", "completed running=False", "then running=True", "completed running=False"], events);
    }

    [Fact]
    public void A_sidebar_slides_open_from_the_left_edge()
    {
        using var form = new Form { ClientSize = new Size(900, 400), ShowInTaskbar = false };
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        form.Controls.Add(split);
        form.Show();
        split.Panel1Collapsed = true;
        // With collapsePanel1 true, the left panel is the one that slides.
        using var slide = new PanelSlide(split, collapsePanel1: true);

        slide.Run(true, 240, () => { });
        Wait(slide);

        Assert.False(split.Panel1Collapsed);
        // For the left panel, the opened width shows up directly as SplitterDistance.
        Assert.Equal(240, split.SplitterDistance);
    }

    /// <summary>
    /// Pumps Windows messages with DoEvents so that the slide can advance, and gives up after 2
    /// seconds. A slide that never finishes then fails the assertion instead of hanging the run.
    /// </summary>
    private static void Wait(PanelSlide slide)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (slide.Running && clock.ElapsedMilliseconds < 2000)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        Assert.False(slide.Running);
    }
}
