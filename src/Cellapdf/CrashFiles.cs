namespace Allelin;

/// Where the crash record lives and how to find it again: one `allelin-*.txt` file per crash in
/// the given directory.
public static class CrashFiles
{
    /// Last-mile crash log, best-effort: the directory may be gone or read-only.
    public static void Record(string dir, Exception e, DateTime now)
    {
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, $"allelin-{now:yyyyMMdd-HHmmss}.txt"),
                "Allelin PDF" + $" crashed at {now:O}\n{e}\n");
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    /// The newest crash file, for the report's attachment and the failure prompt; `null` when
    /// there is none or it can't be read.
    public static BugCrash? Latest(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            FileInfo? latest = new DirectoryInfo(dir).GetFiles("allelin-*.txt")
                .OrderByDescending(x => x.Name, StringComparer.Ordinal)
                .ThenByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();
            return latest == null ? null : new(latest.Name, latest.LastWriteTimeUtc,
                File.ReadAllText(latest.FullName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
