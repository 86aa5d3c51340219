/*
 * Turns raw palette input into a normalized match string, with an optional kind filter and scope
 * label chosen by a leading sigil.
 */
namespace Allelin;

/// What the user typed, split into the text to match and the kinds a leading sigil limits it to.
internal readonly record struct PaletteQuery(string Query, IReadOnlySet<PaletteKind>? Kinds, string? Scope)
{
    public static PaletteQuery Parse(string text)
    {
        // Trimming first lets a sigil typed after leading spaces still count.
        text = text.Trim();
        IReadOnlySet<PaletteKind>? kinds = null;
        string? scope = null;

        if (text.Length > 0)
        {
            // Only the first character is checked. Any other character leaves kinds and scope null
            // and keeps the text whole.
            switch (text[0])
            {
                case '>':
                    kinds = new HashSet<PaletteKind> { PaletteKind.Sheet };
                    scope = "SHEETS";
                    break;
                case '@':
                    kinds = new HashSet<PaletteKind> { PaletteKind.Tool, PaletteKind.Stamp };
                    scope = "TOOLS & STAMPS";
                    break;
                case '#':
                    kinds = new HashSet<PaletteKind> { PaletteKind.Markup };
                    scope = "MARKUPS";
                    break;
            }
        }

        if (kinds is not null)
        {
            // The sigil is dropped only when it was recognized.
            text = text[1..];
        }

        // For example, "> Floor Plan" becomes query "floorplan", kinds {Sheet} and scope "SHEETS".
        // Empty input gives "" with null kinds and scope.
        return new(new string(text.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray()), kinds, scope);
    }
}
