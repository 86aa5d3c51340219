using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the editor's state says in the Text Style menu — pure, so the
/// contract is a test rather than a guess at runtime
/// (<c>docs/requirements.md</c>, "Text Style").
/// </summary>
internal sealed record TextStyleState(
    bool Enabled,
    bool Editing,
    IReadOnlyList<string> Keys,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    string Hint,
    string Note)
{
    public static readonly TextStyleState None = new(false, false, Array.Empty<string>(),
        false, false, false, false, "", "");

    /// <summary>
    /// Reads one <c>Text.active_style()</c> object (<c>JS/Text.js</c>).
    /// </summary>
    public static TextStyleState Parse(JsonElement m)
    {
        bool B(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        string S(string k) => !m.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String
            ? "" : (v.GetString() ?? "").Trim();
        if (m.ValueKind != JsonValueKind.Object) return None;
        var keys = m.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array
            ? ks.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString() ?? "")
                .Where(TextStyles.IsKey)
                .ToList()
            : new List<string>();
        return new TextStyleState(B("enabled"), B("editing"), keys,
            B("bold"), B("italic"), B("underline"), B("strike"), S("hint"), S("note"));
    }

    /// <summary>
    /// True when the editor listed this command — the only thing the
    /// menu consults, so an absent property can never enable a button.
    /// </summary>
    public bool Can(string key) => Enabled && Keys.Contains(key);

    /// <summary>True when this command's style is currently on.</summary>
    public bool On(string key) => key switch
    {
        "bold" => Bold,
        "italic" => Italic,
        "underline" => Underline,
        "strike" => Strike,
        _ => false,
    };
}

/// <summary>
/// Names, keys and constants — and the one message both Text Style
/// menus reach for, so its words live in one place.
/// </summary>
internal static class TextStyles
{
    public const string Menu = "Text Style";
    public const string Function = "toggleTextStyle";
    public const string UnderlineKey = "underline";
    public const string StrikeKey = "strike";
    public const string Why = "Select a text box or callout, or type in one.";

    /// <summary>True when the key is one this build lists and styles.</summary>
    public static bool IsKey(string key) => Items.Any(i => i.Key == key);

    /// <summary>The band's resting words: the last applied style's.</summary>
    public static string Band(TextStyleState state, string note)
        => note.Length > 0 ? note : state.Hint;

    /// <summary>
    /// A control's tooltip: "Bold (Ctrl+B)". The accelerator is spelled
    /// out for people who navigate by shortcut too.
    /// </summary>
    public static string Tip(string key)
    {
        var item = Items.FirstOrDefault(i => i.Key == key);
        if (item.Title is null) return key;
        return item.Accel.Length > 0 ? $"{item.Title} ({item.Accel})" : item.Title;
    }

    /// <summary>
    /// The call for a toggle: the key set to a JSON boolean.
    /// </summary>
    public static JsonObject Patch(string key, bool on)
        => new() { [key] = (JsonNode?)on };

    /// <summary>
    /// The styles this menu knows, in the order the box draws them, each
    /// with its accelerator written out. Strikethrough has no shortcut.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Title, string Accel, string Chord)> Items = new[]
    {
        ("bold", "Bold", "Ctrl+B", "<Control>b"),
        ("italic", "Italic", "Ctrl+I", "<Control>i"),
        ("underline", "Underline", "Ctrl+U", "<Control>u"),
        ("strike", "Strikethrough", "", ""),
    };

    /// <summary>How long a confirmation shows before the last state's words return.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);
}
