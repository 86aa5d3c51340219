namespace Allelin;

using System.Linq;

/// <summary>One provider-agnostic listing row: a file or a folder.</summary>
/// <param name="Size">File size in bytes; null for folders.</param>
/// <param name="VersionId">The item's current version (Drive `headRevisionId`).</param>
/// <param name="Path">Ancestor chain from the provider root (left = top-most).</param>
/// <param name="CanUpload">Whether new items can be added at that level.</param>
sealed record CloudItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    public long? Size { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public string VersionId { get; init; }
    public string Mime { get; init; }
    public IReadOnlyList<CloudItem> Path { get; init; } = [];
    public CloudRootKind Kind { get; init; }
    public bool CanUpload { get; init; } = true;
    public string DownloadUrl { get; init; }
    public string PathLower { get; init; }
    public bool IsPdf => !IsFolder && CloudSort.IsPdf(Name, Mime);
    public IReadOnlyList<string> PathNames => Path.Select(p => p.Name).ToList();
}
