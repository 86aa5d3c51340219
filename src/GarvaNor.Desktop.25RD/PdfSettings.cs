/*
 * Immutable record carrying a ProfileSetup, its report lines, and a set of settings groups.
 */
using System.Collections.Generic;

namespace Allelin;

internal sealed record ProfileResult(ProfileSetup Setup, IReadOnlyList<string> Report, IReadOnlySet<ProfileGroup> SettingsGroups)
{
}
