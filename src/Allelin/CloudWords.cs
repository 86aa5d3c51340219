namespace Allelin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Every ordinary word of the cloud-files feature, in its English form.
// A service's own name is not in this file: it comes from CloudProviders.Name.
internal static class CloudWords
{
    // --- Command names.

    public const string OpenFromCloud = "Open from Cloud…";
    public const string OpenSetFromCloud = "Open Set from Cloud…";
    public const string SaveToCloud = "Save to Cloud…";
    public const string ConnectedAccounts = "Connected Accounts…";
    public const string ClearCache = "Clear Cloud Cache…";

    // Command identifiers and the accounts tab.
    public const string OpenFromCloudId = "file.openFromCloud";
    public const string OpenSetFromCloudId = "file.openSetFromCloud";
    public const string SaveToCloudId = "file.saveToCloud";
    public const string ConnectedAccountsId = "app.connectedAccounts";
    public const string ConnectedAccountsTab = "Connected Accounts";

    // --- Dialog titles and buttons.

    public const string OpenTitle = "Open from Cloud";
    public const string OpenSetTitle = "Open Set from Cloud";
    public const string SaveTitle = "Save to Cloud";
    public const string OpenButton = "Open";
    public const string OpenSetButton = "Open Set";

    public const string SaveButton = "Save";
    public const string ReplaceButton = "Replace";
    public const string CancelButton = "Cancel";
    public const string SaveAsLabel = "Save As:";

    public const string NewFolder = "New Folder…";
    public const string NewFolderTitle = "New Folder";
    public const string NewFolderPrompt = "Name:";
    public const string NewFolderDefault = "New Folder";
    public const string Create = "Create";

    public const string AddAccount = "Add Account…";

    public const string SignIn = "Sign In…";

    public const string SignOut = "Sign Out";

    /// <summary>The expired-token recovery control.</summary>
    public const string SignInAgain = "Sign In Again";

    public const string Search = "Search";

    public const string Refresh = "Refresh";

    public const string TryAgain = "Try Again";

    /// <summary>The busy state of a listing.</summary>
    public const string Loading = "Loading…";

    public const string Empty = "Sign in to a service to see its files.";

    /// <summary>A folder with nothing to show.</summary>
    public const string EmptyFolder = "No folders or PDFs here.";

    public const string NameColumn = "Name";
    public const string ModifiedColumn = "Modified";
    public const string SizeColumn = "Size";

    // --- Connection and placement words.

    public const string SignedOut = "Signed out";
    public const string NotConfigured = "Not set up in this build";

    /// <summary>A folder the service won't let the user save to.</summary>
    public const string ReadOnlyFolder = "This folder can't be saved to";

    public const string SettingsLabel = "Cloud accounts:";

    // --- The services' root folder names.

    public const string DropboxRoot = "Dropbox";
    public const string BoxRoot = "All Files";
    public const string MyFiles = "My Files";
    public const string SharedWithMe = "Shared with Me";
    public const string MyDrive = "My Drive";

    public const string Documents = "Documents";

    public const string Drawings = "Drawings";

    // --- Control names.

    public const string AccountsName = "Accounts and places";
    public const string BreadcrumbName = "Folder path";
    public const string ListingName = "Files and folders";
    public const string SearchName = "Filter this folder by name";

    /// <summary>The save file-name row's name and its visible label.</summary>
    public const string FileNameName = "File name";

    public const string UpButtonName = "Up one folder";

    // --- The add-account dialog.
    public const string AddAccountTitle = "Add Account";

    public const string AddAccountPrompt =
        "Sign in to a service in your browser. JalneTro keeps the sign-in on this computer only.";

    public const string Waiting = "Waiting for the browser…";
    public const string SignInCancelled = "The sign-in was cancelled.";

    public const string PortsInUse =
        "JalneTro couldn't listen for the browser's answer (ports 51760–51769 are in use).";

    public const string SignInFailedTitle = "Couldn't sign in";

    /// <summary>The failed sign-in's reason when the returned answer did not
    /// belong to this sign-in.</summary>
    public const string StateMismatch = "the answer did not match this sign-in";

    // --- Sign-out, set download, close, quit, conflict and repair wording.

    public const string SignOutBody =
        "Documents already open stay open. Their next Save asks you to sign in again before it uploads.";

    public const string Stopping = "Stopping after this file…";
    public const string CancelTip = "Stop; what was downloaded stays";
    public const long SheetThreshold = 20000000L;
    public const string Upload = "Upload";
    public const string CloseAnyway = "Close Anyway";
    public const string QuitQuestion = "Upload the saved changes before quitting?";
    public const string QuitAnyway = "Quit Anyway";

    public const string ConflictBody =
        "Upload Anyway adds yours as a new version; theirs stays in the version history.";

    public const string UploadAnyway = "Upload Anyway";
    public const string SaveCopyLocally = "Save a Copy Locally…";

    public const string SignInToUploadBody =
        "The document is saved on this computer. It uploads once you sign in again.";

    public const string SignInToOpenBody =
        "The copy on this computer was removed. It downloads again once you sign in.";

    public const string SignInAgainBody =
        "The sign-in has ended. Sign in again to see this account's files.";

    public const string UploadFailedBody =
        "Your changes are saved on this device. The next Save tries the upload again.";

    public const string ReplaceBody =
        "Replace uploads your copy as a new version of that file; the earlier versions stay in the service's history.";

    // --- Sentences.

    /// <summary>The number of connected accounts.</summary>
    public static string AccountCount(int n) => n switch
    {
        0 => "No accounts",
        1 => "1 account",
        _ => n.ToString(CultureInfo.CurrentCulture) + " accounts",
    };

    /// <summary>The per-service failure line when a folder can't be listed.</summary>
    public static string ListFailed(string name, string reason) =>
        name + " couldn't list this folder: " + Reason(reason);

    /// <summary>A count of PDFs; one PDF reads singular.</summary>
    public static string PdfCount(int n) =>
        n == 1 ? "1 PDF" : n.ToString(CultureInfo.CurrentCulture) + " PDFs";

    /// <summary>One connected-accounts row: the service name, then the
    /// signed-in account, omitted when it is empty.</summary>
    public static string AccountRow(string name, string who) =>
        who.Length > 0 ? name + " · " + who : name;

    /// <summary>A sign-in the service refused, per its own description; an
    /// empty description reads "no reason given", and a description that
    /// already ends in a period is not given a second one.</summary>
    public static string SignInRefused(string name, string description) =>
        name + " refused the sign-in: " +
        (description.Length > 0 ? description.TrimEnd('.') : "no reason given") + ".";

    /// <summary>The name an account is shown by: the email the service signed
    /// in as, else the account's display name.</summary>
    public static string AccountWho(string displayName, string email) =>
        email.Length > 0 ? email : displayName;

    /// <summary>The browser tab after a completed sign-in.</summary>
    public static string BrowserSignedIn(string name) =>
        $"You're signed in to {name}. You can close this tab and go back to JalneTro.";

    /// <summary>The browser tab after a failed one.</summary>
    public static string BrowserFailed(string reason) =>
        "JalneTro couldn't finish the sign-in: " + Reason(reason) + " You can close this tab.";

    /// <summary>The sign-out confirmation.</summary>
    public static string SignOutQuestion(string name, string who) =>
        "Sign out of " + name + (who.Length > 0 ? " (" + who + ")" : "") + "?";

    // --- Transfer states.

    public static string Downloading(string name) => "Downloading from " + name + "…";

    /// <summary>The upload row's state while the bytes move, with the sizes
    /// when the total is known.</summary>
    public static string Uploading(string name, long done, long? total, CultureInfo? culture = null)
    {
        if (total is not > 0)
        {
            return "Uploading to " + name + "…";
        }

        return $"Uploading to {name}… {CloudFormat.Size(done, culture)} of {CloudFormat.Size(total.Value, culture)}";
    }

    /// <summary>The upload row's state once saved.</summary>
    public static string Saved(string name, DateTimeOffset when, CultureInfo? culture = null) =>
        "Saved to " + name + " " + CloudFormat.Time(when, culture);

    /// <summary>A failed upload, with its reason and no closing period.</summary>
    public static string NotUploaded(string name, string reason) =>
        "Not uploaded to " + name + ": " + Reason(reason).TrimEnd('.');

    public static string Where(string name, IReadOnlyList<string> folderPath, bool pending) =>
        string.Join(" ▸ ", new[] { name }.Concat(folderPath.Where(f => f.Length > 0)))
            + (pending ? " · not uploaded" : "");

    /// <summary>The per-file wording for a set download.</summary>
    public static string DownloadingFile(string file, int index, int count) =>
        $"Downloading {file} ({index.ToString(CultureInfo.CurrentCulture)} of {count.ToString(CultureInfo.CurrentCulture)})…";

    /// <summary>The set-upload wording: the same shape as the single upload row.</summary>
    public static string UploadingSheet(string name, long done, long? total, CultureInfo? culture = null) =>
        Uploading(name, done, total, culture);

    /// <summary>The close question for a document with changes not uploaded.</summary>
    public static string CloseQuestion(string name) =>
        "Upload the saved changes to " + name + " before closing?";

    /// <summary>The quit detail line: how many documents have changes not
    /// uploaded yet.</summary>
    public static string QuitDetail(int n) =>
        n == 1
            ? "1 document has saved changes that are not uploaded yet."
            : n.ToString(CultureInfo.CurrentCulture) + " documents have saved changes that are not uploaded yet.";

    // --- Errors.

    /// <summary>Someone else changed the file at the service since it was opened.</summary>
    public static string Conflict(string file, string name) =>
        $"Someone uploaded a newer version of “{file}” to {name} since you opened it.";

    public static string SignInToUpload(string name) => "Sign in to " + name + " to upload";

    public static string SignInToOpen(string name) => "Sign in to " + name + " to open this file";

    public static string SignInAgainQuestion(string name, string who) =>
        "Sign in to " + name + (who.Length > 0 ? " as " + who : "") + " again?";

    public static string UploadFailed(string name) => "Couldn't upload to " + name;

    public static string ReplaceQuestion(string file) =>
        "“" + file + "” already exists in this folder. Replace it?";

    public static string CouldNotOpen(string file, string name) => "Couldn't open “" + file + "” from " + name;

    public static string CouldNotOpenSet(string name) => "Couldn't open the set from " + name;

    /// <summary>The clear-cache confirmation.</summary>
    public const string ClearCacheQuestion = "Clear the cloud cache?";

    public const string ClearButton = "Clear";

    public const string CacheEmpty = "There are no cloud files to remove.";

    /// <summary>The detail line of the clear-cache confirmation.</summary>
    public static string ClearCacheDetail(long bytes, CultureInfo? culture = null) =>
        "This removes " + CloudFormat.Size(bytes, culture) +
        " of downloaded cloud files. Files that are open or not uploaded yet are kept.";

    // --- A stopped set download.

    public const string SetStopped =
        "The files downloaded so far are kept; opening the set again downloads the rest.";

    public const string NoPdfs = "No PDFs in this folder";

    internal static string Error(
        CloudErrorKind kind,
        string detail = "",
        int status = 0,
        long limit = 0) =>
        kind switch
        {
            CloudErrorKind.NotConfigured => "Not set up in this build.",
            CloudErrorKind.Cancelled => "Cancelled.",
            CloudErrorKind.SignedOut => "You need to sign in again.",

            CloudErrorKind.Network => detail.Length > 0
                ? "The service couldn't be reached (" + detail.TrimEnd('.') + ")."
                : "The service couldn't be reached. Check your internet connection.",

            CloudErrorKind.Http => detail.Length > 0
                ? detail.TrimEnd('.') + "."
                : "The service answered with an error (" + status.ToString(CultureInfo.InvariantCulture) + ").",

            CloudErrorKind.TooLarge =>
                "The file is larger than the service takes ("
                + CloudFormat.Size(limit) + ").",

            CloudErrorKind.NotFound => "The file or folder isn't there any more.",
            CloudErrorKind.Conflict => "Someone uploaded a newer version.",
            CloudErrorKind.PortsInUse => PortsInUse,

            // The description comes from the service already stated as a sentence.
            CloudErrorKind.Refused => detail,

            _ => detail.Length > 0 ? detail : "Something went wrong.",
        };

    // --- helpers.

    /// <summary>Keeps a reason's own terminal punctuation, whatever it is, and
    /// closes a bare one.</summary>
    private static string Reason(string reason)
    {
        var trimmed = reason.Trim();
        return trimmed.Length == 0 ? "no reason given."
            : trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?')
                ? trimmed
                : trimmed + ".";
    }
}
