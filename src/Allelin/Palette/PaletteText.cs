namespace Allelin;

/// <summary>The palette's words and geometry in pixels. Rows keep one band per kind,
/// a sheet row being the taller two-line one.</summary>
internal static class PaletteText {
    public const string Title = "Command Palette";
    public const string MenuItem = "Command Palette…";
    public const string Placeholder = "Search commands, sheets, tools…";
    public const string FieldName = "Search commands";
    public const string NoMatches = "No matches";
    public const string Unavailable = "Not available right now";

    /// <summary>The spoken line on open.</summary>
    public const string Announcement = $"{Title}. Type to search; greater-than for sheets, at for tools, number sign for markups.";

    /// <summary>The card's widest, its side margins and the bands of its parts.</summary>
    public const int Width = 560;
    public const int SideMargin = 16;
    public const int SearchHeight = 54;
    public const int FooterHeight = 30;
    public const int ListMax = 380;
    public const int HeaderRow = 26;
    public const int Row = 34;
    public const int SheetRow = 46;

    public static string KindTitle(PaletteKind kind) => kind switch {
        PaletteKind.Recent => "Recent",
        PaletteKind.Menu => "Menu",
        PaletteKind.Setting => SettingsCatalog.WindowTitle,
        PaletteKind.Tool => "Tools",
        PaletteKind.Sheet => "Sheets",
        PaletteKind.Stamp => "Stamps",
        _ => "Markups",
    };

    /// <summary>The card's top in the content area for a given content height.</summary>
    public static int Top(int contentHeight) => Math.Clamp((int)Math.Round(contentHeight * 0.14), 56, 140);

    /// <summary>The card's width for an available width: at most <see cref="Width"/>,
    /// minus the side margins, never below zero.</summary>
    public static int CardWidth(int available) => Math.Max(0, Math.Min(Width, available - SideMargin * 2));

    /// <summary>One row's painted band in the list: a sheet row the two-line one, a
    /// header the small kind label's, every other selectable one shared height.</summary>
    public static int RowHeight(PaletteRow row) => !row.IsHeader
        ? row.Entry.Kind == PaletteKind.Sheet ? SheetRow : Row
        : HeaderRow;

    /// <summary>The list's growing height — min(380, max(44, 10 + Σ row heights)).</summary>
    public static int ListHeight(IEnumerable<PaletteRow> rows)
        => Math.Clamp(10 + rows.Sum(RowHeight), 44, ListMax);

    /// <summary>The footer's key hints: moving, running and closing, then a prefix per
    /// kind that has its own scope.</summary>
    public static readonly IReadOnlyList<(string Keys, string Label)> Hints = [
        ("↑↓", "move"), ("Enter", "run"), ("Esc", "close"),
        (">", "sheets"), ("@", "tools & stamps"), ("#", "markups"),
    ];
}
