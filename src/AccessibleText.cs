namespace Allelin;

/// <summary>
/// The words a screen reader is given for the toolbar's buttons, the tools and the
/// swatches, and the accessibility dump's summary, in one place.
/// </summary>
internal static class AccessibleText
{
    /// <summary>A command button's name, its keys in brackets the way its tip writes them —
    /// "Fit Page (Ctrl+0)" — so a shortcut change retips it with the tips.</summary>
    public static string Button(string title, string keys) =>
        keys.Length == 0 ? title : $"{title} ({keys})";

    /// <summary>A tool's name, stating its key the way the palette tips do: "Text Box tool.
    /// Shortcut T."; a tool without a key is only "Text Box tool".</summary>
    public static string Tool(ToolInfo tool) =>
        tool.Key.Length == 0 ? $"{tool.Title} tool" : $"{tool.Title} tool. Shortcut {tool.Key}.";

    /// <summary>A stroke swatch's name: the colour, then what picking it sets.</summary>
    public static string Swatch(string colour) => $"{colour} stroke colour";

    /// <summary>
    /// Whether a tip's bracketed text is keys — "Ctrl+0", "Shift+Alt+L", "T", "Page Up",
    /// alternatives joined by " / " — written as the program writes them, rather than
    /// words or numbers that happen to sit in brackets ("optional", "1:12", "PDF").
    /// </summary>
    public static bool LooksLikeKeys(string text) =>
        text.Length > 0 && text.Split([" / "], StringSplitOptions.None).All(OneChord);

    private static bool OneChord(string text)
    {
        if (KeySpec.Parse(text.Replace(" ", "")) is not { } spec) return false;
        if (spec.Key.Length == 1 && spec.Key[0] > '~') return false;   // "…" is no key
        var written = text.Replace("Alt+Shift+", "Shift+Alt+");
        return written == spec.Display || written == spec.ToolText;
    }

    /// <summary>
    /// The accessibility dump's last line: how many elements a screen reader reaches, how
    /// many have a name, and the unnamed ones counted by role, most first —
    /// "[ax] 212 elements, 209 named, 3 unlabeled (PushButton 2, ComboBox 1)".
    /// </summary>
    public static string AuditSummary(int elements, int named, IReadOnlyDictionary<string, int> unlabeledByRole)
    {
        var counts = string.Join(", ", unlabeledByRole.Where(r => r.Value > 0)
            .OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal)
            .Select(r => $"{r.Key} {r.Value}"));
        var unlabeled = elements - named;
        return elements == 0 ? "[ax] no elements"
            : unlabeled <= 0 ? $"[ax] {Count(elements, "element")}, all named"
            : $"[ax] {Count(elements, "element")}, {named} named, {unlabeled} unlabeled" + (counts.Length > 0 ? $" ({counts})" : "");
    }

    private static string Count(int n, string what) => n == 1 ? $"1 {what}" : $"{n} {what}s";
}
