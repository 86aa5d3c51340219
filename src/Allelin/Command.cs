namespace Allelin;

/// <summary>
/// A command of the menus, the context menus and the toolbar that the edition decides on: the main window
/// gates its items by it, the context menus list it, and <see cref="EditionRules"/> says which of them a
/// window without a licence may run.
/// </summary>
internal enum Command
{
    // File
    Save,
    SaveAs,
    Revert,
    ExportCsv,
    ExportFlattened,
    ExportSummary,
    ExportCopy,
    SendToClient,
    PrintUnsaved,
    SaveToCloud,

    // Edit
    Undo,
    Redo,
    Cut,
    Copy,
    Paste,
    Duplicate,
    Delete,
    SelectAll,
    Deselect,
    EditOps,

    // View
    ZoomIn,
    ZoomOut,
    FitPage,
    FitWidth,
    ShowProperties,
    Compare,

    // Sheets and sets
    ScaleRegions,
    AutoLink,
    CheckSet,
    ManageColumns,
    RenameSheet,
    DetectSheetNumbers,
    PageOps,
    SlipSheet,
    SlipSheetSet,

    // Tools
    SetScale,
    Calibrate,
    Snap,
    ToolChest,
    AddToToolChest,
    Stamps,
    Signatures,
    Sequences,
    Spaces,

    // Markups
    InsertLegend,
    CutOut,
    AddPhoto,
    SiteReport,
    BringToFront,
    SendToBack,
    Lock,
    Unlock,
    FlattenSelected,
    FlattenAll,
    Unflatten,
    SetStatus,
    Reply,
    EditProperties,
    EditListComments,
    ExportList,
    Revisions,
    Exchange,
    Redaction,
    Bookmarks,

    // Links
    Links,
    AddLink,
    EditLink,
    RemoveLink,
    FollowLink,

    // Forms
    FillForms,

    // Sync
    SyncJoin,
    SyncConnect,
    SyncDisconnect,
    SyncUpdate,
    SyncForget,
    ShowCollaborators,
}
