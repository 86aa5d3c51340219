namespace Allelin;

/// One thing the palette can find and run: a command, a sheet, a markup, a tool or a stamp.
internal sealed record PaletteEntry(string Id, PaletteKind Kind, string Title, string Path)
{
    public string Keys { get; init; } = "";

    public bool Enabled { get; init; } = true;

    public bool Checked { get; init; }

    /// Off-list terms a search may also match, typed alongside the title.
    public string Keywords { get; init; } = "";

    public bool Remembered { get; init; } = true;

    public string Glyph { get; init; } = PaletteGlyphs.Command;

    public string? Stroke { get; init; }

    public string? Fill { get; init; }

    public int Sheet { get; init; } = -1;

    public Action? Run { get; init; }

    /// What a screen reader says for the row: its name, where it lives, its key and its state.
    public string Spoken => string.Join(", ",
        new[]
        {
            Title,
            Path,
            Keys.Length > 0 ? KeyText.Spoken(Keys) : "",
            Enabled ? "" : "unavailable",
            Checked ? "checked" : ""
        }.Where(s => s.Length > 0));
}
