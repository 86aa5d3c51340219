using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Export's part: attaching a standards bundle to a profile.</summary>
internal static class ProfileStandardsExtension
{
    /// <summary>Returns the profile with a copy of the standards as its "standards" part; unchanged when
    /// there's nothing to attach.</summary>
    public static JsonObject WithStandards(this JsonObject profile, JsonObject standards)
    {
        if (standards is { Count: > 0 })
            profile["standards"] = standards.DeepClone();
        return profile;
    }
}
