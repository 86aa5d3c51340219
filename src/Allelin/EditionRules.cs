/*
 * Turns one pro flag into what the interface offers. Most checks return the flag itself, tools
 * also pass when their catalogue entry is marked Free, and the navigation tool group stays visible
 * without it. Commands are gated by the private Authoring set, which both Allowed and IsProOnly
 * consult, so adding a command there hides it from non-pro users everywhere. The context menus are
 * fixed command lists in which null entries sit between groups.
 */
namespace Allelin;

internal static class EditionRules
{
    public const string ProOnly = "Buy JalneTro to use this";
    public const string ProTooltip = "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
    public const string GetProButton = "Buy JalneTro…";
    public const string GetProTooltip = "Buy JalneTro to keep marking up, measuring and saving drawings after the free trial";
    public const string NoSelectionHint = "Select a markup to see its properties";
    public const string ReaderKeeps = "Your drawings and their markups are all still here to view, search and print.";

    public static bool ReadOnly(bool pro) => !pro;

    /// <summary>
    /// Looks the name up through Tools.Find, so an unknown name is refused even with pro. Without
    /// pro only entries built with Free set pass, and in the tool catalogue those are select and
    /// pan.
    /// </summary>
    public static bool ToolAllowed(string name, bool pro)
    {
        var tool = Tools.Find(name);
        return tool is not null && (pro || tool.Free);
    }

    public static bool ShowToolGroup(ToolGroup group, bool pro) => pro || group == ToolGroup.Navigate;

    public static bool ShowStyleStrip(bool pro) => pro;

    public static bool ShowToolChest(bool pro) => pro;

    public static bool ShowUndoRedo(bool pro) => pro;

    public static bool ShowSaveButton(bool pro) => pro;

    /// <summary>
    /// Takes the license state, not the pro flag that the other checks receive.
    /// </summary>
    public static bool ShowGetPro(bool licensed) => !licensed;

    /// <summary>
    /// Null yields false. Otherwise the value is trimmed and lowercased first, so " View-Only "
    /// matches while "read only" does not.
    /// </summary>
    public static bool ForcedViewOnly(string? value) =>
        value?.Trim().ToLowerInvariant() is "reader" or "viewonly" or "view-only" or "view_only";

    /// <summary>
    /// The feature argument is never consulted, so every feature simply follows the pro flag.
    /// </summary>
    public static bool Allowed(EditionFeature feature, bool pro) => pro;

    public static bool InspectorEditable(bool pro) => pro;

    public static readonly IReadOnlyList<string> ProFeatures =
    [
        "Every markup tool: clouds, text boxes, callouts, arrows, highlights, pens, notes, shapes, stamps and snapshots",
        "Calibration and measurement: length, polylength, area, perimeter, count and volume",
        "Saving markups into the PDF, with undo, review status, replies and locking",
        "Markups List editing and CSV export",
        "Slip-sheeting newer issues, comparing issues, snapping to the drawing and the Tool Chest",
        "Rotating, reordering, inserting, extracting and deleting sheets"
    ];

    /// <summary>
    /// Only membership in Authoring matters: ZoomIn passes without pro, and Save does not.
    /// </summary>
    public static bool Allowed(Command command, bool pro) => pro || !Authoring.Contains(command);

    /// <summary>
    /// Answers from the set alone, whatever the current edition.
    /// </summary>
    public static bool IsProOnly(Command command) => Authoring.Contains(command);

    /// <summary>
    /// Without pro the menu holds only view commands, with ShowProperties ahead of them over a
    /// markup. With pro it starts from the editing commands and, over a markup, appends markup
    /// actions, but it carries no zoom entries.
    /// </summary>
    public static IReadOnlyList<Command?> ContextMenu(bool pro, bool overMarkup)
    {
        if (!pro)
            return overMarkup
                ? [Command.ShowProperties, null, Command.ZoomIn, Command.ZoomOut, Command.FitPage, Command.FitWidth]
                : [Command.ZoomIn, Command.ZoomOut, Command.FitPage, Command.FitWidth];

        // Copy is the one entry here that is outside Authoring.
        List<Command?> items =
        [
            Command.Cut, Command.Copy, Command.Paste, Command.Duplicate, Command.Delete
        ];
        if (overMarkup)
            items.AddRange([
                null, Command.AddToToolChest, Command.AddLink, Command.Bookmarks,
                null, Command.SetStatus, Command.Reply, Command.Lock, Command.Unlock, Command.ShowProperties
            ]);
        return items;
    }

    /// <summary>
    /// Without pro the editing entries are dropped, which leaves follow and fit-page.
    /// </summary>
    public static IReadOnlyList<Command?> LinkContextMenu(bool pro) =>
        pro
            ? [Command.FollowLink, Command.EditLink, Command.RemoveLink, null, Command.FitPage]
            : [Command.FollowLink, null, Command.FitPage];

    /// <summary>
    /// Only membership is used, never order. Any command left out of this set is available in every
    /// edition.
    /// </summary>
    private static readonly HashSet<Command> Authoring =
    [
        Command.Save, Command.SaveAs, Command.Revert, Command.ExportCsv, Command.ExportFlattened,
        Command.ExportSummary, Command.SendToClient, Command.PrintUnsaved,
        Command.ScaleRegions, Command.AutoLink, Command.CheckSet, Command.ManageColumns,
        Command.RenameSheet, Command.DetectSheetNumbers, Command.PageOps,
        Command.Undo, Command.Redo, Command.Cut, Command.Paste, Command.Duplicate, Command.Delete,
        Command.SlipSheet, Command.SlipSheetSet, Command.Compare,
        Command.SetScale, Command.Calibrate, Command.Snap, Command.ToolChest, Command.AddToToolChest,
        Command.Stamps, Command.InsertLegend,
        Command.BringToFront, Command.SendToBack, Command.Lock, Command.Unlock,
        Command.FlattenSelected, Command.FlattenAll, Command.Unflatten,
        Command.SetStatus, Command.Reply, Command.EditListComments, Command.ExportList,
        Command.EditProperties, Command.FillForms, Command.CutOut,
        Command.Revisions, Command.Exchange, Command.Links, Command.AddLink, Command.EditLink, Command.RemoveLink,
        Command.Spaces, Command.Signatures, Command.Bookmarks, Command.EditOps,
        Command.Redaction,
        Command.Sequences, Command.SaveToCloud, Command.AddPhoto, Command.SiteReport,
        Command.SyncJoin, Command.SyncConnect, Command.SyncDisconnect, Command.SyncUpdate,
        Command.ShowCollaborators
    ];
}
