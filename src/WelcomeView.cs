namespace Allelin;

/// Welcome, the screen shown when Allelin opens with nothing loaded:  what it
/// opens, where it got to, and the things that take you away from it.
///
/// The text and the window are split, as elsewhere, so this runs without one.
internal static class WelcomeText {

    public const string AppName          = "Allelin PDF";
    public const string Title            = "Welcome to Allelin PDF";
    // The File menu's two verbs.
    public const string OpenPdf          = "Open PDF…";
    public const string OpenFolder       = "Open Folder as Set…";
    public const string OpenPdfShortcut    = "Ctrl+O";               // the File menu's own
    public const string OpenFolderShortcut = "Ctrl+Shift+O";         // the File menu's own
    public static readonly string[] UserGuideFiles = [Path.Combine("Help", "index.html")];

    /// Where the release notes open from, as the help resolves it.
    public static string ReleaseNotesTarget(string baseDirectory,
                                            Func<string, bool>? exists = null) =>
        HelpText.WhatsNewTarget(baseDirectory, exists);
    public const string DropTitle        = "Drop a PDF or a folder here";
    public const string DropSubtitle     = "A folder opens as a set";
    public const string ShowAtLaunch     = "Show this window at launch";
    public const string Recent           = "Recent";
    public const string EmptyTitle       = "No recent documents";
    public const string EmptyBody        = "PDFs and sets you open appear here.";
    public const string JoinSync         = "Join a sync server…";
    public const string UserGuide        = "User Guide";
    public const string ReleaseNotes     = "Release Notes";
    public const string MenuItem         = "Welcome";     // the Help menu entry
    public const string UserGuideUrl         = "https://www.elvanor.com/software/cellapdf/docs/";
    public const string ReleaseNotesUrl      = "https://www.elvanor.com/software/cellapdf/#whats-new";
    public const string LicenseBadge     = "LICENSE";

    /// The pill under the wordmark: licensed, in trial, or view only.
    public static string EditionPill(bool licensed, bool inTrial) =>
        !licensed ? (inTrial ? "TRIAL" : "VIEW ONLY") : "LICENSED";

    /// The version label.  The build rides along when it isn't the version, which is what
    /// tells two builds of one version apart; a developer build is named.
    public static string Version(string shortVersion, string build, bool developer, string? pill = null) =>
        "Version " + shortVersion
        + (string.IsNullOrEmpty(build) || build == shortVersion ? "" : " (" + build + ")")
        + (developer && pill != "DEVELOPER" ? " · developer build" : "");
    public const string NoPdfsBody      =
        "A set is a folder of PDFs and its subfolders, one level deep.";
    public static string NoPdfsTitle(string folder) =>
        $"No PDFs in “{RecentsStore.LastComponent(folder)}”";

    /// A launch's candidates, split the way a drop is:  PDFs and pictures to
    /// load, folders to open as sets, and nothing else.  `isFolder` decides
    /// which paths are folders.
    public static (IReadOnlyList<string> PDFs, IReadOnlyList<string> Folders)
        Sort(IEnumerable<string> paths, Func<string, bool> isFolder) {
        var PDFs = new List<string>();
        var folders = new List<string>();
        foreach (var p in paths)
            if (isFolder(p)) folders.Add(p);
            else if (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || PictureDocs.IsPicture(p)) PDFs.Add(p);
        return (PDFs, folders);
    }

    /// An empty folder isn't a set:  without a PDF in it there is nothing
    /// to open, and this is what sends a bare folder to the welcome window
    /// rather than a set with nothing in it.  It is the same test the
    /// navigator's own open uses to refuse.
    public static bool ContainsPdf(string folder) => SheetSets.ListFolder(folder).Count > 0;

    /// A launch with nothing to open shows the welcome window when the
    /// setting asks for it.  `documentsOpened` counts what was asked for:
    /// a launch that was handed something gets the document window it was
    /// handed, even when that something turned out not to exist.
    public static bool ShowWelcomeAtLaunch(bool documentsOpened, bool setting) =>
        !documentsOpened && setting;

}
