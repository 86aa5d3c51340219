using System.Text.Json;

namespace Allelin;

/// <summary>What the host makes of one run of a trace-sheet command, decoded in one place.</summary>
internal sealed record TraceSheetResult(bool Ok, string Reason, IReadOnlyList<string> Notes, bool TintsDiffer, string TargetName)
{
    public static readonly TraceSheetResult None = new(false, "", Array.Empty<string>(), false, "");

    public static TraceSheetResult Parse(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String && e.GetString() is { } text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return Parse(doc.RootElement.Clone());
            }
            catch (JsonException)
            {
                return None;
            }
        }
        if (e.ValueKind != JsonValueKind.Object) return None;

        var notes = new List<string>();
        if (e.TryGetProperty("notes", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var n in list.EnumerateArray())
            {
                if (n.ValueKind == JsonValueKind.String && n.GetString() is { Length: > 0 } note)
                    notes.Add(note);
            }
        }
        return new TraceSheetResult(
            PageMessage.Bool(e, "ok"),
            PageMessage.Str(e, "reason"),
            notes,
            PageMessage.Bool(e, "tintsDiffer"),
            PageMessage.Str(e, "targetName"));
    }

    /// <summary>What the status line says: the reason when it failed, otherwise the notes.</summary>
    public string? Note => Ok ? (Notes.Count > 0 ? string.Join(". ", Notes) : null) :
                           Reason.Length > 0 ? "Couldn't do that: " + Reason : null;
}

/// <summary>One page a copy or a move can land on, from allelin.trace.pages().</summary>
internal sealed record TracePageInfo(int Index, string Label)
{
    public string Title => TraceSheets.PageTitle(Index, Label);

    /// <summary>The pages, whether they came back as JSON text or as an array.</summary>
    public static IReadOnlyList<TracePageInfo> ParseList(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String && e.GetString() is { } text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return ParseList(doc.RootElement.Clone());
            }
            catch (JsonException)
            {
                return Array.Empty<TracePageInfo>();
            }
        }
        if (e.ValueKind != JsonValueKind.Array) return Array.Empty<TracePageInfo>();

        return e.EnumerateArray().Select((p, i) => new TracePageInfo(
            p.ValueKind == JsonValueKind.Object ? PageMessage.Int(p, "index") : i,
            p.ValueKind == JsonValueKind.Object ? PageMessage.Str(p, "label") : "")).ToList();
    }
}

/// <summary>What the Copy Sheet To / Move Sheet To dialog answered.</summary>
internal sealed record TraceCopyChoice(int Document, bool AnotherFile, IReadOnlyList<int> Pages, bool Fit, bool RealSize);

/// <summary>Trace paper's commands on one sheet: the menu, the dialog's text and the host calls.
/// Nothing here shows a window.</summary>
internal static class TraceSheets
{
    // ── What the dialog says ─────────────────────────────────────────────

    public const string UnlockTitle = "Unlock Sheet";

    public const string MergeTitle = "Merge into “{0}”?";
    public const string MergeTintBody = "“{0}” keeps its own tint and opacity, so the merged sketch will sit on its paper.";
    public const string MergeButton = "Merge";

    public const string CopyTitle = "Copy Sheet To";
    public const string MoveTitle = "Move Sheet To";
    public const string CopyButton = "Copy";
    public const string MoveButton = "Move";

    public const string Destination = "To:";
    public const string ThisDocument = "This document";
    public const string AnotherFile = "Another File…";
    public const string PageLabel = "Page:";
    public const string ThroughLabel = "Through page:";
    public const string AllInRange = "All pages in range";
    public const string SizeLabel = "On a page of another size:";
    public const string KeepSize = "Keep size";
    public const string FitPage = "Fit to the page";
    public const string RealSize = "Keep real size (by the two sheets' scales)";
    public const string RealSizeTip = "A 10' line stays 10' when the two sheets are drawn to different scales";

    public const string FileNote =
        "Another file opens in a new window and the sheet goes on the page with the same number. " +
        "Save it there to keep it.";

    public const string ExportTitle = "Export “{0}” as PDF";
    public const string ExportBodyText = "Just this sheet's sketch, as vector drawing.";
    public const string BlankPage = "On a Blank Page";
    public const string OverDrawing = "Over the Drawing";
    public const string NoSheet = "Choose a trace sheet in the Trace Paper panel first.";
    public const string LockedHint = "“{0}” is locked: what you draw goes on the drawing until you unlock it.";

    public const string SheetButton = "Sheet";
    public const string SheetButtonTip = "Merge, copy, move, lock or export the chosen sheet";
    public const string RowTip = "Drag to reorder; double-click to rename";
    public const string FileFilter = "PDF documents (*.pdf)|*.pdf";

    // ── The host calls ───────────────────────────────────────────────────

    public const string MergePlanBody = "return JSON.parse(window.allelin.trace.mergePlan(id, kind));";
    public const string MergeBody = "return JSON.parse(window.allelin.trace.merge(id, kind));";
    public const string CallBody = "return JSON.parse(window.allelin.trace[fn](id));";
    public const string CopySheetBody = "return window.allelin.trace.copySheet(id);";
    public const string PasteSheetBody = "return JSON.parse(window.allelin.trace.pasteSheet(text, o));";
    public const string CopyToBody = "return JSON.parse(window.allelin.trace.copyTo(id, o));";
    public const string PagesBody = "return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];";
    public const string ExportBody = "return await window.allelin.trace.exportSheet(id, { over });";

    // ── Decisions ────────────────────────────────────────────────────────

    public static bool NeedsPro(TraceSheetCommand c) => c != Copy && c != Solo;

    /// <summary>Whether a command is enabled, from the known state.</summary>
    public static bool Enabled(TraceSheetCommand c, TraceState s, bool clipboardHasSheet)
    {
        var sheet = s.ActiveSheet;
        if (c == Paste) return clipboardHasSheet;
        if (c == MergeVisible) return s.CanMergeVisible;
        if (sheet is null) return false;
        if (c == MergeDown || c == Back) return s.CanMoveDown(sheet.Id);
        if (c == Front) return s.CanMoveUp(sheet.Id);
        return true;
    }

    /// <summary>The menu title: lock becomes unlock on a locked sheet.</summary>
    public static string Title(TraceSheetCommand c, TraceState s)
    {
        return c == Lock && (s.ActiveSheet?.Locked ?? false) ? UnlockTitle : c.Title;
    }

    public static bool Checked(TraceSheetCommand c, TraceState s)
    {
        return c == Solo && s.Active is not null && s.Solo == s.Active;
    }

    /// <summary>Whether the clipboard holds a sheet rather than plain markups.</summary>
    public static bool IsSheetClipboard(string? text)
    {
        return MarkupClipboard.IsMarkups(text) && text!.Contains("\"traceSheet\"", StringComparison.Ordinal);
    }

    /// <summary>The name a sheet row shows: the bare name when free, marked when locked.</summary>
    public static string RowName(TraceSheet s)
    {
        return s.Locked ? s.Name + " · locked" : s.Name;
    }

    /// <summary>What drawing now goes on, for the Trace Paper panel's reassurance line.</summary>
    public static string DrawingOnText(TraceState s)
    {
        var sheet = s.DrawingOnSheet;
        return sheet is null ? "Drawing on the drawing" : "Drawing on " + sheet.Name;
    }

    /// <summary>The page as the menu names it: its number, and its PDF label when it kept one.</summary>
    public static string PageTitle(int index, string label)
    {
        return label.Length == 0 || label == (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            ? (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{index + 1}  {label}";
    }

    public static string MergeHeading(string target) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, MergeTitle, target);
    public static string MergeBodyText(string target) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, MergeTintBody, target);
    public static string ExportHeading(string sheet) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, ExportTitle, sheet);
    public static string LockedText(string sheet) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, LockedHint, sheet);

    /// <summary>The PDF a sheet saves to, named beside the drawing.</summary>
    public static string ExportName(string? docPath, string sheet)
    {
        var doc = docPath is null ? "Trace" : Path.GetFileNameWithoutExtension(docPath);
        var bad = Path.GetInvalidFileNameChars();
        var name = new string(sheet.Select(ch => bad.Contains(ch) || ch == '/' || ch == ':' || ch == '\\' ? '-' : ch).ToArray());
        return doc + " - " + name + ".pdf";
    }

    // ── Pages ────────────────────────────────────────────────────────────

    /// <summary>The same page number, held within the pages there are.</summary>
    public static int SamePage(int here, int pages) => Math.Max(0, Math.Min(here, Math.Max(1, pages) - 1));

    /// <summary>What a destination offers first: the same page number when it exists, else the last,
    /// and on this document the page after.</summary>
    public static int FirstOffered(bool thisDocument, int here, int pages)
    {
        return thisDocument ? SamePage(here + 1, pages) : SamePage(here, pages);
    }

    /// <summary>A range of page offsets, ordered whichever way the user entered the ends.</summary>
    public static IReadOnlyList<int> Range(int from, int? through)
    {
        if (through is not { } t) return new[] { Math.Max(0, from) };
        var lo = Math.Max(0, Math.Min(from, t));
        var hi = Math.Max(0, Math.Max(from, t));
        return Enumerable.Range(lo, hi - lo + 1).ToList();
    }

    /// <summary>The options a copy, paste or move takes: the pages, fit or keep, real size and whether it moves.</summary>
    public static System.Text.Json.Nodes.JsonObject Options(IReadOnlyList<int> pages, bool fit, bool realSize, bool? move = null)
    {
        var list = new System.Text.Json.Nodes.JsonArray();
        foreach (var p in pages) list.Add(p);
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["pages"] = list,
            ["fit"] = fit ? "fit" : "keep",
            ["realSize"] = realSize,
        };
        if (move is { } m) o["move"] = m;
        return o;
    }

    public static System.Text.Json.Nodes.JsonObject MergeArgs(string id, string kind) =>
        new() { ["id"] = id, ["kind"] = kind };
    public static System.Text.Json.Nodes.JsonObject IdArgs(string id) => new() { ["id"] = id };
    public static System.Text.Json.Nodes.JsonObject CallArgs(string fn, string id)
    {
        if (fn != "duplicate" && fn != "setLocked" && fn != "setSolo")
            throw new ArgumentException("Not a sheet call: " + fn, nameof(fn));
        return new() { ["fn"] = fn, ["id"] = id };
    }
    public static System.Text.Json.Nodes.JsonObject PasteArgs(string text, System.Text.Json.Nodes.JsonObject options) =>
        new() { ["text"] = text, ["o"] = options };
    public static System.Text.Json.Nodes.JsonObject CopyToArgs(string id, System.Text.Json.Nodes.JsonObject options) =>
        new() { ["id"] = id, ["o"] = options };
    public static System.Text.Json.Nodes.JsonObject ExportArgs(string id, bool overDrawing) =>
        new() { ["id"] = id, ["over"] = overDrawing ? "drawing" : "blank" };

    /// <summary>The script that takes a moved sheet off this window.</summary>
    public static string RemoveAfterMove(string id) => TracePaper.RemoveScript(id, false);

    /// <summary>The script that puts a sheet at a model index (bottom to top).</summary>
    public static string ReorderTo(string id, int indexBottomFirst) =>
        $"window.allelin.trace.reorder({Js.Arg(id)}, {indexBottomFirst.ToString(System.Globalization.CultureInfo.InvariantCulture)}); 0";

    /// <summary>The model index a listed row is. The list reads top to bottom while the model keeps
    /// its sheets bottom first; reorder takes the model index.</summary>
    public static int BottomFirst(int row, int count) => Math.Max(0, Math.Min(count - 1, count - 1 - row));

    // The commands in menu order. Nulls mark the gaps the menu puts between groups.
    public static readonly TraceSheetCommand MergeDown = new("view.traceMergeDown",
        "Merge Down", "Put this sheet's markups on the sheet under it and remove this sheet");
    public static readonly TraceSheetCommand MergeVisible = new("view.traceMergeVisible",
        "Merge Visible", "Fold every shown sheet on this page into the lowest shown one");
    public static readonly TraceSheetCommand MergeDrawing = new("view.traceMergeOntoDrawing",
        "Merge onto Drawing", "Make this sheet's markups ordinary markups on the page and remove the sheet");

    public static readonly TraceSheetCommand Duplicate = new("view.traceDuplicateSheet",
        "Duplicate Sheet", "A copy of this sheet and its markups over it");
    public static readonly TraceSheetCommand Copy = new("view.traceCopySheet",
        "Copy Sheet", "Copy this sheet with its markups, to paste on any page of any document");
    public static readonly TraceSheetCommand Paste = new("view.tracePasteSheet",
        "Paste Trace Sheet", "Paste the copied sheet where it was on its page");
    public static readonly TraceSheetCommand CopyTo = new("view.traceCopySheetTo",
        "Copy Sheet To…", "Copy this sheet to other pages of this document, another open document or a file");
    public static readonly TraceSheetCommand MoveTo = new("view.traceMoveSheetTo",
        "Move Sheet To…", "Move this sheet to another page of this document, another open document or a file");

    public static readonly TraceSheetCommand Front = new("view.traceBringSheetToFront",
        "Bring Sheet to Front", "Put this sheet on top of the others");
    public static readonly TraceSheetCommand Back = new("view.traceSendSheetToBack",
        "Send Sheet to Back", "Put this sheet under the others, just over the drawing");
    public static readonly TraceSheetCommand Lock = new("view.traceLockSheet",
        "Lock Sheet", "Its markups can't be selected, moved or erased until it is unlocked");
    public static readonly TraceSheetCommand Solo = new("view.traceSoloSheet",
        "Solo Sheet", "Show this sheet alone on the page; again to show the others");

    public static readonly TraceSheetCommand Export = new("view.traceExportSheet",
        "Export Sheet as PDF…", "Save this sheet's sketch on its own, on a blank page or over the drawing");

    public static readonly IReadOnlyList<TraceSheetCommand?> Commands = new TraceSheetCommand?[]
    {
        MergeDown, MergeVisible, MergeDrawing, null,
        Duplicate, Copy, Paste, CopyTo, MoveTo, null,
        Front, Back, Lock, Solo, null,
        Export,
    };
}
