namespace Allelin
{
    /// <summary>
    /// The exact JavaScript the arrangement runs in a pane, as values.
    /// </summary>
    internal static class PaneScripts
    {
        /// <summary>Asks a pane for the view data another pane can be seeded from.</summary>
        public const string TabSeedBody =
            "return window.allelin.viewsync.seedData()";

        /// <summary>Seeds a pane with another pane's view data when both show the same page
        /// count (-1 otherwise), then turns the mirror off.</summary>
        public const string SeedOtherBody =
            "const d = typeof data === 'string' ? JSON.parse(data) : data; " +
            "if (d && d.pageCount != null && d.pageCount !== window.allelin.state.pageCount) return -1; " +
            "const n = window.allelin.viewsync.seed(d); window.allelin.viewsync.enableMirror(false); return n";

        /// <summary>
        /// Shows a view: turns to its page when that page exists and is not the current one,
        /// then fits or follows it. <paramref name="viewJson"/> is the view object as JSON.
        /// </summary>
        public static string ShowView(string viewJson) =>
            "(async () => { const v = " + viewJson + "; if (!v) return; " +
            "if (v.page != null && v.page !== window.allelin.state.pageIndex && v.page < window.allelin.state.pageCount) await window.allelin.goTo(v.page); " +
            "if (v.fitted) window.allelin.fit(); else window.allelin.viewsync.follow(v, { dx: 0, dy: 0 }); })(); 0";

        /// <summary>
        /// Refits a pane only when its zoom is still the fitted one, so a typed zoom is kept.
        /// </summary>
        public const string RefitIfFitted =
            "(() => { const s = window.allelin.state; " +
            "if (s.page && s.fitZoom && Math.abs(s.zoom - s.fitZoom) < 1e-9) window.allelin.fit(); })(); 0";
    }

}
