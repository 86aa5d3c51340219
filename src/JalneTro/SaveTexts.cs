/*
 * Builds the wording the app shows for saving, recovering and writing copies, and reads incoming
 * JSON messages into typed records. SaveTexts assembles its strings from file or folder names.
 * FailureBody puts FailureDetail above a fixed reassurance, and RecoverTitle uses WhenText to give
 * a timestamp relative to now. SaveMessages reads named fields through the PageMessage helpers
 * into SavedMessage and AutosaveFailure, while Protected reads only the message text.
 */
namespace Allelin;

using System;
using System.Globalization;
using System.Text.Json;

/// <summary>
/// The lines the app says for saving, recovering and writing a copy.
/// One place so the window just wires.
/// </summary>
internal static class SaveTexts
{
    public const string NotAPdf = "The saved file wasn't a complete PDF, so nothing was written.";

    /// <summary>
    /// Button labels whose words RecoverBody repeats when it explains each choice.
    /// </summary>
    public const string Recover = "Recover";
    public const string Discard = "Discard";

    public static string FolderNotWritable(string folder)
        => "You don't have permission to save in the folder “" + folder + "”. Save a copy elsewhere with File ▸ Save As….";

    public static string FolderMissing(string folder)
        => "The folder “" + folder + "” is no longer there. Save a copy elsewhere with File ▸ Save As….";

    public static string FileLocked(string name)
        => "“" + name + "” is locked or read-only, or open in another program, so it can't be changed. Save a copy with File ▸ Save As….";

    public static string NoPermission(string name)
        => "You don't have permission to save “" + name + "” there.";

    public static string DiskFull(string name)
        => "There isn't enough disk space to save “" + name + "”.";

    public static string CouldNotWrite(string name, string detail)
        => "“" + name + "” could not be written: " + detail;

    public static string ReadBackDiffers(string name)
        => "The saved copy of “" + name + "” didn't read back the same; the original is unchanged.";

    /// <summary>
    /// Names both the intended file and the temporary one, so the user can finish the rename
    /// themselves.
    /// </summary>
    public static string MovedAside(string name, string temp)
        => $"“{name}” could not be put back in place after saving. The new copy is in “{temp}”: rename it to “{name}” to keep it.";

    public static string BackupFailed(string name)
        => "The backup copy of “" + name + "” could not be made, so it was not saved. The file has not been changed.";

    /// <summary>
    /// The message must match one of these four words exactly. A match means the failure came from
    /// writing a copy, not from saving the document itself.
    /// </summary>
    public static bool IsCopyKind(string message) => message is "export" or "summary" or "extract" or "markups";

    /// <summary>
    /// A null or empty name falls back to "this document", so the title still reads as a sentence.
    /// </summary>
    public static string CouldntSave(string name) => "Couldn't save “" + (string.IsNullOrEmpty(name) ? "this document" : name) + "”";

    /// <summary>
    /// Only message decides the result. A copy word such as "summary" gives "The copy could not be
    /// written.", any other non-empty text is shown as it is, and empty text gives the generic file
    /// line.
    /// </summary>
    public static string FailureDetail(int status, string message)
        => IsCopyKind(message) ? "The copy could not be written." : message.Length > 0 ? message : "The file could not be written.";

    /// <summary>
    /// A blank line separates the detail from the fixed advice.
    /// </summary>
    public static string FailureBody(int status, string message)
        => FailureDetail(status, message) + "\n\nThe file on disk has not been changed, and your markups are still open here. Try File ▸ Save As… to save a copy somewhere else.";

    public static string RecoverTitle(DateTime when, DateTime now, CultureInfo? culture = null)
        => "Recover unsaved changes from " + WhenText(when, now, culture) + "?";

    public static string RecoverBody(string name)
        => $"“{name}” has changes that were never saved: {Brand.Name} kept them when it last closed unexpectedly.\n\n"
            + "Recover opens them as unsaved changes to this file; save to keep them. Discard deletes them and opens the file as it is on disk.";

    public static string WhenText(DateTime when, DateTime now, CultureInfo? culture = null)
    {
        // Without a culture, the current one sets both the time and the month formats.
        culture ??= CultureInfo.CurrentCulture;
        var time = when.ToString("t", culture);
        // Comparing only the date parts ignores the time of day. For example, when at 23:50 and
        // now at 00:10 the next day gives "Yesterday at".
        if (when.Date == now.Date) return "Today at " + time;
        if (when.Date == now.Date.AddDays(-1)) return "Yesterday at " + time;
        // Older dates show the day, the culture's abbreviated month and the year.
        return when.ToString("d MMM yyyy", culture) + " at " + time;
    }

    public static string ProtectedTitle(string name)
        => "“" + (string.IsNullOrEmpty(name) ? "This PDF" : name) + "” is protected";
}

/// <summary>
/// Saved fills every field, casting the numeric bytes value to long.
/// </summary>
internal sealed record SavedMessage(long Bytes, double Ms, bool Dirty, bool Compacted = false);

/// <summary>
/// AutosaveFailed fills this from the status and message fields.
/// </summary>
internal sealed record AutosaveFailure(int Status, string Message);

/// <summary>The messages the app understands back: what a save wrote, and what an autosave refused over.</summary>
internal static class SaveMessages
{
    /// <summary>What a save wrote: the byte count it reported.</summary>
    public static SavedMessage Saved(JsonElement m) => new(
        Bytes: (long)PageMessage.Num(m, "bytes"),
        Ms: PageMessage.Num(m, "ms"),
        Dirty: PageMessage.Bool(m, "dirty"),
        Compacted: PageMessage.Bool(m, "compacted"));

    /// <summary>What an autosave refused over.</summary>
    public static AutosaveFailure AutosaveFailed(JsonElement m) => new(
        PageMessage.Int(m, "status"),
        PageMessage.Str(m, "message"));

    /// <summary>
    /// Only the message field is read from a protected notice.
    /// </summary>
    public static string Protected(JsonElement m) => PageMessage.Str(m, "message");
}
