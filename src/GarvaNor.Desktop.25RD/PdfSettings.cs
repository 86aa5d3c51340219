using System.Collections.Generic;
using System.IO.Enumeration;

namespace Allelin;

internal sealed record ProfileResult(ProfileSetup Setup, IReadOnlyList<string> Report, IReadOnlySet<ProfileGroup> SettingsGroups)
{
}
