/*
 * A recent entry keeps a path plus optional counts, and derives its display name, folder and
 * existence from that path.
 */
using System.Text.Json;

namespace Allelin;

/// <summary>One entry in File ▸ Recent.</summary>
internal sealed record RecentItem(string Path, bool IsSet, DateTimeOffset Opened,
    int? Sheets = null, int? Markups = null, string? FirstSheet = null)
{
    public string Name => RecentsStore.LastComponent(Path);
    public string Folder => RecentsStore.LastComponent(RecentsStore.Parent(Path));
    /// <summary>
    /// Set entries are checked as folders and other entries as files.
    /// </summary>
    public bool Exists => IsSet ? Directory.Exists(Path) : File.Exists(Path);
}
