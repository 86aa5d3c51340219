/*
 * Holds shared values for the program as plain enumerations and classes that contain only
 * constants. No type here has behaviour, and the only state is the two delegate slots in
 * SyncUsage. An enum without explicit values numbers its members from zero in declaration order.
 * Inserting or reordering members therefore shifts the number of every later member, which matters
 * wherever those numbers are stored or compared. SettingPlatforms is the only flags enum, and its
 * values are chosen so that they combine bitwise.
 */
using System;
using System.Collections.Generic;

namespace Allelin
{
    internal enum PaletteKind
    {
        /// <summary>
        /// Recent is 0, so a PaletteKind field or array element that was never assigned reads as
        /// Recent.
        /// </summary>
        Recent,
        Menu,
        Setting,
        Tool,
        Sheet,
        Stamp,
        Markup,
    }

    internal enum PaneMarker
    {
        /// <summary>
        /// None is 0, the value every unassigned PaneMarker holds; the same is true of the None
        /// members of PaneMove, PanelDrop, RenameKind and SlipKind below.
        /// </summary>
        None,
        Focused,
        Other,
    }

    internal enum PaneMove
    {
        None,
        Plain,
        ShowSecond,
        MoveFront,
    }

    internal enum PaneViewSource
    {
        Own,
        FromFirst,
        FromSecond,
    }

    internal enum PanelDrop
    {
        None,
        RightColumn,
        ToolbarTop,
        ToolbarLeft,
        ToolbarRight,
    }

    internal enum PanelSide
    {
        Left,
        Right,
    }

    internal enum PasteAt
    {
        Pointer,
        Context,
        InPlace,
    }

    internal enum PositionAction
    {
        /// <summary>
        /// Restore, not Nothing, is 0 here, so a default-initialized PositionAction means Restore.
        /// </summary>
        Restore,
        Nothing,
        Reject,
        Apply,
    }

    internal enum PositionEntry
    {
        /// <summary>
        /// Invalid is 0, so an entry kind that was never set reads as Invalid rather than as Points
        /// or Length.
        /// </summary>
        Invalid,
        Points,
        Length,
    }

    internal enum PreviewKind
    {
        Polyline,
        Rect,
        RoundRect,
        Ellipse,
        Text,
        Image,
        Stamp,
    }

    internal enum PrintColour
    {
        Colour,
        Gray,
        GrayDrawing,
    }

    internal enum PrintDialogAction
    {
        Print,
        SavedPdf,
        PrintSet,
        SetPdf,
    }

    internal enum PrintScale
    {
        Fit,
        Actual,
        Custom,
    }

    internal enum PrintSheets
    {
        Current,
        All,
        Range,
        Selected,
    }

    internal static class Brand
    {
        /// <summary>
        /// As a const, the text is copied into each place that uses it when that code is compiled.
        /// </summary>
        public const string Name = "Allelin PDF";
    }

    internal enum ProfileGroup
    {
        ToolSets,
        Stamps,
        Signatures,
        Columns,
        Layout,
        Defaults,
        Units,
        Statuses,
        Shortcuts,
        Standards,
        Views,
    }

    internal enum PutKind
    {
        Save,
        Print,
        Export,
        Batch,
        Autosave,
        File,
    }

    internal enum RasterizeSheets
    {
        This,
        Selected,
        All,
        Range,
    }

    internal enum RedactionItem
    {
        MarkText,
        MarkArea,
        Apply,
    }

    internal enum RefusalKind
    {
        Reserved,
        Fixed,
        NeedsModifier,
        ToolKey,
    }

    internal enum RenameKind
    {
        None,
        Set,
        Clear,
    }

    internal enum RenameStatus
    {
        Rename,
        Same,
        Conflict,
        NoNumber,
    }

    internal enum RevisionChoiceKind
    {
        Entry,
        Missing,
        Separator,
        New,
    }

    internal enum ScaleScope
    {
        Sheet,
        SameSize,
        All,
    }

    internal enum SearchMode
    {
        Text,
        Markups,
        Visual,
    }

    internal enum SearchRowKind
    {
        File,
        Sheet,
        Hit,
    }

    internal enum SearchScope
    {
        File,
        Set,
    }

    internal enum SequenceCheck
    {
        /// <summary>
        /// Mixed is 1, numerically between Off at 0 and On at 2.
        /// </summary>
        Off,
        Mixed,
        On,
    }

    internal static class SetCheckText
    {
        /// <summary>
        /// These words are compile-time constants, so they can serve as switch case labels and
        /// attribute arguments.
        /// </summary>
        public const string ErrorWord = "Error";
        public const string CheckWord = "Check";
        public const string IgnoredWord = "Ignored";
    }

    internal enum SetOp
    {
        Summary,
        Flatten,
        Status,
        Columns,
        Compare,
        Index,
        Print,
        Revisions,
        Check,
        Seal,
    }

    [Flags]
    internal enum SettingPlatforms
    {
        /// <summary>
        /// Each platform has its own bit, and Both is 3, which is Windows | Linux (1 | 2). Testing
        /// HasFlag(Windows) is therefore true for both Windows and Both, and ToString on 1 | 2
        /// prints Both because that value matches a named member exactly.
        /// </summary>
        Windows = 1,
        Linux = 2,
        Both = 3,
    }

    internal enum SettingsPane
    {
        General,
        Tools,
        AiAssistants,
        ConnectedAccounts,
    }

    internal enum SheetCommand
    {
        RotateRight,
        RotateLeft,
        MoveUp,
        MoveDown,
        MoveTo,
        Delete,
        InsertAfter,
        LikeAfter,
        Extract,
    }

    internal enum SheetScopeKind
    {
        This,
        Selected,
        All,
    }

    internal enum SheetSelectionKey
    {
        None,
        SelectAll,
        Collapse,
        Delete,
        ExtendPrevious,
        ExtendNext,
        ExtendFirst,
        ExtendLast,
    }

    internal enum SidebarMode
    {
        Sheets,
        Set,
        Bookmarks,
    }

    internal enum SignedChoice
    {
        SaveAnyway,
        SaveCopy,
        Cancel,
    }

    internal enum SlipKind
    {
        None,
        Matched,
        CurrentSheet,
    }

    internal enum SnapItemKind
    {
        Master,
        Source,
        Hint,
        Separator,
    }

    internal enum SplitAction
    {
        None,
        RelayMirror,
        RelayView,
        SecondReady,
        LogSecond,
        SecondActed,
        StructureChanged,
        SavedClean,
        PrimaryOpenedAnotherFile,
        PrimaryActed,
    }

    internal enum SplitMode
    {
        Ranges,
        Every,
        Bookmarks,
        Prefix,
    }

    internal enum SplitNudgeResult
    {
        Aligned,
        SyncTurnedOn,
    }

    internal enum SplitOrientation
    {
        Vertical,
        Horizontal,
    }

    internal enum SplitTarget
    {
        Primary,
        Focused,
        Both,
    }

    internal enum StampRowKind
    {
        Header,
        Stamp,
        More,
    }

    internal enum StripKey
    {
        Left,
        Right,
        Home,
        End,
    }

    internal static class SyncUsage
    {
        /// <summary>
        /// Both hooks are null until other code assigns them, and invoking a null delegate throws
        /// NullReferenceException, so a null-conditional call skips an unset hook. As public static
        /// fields, an assignment with = replaces any earlier handler, while += adds another one.
        /// </summary>
        public static Action<string, IReadOnlyDictionary<string, object>>? Capture;
        public static Action<string, string>? Count;
    }

    internal static class TelemetryText
    {
        public const string Setting = "Share usage statistics";
        public const string Explanation = "Sends Brightline Labs which tools and commands you use, with the app version and your license's email, so we can see what to improve. Never your drawings, markups or file names.";
        public const string SetByPolicy = "Turned off by your organization.";
    }

    internal enum TextMenuItem
    {
        Copy,
        Highlight,
        Underline,
        Strikeout,
        Redact,
        Search,
        FitPage,
    }

    internal enum ToolGroup
    {
        Navigate,
        Markup,
        Measure,
    }

    internal enum ToolMode
    {
        Replace,
        Merge,
        UpdateSets,
    }

    internal enum TrialPhase
    {
        /// <summary>
        /// NotStarted is 0 and so is the phase of an unassigned TrialPhase.
        /// </summary>
        NotStarted,
        Active,
        Expired,
    }

    internal enum UpgradeChoice
    {
        /// <summary>
        /// Buy is 0, so a default UpgradeChoice reads as Buy, not NotNow.
        /// </summary>
        Buy,
        EnterKey,
        LearnMore,
        NotNow,
    }
}
