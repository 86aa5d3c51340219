using System;

namespace Allelin
{
    internal readonly record struct SplitRect(int X, int Y, int Width, int Height)
    {
        public int Right => X + Width;
        public int Bottom => Y + Height;
    }

    /// <summary>The two panes, the divider's grip band and the hairline drawn in its middle.</summary>
    internal readonly record struct SplitFrames(SplitRect First, SplitRect Second, SplitRect Divider, SplitRect Hairline);

    /// <summary>
    /// Where the panes and the divider sit for a given size, orientation and ratio.
    /// </summary>
    internal static class SplitGeometry
    {
        public const int MinPane  = 160;
        public const int GripSize = 7;

        public static int MinimumExtent(int band = GripSize, int minPane = MinPane) => 2 * minPane + band;

        /// <summary>The ratio kept so each pane has at least its minimum; the even split when there is no room.</summary>
        public static double Clamp(double ratio, double extent, int band = GripSize, int minPane = MinPane)
        {
            if (double.IsNaN(ratio) || double.IsNaN(extent) || extent < MinimumExtent(band, minPane))
                return 0.5;
            double low = minPane / extent;
            return Math.Min((extent - band - minPane) / extent, Math.Max(low, ratio));
        }

        public static int FirstLength(double ratio, int extent, int band = GripSize, int minPane = MinPane) =>
            (int)Math.Round(extent * Clamp(ratio, extent, band, minPane), MidpointRounding.AwayFromZero);

        public static SplitFrames Frames(int width, int height, SplitOrientation orientation, double ratio,
                                         int band = GripSize, int minPane = MinPane)
        {
            bool sideBySide = orientation == SplitOrientation.Vertical;
            int extent = Math.Max(0, sideBySide ? width : height);
            int across = Math.Max(0, sideBySide ? height : width);
            int first  = Math.Min(extent, FirstLength(ratio, extent, band, minPane));
            int second = Math.Max(0, extent - first - band);
            int line   = first + band / 2;

            if (sideBySide)
            {
                return new SplitFrames(new SplitRect(0, 0, first, across),
                                       new SplitRect(first + band, 0, second, across),
                                       new SplitRect(first, 0, band, across),
                                       new SplitRect(line, 0, 1, across));
            }
            return new SplitFrames(new SplitRect(0, 0, across, first),
                                   new SplitRect(0, first + band, across, second),
                                   new SplitRect(0, first, across, band),
                                   new SplitRect(0, line, across, 1));
        }

        /// <summary>The ratio for a divider dragged to <paramref name="position"/>.</summary>
        public static double RatioAt(double position, int extent, int band = GripSize, int minPane = MinPane) =>
            extent > 0 ? Clamp((position - band / 2d) / extent, extent, band, minPane) : 0.5;

        public static double Reset(int extent, int band = GripSize, int minPane = MinPane) =>
            Clamp(0.5, extent, band, minPane);

        /// <summary>0 for the first pane, 1 for the second, -1 for neither.</summary>
        public static int PaneAt(SplitFrames frames, int x, int y)
        {
            if (Contains(frames.First, x, y)) return 0;
            if (Contains(frames.Second, x, y)) return 1;
            return -1;
        }

        private static bool Contains(SplitRect r, int x, int y) =>
            x >= r.X && x < r.Right && y >= r.Y && y < r.Bottom;
    }
}
