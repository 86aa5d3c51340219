using System.Collections.Concurrent;

namespace Allelin;

/// <summary>
/// A keyboard combination in one portable vocabulary, whatever the frontend is given to read or
/// draw. The spec reads <c>ctrl+shift+d</c>: modifiers in any order, a key name. It is what
/// <c>allelin.toml</c> stores.
///
/// <c>Allelin</c> proper cannot reference WinForms or Gtk, so native keys cross in as their names.
/// The toolkits' names are the closed sets below; a name outside them gives no key.
/// </summary>
internal readonly record struct KeySpec(string Key, bool Ctrl, bool Alt, bool Shift)
{
    /// <summary>The key names the vocabulary carries: the movement and editing keys, the
    /// function keys, and the rest. Single printable characters are keys too, though they are
    /// not listed.</summary>
    internal static readonly IReadOnlyList<string> Named =
    [
        "up", "down", "left", "right", "home", "end",
        "pageup", "pagedown", "delete", "forwarddelete",
        "return", "escape", "tab", "space", "plus",
        .. Enumerable.Range(1, 20).Select(n => $"f{n}"),
    ];

    /// <summary>Other spellings of the named keys, and names for punctuation.</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["backspace"] = "delete",
        ["del"] = "forwarddelete",
        ["enter"] = "return",
        ["esc"] = "escape",
        ["pgup"] = "pageup",
        ["pgdn"] = "pagedown",
        ["comma"] = ",", ["period"] = ".", ["minus"] = "-", ["equals"] = "=", ["slash"] = "/",
        ["+"] = "plus",
    };

    /// <summary>Each shifted glyph of a US layout, to the key that makes it without shift.</summary>
    private static readonly Dictionary<string, string> Shifted = new(StringComparer.Ordinal)
    {
        ["?"] = "/", ["!"] = "1", ["@"] = "2", ["#"] = "3", ["$"] = "4", ["%"] = "5",
        ["^"] = "6", ["&"] = "7", ["*"] = "8", ["("] = "9", [")"] = "0", ["_"] = "-",
        ["{"] = "[", ["}"] = "]", ["|"] = "\\", [":"] = ";", ["\""] = "'",
        ["<"] = ",", [">"] = ".", ["~"] = "`",
    };

    /// <summary>Parse <c>ctrl+shift+d</c>, any order, key name last.</summary>
    public static KeySpec? Parse(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var text = spec.Trim().ToLowerInvariant();

        string mods, name;
        if (text == "+") { mods = ""; name = "plus"; }
        else if (text.EndsWith("++", StringComparison.Ordinal)) { mods = text[..^2]; name = "plus"; }
        else
        {
            var cut = text.LastIndexOf('+');
            mods = cut < 0 ? "" : text[..cut];
            name = text[(cut + 1)..];
        }

        var ctrl = false; var alt = false; var shift = false;
        if (mods.Length > 0)
            foreach (var mod in mods.Split('+'))
                switch (mod)
                {
                    case "ctrl" or "control": ctrl = true; break;
                    case "alt" or "opt" or "option": alt = true; break;
                    case "shift": shift = true; break;
                    default: return null;
                }

        if (Aliases.TryGetValue(name, out var alias)) name = alias;
        if (!Named.Contains(name) && (name.Length != 1 || name[0] <= ' ' || name[0] == 127
                                      || char.IsSurrogate(name[0])))
            return null;

        return new KeySpec(name, ctrl, alt, shift);
    }

    public override string ToString() => Spec;

    /// <summary>One key, the modifiers in one fixed order. The canonical form;
    /// <see cref="Parse"/> reads it back.</summary>
    public string Spec =>
        (Ctrl ? "ctrl+" : "") + (Alt ? "alt+" : "") + (Shift ? "shift+" : "") + Key;

    /// <summary>A shifted glyph written as the unshifted key with Shift held: <c>?</c> becomes
    /// <c>shift+/</c> and <c>plus</c> becomes <c>shift+=</c>. Any other key is left as it is.</summary>
    public KeySpec Base =>
        Shifted.TryGetValue(Key, out var unshifted) ? this with { Key = unshifted, Shift = true }
        : Key == "plus" ? this with { Key = "=", Shift = true }
        : this;

    /// <summary>The comparison key: the spec of <see cref="Base"/>, so <c>ctrl+?</c> and
    /// <c>ctrl+shift+/</c> compare equal.</summary>
    public string MatchKey => Base.Spec;

    public bool Matches(KeySpec other) => MatchKey == other.MatchKey;

    // The names below need no list. A function key is "f" and a number; a key that means typing
    // is a letter or a digit.

    public bool IsFunctionKey => Key.Length > 1 && Key[0] == 'f' && int.TryParse(Key.AsSpan(1), out _);

    /// <summary>A single letter or digit.</summary>
    public bool IsAlphanumeric => Key.Length == 1 && char.IsLetterOrDigit(Key[0]);

    /// <summary>A single digit.</summary>
    public bool IsDigit => Key.Length == 1 && char.IsDigit(Key[0]);

    public bool HasModifier => Ctrl || Alt || Shift;

    // ---------------------------------------------------------------------- the rendering

    /// <summary>A named key's label, written out; everything else is its glyph, upper-cased.
    /// Shared by the <see cref="Display"/> and <see cref="ToolText"/> renderings, which differ
    /// only in which modifiers they spell out.</summary>
    private static string KeyLabel(string key) => key switch
    {
        "up" => "Up", "down" => "Down", "left" => "Left", "right" => "Right",
        "home" => "Home", "end" => "End",
        "pageup" => "Page Up", "pagedown" => "Page Down",
        "delete" => "Backspace", "forwarddelete" => "Del",
        "return" => "Enter", "escape" => "Esc", "tab" => "Tab", "space" => "Space",
        "plus" => "+",
        _ => key.ToUpperInvariant(),
    };

    /// <summary>Ctrl+Shift+Z, the order the platforms write it in.</summary>
    public string Display => (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + KeyLabel(Key);

    /// <summary>Shift+V, the way tool keys are written: Ctrl is left out.</summary>
    public string ToolText => (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + KeyLabel(Key);

    /// <summary><see cref="Display"/>, in words for speech.</summary>
    public string Spoken => KeyText.Spoken(Display);

    // ------------------------------------------------------------------------------ WinForms

    /// <summary>The name of the key's Windows Forms <c>Keys</c> member: digits as <c>D1</c>,
    /// letters and function keys upper-cased, punctuation by its Oem name. Shifted glyphs go
    /// through <see cref="Base"/> first.</summary>
    public string WinFormsKeyName
    {
        get
        {
            var key = Base.Key;
            if (WinNames.TryGetValue(key, out var name)) return name;
            if (key.Length == 1)
                return char.IsDigit(key[0]) ? "D" + key : key.ToUpperInvariant();
            return IsFunctionKey ? key.ToUpperInvariant() : key;
        }
    }

    private static readonly Dictionary<string, string> WinNames = new(StringComparer.Ordinal)
    {
        ["up"] = "Up", ["down"] = "Down", ["left"] = "Left", ["right"] = "Right",
        ["home"] = "Home", ["end"] = "End",
        ["pageup"] = "Prior", ["pagedown"] = "Next",
        ["delete"] = "Back", ["forwarddelete"] = "Delete",
        ["return"] = "Return", ["escape"] = "Escape", ["tab"] = "Tab", ["space"] = "Space",
        ["="] = "Oemplus", ["-"] = "OemMinus",
        [","] = "Oemcomma", ["."] = "OemPeriod", ["/"] = "OemQuestion",
        [";"] = "Oem1", ["'"] = "Oem7",
        ["["] = "OemOpenBrackets", ["]"] = "OemCloseBrackets", ["\\"] = "OemPipe",
        ["`"] = "Oemtilde",
    };

    /// <summary>Windows Forms key names back to keys: built from <see cref="WinFormsKeyName"/>
    /// over every key it can name, so the two directions stay in step, plus the other names
    /// <c>Keys</c> has for the same keys.</summary>
    private static readonly Lazy<Dictionary<string, string>> FromWinNames = new(() =>
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in Named.Where(k => k != "plus").Concat(
                     "abcdefghijklmnopqrstuvwxyz0123456789".Select(c => c.ToString())).Concat(
                     ["=", "-", ",", ".", "/", ";", "'", "[", "]", "\\", "`"]))
            names.TryAdd(new KeySpec(key, false, false, false).WinFormsKeyName, key);
        foreach (var (name, key) in new[]
        {
            ("OemSemicolon", ";"), ("Oem1", ";"), ("OemQuotes", "'"), ("Oem7", "'"),
            ("Oem4", "["), ("Oem6", "]"), ("Oem5", "\\"), ("OemBackslash", "\\"),
            ("Oem3", "`"), ("Oem2", "/"),
            ("PageUp", "pageup"), ("PageDown", "pagedown"), ("Enter", "return"),
        })
            names.TryAdd(name, key);
        return names;
    });

    /// <summary>A key from a Windows Forms key name and the modifiers held. Null for a key this
    /// vocabulary has no name for.</summary>
    public static KeySpec? FromWinForms(string keyName, bool ctrl, bool alt, bool shift) =>
        FromWinNames.Value.TryGetValue(keyName, out var key) ? new KeySpec(key, ctrl, alt, shift) : null;

    // ------------------------------------------------------------------------------------- GTK

    /// <summary>The accelerator GTK is given. Shift rides along as <c>&lt;Shift&gt;</c>
    /// and the key stays unshifted, <see cref="Base"/>'s rule, so the accelerator matches the
    /// combination <see cref="FromGtk"/> decodes.</summary>
    public string GtkAccel
    {
        get
        {
            var key = Base;
            var name = GtkNames.TryGetValue(key.Key, out var dotnet) ? dotnet
                       : IsFunctionKey ? key.Key.ToUpperInvariant() : key.Key;
            return (key.Ctrl ? "<Control>" : "") + (key.Alt ? "<Alt>" : "") + (key.Shift ? "<Shift>" : "") + name;
        }
    }

    private static readonly Dictionary<string, string> GtkNames = new(StringComparer.Ordinal)
    {
        ["up"] = "Up", ["down"] = "Down", ["left"] = "Left", ["right"] = "Right",
        ["home"] = "Home", ["end"] = "End",
        ["pageup"] = "Page_Up", ["pagedown"] = "Page_Down",
        ["delete"] = "BackSpace", ["forwarddelete"] = "Delete",
        ["return"] = "Return", ["escape"] = "Escape", ["tab"] = "Tab", ["space"] = "space",
        ["plus"] = "plus",
        ["="] = "equal", ["-"] = "minus", [","] = "comma", ["."] = "period",
        ["/"] = "slash", [";"] = "semicolon", ["'"] = "apostrophe",
        ["["] = "bracketleft", ["]"] = "bracketright", ["\\"] = "backslash", ["`"] = "grave",
    };

    /// <summary>GTK's keyval names for the shifted punctuation glyphs.</summary>
    private static readonly Dictionary<string, string> GtkSymbols = new(StringComparer.Ordinal)
    {
        ["question"] = "?", ["exclam"] = "!", ["at"] = "@", ["numbersign"] = "#", ["dollar"] = "$",
        ["percent"] = "%", ["asciicircum"] = "^", ["ampersand"] = "&", ["asterisk"] = "*",
        ["parenleft"] = "(", ["parenright"] = ")", ["underscore"] = "_",
        ["braceleft"] = "{", ["braceright"] = "}", ["bar"] = "|",
        ["colon"] = ":", ["quotedbl"] = "\"", ["less"] = "<", ["greater"] = ">",
        ["asciitilde"] = "~",
    };

    /// <summary>A key from the name GTK's <c>Gdk.keyval_name</c> gives a keyval, and the
    /// modifiers held. ISO_Left_Tab is Tab with Shift held. Null for a name this vocabulary
    /// does not know.</summary>
    public static KeySpec? FromGtk(string keyvalName, bool ctrl, bool alt, bool shift)
    {
        if (keyvalName == "ISO_Left_Tab") return new KeySpec("tab", ctrl, alt, true);
        if (GtkSymbols.TryGetValue(keyvalName, out var sym)) return new KeySpec(sym, ctrl, alt, shift).Base;
        if (keyvalName.Length == 1 && char.IsLetter(keyvalName[0]))
            return new KeySpec(keyvalName.ToLowerInvariant(), ctrl, alt, shift);
        if (keyvalName.Length > 1 && keyvalName[0] == 'F' && int.TryParse(keyvalName.AsSpan(1), out var fn)
            && fn is >= 1 and <= 20)
            return new KeySpec("f" + fn, ctrl, alt, shift);
        return FromGtkNames.Value.TryGetValue(keyvalName, out var key)
            ? new KeySpec(key, ctrl, alt, shift).Base : null;
    }

    private static readonly Lazy<Dictionary<string, string>> FromGtkNames = new(() =>
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (sub, key) in GtkNames)
            names.TryAdd(key, sub);
        foreach (var c in "abcdefghijklmnopqrstuvwxyz0123456789")
            names.TryAdd(c.ToString(), c.ToString());
        names["Page_Up"] = "pageup"; names["Page_Down"] = "pagedown";
        names["Prior"] = "pageup"; names["Next"] = "pagedown";
        names["KP_Enter"] = "return"; names["KP_Add"] = "plus"; names["KP_Subtract"] = "-";
        return names;
    });
}
