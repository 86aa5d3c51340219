namespace Allelin;

// One row of the keyboard-shortcut catalog: a group, a command title and the chord that triggers it.
internal sealed record Shortcut(string Group, string Title, string Keys)
{
    // Single source for the spoken chord text.
    public string Spoken => KeyText.Spoken(Keys);
}

// One menu command with its chord; IsTool marks a tool row.
internal readonly record struct MenuShortcut(string Menu, string Title, string Keys, bool IsTool = false);

// A catalog table with its own section name.
internal sealed record ShortcutGroup(string Name, IReadOnlyList<Shortcut> Items);

// One chord, composed: display names for raw key names, the canonical Ctrl+Shift+Alt+key form, its parts,
// and the same chord read aloud.
internal static class KeyText
{
    // Display names for raw key names; everything already readable passes through. Case-insensitive.
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Oemplus"] = "+",
        ["OemMinus"] = "-",
        ["Oemcomma"] = ",",
        ["OemPeriod"] = ".",
        ["OemQuestion"] = "/",
        ["Oem2"] = "/",
        ["OemOpenBrackets"] = "[",
        ["OemCloseBrackets"] = "]",
        ["Oem4"] = "[",
        ["Oem6"] = "]",
        ["Add"] = "+",  // numpad +
        ["Subtract"] = "-",  // numpad -
        // OEM backslash: which code it maps to depends on the keyboard.
        ["Oem5"] = @"\",
        ["OemPipe"] = @"\",
        ["OemBackslash"] = @"\",
        ["Oem102"] = @"\",
        ["Next"] = "Page Down",
        ["PageDown"] = "Page Down",
        ["Prior"] = "Page Up",
        ["PageUp"] = "Page Up",
        ["Delete"] = "Del",
        ["Back"] = "Backspace",
        ["Escape"] = "Esc",
        ["Return"] = "Enter",
        ["Enter"] = "Enter",
        // GTK keysym names.
        ["plus"] = "+",
        ["minus"] = "-",
        ["equal"] = "=",
        ["comma"] = ",",
        ["period"] = ".",
        ["slash"] = "/",
        ["question"] = "?",
        ["exclam"] = "!",
        ["backslash"] = @"\",
        ["bracketleft"] = "[",
        ["bracketright"] = "]",
        // GTK keypad keysym names.
        ["KP_Add"] = "+",
        ["KP_Subtract"] = "-",
        ["KP_0"] = "0",
        ["Page_Up"] = "Page Up",
        ["Page_Down"] = "Page Down",
        ["BackSpace"] = "Backspace",
        ["space"] = "Space",
        ["Tab"] = "Tab",
        ["KP_Enter"] = "Enter",
    };
    // The per-key part of Spoken, keyed by the display text of a whole part, so symbols and short names are
    // read as words.
    static readonly Dictionary<string, string> SpokenNames = new(StringComparer.Ordinal)
    {
        ["+"] = "Plus",
        ["-"] = "Minus",
        ["−"] = "Minus",
        ["="] = "Equals",
        ["/"] = "Slash",
        [@"\"] = "Backslash",
        ["?"] = "Question Mark",
        [","] = "Comma",
        ["."] = "Period",
        ["["] = "Left Bracket",
        ["]"] = "Right Bracket",
        ["!"] = "Exclamation Mark",
        ["Up"] = "Up Arrow",
        ["Down"] = "Down Arrow",
        ["Left"] = "Left Arrow",
        ["Right"] = "Right Arrow",
        ["Del"] = "Delete",
        ["Esc"] = "Escape",
        ["Enter"] = "Return",
        ["PgUp"] = "Page Up",
        ["PgDn"] = "Page Down",
    };

    public static string KeyName(string raw)
    {
        if (raw.Length == 0) return "";
        // Exact names first. Then the two spellings of a digit key ("D7" main row, "NumPad7" keypad)
        // collapse to the digit; a single character is upper-cased.
        if (Names.TryGetValue(raw, out var named)) return named;
        if (raw.Length == 2 && raw[0] == 'D' && char.IsDigit(raw[1])) return raw[1..];
        if (raw.StartsWith("NumPad", StringComparison.Ordinal) && raw.Length == 7 && char.IsDigit(raw[6])) return raw[6..];
        if (raw.Length == 1) return raw.ToUpperInvariant();
        return raw;
    }

    // Canonical label form: ctrl+shift+alt+key.
    public static string Combo(bool ctrl, bool shift, bool alt, string key) =>
        (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "") + (alt ? "Alt+" : "") + KeyName(key);

    // GTK accel text ("<Control><Alt>p") to the same form.
    public static string FromGtk(string accel)
    {
        bool ctrl = false, shift = false, alt = false;
        var rest = accel;
        while (rest.StartsWith('<'))
        {
            var close = rest.IndexOf('>');
            if (close < 0) break;
            var mod = rest[1..close].ToLowerInvariant();
            if (mod is "control" or "ctrl" or "primary") ctrl = true;
            else if (mod is "shift") shift = true;
            else if (mod is "alt" or "mod1") alt = true;
            rest = rest[(close + 1)..];
        }
        return Combo(ctrl, shift, alt, rest);
    }

    // A composed combo back into its modifiers and named parts.
    public static IReadOnlyList<string> Parts(string combo)
    {
        if (combo.Length == 0) return [];
        var parts = new List<string>();
        int start = 0, i;
        for (i = 0; i < combo.Length; i++)
        {
            if (combo[i] == '+' && i != start)
            {
                parts.Add(combo[start..i]);
                start = i + 1;
            }
        }
        if (start < combo.Length) parts.Add(combo[start..]);
        return parts;
    }

    // The same chord read aloud, part by part through SpokenNames. " / " separates alternative chords, read
    // as "or".
    public static string Spoken(string keys) => string.Join(" or ", keys.Split(" / ")
        .Select(one => string.Join("-", Parts(one.Trim()).Select(p => SpokenNames.TryGetValue(p, out var s) ? s : p))));
}

// The one way the catalog's titles and the menus' items are compared: the words alone.
internal static class ShortcutCatalog
{
    // A title without its access-key marks (a lone '&' goes, a doubled one stands for one '&'), its trailing
    // ellipsis and its surrounding spaces: "Save &As…" and the catalog's "Save As…" both read "Save As".
    public static string CleanTitle(string title)
    {
        var words = new System.Text.StringBuilder(title.Length);
        for (int i = 0; i < title.Length; i++)
        {
            if (title[i] != '&') words.Append(title[i]);
            else if (i + 1 < title.Length && title[i + 1] == '&') words.Append(title[++i]);
        }
        var clean = words.ToString().Trim();
        if (clean.EndsWith("...", StringComparison.Ordinal)) clean = clean[..^3];
        return clean.TrimEnd('…').TrimEnd();
    }
}
