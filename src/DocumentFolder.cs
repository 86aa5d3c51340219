namespace Allelin;

/// <summary>
/// What "Show file in Explorer" points at, and the words on the button and the
/// tab's right-click item.
/// </summary>
static class DocumentFolder
{
    public const string Title = "Open Document Folder";
    public const string WindowsTip = "Show this document's file in Explorer";
    public const string LinuxTip = "Show this document's file in the file manager";
    public const string NoFileTip = "This document has no file yet: save it first";
    public const string CloudTip = "This document is stored in the cloud, not in a folder on this computer";
    public const string CloseTab = "Close Tab";

    /// <summary>
    /// The file behind a document that lives on this computer, or null when it
    /// has none or lives in the cloud. The picture, when there is one, comes
    /// before the path. <paramref name="exists"/> is a seam for the tests.
    /// </summary>
    public static string Target(string path, string picture, bool cloud, Func<string, bool> exists = null)
    {
        if (cloud) return null;
        string target = picture ?? path;
        return target != null && (exists ?? File.Exists)(target) ? target : null;
    }

    /// <summary>What the tooltip says, which is why the tooltip and the enabled state cannot drift apart.</summary>
    public static string Tip(string path, string picture, bool cloud, bool windows,
        Func<string, bool> exists = null)
    {
        if (Target(path, picture, cloud, exists) == null)
            return cloud ? CloudTip : NoFileTip;
        return windows ? WindowsTip : LinuxTip;
    }
}
