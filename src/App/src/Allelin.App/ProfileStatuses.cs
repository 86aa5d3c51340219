using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>The markup status values a profile offers: the profile's own
/// list, else the linked standard's, else the built-in defaults.</summary>
internal static class ProfileStatuses
{
    /// <summary>The standard's list first, then any custom statuses the
    /// standard doesn't already cover, in their given order, deduplicated.</summary>
    public static IReadOnlyList<string> Values(IEnumerable<string> custom)
        => ProfileFile.StandardStatuses
            .Concat(custom.Where(s => s.Length > 0 && !ProfileFile.StandardStatuses.Contains(s)))
            .Distinct()
            .ToList();

    /// <summary>The statuses the app should offer right now: the active
    /// profile's own list (its standard already folded in), else the plain
    /// global standard's, else the built-in defaults.</summary>
    public static IReadOnlyList<string> Current =>
        Standards.StatusValues(AppSettings.ProfileStatuses)
        ?? Values(AppSettings.ProfileStatuses);
}
