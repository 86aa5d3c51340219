using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Forms menu: the drawing view's form function behind each item, and whether the menu
/// enables and how it explains it. Highlighting fields needs no license.
/// </summary>
static class FormMenu {
    /// <summary>The edit state id prefix of a form field being edited.</summary>
    public const string EditingPrefix = "form:";

    public static bool ProOnly(FormItem item) => item != FormItem.Highlight;

    /// <summary>The window function behind <paramref name="item"/>.</summary>
    public static string Function(FormItem item) => item switch {
        FormItem.Highlight => "setFormHighlight",
        FormItem.Clear => "clearForm",
        FormItem.Flatten => "flattenForm",
        FormItem.Export => "exportFormData",
        _ => "importFormData",
    };

    /// <summary>The Forms menu item and the context menu entry of <paramref name="item"/>.</summary>
    public static bool Enabled(FormItem item, bool document, bool pro,
                               bool hasFunction, int fields)
        => document && hasFunction && (!ProOnly(item) || pro && fields > 0);

    /// <summary>Why an item is off; "" where it needs no explanation.</summary>
    public static string Tooltip(FormItem item, bool pro, bool hasFunction, int fields) {
        if (ProOnly(item) && !pro)
            return "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        if (hasFunction is false)
            return $"Needs the drawing view's {Function(item)}(), which this version doesn't have yet.";
        if (ProOnly(item) && fields == 0) return "This document has no form fields.";
        return "";
    }

    /// <summary>Whether an edit state id is the editing field of the drawing view.</summary>
    public static bool IsFieldEditing(string? id) => id?.StartsWith(EditingPrefix, StringComparison.Ordinal) ?? false;

    /// <summary>The commands a focused field handles itself.</summary>
    static readonly HashSet<Command> StandAside = new() {
        Command.Undo, Command.Redo, Command.Delete, Command.SelectAll,
        Command.Deselect, Command.Duplicate,
    };

    /// <summary>Whether a command belongs to the editing field rather than to the drawings.</summary>
    public static bool StandsAside(Command command, bool fieldFocused) => fieldFocused && StandAside.Contains(command);
}

/// <summary>
/// The message the drawing view sends about a form field; Field is null for a message
/// the page sent without one.
/// </summary>
sealed record FormFieldMessage(string Name, FormFieldInfo? Field) {
    public static FormFieldMessage Parse(JsonElement m) => new(
        PageMessage.Str(m, "name"),
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("field", out var f) ? FormFieldInfo.Parse(f) : null);
}

/// <summary>
/// The form on the current document as the chrome knows it: how many fields there are,
/// which field currently has the focus and which scripts the drawing view couldn't run.
/// </summary>
sealed class FormTracker {
    public int Fields { get; private set; }
    public FormFieldInfo? Focused { get; private set; }
    /// <summary>Whether the document has form fields.</summary>
    public bool HasForm => Fields > 0;

    /// <summary>A field has the focus.</summary>
    public bool FieldFocused => Focused is not null;

    public IReadOnlyList<string> ScriptsNotRun { get; private set; } = Array.Empty<string>();

    public string StatusText => FormText.StatusText(Fields, ScriptsNotRun.Count);

    /// <summary>
    /// Applies a build message and reports whether the document loaded and whether it
    /// turned dirty.
    /// </summary>
    public (bool Load, bool Dirty) Apply(FormMessage m) {
        Fields = m.Fields;
        if (m.Unsupported != null) ScriptsNotRun = m.Unsupported;
        else if (Fields == 0) ScriptsNotRun = Array.Empty<string>();
        if (m.IsLoad) Focused = null;
        return (m.IsLoad, m.Dirty);
    }

    /// <summary>The field the message carries has the focus now.</summary>
    public void Apply(FormFieldMessage m) => Focused = m.Field;

    /// <summary>The document is closed: nothing of its form survives.</summary>
    public void Reset() {
        Fields = 0;
        Focused = null;
        ScriptsNotRun = Array.Empty<string>();
    }

    /// <summary>Whether the properties show a focused field rather than selected markups.</summary>
    public bool ShowsFieldProperties(int selectedMarkups) => Focused != null && selectedMarkups == 0;
}
