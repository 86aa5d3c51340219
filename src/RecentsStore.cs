using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The recents store: documents and folder sets Allelin has opened, the same
/// list for every reader and every Allelin on the machine that shares the store.
///
/// The store is `recents.json` in `%LOCALAPPDATA%\Cella\` (`allelin` elsewhere),
/// or in the folder ALLELIN_RECENTS_DIR names.  It is written whole, through a
/// temporary file, so a reader never sees a half-written list.
///
/// A document's thumbnail lives in `recents/`, named by the document's key
/// (SHA-256 of its full path).  Thumbnails can be rebuilt from their documents,
/// so deleting `recents/` loses nothing for good.
internal sealed class RecentsStore {

    public const int Limit = 30;
    public const int Shown = 12;
    public const int ThumbnailWidth = 200;
    public const string FileName = "recents.json";
    public const string ThumbnailFolder = "recents";
    public const string DirectoryVariable = "ALLELIN_RECENTS_DIR";

    private readonly Func<IReadOnlyList<string>>? _seed;
    private readonly Func<DateTimeOffset> _clock;
    private readonly StringComparison _paths;

    private List<RecentItem>? _cache;
    private readonly Dictionary<string, int> _thumbnailWidths;
    private static RecentsStore? _shared;

    public RecentsStore(string directory, bool writable,
                        Func<IReadOnlyList<string>>? seed = null,
                        Func<DateTimeOffset>? clock = null, bool? ignoreCase = null) {
        Directory = directory;
        Writable = writable;
        _seed = seed;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _paths = (ignoreCase ?? OperatingSystem.IsWindows())
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        _thumbnailWidths = new Dictionary<string, int>(
            (ignoreCase ?? OperatingSystem.IsWindows())
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public string Directory { get; }
    public bool Writable { get; }
    public event Action? Changed;

    private string StorePath => Path.Combine(Directory, FileName);
    private string ThumbnailDirectory => Path.Combine(Directory, ThumbnailFolder);

    /// Set for a development run: the shared store is then read-only unless
    /// the directory variable names one.
    public static bool DevelopmentRun { get; set; }

    /// The process-wide list every reader shares, created on first use.
    public static RecentsStore Shared {
        get {
            if (_shared is not null) return _shared;
            var env = Environment.GetEnvironmentVariable(DirectoryVariable);
            var folder = env is { Length: > 0 } ? env : DefaultDirectory;
            var writable = ((Environment.GetEnvironmentVariable(DirectoryVariable) ?? "").Length > 0)
                || !DevelopmentRun;
            return _shared = new RecentsStore(folder, writable, seed: () => AppSettings.RecentFiles);
        }
    }

    /// The documents and sets Allelin has opened.
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     OperatingSystem.IsWindows() ? "Allelin" : "allelin");

    // ---- the keys -----------------------------------------------------------

    /// The lowercase hex SHA-256 of the path's UTF-8 bytes: the name a path's
    /// thumbnail is stored under.
    public static string Key(string path) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(path))).ToLowerInvariant();

    /// Makes a path absolute and drops trailing separators, keeping a root such
    /// as "/" or "C:\" whole; a path that can't be resolved is kept as given.
    public static string Normalize(string path) {
        try { path = Path.GetFullPath(path); }                              // relative → absolute
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { /* keep the string */ }
        var r = path.TrimEnd('/', '\\');
        return r.Length == 0 || r.EndsWith(':') ? path : r;                 // keep "/" and "C:\"
    }

    public static string LastComponent(string path) {
        var t = path.TrimEnd('/', '\\');
        var i = t.LastIndexOfAny(['/', '\\']);
        return i < 0 ? t : t[(i + 1)..];
    }

    public static string Parent(string path) {
        var t = path.TrimEnd('/', '\\');
        var i = t.LastIndexOfAny(['/', '\\']);
        return i > 0 ? t[..i] : "";
    }

    /// Whether `file` lies inside `folder`, on a component boundary rather
    /// than a bare prefix.
    public bool IsInside(string file, string folder) {
        var d = folder.TrimEnd('/', '\\');
        return file.Length > d.Length + 1 && file.StartsWith(d, _paths)
               && file[d.Length] is '/' or '\\';
    }

    private bool Same(string a, string b) => string.Equals(a, b, _paths);

    // ---- the thumbnails -----------------------------------------------------

    /// recents/<key>.png for a path.
    public string ThumbnailPath(string path) =>
        Path.Combine(ThumbnailDirectory, Key(path) + ".png");

    // ---- reading ------------------------------------------------------------

    public IReadOnlyList<RecentItem> Items {
        get {
            if (_cache is not null) return _cache;
            List<RecentItem>? loaded = null;
            try {
                if (File.Exists(StorePath))
                    loaded = Parse(File.ReadAllText(StorePath));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (loaded is null) {                       // no store yet: seed, without saving
                loaded = [];
                var now = _clock();
                var seed = _seed?.Invoke() ?? [];
                for (var i = 0; i < seed.Count; i++) {
                    if (string.IsNullOrWhiteSpace(seed[i])) continue;
                    if (!loaded.Exists(r => Same(r.Path, seed[i])))
                        loaded.Add(new RecentItem(seed[i], false, now.AddMinutes(-(i + 1))));
                }
            }
            return _cache = Sorted(loaded);
        }
    }

    /// The most recent `Shown` items, for the menu.
    public IReadOnlyList<RecentItem> ShownItems => Items.Take(Shown).ToList();

    private static List<RecentItem> Sorted(IEnumerable<RecentItem> list) =>
        list.OrderByDescending(r => r.Opened).Take(Limit).ToList();

    // ---- writing ------------------------------------------------------------

    /// Every change is written back at once, so the list on disk is always
    /// the current one.
    private void Save(IEnumerable<RecentItem> items) {
        var next = Sorted(items);
        var changed = _cache is null || !next.SequenceEqual(_cache);
        _cache = next;
        if (!changed) return;
        if (Writable) {
            try {
                System.IO.Directory.CreateDirectory(Directory);
                var text = Serialize(next);
                var tmp = StorePath + ".tmp";           // never a half-written list
                File.WriteAllText(tmp, text);
                File.Move(tmp, StorePath, overwrite: true);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Changed?.Invoke();
    }

    /// One entry per (path, kind), most recent first, at most Limit kept.
    private void Upsert(string path, bool isSet, Func<RecentItem, RecentItem> change) {
        if (!Writable) return;
        var target = Normalize(path);
        var list = Items.ToList();
        var item = list.Find(r => Same(r.Path, target) && r.IsSet == isSet)
                   ?? new RecentItem(target, isSet, _clock());
        list.RemoveAll(r => Same(r.Path, target) && r.IsSet == isSet);
        list.Add(change(item with { Path = target }));
        Save(list);
    }

    /// A document opened now.
    public void NoteOpened(string path) =>
        Upsert(path, isSet: false, r => r with { Opened = _clock() });

    /// Follow a file into whatever directory it now lives in.  Its local list
    /// is keyed by path, so without this the open document both stops being
    /// recent under its new name and keeps a stale entry under its old one.
    public void Moved(string from, string to) {
        if (!Writable) return;
        var target = Normalize(from);
        var destination = Normalize(to);
        var list = Items.ToList();
        var index = list.FindIndex(r => Same(r.Path, target) && !r.IsSet);
        if (index < 0) return;
        var moved = list[index] with { Path = destination };
        list.RemoveAt(index);
        list.RemoveAll(r => Same(r.Path, destination) && !r.IsSet);   // an entry already there loses ours
        list.Add(moved);

        try {
            if (File.Exists(ThumbnailPath(target)))
                File.Move(ThumbnailPath(target), ThumbnailPath(destination), overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (_thumbnailWidths.Remove(target, out var width))
            _thumbnailWidths[destination] = width;
        Save(list);
    }

    /// A folder opened as a set, with the number of files it holds.
    public void NoteSet(string folder, int files) =>
        Upsert(folder, isSet: true, r => r with { Opened = _clock(), Sheets = files });

    /// The markup count of a set's opening file, when it is first read.
    public void NoteSetMarkups(string folder, int markups) {
        if (!Writable) return;
        var target = Normalize(folder);
        var list = Items.ToList();
        var index = list.FindIndex(r => Same(r.Path, target) && r.IsSet);
        if (index < 0 || list[index].Markups == markups) return;
        list[index] = list[index] with { Markups = markups };
        Save(list);
    }

    /// The sheet and markup counts and first sheet a document was read to,
    /// so the recents can show them.
    public void NoteModel(string path, int sheets, int markups,
                          string? firstSheet = null) {
        if (!Writable) return;
        var target = Normalize(path);
        var list = Items.ToList();
        // A folder with the same path is a different recent.
        var index = list.FindIndex(r => Same(r.Path, target) && !r.IsSet);
        if (index < 0 || (list[index].Sheets == sheets
            && list[index].Markups == markups
            && list[index].FirstSheet == firstSheet)) return;
        list[index] = list[index] with {
            Sheets = sheets, Markups = markups, FirstSheet = firstSheet,
        };
        Save(list);
    }

    /// A thumbnail is written only when wider than the one this store last
    /// wrote for the path, and also for every recent set that holds the document.
    public bool StoreThumbnail(string path, int pixelWidth, byte[] png) {
        if (!Writable || png.Length == 0) return false;
        var target = Normalize(path);
        if (pixelWidth <= _thumbnailWidths.GetValueOrDefault(target, 0)) return false;
        _thumbnailWidths[target] = pixelWidth;
        System.Collections.Generic.List<string> targets = [target];
        targets.AddRange(Items.Where(r => r.IsSet && IsInside(target, r.Path)).Select(r => r.Path));
        try {
            System.IO.Directory.CreateDirectory(ThumbnailDirectory);
            foreach (var item in targets) {
                var destination = ThumbnailPath(item);
                File.WriteAllBytes(destination + ".tmp", png);
                File.Move(destination + ".tmp", destination, overwrite: true);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
        Changed?.Invoke();
        return true;
    }

    /// The width last written for a path's thumbnail, 0 when none.
    public int ThumbnailWidthWritten(string path) =>
        _thumbnailWidths.GetValueOrDefault(Normalize(path));

    /// Removes one entry, by path and kind, and its thumbnail; the file itself
    /// is never touched.
    public void Remove(RecentItem item) {
        var list = Items.ToList();
        list.RemoveAll(r => Same(r.Path, item.Path) && r.IsSet == item.IsSet);
        if (!Writable) { _cache = Sorted(list); Changed?.Invoke(); return; }
        try { File.Delete(ThumbnailPath(item.Path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Save(list);
    }

    public void Clear() {
        var gone = Items;
        if (gone.Count == 0) return;
        if (!Writable) { _cache = []; Changed?.Invoke(); return; }
        foreach (var item in gone)
            try { File.Delete(ThumbnailPath(item.Path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Save(Array.Empty<RecentItem>());
    }

    /// The shown documents whose sheet count isn't known yet and that still exist.
    public IReadOnlyList<string> MissingSheetCounts(Func<string, bool>? exists = null) =>
        ShownItems.Where(r => !r.IsSet && r.Sheets is null && (exists?.Invoke(r.Path)
                                                                ?? File.Exists(r.Path)))
                  .Select(r => r.Path).ToList();

    public void SetSheetCounts(IReadOnlyDictionary<string, int> counts) {
        if (counts.Count == 0) return;
        var list = Items.Select(r => r is { IsSet: false, Sheets: null }
                                          && Lookup(counts, r.Path) is { } n
                                    ? r with { Sheets = n } : r).ToList();
        if (Writable) Save(list);
        else { _cache = Sorted(list); Changed?.Invoke(); }
    }

    /// The count for a path, matched the way this store compares paths.
    private int? Lookup(IReadOnlyDictionary<string, int> counts, string path) {
        foreach (var (key, n) in counts)
            if (Same(key, path)) return n;
        return null;
    }

    /// Drops the cache, so the next read comes from disk.
    public void Reload() => _cache = null;

    // ---- the store, serialised ----------------------------------------------

    /// Keys written in alphabetical order and indented, so the file reads and
    /// diffs easily; fields with no value are left out.
    public static string Serialize(IEnumerable<RecentItem> items) {
        var rows = new JsonArray();
        foreach (var r in items) {
            var row = new JsonObject();
            if (r.FirstSheet is { Length: > 0 } first) row["firstSheet"] = first;
            row["isSet"] = r.IsSet;
            if (r.Markups is { } markups) row["markups"] = markups;
            row["opened"] = r.Opened.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
            row["path"] = r.Path;
            if (r.Sheets is { } sheets) row["sheets"] = sheets;
            rows.Add(row);
        }
        return rows.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// An unreadable file gives null; an unreadable entry is dropped, not the
    /// whole list.
    public static List<RecentItem>? Parse(string json) {
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return null; }
        if (node is not JsonArray array) return null;
        var result = new List<RecentItem>();
        foreach (var element in array) {
            if (element is not JsonObject row) continue;
            try {
                var path = row["path"]?.GetValue<string>();
                var openedText = row["opened"]?.GetValue<string>();
                if (string.IsNullOrEmpty(path) || openedText is null
                    || !DateTimeOffset.TryParse(
                        openedText,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var opened))
                    continue;
                var isSet = row["isSet"]?.GetValue<bool>() ?? false;
                result.Add(new RecentItem(path, isSet, opened,
                                          Count(row["sheets"]),
                                          Count(row["markups"]),
                                          row["firstSheet"] is JsonValue v && v.TryGetValue<string>(out var s)
                                              && s.Length > 0 ? s : null));
            } catch (Exception ex) when (ex is InvalidOperationException or FormatException) { }
        }
        return result;
    }

    /// A non-negative whole count, or null; a negative or unreadable one reads
    /// as nothing.
    private static int? Count(JsonNode? n) {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i >= 0 ? i : null;
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d) && d >= 0 && d < int.MaxValue)
            return (int)d;
        return null;
    }
}
