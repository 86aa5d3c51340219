using System.IO;

namespace Allelin;

/// <summary>
/// Where the sign-in for a cloud drive survives between launches, DPAPI-sealed to the user ([FileTokenStore]).
/// </summary>
internal sealed class WindowsCloudTokenStore : ICloudTokenStore
{
    public string? Get(string key) => _store.Get(key);
    public void Set(string key, string? value) => _store.Set(key, value);
    public void Remove(string key) => _store.Remove(key);

    readonly FileTokenStore _store = new(
        Path.Combine(AppSettings.AppDataFolder, "cloud-tokens.dat"),
        new Edition.DpapiProtector("com.eldenor.Allelin.cloud"u8.ToArray()),
        null,
        k => k ?? "");
}

/// <summary>
/// The folder that holds the local copies of files opened from a cloud drive.
/// </summary>
internal static class WindowsCloudCache
{
    public static string Root => Path.Combine(
        DevSettings.LocalFolder(Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "Allelin")), "Cloud");
}
