// A clickable section header — the heading of a collapsible properties section.
//
// It is readable before it is clickable: a chevron, the title, and — where the section
// has an empty state — a line on why it is empty which is itself a command. The panel
// drives it with an Outcome per refresh.


namespace Allelin;

/// <summary>
/// Draws a one-line header for a collapsible section: a chevron, the section title, a thin rule and
/// an optional right-aligned link. It turns pointer and key input into two events. The owner pushes
/// an Outcome through Apply on each refresh, and that object sets the open state, whether the link
/// shows and its text. Mouse-up on the link raises EmptyToggled. Mouse-up left of the caption's
/// right edge, Enter, Space or the accessibility default action raise Toggled. The hover flags set
/// in OnMouseMove only choose colours and the link underline.
/// </summary>
internal sealed class SectionHeader : Control
{
    /// <summary>
    /// Null until the first Apply. While null, Open reads as true and LinkRect is empty, so no link
    /// is drawn or hit.
    /// </summary>
    private PropertiesSections.Outcome? _outcome;
    /// <summary>
    /// True while the pointer is inside LinkRect; it adds the underline under the link.
    /// </summary>
    private bool _hotLink;
    /// <summary>
    /// True while the pointer is left of the caption's right edge and not on the link; it brightens
    /// the chevron and title.
    /// </summary>
    private bool _hotCaption;


    public SectionHeader(PropertiesSections.Section section)
    {
        Section = section;

        // UserPaint with AllPaintingInWmPaint lets OnPaint own the whole surface. ResizeRedraw
        // repaints on resize, because the link position and the rule's end depend on Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.ResizeRedraw,
            true);

        TabStop = true;
        // Logical units scale with the monitor, so at 144 DPI this gives 30 device pixels.
        Height = LogicalToDeviceUnits(20);
        Margin = new Padding(0, LogicalToDeviceUnits(4), 0, 0);
        AccessibleName = PropertiesSections.SectionName(section);
        AccessibleRole = AccessibleRole.OutlineButton;
        Cursor = Cursors.Hand;

        Font = Chrome.CaptionFont;
    }


    public PropertiesSections.Section Section { get; }
    /// <summary>
    /// Comparing with false makes a missing outcome count as open; only an Outcome whose Open is
    /// false reports collapsed.
    /// </summary>
    public bool Open => _outcome?.Open != false;

    /// <summary>Raised when the header itself — chevron or caption — is activated.</summary>
    public event Action? Toggled;

    /// <summary>Raised when the empty-state link is activated.</summary>
    public event Action? EmptyToggled;


    /// <summary>
    /// Raises no event; it only stores the state, updates the description and schedules a repaint
    /// so the chevron and link follow.
    /// </summary>
    public void Apply(PropertiesSections.Outcome outcome)
    {
        _outcome = outcome;
        AccessibleDescription = PropertiesSections.ChevronTip(Section, outcome.Open);
        Invalidate();
    }


    protected override AccessibleObject CreateAccessibilityInstance() => new HeaderAccessible(this);


    private Rectangle ChevronRect => new Rectangle(0, 0, LogicalToDeviceUnits(10), Height);
    private Rectangle CaptionRect
    {
        get
        {
            // The caption starts 8 units after the 10-unit chevron, so at 96 DPI left is 18. Its
            // Right edge bounds both the hover zone and the toggle click zone.
            int left = ChevronRect.Right + LogicalToDeviceUnits(8);
            int width = Chrome.CaptionSize(Section.Title, Chrome.CaptionFont, DeviceDpi).Width
                      + LogicalToDeviceUnits(2);
            return new Rectangle(left, 0, width, Height);
        }
    }


    private Rectangle LinkRect
    {
        get
        {
            PropertiesSections.Outcome? o = _outcome;
            // An empty rectangle contains no point, so hit tests miss it, and OnPaint then runs
            // the rule to the full width.
            if (o == null || !o.LinkVisible) return Rectangle.Empty;
            using var font = LinkFont();
            int width = TextRenderer.MeasureText(o.LinkText, font, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            // Measured with the same font and flags that DrawText uses, so the clickable area
            // matches the drawn text at the right edge.
            return new Rectangle(Width - width, 0, width, Height);
        }
    }


    /// <summary>
    /// Returns a new Font on each call; every caller disposes it with using.
    /// </summary>
    private Font LinkFont() => new("Segoe UI", 7.5f, FontStyle.Regular, GraphicsUnit.Point);


    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var back = new SolidBrush(Parent?.BackColor ?? Chrome.Canvas))
            g.FillRectangle(back, ClientRectangle);

        bool open = Open;
        // Scale factor for pens and the chevron, for example 1.5 at 144 DPI.
        float dpi = DeviceDpi / 96f;

        // Chevron: expanded points down, collapsed points right.
        Rectangle cv = ChevronRect;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var pen = new Pen(_hotCaption ? Chrome.Text : Chrome.TextMuted, 1.5f * dpi)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        })
        {
            float cx = cv.X + cv.Width / 2f, cy = cv.Y + cv.Height / 2f;
            float arm = 4.5f * dpi;
            // At 96 DPI arm is 4.5, so the open shape runs from (cx−3.6, cy−1.8) down to (cx,
            // cy+1.8) and back up, a V pointing down. The collapsed shape swaps the axes.
            PointF[] points = open
                ? new[] { new PointF(cx - arm * 0.8f, cy - arm * 0.4f), new PointF(cx, cy + arm * 0.4f),
                          new PointF(cx + arm * 0.8f, cy - arm * 0.4f) }
                : new[] { new PointF(cx - arm * 0.4f, cy - arm * 0.8f), new PointF(cx + arm * 0.4f, cy),
                          new PointF(cx - arm * 0.4f, cy + arm * 0.8f) };
            g.DrawLines(pen, points);
        }
        // Antialiasing is turned off again so the one-pixel rule stays crisp.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

        Rectangle caption = CaptionRect;
        Chrome.DrawCaption(g, Section.Title, Chrome.CaptionFont, caption,
            _hotCaption ? Chrome.TextMuted : Chrome.TextFaint, false, DeviceDpi, ContentAlignment.MiddleLeft);

        Rectangle link = LinkRect;
        int ruleStart = caption.Right + LogicalToDeviceUnits(8);
        // The rule sits 8 units from the caption and from the link. It is skipped when the control
        // is too narrow for ruleEnd to pass ruleStart.
        int ruleEnd = link.IsEmpty ? Width : link.Left - LogicalToDeviceUnits(8);
        using (var pen = new Pen(Chrome.BorderSubtle))
        {
            if (ruleEnd > ruleStart)
                g.DrawLine(pen, ruleStart, Height / 2, ruleEnd, Height / 2);
        }

        if (!link.IsEmpty && _outcome != null)
        {
            using var font = LinkFont();
            Color linkColour = Chrome.Accent;
            TextRenderer.DrawText(g, _outcome.LinkText, font, link, linkColour,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (_hotLink)
            {
                using var pen = new Pen(linkColour);
                g.DrawLine(pen, link.Left, link.Bottom - LogicalToDeviceUnits(5),
                    link.Right, link.Bottom - LogicalToDeviceUnits(5));
            }
        }

        // The ring is inset by one scaled pixel so the 2-pixel pen stays inside the client area.
        if (Focused)
        {
            using var focus = new Pen(Chrome.Accent, 2f * dpi);
            using var rect = Chrome.RoundedRect(new RectangleF(dpi, dpi, Width - 2f * dpi, Height - 2f * dpi),
                3f * dpi);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawPath(focus, rect);
        }
    }


    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool link = LinkRect.Contains(e.Location);
        // The zone starts at X = 0, so it covers the chevron too. The link takes priority over it.
        bool caption = !link && e.X < CaptionRect.Right;
        if (link != _hotLink || caption != _hotCaption)
        {
            _hotLink = link;
            _hotCaption = caption;
            Invalidate();
        }
    }


    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hotLink = _hotCaption = false;
        Invalidate();
    }


    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release off the control, after a press that was dragged away, does nothing.
        if (e.Button != MouseButtons.Left || !ClientRectangle.Contains(e.Location)) return;

        // The link is tested first, so a click on it never also toggles.
        if (LinkRect.Contains(e.Location))
        {
            EmptyToggled?.Invoke();
            return;
        }
        if (e.X < CaptionRect.Right)
            Toggled?.Invoke();
    }


    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Enter and Space both drive the same Toggled path as a click.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Marks the key as handled so it is not processed further.
            e.Handled = true;
            Toggled?.Invoke();
        }
    }


    /// <summary>
    /// The repaint draws or removes the focus ring, which OnPaint bases on Focused.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }


    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }


    /// <summary>
    /// Reports the open state to accessibility clients through Value, State and DefaultAction.
    /// </summary>
    private sealed class HeaderAccessible : ControlAccessibleObject
    {
        private readonly SectionHeader _header;

        public HeaderAccessible(SectionHeader header) : base(header) => _header = header;

        // Expanded/collapsed is announced here, because the chevron's direction alone
        // says it visually and screen readers do not read direction as state.
        public override string? Value
        {
            get => _header.Open ? "1" : "0";
            // Writes are ignored; the state only changes through Apply.
            set { }
        }

        public override AccessibleStates State =>
            base.State | (_header.Open ? AccessibleStates.Expanded : AccessibleStates.Collapsed);

        public override string DefaultAction => _header.Open ? "Collapse" : "Expand";

        /// <summary>
        /// Raises the same Toggled event as a click. Open changes only after the owner calls Apply.
        /// </summary>
        public override void DoDefaultAction() => _header.Toggled?.Invoke();
    }
}
