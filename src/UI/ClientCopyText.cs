/*
 * Holds every user-facing string for the dialog that saves a client copy of a document. Fixed
 * wording is kept as constants. Text that depends on file names or counts is built by small
 * helpers that pick singular or plural forms.
 */
namespace Allelin;

/// <summary>The client copy dialog's wording.</summary>
internal static class ClientCopyText
{
    // The menu item.
    public const string MenuItem = "Send to Client…";

    // The save panel and its outcome.
    public const string Title = "Send to Client";

    public const string Note =
        "A copy for someone outside the firm. Only what you choose here goes with " +
        "the markups; everything else is taken out of the copy, not just hidden. " +
        "The original is not changed.";

    // What the copy keeps.
    public const string SeesLabel = "They see:";

    public const string CommentsBox = "Comments, replies and column values";
    public const string StatusBox = "Markup status (Accepted, Rejected…)";
    public const string AuthorsBox = "Who made each markup";
    public const string DatesBox = "When";

    /// <summary>
    /// Tooltips for the two "They see" options that need explanation.
    /// </summary>
    public const string CommentsTip =
        "Notes typed on markups, their replies and custom column values. A text " +
        "box's or a measurement's own text always stays.";
    public const string StatusTip =
        "The review status set on each markup. Off, every kept markup is sent " +
        "without one.";

    // The left-out rows.
    public const string LeaveOutLabel = "Leave out:";

    public const string StatusesName = "Markups with these statuses";
    public const string LayersName = "Markups on these layers";
    public const string SubjectsName = "Markups with these subjects";

    // A row for something currently hidden.
    public const string HiddenSuffix = " (hidden now)";

    public const string NoStatuses = "No statuses in use";
    public const string NoLayers = "No markup layers";
    public const string NoSubjects = "No markups";

    public const string MarkupsLabel = "Markups:";

    /// <summary>
    /// The two markup options, in this order: flattened first, editable second.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> MarkupChoices =
    [
        "Flattened into the sheets (can't be changed)",
        "Editable (stay as markups)"
    ];

    public const string SaveButton = "Save Copy…";
    public const string CancelButton = "Cancel";
    public const string SavePanelTitle = "Send to Client";

    // The copy's file name, after the original's.
    public static string FileName(string document) =>
        System.IO.Path.GetFileNameWithoutExtension(document) + " for client.pdf";

    public const string DoneTitle = "Saved for the client";

    public const string NoneLine =
        "No markups on this document; the copy is the drawing as it is.";

    public static string DoneBody(
        string file,
        int kept,
        int left,
        bool flattened)
    {
        // Only exactly 1 takes the singular, so 0 gives "0 markups".
        string kept_ = kept == 1 ? "1 markup" : $"{kept} markups";

        // For example, file "Plan.pdf", kept 1, left 0 and flattened true give "“Plan.pdf” has 1
        // markup drawn into the sheets, nothing left out. The original is as it was."
        string left_ = left switch
        {
            0 => "nothing left out",
            1 => "1 markup left out",
            _ => $"{left} markups left out"
        };

        return
            $"“{file}” has {kept_}{(flattened ? " drawn into the sheets" : "")}, {left_}. " +
            "The original is as it was.";
    }

    // A row's title in the lists: its name with a count.
    public static string RowTitle(string name, int count, bool hidden = false) =>
        $"{name} ({count})" + (hidden ? HiddenSuffix : "");

    /// <summary>
    /// The failure counterpart to DoneTitle.
    /// </summary>
    public const string FailedTitle = "Couldn't make the client copy";
}
