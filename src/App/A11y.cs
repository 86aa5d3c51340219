using System.Reflection;

namespace Allelin;

/// <summary>
/// What a screen reader is told about the controls: their names and descriptions, given
/// one by one, from a field's caption, from the names table or from the tips; the walk
/// over a window's controls; and the audit behind --axdump.
/// </summary>
internal static class A11y
{
    /// <summary>What the audit found: a line per hidden panel and per named element, a line
    /// per element without a name, and the counts the summary states (the unnamed by the
    /// name of their role).</summary>
    public sealed record AuditReport(
        IReadOnlyList<string> Lines,
        IReadOnlyList<string> Unlabeled,
        int Elements,
        int Named,
        IReadOnlyDictionary<string, int> UnlabeledByRole);

    /// <summary>Gives a control its name, and its help when there is some; the help is what
    /// the control's tip says.</summary>
    public static void Name(Control control, string name, string? helpText = null)
    {
        control.AccessibleName = name;
        if (!string.IsNullOrWhiteSpace(helpText)) control.AccessibleDescription = helpText;
    }

    /// <summary>
    /// Names a form row's field after its caption ("Colour:" names it "Colour"). A row that
    /// wraps one field in a host (a pill, a row of one box) names the field; a row of several
    /// names the row. A name given on purpose stays.
    /// </summary>
    public static void NameField(Control control, string label)
    {
        var name = Caption(label);
        if (name.Length == 0) return;
        var inside = IsElement(control) ? [] : Descendants(control).Where(IsElement).Take(2).ToList();
        var field = inside.Count == 1 ? inside[0] : control;
        if (string.IsNullOrWhiteSpace(field.AccessibleName)) field.AccessibleName = name;
    }

    /// <summary>Tells a screen reader what a control does while it is enabled, and why it is
    /// not while it is greyed out — the same words its tip shows.</summary>
    public static void Why(Control control, bool enabled, string whyNot, string help) =>
        control.AccessibleDescription = enabled ? help : whyNot;

    /// <summary>
    /// The control and every control under it, parents before their children. A composite
    /// control (an up-down box, a grid, a tool strip) counts as one: the parts it is made of
    /// are not walked.
    /// </summary>
    public static IEnumerable<Control> Descendants(Control root) => Walk(root, shownOnly: false);

    /// <summary>Gives a form's controls the names the names table holds for it
    /// (AccessibleNames, by the form's class and the field that holds each control).</summary>
    public static void Apply(Form form)
    {
        foreach (var entry in AccessibleNames.For(form.GetType().Name))
            if (FieldOf(form, entry.Field) is { } control)
                Name(control, entry.Name, entry.Description);
    }

    /// <summary>
    /// Names every element under the root that has no name yet, from what a sighted user
    /// reads for it: the caption just before it (the cell to its left in a table), else its
    /// tip — the tool strips' own tips, and those of <paramref name="tips"/> for controls.
    /// A tip gives its first clause as the name and, where there is none, all of itself as
    /// the description.
    /// </summary>
    public static void LabelTree(Control root, ToolTip? tips = null)
    {
        foreach (var control in Descendants(root).ToList())
        {
            if (control is ToolStrip strip)
            {
                foreach (ToolStripItem item in strip.Items) LabelItem(item);
                continue;
            }
            if (!IsElement(control) || HasName(control)) continue;
            var tip = tips?.GetToolTip(control);
            if ((CaptionOf(control) ?? TipName(tip)) is not { Length: > 0 } name) continue;
            control.AccessibleName = name;
            if (string.IsNullOrWhiteSpace(control.AccessibleDescription) && tip is { Length: > 0 } && tip.Trim() != name)
                control.AccessibleDescription = tip.Trim();
        }
    }

    /// <summary>
    /// Checks what a screen reader reaches in a window: every element shown (controls that
    /// take the keyboard, and the items of the tool strips), whether it has a name, and the
    /// unnamed ones by role. The hidden panels are listed as not checked.
    /// </summary>
    public static AuditReport Audit(Control root, IEnumerable<(string Name, Control Panel)> hiddenPanels)
    {
        var lines = hiddenPanels.Select(p => $"{p.Name}: hidden, not checked").ToList();
        var unlabeled = new List<string>();
        var byRole = new Dictionary<string, int>(StringComparer.Ordinal);
        int elements = 0, named = 0;

        void Count(AccessibleRole role, string? name, Func<string> describe)
        {
            elements++;
            if (name is { Length: > 0 })
            {
                named++;
                lines.Add($"{role} \"{name}\"");
                return;
            }
            unlabeled.Add(describe());
            byRole[role.ToString()] = byRole.GetValueOrDefault(role.ToString()) + 1;
        }

        foreach (var control in Walk(root, shownOnly: true))
        {
            if (control is ToolStrip strip)
            {
                foreach (var item in strip.Items.Cast<ToolStripItem>().Where(IsElement))
                    Count(RoleOf(item), SpokenName(item), () => $"{RoleOf(item)} ({item.GetType().Name}{Shows(item.Text)}) in {Place(strip)}");
                continue;
            }
            if (!IsElement(control)) continue;
            Count(RoleOf(control), SpokenName(control),
                () => $"{RoleOf(control)} ({control.GetType().Name}{Shows(control is TextBoxBase ? "" : control.Text)}) in {Place(control.Parent)}");
        }
        return new(lines, unlabeled, elements, named, byRole);
    }

    // The walk: parents first; a composite's parts are skipped, and so is every hidden
    // control and what is under it when only the shown ones are wanted.
    private static IEnumerable<Control> Walk(Control root, bool shownOnly)
    {
        var stack = new Stack<Control>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var control = stack.Pop();
            if (shownOnly && !control.Visible) continue;
            yield return control;
            if (control is UpDownBase or DataGridView or ToolStrip or PropertyGrid) continue;
            for (var i = control.Controls.Count - 1; i >= 0; i--) stack.Push(control.Controls[i]);
        }
    }

    // A control a screen reader stops on: one that takes the keyboard. Captions, panels and
    // scroll bars are not; a painted control of the program's own is when it is a tab stop.
    private static bool IsElement(Control control) => control switch
    {
        LinkLabel => true,
        Label or ScrollBar or ToolStrip or Form => false,
        ButtonBase or TextBoxBase or ListControl or UpDownBase or TrackBar or DateTimePicker
            or MonthCalendar or TreeView or ListView or DataGridView or TabControl => true,
        _ => control.TabStop && control.Controls.Count == 0,
    };

    private static bool IsElement(ToolStripItem item) =>
        item.Available && item is not ToolStripSeparator && item is not ToolStripLabel { IsLink: false };

    private static bool HasName(Control control) => SpokenName(control) is not null;

    private static bool HasName(ToolStripItem item) => SpokenName(item) is not null;

    // The name a screen reader reads: the accessible name, else the caption a button or
    // link shows. A caption of glyphs alone says nothing.
    private static string? SpokenName(Control control)
    {
        if (!string.IsNullOrWhiteSpace(control.AccessibleName)) return control.AccessibleName.Trim();
        return control switch
        {
            ButtonBase or LinkLabel when Words(control.Text) => Caption(control.Text),
            TabControl tabs when tabs.TabPages.Count > 0 && tabs.TabPages.Cast<TabPage>().All(p => Words(p.Text)) =>
                string.Join(", ", tabs.TabPages.Cast<TabPage>().Select(p => Caption(p.Text))),
            _ => null,
        };
    }

    private static string? SpokenName(ToolStripItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.AccessibleName)) return item.AccessibleName.Trim();
        if (item is ToolStripControlHost host)
            return item is ToolStripTextBox or ToolStripComboBox || string.IsNullOrWhiteSpace(host.Control.AccessibleName)
                ? null : host.Control.AccessibleName.Trim();
        return Words(item.Text) ? Caption(item.Text) : null;
    }

    private static AccessibleRole RoleOf(Control control) =>
        control.AccessibleRole != AccessibleRole.Default ? control.AccessibleRole : control switch
        {
            CheckBox => AccessibleRole.CheckButton,
            RadioButton => AccessibleRole.RadioButton,
            ButtonBase => AccessibleRole.PushButton,
            TextBoxBase => AccessibleRole.Text,
            ComboBox => AccessibleRole.ComboBox,
            ListBox or ListView => AccessibleRole.List,
            UpDownBase => AccessibleRole.SpinButton,
            TrackBar => AccessibleRole.Slider,
            DateTimePicker => AccessibleRole.DropList,
            TreeView => AccessibleRole.Outline,
            DataGridView or MonthCalendar => AccessibleRole.Table,
            LinkLabel => AccessibleRole.Link,
            TabControl => AccessibleRole.PageTabList,
            _ => AccessibleRole.Client,
        };

    private static AccessibleRole RoleOf(ToolStripItem item) =>
        item.AccessibleRole != AccessibleRole.Default ? item.AccessibleRole : item switch
        {
            ToolStripMenuItem => AccessibleRole.MenuItem,
            ToolStripSplitButton => AccessibleRole.SplitButton,
            ToolStripDropDownButton => AccessibleRole.ButtonDropDown,
            ToolStripButton { CheckOnClick: true } => AccessibleRole.CheckButton,
            ToolStripComboBox => AccessibleRole.ComboBox,
            ToolStripTextBox => AccessibleRole.Text,
            ToolStripLabel => AccessibleRole.Link,
            _ => AccessibleRole.PushButton,
        };

    // A tool strip item without a name takes its tip's first clause; the items of its
    // menus are named the same way.
    private static void LabelItem(ToolStripItem item)
    {
        if (item is ToolStripDropDownItem drop)
            foreach (ToolStripItem child in drop.DropDownItems) LabelItem(child);
        if (!IsElement(item) || HasName(item) || TipName(item.ToolTipText) is not { Length: > 0 } name) return;
        item.AccessibleName = name;
        var tip = item.ToolTipText.Trim();
        if (string.IsNullOrWhiteSpace(item.AccessibleDescription) && tip != name) item.AccessibleDescription = tip;
    }

    // The caption a field sits after: the label in the cell to its left in a table, else the
    // label just before it among its siblings. A host holding only this field is looked
    // past, to the caption before the host.
    private static string? CaptionOf(Control control)
    {
        for (var at = control; at.Parent is { } parent; at = parent)
        {
            if (CaptionBeside(at, parent) is { } caption) return caption;
            if (parent is Form || Descendants(parent).Count(IsElement) > 1) return null;
        }
        return null;
    }

    private static string? CaptionBeside(Control control, Control parent)
    {
        if (parent is TableLayoutPanel table)
        {
            var cell = table.GetPositionFromControl(control);
            if (cell.Column > 0 && table.GetControlFromPosition(cell.Column - 1, cell.Row) is Label left
                && left is not LinkLabel && Words(left.Text))
                return Caption(left.Text);
        }
        var siblings = parent.Controls.Cast<Control>().OrderBy(c => c.TabIndex).ToList();
        var index = siblings.IndexOf(control);
        return index > 0 && siblings[index - 1] is Label before && before is not LinkLabel && Words(before.Text)
            ? Caption(before.Text) : null;
    }

    // A tip's first clause: up to the first stop, colon or semicolon.
    private static string? TipName(string? tip)
    {
        if (string.IsNullOrWhiteSpace(tip)) return null;
        var text = tip!.Trim();
        var cut = new[] { ". ", ": ", "; ", "\n" }.Select(stop => text.IndexOf(stop, StringComparison.Ordinal))
            .Where(i => i > 0).DefaultIfEmpty(text.Length).Min();
        return text[..cut].TrimEnd('.').Trim();
    }

    // A caption as a name: without its access key's ampersand and its closing colon.
    private static string Caption(string text) =>
        text.Replace("&&", "\0").Replace("&", "").Replace("\0", "&").Trim().TrimEnd(':').Trim();

    private static bool Words(string? text) => text is not null && Caption(text).Any(char.IsLetterOrDigit);

    // What an unnamed element shows, glyphs written as their code points so the line says
    // which icon it is.
    private static string Shows(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var shown = string.Concat(text!.Trim().Select(c => c is >= '\uE000' and <= '\uF8FF' ? $"U+{(int)c:X4}" : c.ToString()));
        return $" showing \"{shown}\"";
    }

    // Where an element sits: the nearest container with a name, else the window's class.
    private static string Place(Control? control)
    {
        for (var at = control; at is not null; at = at.Parent)
        {
            if (!string.IsNullOrWhiteSpace(at.AccessibleName)) return at.AccessibleName;
            if (!string.IsNullOrWhiteSpace(at.Name)) return at.Name;
            if (at is Form form) return form.GetType().Name;
        }
        return control?.GetType().Name ?? "nothing";
    }

    // The control a form holds in a field of this name, in its own class or a base class.
    private static Control? FieldOf(Form form, string name)
    {
        for (var type = form.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } field)
                return field.GetValue(form) as Control;
        return null;
    }
}
