namespace Allelin;

/// Whether the first-run tour may open itself. The tour narrates the view's own controls,
/// so it must leave no other trace of having been there.
internal static class TourLaunch
{
    /// The flag a developer passes to open the tour for review.
    public const string DevFlag = "--tour";

    /// The Help menu's own way in, and the live-site capture mode's selector for that item.
    public const string MenuItem = "Take the Tour";

    /// Set by the live-site capture script. It must be the tour's own flag: Chromium
    /// forwards any other switch to the page as its command line, and would crash it.
    public const string CheckVariable = "ALLELIN_TOUR_CHECK";

    /// Accepted only when the tour cannot pollute anything: no switches, no test defaults
    /// suite, no settings override, and no opt-out. Any switch whatsoever declines, since
    /// a window opened for a named document or mode should not be interrupted.
    public static bool Clear(IEnumerable<string> args, Func<string, string?> env)
    {
        var a = args.ToList();
        if (a.Contains(DevFlag)) return true;
        if (a.Any(x => x.StartsWith("--", StringComparison.Ordinal))) return false;
        if (env("ALLELIN_DEFAULTS_SUITE") is { Length: > 0 }) return false;
        if (env("ALLELIN_SETTINGS_DIR") is { Length: > 0 } && !(env(CheckVariable) is { Length: > 0 })) return false;
        return env("ALLELIN_NO_TOUR") == null;
    }

    public static bool Clear(IEnumerable<string> args) => Clear(args, Environment.GetEnvironmentVariable);

    public static bool Requested(IEnumerable<string> args) => args.Contains(DevFlag);

    /// The file the review run opens, if one follows the flag.
    public static string? File(IReadOnlyList<string> args)
    {
        var i = args.ToList().IndexOf(DevFlag);
        return i >= 0 && i + 1 < args.Count && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
            ? args[i + 1] : null;
    }
}
