using System;

using System.Linq;

namespace Allelin;

internal static class WelcomeLayout
{
    // The card is 760 x 480 points. Everything below is in those points.
    public const double Width = 760, Height = 480;

    // === left column ===============================================

    public const double Left = 30;          // inset of the left column
    public const double ColumnWidth = 222;
    public const double ColumnRight = 272;

    // The glyph, a 72pt square above the name.
    public static readonly LookRect Icon =
        new(Left - 4, 46, 72, 72);

    // Name line.
    public static readonly LookRect Name =
        new(Left, 124, ColumnWidth, 38);
    public const double NameFontSize = 30;

    // Two row buttons.
    public static readonly LookRect OpenPdf =
        new(Left, 204, ColumnWidth, 36);
    public static readonly LookRect OpenFolder =
        new(Left, 248, ColumnWidth, 36);
    public const double ButtonRadius = 8;
    public const double ButtonFontSize = 13;
    public const double ShortcutFontSize = 11;
    public const double ButtonGlyphX = 12;    // icon, inside the row
    public const double ButtonTextX = 38;     // label
    public const double ShortcutAlpha = 0.7;

    // Dashed PDF drop zone.
    public static readonly LookRect DropZone =
        new(Left, 302, ColumnWidth, 104);
    public const double DropRadius = 10;
    public const double DropDash = 5, DropGap = 4;
    public const double DropLineWidth = 1.2;
    public const double DropSurfaceAlpha = 0.35;

    // "Show at launch" checkbox.
    public static readonly LookRect ShowAtLaunch =
        new(28, 440, 230, 18);

    // Profile name.
    public static readonly LookRect Profile =
        new(Left, 418, ColumnWidth, 16);

    // === atmosphere ================================================

    // Faint architectural grid in the left column, masked to fade
    // out toward the bottom.
    public const double GridStep = 16;
    public const double GridFade = 230;

    public static double GridAlpha(bool dark) => dark ? 0.16 : 0.12;

    // Warm highlight in the top-left corner.
    public static readonly (double CenterX, double CenterY) GlowCenter = (62, 82);
    public const double GlowRadius = 120;

    public static double GlowAlpha(bool dark) => dark ? 0.30 : 0.18;

    // === right panel ===============================================

    public static readonly LookRect Panel = new(272, 12, 476, 456);
    public const double PanelRadius = 10;

    // Section caption.
    public static readonly LookRect Caption = new(27, 20, 200, 14);

    // Version pill.
    public const double PillTop = 166, PillHeight = 18;
    public const double PillFontSize = 9.5;
    public const double PillTracking = 0.9;   // letter spacing, points
    public const double PillPadding = 14;     // text inset each side
    public const double VersionFontSize = 11;
    public const double VersionGap = 8;       // between the chips

    // The card grid.
    public const double CardPadding = 10, TextLine = 27;
    public const int Columns = 3;
    public const double CardWidth = 140, CardHeight = 150;
    public const double CardGap = 12, CardSide = 16, CardMargin = 4;
    public const double CardTop = 6;        // above the first row
    public const double CardRadius = 9;

    // A card lifts 2 pt when hovered: the body moves up by this much
    // and its shadow opens.
    public const double CardLift = 2;
    public const double WellInset = 6, WellHeight = 84, WellRadius = 6;
    public const double PictureInsetX = 10, PictureInsetY = 8;
    public const double IconSize = 52;
    public const double TextInset = 10, NameGap = 8, NameHeight = 16;
    public const double FolderGap = 17, MetaGap = 15, LineHeight = 14;
    public const double NameFontSize12 = 12, SmallFontSize = 10.5;

    public const double MissingAlpha = 0.5;   // ghost opacity

    // "Sample Files" header above the grid and link below it.
    public const double SampleCardTop = 12;   // above the header
    public const double SampleCardInset = 16;  // left/right of Panel
    public const double SampleCardRadius = 9;
    public const double CardLinkHeight = 28;  // the link band
    public const double LinkTextX = 6;        // link text beyond the card
    public const double SampleHeadY = 8;      // gap under the stripe
    public const double SampleDetailGap = 6;  // gap under the folder
    public const double SampleLinksX = 4;     // links right of the card
    public const double SampleLinksY = 28;    // baseline on the footer line

    // The grid fills the panel between GridTop and the footer. Read it
    // via GridHeightFor: when "Sample Files" is showing, the grid
    // loses 64 pt.
    public const double GridTop = 40;
    public const double FooterHeight = 49;
    public const double FooterLinkTop = 11;          // below the divider
    public const double FooterLinkHeight = 28;
    public const double FooterInset = 21;            // left/right of Panel

    /// How much the "Sample Files" header moves the panel's cards.
    public static double Shift(bool sample) => sample ? 64.0 : 0;

    /// The panel's height minus the grid top and the footer.
    public static double GridHeight =>
        Panel.Height - GridTop - FooterHeight;

    /// The panel's minus the sample-card header when it is showing.
    public static double GridHeightFor(bool sample) =>
        GridHeight - Shift(sample);

    /// The card-in-card header at the panel's top, inset from the
    /// panel's edges.
    public static LookRect SampleCard =>
        new(Panel.X + 1 + SampleCardInset,
            Panel.Y + SampleCardTop,
            Panel.Width - 2 - 2 * SampleCardInset,
            60);

    // Opacity of a card's edge accent.
    public const double CardEdgeAccent = 0.55;

    // Fade band at the top and bottom of the scrolled grid.
    public const double FadeHeight = 16;

    /// A card's frame at item i, in document coordinates.
    public static LookRect CardFrame(int i)
    {
        int column = i % Columns, row = i / Columns;
        return new LookRect(
            CardSide - CardMargin + column * (CardWidth + CardGap),
            CardTop + row * (CardHeight + CardGap),
            CardWidth + 2 * CardMargin, CardHeight + 2 * CardMargin);
    }

    /// The card body: its frame inset by CardMargin and raised by
    /// `lift`, by 0 unless hovered. This is the hit area too.
    public static LookRect CardBody(LookRect frame, double lift) =>
        new(frame.X + CardMargin,
            frame.Y + CardMargin - CardLift * lift,
            frame.Width - 2 * CardMargin, frame.Height - 2 * CardMargin);

    /// The picture well inside a card body.
    public static LookRect CardWell(LookRect body) =>
        new(body.X + WellInset, body.Y + WellInset,
            body.Width - 2 * WellInset, WellHeight);

    /// Document height: the last row, this far below the view top.
    public static double ContentHeight(int count)
    {
        int rows = (count + Columns - 1) / Columns;
        return 14 + rows * (CardHeight + CardGap);
    }

    /// Fade strengths for an offset and the document height, each in
    /// [0, 1].
    public static (double Top, double Bottom) FadeStrengths(
        double offset, double content, double viewport) =>
        (Math.Clamp(offset / FadeHeight, 0, 1),
         Math.Clamp((content - viewport - offset) / FadeHeight, 0, 1));

    /// The card body under a document-space point, the index into the
    /// filtered list, null between cards.
    public static int? HitTest(int count, double x, double y)
    {
        for (int i = 0; i < count; i++)
        {
            if (CardBody(CardFrame(i), 0).Contains(x, y))
                return i;
        }
        return null;
    }

    /// The shadow under a card body, growing with the lift.
    public static LookShadow CardShadow(double lift, bool dark) =>
        new((dark ? DropSurfaceAlpha : 0.06)
                + (dark ? 0.25 : 0.12) * lift,
            2 + 8 * lift, 1 + 3 * lift);
}
