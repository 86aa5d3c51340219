namespace Allelin;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Persisting the text index Allelin reads off a sheet, beside the sheet.
/// </summary>
/// <remarks>
/// <para>
/// Allelin writes what it read into a <c>.allelin</c> folder next to the sheet it belongs to, so the
/// index travels with the document and a later search reads the file instead of the sheet.
/// </para>
/// <para>
/// An index is only for the file it was cut from. Each stores the sheet's size and last-write
/// time, and a read that finds them changed, finds no file or a damaged one returns nothing.
/// Writing is best-effort throughout — a read-only folder costs nothing but the cache.
/// </para>
/// </remarks>
internal static class TextIndexCache
{
    /// <summary>The folder inside <c>.allelin</c> a cache file lives in.</summary>
    public const string FolderName = "text-index";

    /// <summary>The most characters of stored index and OCR text handed inline with a set's
    /// manifest; once reached, no further stored index is read.</summary>
    public const long MaxHandedChars = 1 << 25;

    /// <summary>The stamp at the head of an index file.</summary>
    private static readonly Regex StampPattern = new(@"""stamp"":""([0-9.]+:[0-9]+)""");

    /// <summary>The cache file for a sheet.</summary>
    /// <param name="file">The sheet the text was read from.</param>
    /// <returns>Where its index belongs, next to it.</returns>
    public static string PathFor(string file) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)) ?? "", ".allelin", FolderName,
            Path.GetFileName(file) + ".json");

    /// <summary>The stamp of a file: its last write in seconds to three decimals and its size in
    /// bytes.</summary>
    public static string Stamp(FileStamp s) => string.Create(
        CultureInfo.InvariantCulture, $"{s.Seconds:F3}:{s.Size}");

    /// <inheritdoc cref="Stamp(FileStamp)" />
    public static string Stamp(string path) => Stamp(FileStamp.Of(path));

    /// <summary>The stored index of a sheet, when the cached stamp matches.</summary>
    /// <remarks>
    /// The stamp is read off the start of the file before the rest of it is loaded.
    /// </remarks>
    /// <param name="file">The sheet.</param>
    /// <param name="stamp">What the file reads as now.</param>
    /// <returns>The document JSON, or <c>null</c> when there is no usable cache to read.</returns>
    public static string? Read(string file, string stamp)
    {
        try
        {
            var path = PathFor(file);
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            // The stamp is serialized first, so it is in the first few hundred bytes.
            var head = new byte[400];
            var read = stream.Read(head, 0, head.Length);
            var stamped = StampPattern.Match(Encoding.UTF8.GetString(head, 0, read));
            if (!stamped.Success || stamped.Groups[1].Value != stamp)
            {
                return null;
            }

            stream.Position = 0;
            using var reader = new StreamReader(stream, new UTF8Encoding(false));
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // No cache, or it can't be read.
            return null;
        }
    }

    /// <summary>The document JSON a sheet's index is saved as: the cache fields beside the
    /// index itself.</summary>
    /// <remarks>
    /// The stamp is also broken apart into its write time and size.
    /// </remarks>
    public static string Document(string fileName, string stamp, string index, DateTimeOffset written)
    {
        var parts = stamp.Split(':');
        return "{" +
               $"\"stamp\":{JsonSerializer.Serialize(stamp)}," +
               "\"format\":\"allelin-text-index\",\"version\":1," +
               $"\"file\":{JsonSerializer.Serialize(fileName)}," +
               $"\"mtime\":{(parts.Length > 0 && parts[0].Length > 0 ? parts[0] : "0")}," +
               $"\"size\":{(parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "0")}," +
               $"\"written\":\"{written.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}\"," +
               $"\"index\":{index}" +
               "}";
    }

    /// <summary>Stores a sheet's index beside it, replacing any the file already had.</summary>
    /// <remarks>
    /// Written to a temporary name and moved into place, so a close or a crash mid-write leaves
    /// either the old file or the new one and never a truncated one.
    /// </remarks>
    /// <param name="file">The sheet.</param>
    /// <param name="stamp">What the sheet read as when the index was read.</param>
    /// <param name="index">The index, JSON.</param>
    /// <returns><c>false</c> when there is nowhere to write it — a read-only folder is not an
    /// error worth telling anyone.</returns>
    public static bool Write(string file, string stamp, string index)
    {
        try
        {
            var path = PathFor(file);
            var folder = Path.GetDirectoryName(path)!;

            // The .allelin folder, which holds the text-index folder.
            var allelin = Path.GetDirectoryName(folder)!;
            var created = !Directory.Exists(allelin);
            Directory.CreateDirectory(folder);

            // The .allelin folder is hidden only when this made it; its contents aren't marked
            // hidden.
            if (created && OperatingSystem.IsWindows())
            {
                new DirectoryInfo(allelin).Attributes |= FileAttributes.Hidden;
            }
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, Document(Path.GetFileName(file), stamp, index, DateTimeOffset.UtcNow), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>The document's sheets arranged for the search page to index, with the stored
    /// index of every sheet whose cache matches.</summary>
    /// <param name="files">The set's sheets, in document order.</param>
    /// <param name="folder">The folder the set opened in.</param>
    /// <param name="openKey">The sheet that is open, which is handed no stored index.</param>
    /// <param name="url">Turns a sheet into what the renderer loads it by.</param>
    /// <param name="memory">The process's cache; a sheet it already holds under the same stamp
    /// is not read from disk.</param>
    /// <param name="stampOf">The stamp of a file.</param>
    /// <param name="readIndex">A stored index, as on disk.</param>
    /// <returns>The manifest, the stamp each handed index was read under, and how many stored
    /// indexes were handed.</returns>
    public static (JsonArray Manifest, Dictionary<string, string> Stamped, int Reused) Files(
        IEnumerable<SetFile> files, string? folder, string? openKey, Func<SetFile, string> url,
        TextIndexMemory memory, Func<string, string?>? stampOf = null,
        Func<string, string, string?>? readIndex = null)
    {
        stampOf ??= Stamp;
        readIndex ??= Read;

        var manifest = new JsonArray();
        var stamped = new Dictionary<string, string>(SetPaths.Comparer);
        var reused = 0;

        // The stored indexes and OCR texts handed inline share one budget.
        var budget = 0L;
        foreach (var file in files)
        {
            var stamp = stampOf(file.Path);
            string? handed = null;
            var isOpen = openKey is not null && SetPaths.Comparer.Equals(file.Path, openKey);

            if (!isOpen && budget < MaxHandedChars && !memory.Holds(file.Path, stamp))
            {
                var stored = readIndex(file.Path, stamp);
                if (stored is not null)
                {
                    handed = stored;
                    budget += stored.Length;
                    stamped[file.Path] = stamp;
                    reused++;
                }
            }

            var entry = SearchScripts.FileEntry(url(file), file.Path, SetPaths.Relative(folder, file.Path), stamp, handed);

            if (!isOpen)
            {
                OcrSidecar.AddTo(entry, file.Path, null);
            }

            if (entry["ocr"] is JsonValue ocr && ocr.TryGetValue<string>(out var ocrText))
            {
                budget += ocrText.Length;
            }

            manifest.Add(entry);
        }

        return (manifest, stamped, reused);
    }
}
