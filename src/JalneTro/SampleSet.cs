namespace Allelin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Sample files for the empty state: one drawing, one set of sheets.
/// Decisions about paths and copying live here, separate from the window.
/// </summary>
internal static class SampleSet
{
    public const string FolderName = "Allelin Samples";
    public const string SampleName = "A-101 First Floor Plan.pdf";

    public const string BundledSetFolder = "set";
    public const string SetFolderName = "Sample Set";

    /// <summary>The folder beside the program that holds the bundled samples.</summary>
    public const string BundleFolder = "Samples";

    public const string Title = "Try the sample set";
    public const string Detail = "27 review markups and a 12-sheet set.";
    public const string DrawingTitle = "Open the sample drawing";
    public const string SetTitle = "Open the sample set";

    public static readonly string[] CardTitles = [DrawingTitle, SetTitle];

    public const double CardHeight = 60;
    public const double Gap = 4;

    /// <summary>
    /// The samples root beside the program, only where it holds the sample
    /// drawing; otherwise null, and the cards stay away rather than open a
    /// file that is not there.
    /// </summary>
    public static string? BundledRoot(string baseDirectory, Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        var root = Path.Combine(baseDirectory, BundleFolder);
        return fileExists(Path.Combine(root, SampleName)) ? root : null;
    }

    /// <summary>The cards show whenever the file is there and they are not hidden.</summary>
    public static bool ShowsCard(bool hidden, bool bundled) => bundled && !hidden;

    /// <summary>Where the samples go: Documents, unless an override folder is given.</summary>
    public static string Destination(string documents, string? overrideFolder = null)
        => string.IsNullOrEmpty(overrideFolder) ? Path.Combine(documents, FolderName) : overrideFolder;

    /// <summary>
    /// Documents, where the OS says it lives. On Windows this is the My
    /// Documents folder. Elsewhere it is XDG's user-dirs.dirs, falling back to
    /// ~/Documents.
    /// </summary>
    public static string DocumentsFolder()
        => OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : XdgDocuments(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), File.Exists, File.ReadAllLines);

    /// <summary>The XDG documents folder, expanding $HOME, instead of assuming it spells ~/Documents.</summary>
    public static string XdgDocuments(string home, string? configHome, Func<string, bool> fileExists, Func<string, string[]> readLines)
    {
        var dirs = Path.Combine(string.IsNullOrEmpty(configHome) ? Path.Combine(home, ".config") : configHome, "user-dirs.dirs");
        if (fileExists(dirs))
        {
            foreach (var raw in readLines(dirs))
            {
                var line = raw.Trim();
                const string key = "XDG_DOCUMENTS_DIR=";
                if (!line.StartsWith(key, StringComparison.Ordinal)) continue;
                var path = line[key.Length..].Trim().Trim('"');
                if (path.StartsWith("$HOME", StringComparison.Ordinal)) path = home + path["$HOME".Length..];
                if (path.Length > 0 && Path.IsPathRooted(path) && path.TrimEnd('/') != home.TrimEnd('/')) return path;
            }
        }
        return Path.Combine(home, "Documents");
    }

    /// <summary>The bundled sheets: the set folder's PDFs, sorted by file name.</summary>
    public static IReadOnlyList<string> BundledPdfs(string root)
    {
        var set = Path.Combine(root, BundledSetFolder);
        return !Directory.Exists(set) ? [] : Directory.GetFiles(set, "*.pdf").OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Copies one file into place; anything the user already has there is theirs to keep.
    /// Bytes land under a temp name and only then take the real one, so a copy that stops
    /// partway (a full disk, a folder that vanished) leaves nothing that opens as a blank page.
    /// </summary>
    public static bool CopyIfMissing(string from, string to)
    {
        if (File.Exists(to) || Directory.Exists(to)) return false;
        var temp = to + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, temp, overwrite: true);
            File.Move(temp, to, overwrite: false);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception te) when (te is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>Copies the bundled drawing out; returns where it lives from now on.</summary>
    public static string InstallDrawing(string root, string destination)
    {
        var path = Path.Combine(destination, SampleName);
        CopyIfMissing(Path.Combine(root, SampleName), path);
        return path;
    }

    /// <summary>Copies the bundled set out under the folder's own name.</summary>
    public static string InstallSet(string root, string destination)
    {
        var folder = Path.Combine(destination, SetFolderName);
        foreach (var path in BundledPdfs(root)) CopyIfMissing(path, Path.Combine(folder, Path.GetFileName(path)));
        return folder;
    }
}
