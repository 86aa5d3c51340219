namespace Allelin;

/// <summary>
/// The appearances the app can take, as AppSettings.Theme stores them: the system's, light or dark.
/// Any other stored value is taken as the system's.
/// </summary>
internal static class AppearanceChoice
{
    public static readonly IReadOnlyList<(string Key, string Title)> Choices =
    [
        ("auto", "Match System"),
        ("light", "Light"),
        ("dark", "Dark"),
    ];

    /// <summary>Where a stored key stands in <see cref="Choices"/>; 0, the system's, for a key it does not hold.</summary>
    public static int IndexOf(string? key)
    {
        for (var i = 0; i < Choices.Count; i++)
            if (string.Equals(Choices[i].Key, key?.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    /// <summary>The key at a place in <see cref="Choices"/>; the system's for a place outside it.</summary>
    public static string KeyAt(int index) =>
        Choices[index >= 0 && index < Choices.Count ? index : 0].Key;
}
