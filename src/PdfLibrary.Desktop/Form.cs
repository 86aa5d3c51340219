using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Allelin;

// ------------------------------------------------------------------
// PDF form fields
// ------------------------------------------------------------------

/// <summary>
/// One form-state message off the JS bridge, parsed into an immutable value.
/// </summary>
internal sealed record FormMessage(int Fields, IReadOnlyList<string> Changed, bool Dirty, string Reason,
                                   IReadOnlyList<string>? Unsupported = null)
{
    public static FormMessage Parse(JsonElement m) => new(
        Fields: Math.Max(0, PageMessage.Int(m, "fields")),
        Changed: PageMessage.Strings(m, "changed"),
        Dirty: PageMessage.Bool(m, "dirty"),
        Reason: PageMessage.Str(m, "reason"),
        Unsupported: m.ValueKind == JsonValueKind.Object
                        && m.TryGetProperty("unsupported", out var u)
                        && u.ValueKind == JsonValueKind.Array
                        ? PageMessage.Strings(m, "unsupported")
                        : null);

    public bool IsLoad => Reason == LoadReason;

    public const string LoadReason = "load";
}

/// <summary>
/// One alert message off the JS bridge: the field's name, if any, and the
/// message text. Immutable, like <see cref="FormMessage"/>.
/// </summary>
internal sealed record FormAlertMessage(string? Name, string Message)
{
    public static FormAlertMessage Parse(JsonElement m)
        => new(PageMessage.Str(m, "name") is { Length: > 0 } name ? name : null,
               PageMessage.Str(m, "message"));

    /// <summary>The native sheet's title.</summary>
    public string Title => FormText.AlertTitle(Name);

    /// <summary>
    /// The message, then the reassurance that the field's value did not change.
    /// </summary>
    public string Body => Message + "\n\nThe field keeps the value it had.";
}

/// <summary>One labelled line ("Type", "Value", …) on the sheet.</summary>
internal sealed record FormRow(string Label, string Text, bool Strong = false);

/// <summary>
/// The model for the field sheet: one field's inspector, read off the
/// bridge as an immutable value. Parsing is total — a malformed or missing
/// field is <see cref="Parse"/>'s <c>null</c>, not a half-built record — and
/// every reading the sheet needs is a member of the value.
/// </summary>
internal sealed record FormFieldInfo(string Name, string Type, int Page, JsonElement Value, bool ReadOnly,
                                     bool Required, bool Multiline, bool Comb, bool MultiSelect,
                                     bool Password, int MaxLen, IReadOnlyList<string> Options)
{
    private static readonly Dictionary<string, string> TypeNames = new(StringComparer.Ordinal)
    {
        ["text"] = "Text",
        ["checkbox"] = "Check box",
        ["radio"] = "Radio buttons",
        ["combo"] = "Combo box",
        ["list"] = "List box",
    };

    public static FormFieldInfo? Parse(JsonElement field)
    {
        if (field.ValueKind != JsonValueKind.Object) return null;
        var name = PageMessage.Str(field, "name");
        if (name.Length == 0) return null;

        var options = new List<string>();
        if (field.TryGetProperty("options", out var raw) && raw.ValueKind == JsonValueKind.Array)
            foreach (var entry in raw.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.String) options.Add(entry.GetString() ?? "");
                else if (entry.ValueKind == JsonValueKind.Object)
                    options.Add(PageMessage.Str(entry, "label") is { Length: > 0 } label
                              ? label : PageMessage.Str(entry, "value"));
            }

        JsonElement value = default;
        if (field.TryGetProperty("value", out var v)) value = v.Clone();

        return new FormFieldInfo(
            Name: name,
            Type: PageMessage.Str(field, "type"),
            Page: Math.Max(0, PageMessage.Int(field, "page")),
            Value: value,
            ReadOnly: PageMessage.Bool(field, "readOnly"),
            Required: PageMessage.Bool(field, "required"),
            Multiline: PageMessage.Bool(field, "multiline"),
            Comb: PageMessage.Bool(field, "comb"),
            MultiSelect: PageMessage.Bool(field, "multiSelect"),
            Password: PageMessage.Bool(field, "password"),
            MaxLen: PageMessage.Int(field, "maxLen"),
            Options: options);
    }

    /// <summary>
    /// The type as words, with the field's modifiers. An unknown type keeps
    /// its own spelling with a capital.
    /// </summary>
    public string TypeText
    {
        get
        {
            string text = TypeNames.TryGetValue(Type, out var known) ? known
                        : Type.Length > 0 ? char.ToUpperInvariant(Type[0]) + Type[1..] : "";
            if (Multiline) text += ", multi-line";
            if (Comb) text += ", comb";
            if (MultiSelect) text += ", multiple choice";
            if (MaxLen > 0 && Type == "text")
                text += string.Create(CultureInfo.InvariantCulture, $" (≤ {MaxLen})");
            return text;
        }
    }

    /// <summary>
    /// The Value row, written once. Check box values arrive as booleans
    /// ("On"/"Off"); radio values as the export name string or "None"; list
    /// values as a string array. Passwords show as •, at most 12 of them.
    /// </summary>
    public string ValueText
    {
        get
        {
            switch (Type)
            {
                case "checkbox":
                    return Value.ValueKind == JsonValueKind.True ? "On" : "Off";
                case "radio":
                    return Value.ValueKind == JsonValueKind.String && Value.GetString() is { Length: > 0 } s ? s : "None";
                case "list":
                    if (Value.ValueKind != JsonValueKind.Array) return "None";
                    var items = Value.EnumerateArray()
                                     .Where(x => x.ValueKind == JsonValueKind.String)
                                     .Select(x => x.GetString() ?? "").ToList();
                    return items.Count == 0 ? "None" : string.Join(", ", items);
            }
            var text = Value.ValueKind == JsonValueKind.String ? Value.GetString() ?? "" : "";
            if (text.Length == 0) return "Empty";
            return Password ? new string('•', Math.Min(text.Length, 12)) : text;
        }
    }

    /// <summary>The field's choices, if it has any.</summary>
    public string? OptionsText => Options.Count > 0 ? string.Join(", ", Options) : null;

    public string? FlagsText
    {
        get
        {
            var flags = new List<string>();
            if (Required) flags.Add("Required");
            if (ReadOnly) flags.Add("Read-only");
            return flags.Count == 0 ? null : string.Join(" · ", flags);
        }
    }

    /// <summary>
    /// The sheet as the page sees it: the PDF's page label, or "Sheet N" when
    /// there is none or the label is only the number (never "Sheet 1 (1)").
    /// </summary>
    public string SheetText(Func<int, string> labelFor)
    {
        var number = (Page + 1).ToString(CultureInfo.InvariantCulture);
        var label = labelFor(Page);
        if (string.IsNullOrEmpty(label) || label == number) return $"Sheet {number}";
        return label;
    }

    /// <summary>The sheet's rows, top to bottom, labels included.</summary>
    public IReadOnlyList<FormRow> Rows(Func<int, string> sheetLabel)
    {
        var rows = new List<FormRow>
        {
            new("Type", TypeText),
            new("Value", ValueText, Strong: true),
        };
        if (OptionsText != null) rows.Add(new("Options", OptionsText));
        if (FlagsText != null) rows.Add(new("Flags", FlagsText));
        rows.Add(new("Sheet", SheetText(sheetLabel)));
        return rows;
    }

    /// <summary>The one-line hint under the rows.</summary>
    public string Note(bool pro) => !pro
        ? "JalneTro shows form values. Buy JalneTro to fill forms."
        : ReadOnly
            ? "This field is read-only in the PDF."
            : "Type on the sheet. Tab moves to the next field, Return commits, Esc puts the value back.";
}
