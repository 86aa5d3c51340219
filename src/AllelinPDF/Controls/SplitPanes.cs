using System;
using System.Collections.Generic;

namespace Allelin
{
    /// <summary>
    /// What one gesture should do to the two panes, as values. Deciding belongs here; the caller
    /// carries the plan out.
    /// </summary>
    internal static class SplitPanes
    {
        /// <summary>
        /// Selecting a tab. With the split open it is shown in the focused pane; with no split it
        /// becomes the front tab, and selecting the front tab again does nothing.
        /// </summary>
        public static PanePlan<T> Click<T>(PaneState<T> s, T tab) where T : class
        {
            if (s.Open) return ShowIn(s, tab, s.FocusedSecond, s.FocusedSecond);
            return !ReferenceEquals(tab, s.Front)
                ? new PanePlan<T>(PaneMove.Plain, tab, null, false)
                : PanePlan<T>.Nothing;
        }

        /// <summary>
        /// Open in Other Pane: show this document in the pane that does not have the focus, keeping the focus where it is.
        /// </summary>
        public static PanePlan<T> OpenInOther<T>(PaneState<T> s, T tab) where T : class =>
            s.Open
                ? ShowIn(s, tab, !s.FocusedSecond, s.FocusedSecond)
                : new PanePlan<T>(PaneMove.ShowSecond, s.Front, tab, false);

        /// <summary>
        /// Dropping a dragged tab; the pane is the one it was dropped on. With no split it opens
        /// the second pane and focuses it.
        /// </summary>
        public static PanePlan<T> Drop<T>(PaneState<T> s, T tab, bool onSecond) where T : class =>
            s.Open ? ShowIn(s, tab, onSecond, onSecond) : new PanePlan<T>(PaneMove.ShowSecond, s.Front, tab, true);

        /// <summary>
        /// Shows a tab in the second pane or in the first; nothing when it is already there.
        /// </summary>
        public static PanePlan<T> ShowIn<T>(PaneState<T> s, T tab, bool second, bool focusSecond)
            where T : class
        {
            if (second)
            {
                return !s.InSecond(tab)
                    ? new PanePlan<T>(PaneMove.ShowSecond, s.Front, tab, focusSecond)
                    : PanePlan<T>.Nothing;
            }

            return !ReferenceEquals(tab, s.Front)
                ? new PanePlan<T>(PaneMove.MoveAndShow, tab, s.Open && s.SecondIsFile ? null : s.SecondOrFront,
                                  focusSecond)
                : PanePlan<T>.Nothing;
        }

        /// <summary>
        /// Swap Panes can work at all only while the panes hold different documents.
        /// </summary>
        public static bool CanSwap<T>(PaneState<T> s) where T : class => s.Mixed;

        /// <summary>
        /// The swap itself: the second becomes the front, and the front moves into the second pane.
        /// </summary>
        public static PanePlan<T> Swap<T>(PaneState<T> s) where T : class =>
            s.Mixed
                ? new PanePlan<T>(PaneMove.MoveFront, s.SecondOrFront, s.Front, false)
                : PanePlan<T>.Nothing;

        /// <summary>
        /// The next tab along from the one the other pane should move on from, skipping the
        /// focused tab. Null when there are fewer than two tabs or none fits.
        /// </summary>
        public static T NextForOther<T>(PaneState<T> s, IReadOnlyList<T> tabs) where T : class
        {
            if (tabs.Count < 2) return null;
            var focused = s.FocusedTab;
            var target  = !s.Open ? s.Front : s.FocusedSecond ? s.Front : s.SecondOrFront;
            int at = IndexOf(tabs, target);
            for (int step = 1; step <= tabs.Count; step++)
            {
                var candidate = tabs[(((at < 0 ? 0 : at)) + step) % tabs.Count];
                if (!ReferenceEquals(candidate, focused)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// A pane's own document closed. A closed second leaves the front showing alone; a closed
        /// front gives way to the second. A tab that neither pane holds changes nothing.
        /// </summary>
        public static PanePlan<T> Closed<T>(PaneState<T> s, T closing) where T : class
        {
            if (!s.Mixed) return PanePlan<T>.Nothing;
            if (ReferenceEquals(closing, s.Second))
                return new PanePlan<T>(PaneMove.ShowSecond, s.Front, s.Front, s.FocusedSecond);
            if (ReferenceEquals(closing, s.Front))
                return new PanePlan<T>(PaneMove.MoveFront, s.SecondOrFront, s.SecondOrFront, false);
            return PanePlan<T>.Nothing;
        }

        /// <summary>
        /// Which marker the strip should show beside a tab right now: the primary ring on the
        /// focused tab, the other-pane marker on whatever the other pane shows, nothing else.
        /// </summary>
        public static PaneMarker Marker<T>(PaneState<T> s, T tab) where T : class
        {
            if (ReferenceEquals(tab, s.FocusedTab)) return PaneMarker.Focused;
            if (!s.Open) return PaneMarker.None;

            if (s.FocusedSecond)
            {
                // The second pane focused, so the front document is the one showing on the other side.
                return ReferenceEquals(tab, s.Front) && !s.SecondIsFile ? PaneMarker.Other : PaneMarker.None;
            }
            return s.InSecond(tab) ? PaneMarker.Other : PaneMarker.None;
        }

        /// <summary>
        /// Where each pane's view comes from after the plan, measured against the state the plan
        /// was decided over.
        /// </summary>
        public static (PaneViewSource Front, PaneViewSource Second) CarryViews<T>(
            PaneState<T> before, PanePlan<T> plan) where T : class
        {
            // With no pane open, a plain selection or a newly shown second pane, nothing is carried.
            if (!before.Open || plan.Move is PaneMove.Plain or PaneMove.ShowSecond)
                return (PaneViewSource.Own, PaneViewSource.Own);

            PaneViewSource Of(T tab, bool secondPane)
            {
                if (tab is null) return PaneViewSource.Own;
                bool wasFront  = ReferenceEquals(tab, before.Front);
                bool wasSecond = before.InSecond(tab);
                if (wasFront && wasSecond)
                    return secondPane ? PaneViewSource.FromSecond : PaneViewSource.FromFirst;
                if (wasFront) return PaneViewSource.FromFirst;
                return wasSecond ? PaneViewSource.FromSecond : PaneViewSource.Own;
            }

            return (plan.Move == PaneMove.MoveFront ? Of(plan.Front, false) : PaneViewSource.Own,
                    Of(plan.Second, true));
        }

        private static int IndexOf<T>(IReadOnlyList<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], item)) return i;
            return -1;
        }
    }

}
