namespace Allelin;

/// <summary>
/// The tour's card, laid over the main window: which step of how many, the step's title and text, and Back, Next
/// (Done on the last step) and End Tour. It stands beside the step's target — under it where there is room, else
/// above, else to a side — and in the middle of the window for a step with none. Next waits while the step waits
/// for the person to do what it asks. The state is <see cref="TourRun"/>'s and the words <see cref="TourGuide"/>'s;
/// the card only shows them and says which button was pressed.
/// </summary>
internal sealed class TourOverlay : Control
{
    // At 96 dpi: the card's width, its padding and its gap from the target.
    private const int CardWidth = 320, Pad = 14, Gap = 8;

    private readonly Label _count = new() { AutoSize = true, UseMnemonic = false };
    private readonly Label _title = new() { AutoSize = true, UseMnemonic = false };
    private readonly Label _text = new() { AutoSize = true, UseMnemonic = false };
    private readonly Button _back = new() { AutoSize = true };
    private readonly Button _next = new() { AutoSize = true };
    private readonly Button _end = new() { AutoSize = true };
    private readonly TableLayoutPanel _layout;

    public TourOverlay()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        Visible = false;
        AccessibleRole = AccessibleRole.Dialog;
        BackColor = Chrome.Surface;
        ForeColor = Chrome.Text;
        _count.ForeColor = Chrome.TextMuted;
        _title.Font = new Font("Segoe UI Semibold", 11f);
        _back.Click += (_, _) => BackClicked?.Invoke();
        _next.Click += (_, _) => NextClicked?.Invoke();
        _end.Click += (_, _) => EndClicked?.Invoke();

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false,
            Dock = DockStyle.Fill, Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0),
        };
        buttons.Controls.AddRange([_next, _back]);
        var foot = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _end.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        foot.Controls.Add(_end, 0, 0);
        foot.Controls.Add(buttons, 1, 0);

        _layout = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(Pad)),
        };
        _layout.Controls.AddRange([_count, _title, _text, foot]);
        Controls.Add(_layout);
    }

    /// <summary>Back was pressed.</summary>
    public event Action? BackClicked;

    /// <summary>Next, or Done on the last step, was pressed.</summary>
    public event Action? NextClicked;

    /// <summary>End Tour was pressed.</summary>
    public event Action? EndClicked;

    /// <summary>
    /// Shows the run's current step beside <paramref name="target"/> (in the parent's coordinates), or in the middle
    /// of the parent without one. An ended run hides the card.
    /// </summary>
    public void ShowStep(TourRun run, TourGuide guide, Rectangle? target)
    {
        if (run.Ended || run.Current is not { } step || Parent is not { } parent)
        {
            Visible = false;
            return;
        }
        _count.Text = guide.StepCount(run.Index + 1, run.Steps.Count);
        _title.Text = step.Title;
        _text.Text = step.Text;
        _back.Text = guide.Word("back", "Back");
        _back.Visible = run.CanGoBack;
        _next.Text = run.IsLast ? guide.Word("done", "Done") : guide.Word("next", "Next");
        _next.Enabled = !run.Waiting;
        _end.Text = guide.Word("end", "End Tour");
        _end.Visible = !run.IsLast;
        AccessibleName = step.Title;
        AccessibleDescription = run.Announcement(guide);

        // The contents sit inside the edge, under the accent along the top.
        var width = LogicalToDeviceUnits(CardWidth);
        var inside = width - 2 * Edge;
        _text.MaximumSize = _title.MaximumSize = new Size(inside - 2 * LogicalToDeviceUnits(Pad), 0);
        _layout.MinimumSize = _layout.MaximumSize = new Size(inside, 0);
        _layout.Location = new Point(Edge, Stripe);
        _layout.PerformLayout();
        Size = new Size(width, Stripe + _layout.GetPreferredSize(new Size(inside, 0)).Height + Edge);
        Location = Place(Size, target, parent.ClientRectangle, LogicalToDeviceUnits(Gap));
        Visible = true;
        BringToFront();
    }

    /// <summary>
    /// Where a card of <paramref name="card"/> size goes: under <paramref name="target"/> when it fits there, else
    /// above it, else to its right, else its left, <paramref name="gap"/> away and lined up with it, and always
    /// inside <paramref name="area"/>. Without a target it is centred in the area.
    /// </summary>
    internal static Point Place(Size card, Rectangle? target, Rectangle area, int gap)
    {
        if (target is not { } t)
            return new Point(area.X + (area.Width - card.Width) / 2, area.Y + (area.Height - card.Height) / 2);
        int X(int x) => Math.Max(area.Left, Math.Min(x, area.Right - card.Width));
        int Y(int y) => Math.Max(area.Top, Math.Min(y, area.Bottom - card.Height));
        if (t.Bottom + gap + card.Height <= area.Bottom) return new Point(X(t.Left), t.Bottom + gap);
        if (t.Top - gap - card.Height >= area.Top) return new Point(X(t.Left), t.Top - gap - card.Height);
        if (t.Right + gap + card.Width <= area.Right) return new Point(t.Right + gap, Y(t.Top));
        if (t.Left - gap - card.Width >= area.Left) return new Point(t.Left - gap - card.Width, Y(t.Top));
        return new Point(X(t.Left), Y(t.Bottom + gap));
    }

    // The edge's width, and the accent's along the top that marks the card as the tour's.
    private int Edge => Math.Max(1, LogicalToDeviceUnits(1));
    private int Stripe => Math.Max(2, LogicalToDeviceUnits(3));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var edge = new SolidBrush(Chrome.BorderStrong))
        {
            g.FillRectangle(edge, 0, 0, Edge, Height);
            g.FillRectangle(edge, Width - Edge, 0, Edge, Height);
            g.FillRectangle(edge, 0, Height - Edge, Width, Edge);
        }
        using var accent = new SolidBrush(Chrome.Accent);
        g.FillRectangle(accent, 0, 0, Width, Stripe);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _title.Font.Dispose();
        base.Dispose(disposing);
    }
}
