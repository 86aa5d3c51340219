/*
 * Recent files, the session's tabs and split groups, and each file's page and zoom are kept in
 * _data and saved quietly after every change. Paths are matched through SamePath, so a path
 * already present is replaced rather than duplicated, and the capped lists keep the newest entry
 * first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static partial class AppSettings
{
    public static IReadOnlyList<string> RecentFiles => _data.RecentFiles;

    public static void AddRecent(string path)
    {
        // Re-adding a known path moves it to the front: with [a, b, c], adding b gives [b, a, c].
        // With ten entries already stored, adding a new one drops the oldest.
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        _data.RecentFiles.Insert(0, path);
        const int Keep = MaxRecent;
        if (_data.RecentFiles.Count > Keep)
            _data.RecentFiles.RemoveRange(Keep, _data.RecentFiles.Count - Keep);
        SaveQuiet();
    }

    public static void RemoveRecent(string path)
    {
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        SaveQuiet();
    }

    public static void ClearRecent()
    {
        _data.RecentFiles.Clear();
        SaveQuiet();
    }

    public static IReadOnlyList<string> SessionFiles => _data.SessionFiles;

    public static void SetSessionFiles(IEnumerable<string> paths)
    {
        _data.SessionFiles = [.. paths];
        SaveQuiet();
    }

    public static string SessionFront => _data.SessionFront;

    public static void SetSession(IEnumerable<string> paths, string front)
    {
        _data.SessionFiles = [.. paths];
        // Files and the front tab are set together, so one write records both.
        _data.SessionFront = front;
        SaveQuiet();
    }

    public static IReadOnlyList<SessionSplit> SessionSplitsAtQuit => _data.SessionSplits;

    public static void SetSessionSplits(IEnumerable<SessionSplit> splits)
    {
        _data.SessionSplits = [.. splits];
        SaveQuiet();
    }

    public static (int Page, double Zoom)? FileState(string path)
    {
        var hit = _data.FileStates.Find(f => SamePath(f.Path, path));
        return hit == null ? null : (hit.Page, hit.Zoom);
    }

    public static void SetFileState(string path, int page, double zoom)
    {
        // The newest entry goes first and the list is capped at MaxFileStates (300), so the file
        // whose state was set least recently falls off the end.
        _data.FileStates.RemoveAll(f => SamePath(f.Path, path));
        _data.FileStates.Insert(0, new FileMemory { Path = path, Page = page, Zoom = zoom });
        const int Keep = MaxFileStates;
        if (_data.FileStates.Count > Keep)
            _data.FileStates.RemoveRange(Keep, _data.FileStates.Count - Keep);
        SaveQuiet();
    }

    public static bool SamePath(string a, string b) =>
        string.Equals(a, b, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
