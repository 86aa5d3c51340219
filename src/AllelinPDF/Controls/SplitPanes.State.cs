using System;

namespace Allelin
{
    /// <summary>
    /// What a split carries along: its orientation, the sync toggles, each pane's view, which
    /// pane has the focus and the second pane's file.
    /// </summary>
    internal readonly record struct SplitCarry(SplitOrientation Orientation, bool Sync, bool SyncSheets,
                                               string FirstView, string SecondView, bool FocusSecond,
                                               string SecondFile = null);

    /// <summary>
    /// The stored form of a split's orientation and divider ratio.
    /// </summary>
    internal static class SplitSetting
    {
        public const string Vertical   = "vertical";
        public const string Horizontal = "horizontal";
        public const double DefaultRatio = 0.5;
        public const double MinRatio     = 0.15;
        public const double MaxRatio     = 0.85;

        /// <summary>Horizontal only for its own key; anything else is side by side.</summary>
        public static SplitOrientation Orientation(string value) =>
            string.Equals(value?.Trim(), Horizontal, StringComparison.OrdinalIgnoreCase)
                ? SplitOrientation.Horizontal
                : SplitOrientation.Vertical;

        public static string Key(SplitOrientation orientation) =>
            orientation == SplitOrientation.Horizontal ? Horizontal : Vertical;

        /// <summary>A stored ratio within bounds; the even split when it is missing or not positive.</summary>
        public static double Ratio(double value) =>
            double.IsNaN(value) || value <= 0 ? DefaultRatio : Math.Min(MaxRatio, Math.Max(MinRatio, value));
    }

    /// <summary>Which panes a message goes to.</summary>
    internal readonly record struct SplitDelivery(bool Primary, bool Second)
    {
        public static readonly SplitDelivery PrimaryOnly = new SplitDelivery(true, false);
        public static readonly SplitDelivery SecondOnly  = new SplitDelivery(false, true);
        public static readonly SplitDelivery Both        = new SplitDelivery(true, true);
    }
}
