namespace Allelin;

/// <summary>One markup an assistant proposes: the sheet it lands on,
/// its text, and whether it removes the markup instead of adding it.</summary>
internal sealed record McpChange(string Sheet, string Text, bool Delete = false);

/// <summary>
/// One approval to ask for: who asks, what it wants to change, and
/// what a yes will do.
/// </summary>
internal sealed class McpApprovalRequest
{
    /// <summary>"Claude Desktop", or "An AI assistant" when it sent no
    /// name.</summary>
    public required string Client { get; init; }

    /// <summary>What it wants to change, lowercase as the banner reads:
    /// "markups on Checking set", or "a connection".</summary>
    public required string Name { get; init; }

    /// <summary>The banner's line, already complete: "Pipe run at B.4
    /// (ES.101)."</summary>
    public required string Summary { get; init; }

    /// <summary>The markups themselves; empty when what's changing
    /// isn't in the canvas (a connection).</summary>
    public required IReadOnlyList<McpChange> Changes { get; init; }

    /// <summary>How many it wants, which when a call carried more
    /// markups than we send is bigger than <see cref="Changes"/>.
    /// Zero means <see cref="Changes"/>'s count.</summary>
    public int Count { get; init; }
    /// <summary>Edit ▸ Undo takes the changes back as one step rather
    /// than writing anything to a file.</summary>
    public bool Undo { get; init; }
    /// <summary>The window that will take the markups.</summary>
    public IMcpWindow Window { get; init; }

    /// <summary>Null when a draft is barred — markups that span
    /// sheets, an export or a transmittal — so the dialog has no
    /// checkbox to keep.</summary>
    public bool? Draft { get; init; }
}

/// <summary>
/// What the approval dialog shows and says, minus the dialog itself:
/// titles, the list of changes to make, and the line below them that
/// tells what a yes will do.
/// </summary>
internal sealed class McpApprovalView
{
    /// <summary>How many of a large call's changes the dialog lists;
    /// the rest are counted in <see cref="More"/>.</summary>
    public const int ShownRows = 50;

    /// <summary>The Allow button's words when the draft box is
    /// ticked.</summary>
    public const string StartDraft = "Start Draft";

    /// <summary>The Allow button's words when the draft box is left
    /// unticked.</summary>
    public const string AllowTitle = "Allow";

    /// <summary>The draft checkbox's tooltip — and the spoken name it
    /// doubles as — so a screenreader user gets the same explanation a
    /// sighted one finds by hovering.</summary>
    public const string DraftTip = "Its markups go on a Draft layer. Nothing more is asked until you Accept All or Discard from the band on the window.";

    /// <summary>The Allow button's text for the draft box's
    /// state.</summary>
    public static string AllowFor(bool draftTicked) => draftTicked ? StartDraft : AllowTitle;

    public string Title { get; }
    public string Summary { get; }

    /// <summary>The shown rows as (sheet, text).</summary>
    public IReadOnlyList<(string Sheet, string Text)> Rows { get; }

    /// <summary>Which of the shown rows are deletions, so the list can
    /// say what it will do. Parallel to <see cref="Rows"/>.</summary>
    public IReadOnlyList<bool> RowDeletes { get; }

    /// <summary>The checkbox under the list — null when a draft is
    /// barred.</summary>
    public string DraftBox { get; }
    public bool DraftTicked { get; }

    /// <summary>The "and N more" line when the call proposes more than
    /// <see cref="ShownRows"/>; null when everything is listed.</summary>
    public string More { get; }

    /// <summary>The same fact in full, for the list's accessible name:
    /// a screenreader user who moved into the list has left the label
    /// by then — so the list must say, on its own, how many it isn't
    /// showing.</summary>
    public string MoreAccessibleName { get; }

    /// <summary>The consequence line: whether Edit ▸ Undo can take the
    /// change back, or it writes to disk.</summary>
    public string UndoLine { get; }

    /// <summary>The list's accessible name and visible heading.</summary>
    public string ListName => "Changes the assistant proposes";

    public McpApprovalView(McpApprovalRequest r)
    {
        Title = r.Client + " wants to change " + r.Name;
        Summary = r.Summary;

        var shown = r.Changes.Take(ShownRows).ToList();
        Rows = shown.Select(c =>
            (Sheet: c.Sheet.Length > 64 ? c.Sheet[..64] : c.Sheet, Text: OneLine(c.Text))).ToList();
        RowDeletes = shown.Select(c => c.Delete).ToList();

        DraftBox = r.Draft is null
            ? null
            : $"Collect this and later changes from {r.Client} in a draft to review";
        DraftTicked = r.Draft ?? false;

        // The count is the call's, not the list's.
        int more = Math.Max(r.Count, r.Changes.Count) - Rows.Count;
        More = more > 0 ? $"and {more} more" : null;
        MoreAccessibleName = more > 0 ? $"and {more} more changes not listed" : "";

        UndoLine = r.Undo
            ? "Edit ▸ Undo takes it back as one step. It is listed as yours, via " + r.Client + "."
            : "This writes to disk: files are saved or a new file is written, and Edit ▸ Undo can't take it back.";
    }

    /// <summary>A change's text can hold a line break, and a row must
    /// stay one line.</summary>
    public static string OneLine(string s) =>
        System.Text.RegularExpressions.Regex.Replace(s, @"[\x00-\x1F\u2028\u2029]+", " ");

    /// <summary>One call's markups as <see cref="McpChange"/>s: sheet,
    /// text, and whether it is a deletion.</summary>
    public static List<McpChange> ChangesOf(IEnumerable<System.Text.Json.Nodes.JsonNode> changes) =>
        changes.OfType<System.Text.Json.Nodes.JsonObject>().Select(c => new McpChange(
            (c["sheet"] as System.Text.Json.Nodes.JsonValue) is { } st && st.TryGetValue<string>(out var s)
                ? s : "",
            (c["text"] as System.Text.Json.Nodes.JsonValue) is { } tx && tx.TryGetValue<string>(out var t)
                ? t : "",
            (c["kind"] as System.Text.Json.Nodes.JsonValue) is { } k && k.TryGetValue<string>(out var kind)
                && kind == "delete"))
            .ToList();
}
