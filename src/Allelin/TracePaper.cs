using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The active page's tracing-paper sheets (top-most first in <see cref="Sheets"/>), which of them is
/// <see cref="Active">being edited</see>, the <see cref="Mode">mode</see> (<c>"adjust"</c> while a sheet is being
/// moved or turned), the <see cref="ModeId">id</see> that mode refers to, which of them the exports include
/// (<see cref="ExportMode"/>: visible ones, all, or none), <see cref="AllSheets">how many sheets the document has in
/// total</see> next to <see cref="AllShown">how many of them are shown</see>, the <see cref="Solo">one sheet shown on
/// its own</see>, and the <see cref="DrawingOn">drawing-on target</see>. Read from <c>trace.status</c>.</summary>
internal sealed record TraceState(int Page, string? Active, string? Mode, string? ModeId, string ExportMode,
    IReadOnlyList<TraceSheet> Sheets, int AllSheets = 0, int AllShown = 0, string? Solo = null, string? DrawingOn = null)
{
    /// <summary>Nothing detected: the Trace Paper panel's blank state.</summary>
    public static readonly TraceState Empty = new(0, null, null, null, TracePaper.ExportVisible, [], 0, 0, null, null);

    /// <summary>The sheet that is <see cref="Active">being edited</see>, if one is (and has it in
    /// <see cref="Sheets"/>).</summary>
    public TraceSheet? ActiveSheet => Active == null ? null : Sheets.FirstOrDefault(s => s.Id == Active);

    /// <summary>How many tracing-paper sheets the document has – Paper's own count (<see cref="AllSheets"/>), or at
    /// least the ones this page lists.</summary>
    public int DocumentSheets => Math.Max(AllSheets, Sheets.Count);

    /// <summary>Whether any tracing-paper sheet is being shown – Paper's own count (<see cref="AllShown"/>), or,
    /// with nothing reported, the ones in <see cref="Sheets"/>.</summary>
    public bool AnyShown => AllSheets > 0 ? AllShown > 0 : Sheets.Any(s => s.Visible);

    /// <summary>Whether a sheet is being moved or turned over the drawing.</summary>
    public bool Adjusting => Mode == "adjust";

    /// <summary>Whether the sheet with this <paramref name="id"/> is listed, is not the top-most one, and there is
    /// more than one sheet.</summary>
    public bool CanMoveUp(string id) => Sheets.Count > 1 && Sheets[0].Id != id && Sheets.Any(s => s.Id == id);

    /// <summary>Whether the sheet with this <paramref name="id"/> is listed, is not the bottom-most one, and there is
    /// more than one sheet.</summary>
    public bool CanMoveDown(string id) => Sheets.Count > 1 && Sheets[^1].Id != id && Sheets.Any(s => s.Id == id);

    /// <summary>The sheet the drawing-on target names, if there is one.</summary>
    public TraceSheet? DrawingOnSheet => DrawingOn == null ? null : Sheets.FirstOrDefault(s => s.Id == DrawingOn);

    /// <summary>Whether "Merge Visible…" has two or more <i>shown</i> sheets to collapse.</summary>
    public bool CanMergeVisible => Sheets.Count(s => s.Visible) >= 2;

    /// <summary>Reads Paper's <c>TraceState</c>: <c>{ page, mode, modeId, active, exportMode, allSheets, allShown,
    /// solo, drawingOn, sheets:[{ id, name, visible, tint, colour, opacity, dim, clip, markups, locked }] }</c>.
    /// Anything that isn't an object reads as <see cref="Empty"/>.</summary>
    public static TraceState Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return Empty;
        var sheets = new List<TraceSheet>();
        if (m.TryGetProperty("sheets", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var e in list.EnumerateArray())
            {
                string id = PageMessage.Str(e, "id");
                if (id.Length == 0) continue;
                string tint = PageMessage.Str(e, "tint");
                string colour = PageMessage.Str(e, "colour");
                double opacity = e.TryGetProperty("opacity", out var o) && o.ValueKind == JsonValueKind.Number && o.TryGetDouble(out double d) && double.IsFinite(d)
                    ? Math.Clamp(d, 0, 1) : TracePaper.DefaultOpacity;
                string? clip = PageMessage.Str(e, "clip") is { Length: > 0 } c ? c : null;
                sheets.Add(new TraceSheet(id, PageMessage.Str(e, "name"), Flag(e, "visible"),
                    tint.Length > 0 ? tint : "yellow", Styles.Rgb(colour) != null ? colour : TracePaper.FallbackColour,
                    opacity, Flag(e, "dim"), clip, Math.Max(0, PageMessage.Int(e, "markups")),
                    PageMessage.Bool(e, "locked")));
            }
        string mode = PageMessage.Str(m, "mode");
        string modeId = PageMessage.Str(m, "modeId");
        string active = PageMessage.Str(m, "active");
        string export = PageMessage.Str(m, "exportMode");
        int page = PageMessage.Int(m, "page");
        return new TraceState(page,
            active.Length > 0 ? active : null,
            mode.Length > 0 ? mode : null,
            modeId.Length > 0 ? modeId : null,
            TracePaper.ExportModes.Any(e => e.Mode == export) ? export : TracePaper.ExportVisible,
            sheets,
            Math.Max(0, PageMessage.Int(m, "allSheets")),
            Math.Max(0, PageMessage.Int(m, "allShown")),
            PageMessage.Str(m, "solo") is { Length: > 0 } solo ? solo : null,
            PageMessage.Str(m, "drawingOn") is { Length: > 0 } on ? on : null);
    }

    private static bool Flag(JsonElement e, string name) =>
        // Absent means on.
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.False;
}

/// <summary>Paper's answer to <c>trace.clip</c>: whether the clip took, and if it didn't, why.</summary>
internal sealed record TraceClipResult(bool Ok, string Reason)
{
    public static TraceClipResult Parse(JsonElement m) => new(PageMessage.Bool(m, "ok"), PageMessage.Str(m, "reason"));
}

/// <summary>The Trace Paper panel's texts and the scripts that drive the page's tracing-paper sheets
/// (<c>window.allelin.trace</c>).</summary>
internal static class TracePaper
{
    public const string MenuView = "Trace Paper";
    public const string MenuAdd = "Add Trace Paper";
    public const string PanelTitle = "Trace Paper";

    /// <summary>The Panels menu item.</summary>
    public const string MenuPanel = "Trace Paper Panel";
    public const string MenuClip = "Clip to Region…";
    public const string MenuShowAll = "Show All Trace";
    public const string MenuHideAll = "Hide All Trace";
    public const string MenuInExports = "Include Trace in Exports";
    public const string MenuPanelTip = "Tracing-paper sheets over the drawing: draw on a sheet, move or turn it, tint, fade, clip and hide it";
    public const string MenuClipTip = "Draw a rectangle on the sheet: the active trace paper shows only inside it";
    public const string MenuInExportsTip = "Whether the flattened copy, the summary, print and DXF include the trace paper that is shown";
    public const string AddButton = "Add";
    public const string AddTip = "Add trace paper over this page";
    public const string DrawingRow = "Drawing";
    public const string DrawingTip = "Draw on the drawing itself";
    public const string Empty = "No trace paper on this page.";
    public const string MoveUp = "Move Up";
    public const string MoveDown = "Move Down";
    public const string Remove = "Remove";
    public const string Rename = "Rename…";
    public const string TintLabel = "Tint";
    public const string White = "White";
    public const string Yellow = "Yellow";
    public const string OpacityLabel = "Opacity";
    public const string DimLabel = "Dim the drawing";
    public const string DimTip = "Off: the tint multiplies and the drawing stays at full strength";
    public const string AdjustButton = "Move / Turn";
    public const string ResetButton = "Reset";
    public const string PositionLabel = "Position";
    public const string AdjustTip = "Drag the sheet with its markups; the round handle above it turns it (Shift snaps to 15°); the arrow keys nudge; Return finishes";
    public const string ResetTip = "Put the sheet back where it was added";
    public const string ClipButton = "Clip";
    public const string ClipRect = "Clip to Rectangle";
    public const string ClipPolygon = "Clip to Polygon";
    public const string ClipSelection = "Clip to Selection";
    public const string ClipPage = "Whole Page";
    public const string ExportLabel = "In exports:";
    public const string RenameTitle = "Rename Trace Paper";
    public const string RenameBody = "The name of this sheet (it is also its layer's name).";

    /// <summary>The export modes and their titles.</summary>
    public static readonly IReadOnlyList<(string Mode, string Title)> ExportModes =
    [
        ("visible", "Visible sheets"),
        ("all", "All sheets"),
        ("none", "None"),
    ];

    public const string ClipFailedTitle = "Couldn't clip the trace paper";
    public const string ExportVisible = "visible";
    public const string ExportAll = "all";
    public const string ExportNone = "none";
    public const string FallbackColour = "#FFF3B0";
    public const double DefaultOpacity = 0.55;
    public const int MinPercent = 10;
    public const int MaxPercent = 100;

    /// <summary>The page function that adds a sheet.</summary>
    public const string Function = "trace.add";

    /// <summary>Whether the page offers the tracing-paper API (<c>trace.add</c> is a function).</summary>
    public const string DetectScript = "JSON.stringify(!!(window.allelin && window.allelin.trace && typeof window.allelin.trace.add === 'function'))";

    /// <summary>The removal-confirm's actions: remove the sheet with its markups, keep the markups, or cancel.</summary>
    public const string RemoveConfirm = "Remove";
    public const string KeepMarkups = "Keep Markups";
    public const string Cancel = "Cancel";

    /// <summary><see cref="MenuShowAll"/> or <see cref="MenuHideAll"/>, by whether any sheet is shown now.</summary>
    public static string ShowAllTitle(TraceState s) => s.AnyShown ? MenuHideAll : MenuShowAll;

    /// <summary>The menu's checkbox: on unless the export mode is none.</summary>
    public static bool IncludedInExports(TraceState s) => s.ExportMode != ExportNone;

    /// <summary>The export mode the menu's checkbox switches to: none when included, else visible sheets.</summary>
    public static string ToggledExportMode(TraceState s) => IncludedInExports(s) ? ExportNone : ExportVisible;

    /// <summary>The detection's reply – exactly "true" after trimming whitespace; anything else is treated as
    /// absent.</summary>
    public static bool ParseDetect(string? answer) => answer?.Trim() == "true";

    /// <summary>The per-sheet opacity slider's position for an opacity – whole percentage steps, clamped to the
    /// slider range (10..100).</summary>
    public static int PercentOf(double opacity) => Math.Clamp((int)Math.Round(opacity * 100, MidpointRounding.AwayFromZero), MinPercent, MaxPercent);

    /// <summary>The opacity a slider position means (0.1..1).</summary>
    public static double OpacityOf(int percent) => Math.Clamp(percent, MinPercent, MaxPercent) / 100.0;

    /// <summary>A sheet's markup count in words ("1 markup" / "3 markups").</summary>
    public static string CountText(int markups) =>
        markups == 1 ? "1 markup" : $"{markups.ToString(System.Globalization.CultureInfo.InvariantCulture)} markups";

    /// <summary>Whether removing a sheet would destroy anything – it carries markups, so its removal is confirmed
    /// rather than one-click; an emptied sheet just goes.</summary>
    public static bool NeedsConfirm(TraceSheet sheet) => sheet.Markups > 0;

    /// <summary>The confirmation question for removing a sheet that carries <paramref name="markups"/>.</summary>
    public static string RemoveTitle(int markups) =>
        $"Remove the sheet and its {markups.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
        + $"{(markups == 1 ? "markup" : "markups")}?";

    /// <summary>The rename dialog's input cleaned up: surrounding whitespace trimmed, blank meaning "leave the name
    /// alone".</summary>
    public static string? CleanName(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // Each statement ends in "0", so the script's result is a plain value.
    public static string Add() => Statement("add", new JsonObject());
    public static string SetActive(string id) => Statement("setActive", id);
    public static string SetVisible(string id, bool on) => Statement("setVisible", id, on);
    public static string RenameScript(string id, string name) => Statement("rename", id, name);
    public static string RemoveScript(string id, bool keepMarkups) =>
        keepMarkups ? Statement("remove", id, new JsonObject { ["keepMarkups"] = true }) : Statement("remove", id);
    /// <summary>Moves the sheet with the named id to <paramref name="where"/>.</summary>
    public static string Reorder(string id, string where) => Statement("reorder", id, where);
    public static string SetTint(string id, string tint) => Statement("set", id, new JsonObject { ["tint"] = tint });
    public static string SetOpacity(string id, double opacity) =>
        Statement("set", id, new JsonObject { ["opacity"] = Math.Round(Math.Clamp(opacity, 0, 1), 2) });
    public static string SetDim(string id, bool dim) => Statement("set", id, new JsonObject { ["dim"] = dim });

    /// <summary>Enter adjust mode (move / turn) for the named sheet.</summary>
    public static string Adjust(string id) => Statement("adjust", id);

    /// <summary>Put the sheet back where it was added.</summary>
    public static string ResetPosition(string id) => Statement("resetPosition", id);

    /// <summary>Start drawing a clip on the sheet, as a rectangle or a polygon.</summary>
    public static string ClipDraw(string id, bool polygon) => Statement("clipDraw", id, polygon ? "polygon" : "rect");

    /// <summary>Clip the sheet to the current markup selection.</summary>
    public static string ClipSelectionScript(string id) => Statement("clip", id, new JsonObject { ["kind"] = "selection" });

    /// <summary>Clip the sheet to its whole page.</summary>
    public static string ClipPageScript(string id) => Statement("clip", id, new JsonObject { ["kind"] = "page" });

    public static string SetExportMode(string mode) => Statement("setExportMode", mode);

    /// <summary>Every sheet on or off at once.</summary>
    public static string SetAllVisible(bool on) => Statement("setAllVisible", on);

    private static string Statement(string fn, params object[] args) =>
        $"window.allelin.trace.{fn}({string.Join(", ", args.Select(Js.Arg))}); 0";
}

/// <summary>One entry of the per-sheet menu: its id, its title and its hover tip.</summary>
internal sealed record TraceSheetCommand(string Id, string Title, string Tip);
