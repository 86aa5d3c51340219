/*
 * A modal dialog that edits one item of a standards pack held as a JSON document. The constructor
 * deep-clones the document into _std, builds the shared title, Locked switch, note and buttons,
 * then calls Build. Build fills the two-column form for the item's kind and sets _read to a
 * closure that turns the controls back into JSON. Ask shows the dialog, calls _read once after
 * Done, and either rewrites toolStyles in the working copy or hands the value and lock to
 * StandardRules.WithItem. Every edit touches only the clone or local lists, so Cancel leaves the
 * caller's document as it was.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Editing one standard item: a dialog with a form typed to what the item is, a Locked
/// switch, and Done/Cancel. Done returns the patched pack document; Cancel returns null.
/// </summary>
internal sealed class StandardEditDialog : SheetForm
{
    private readonly StandardItem _kind;
    private JsonObject? _std;                    // working copy of the whole pack document
    private readonly CheckBox _locked;
    private readonly Label _note;
    private readonly TableLayoutPanel _form;      // the item-specific part, grows as built
    /// <summary>
    /// Starts as a closure returning null; Build always replaces it, and Ask calls it only after
    /// Done while the controls it reads still exist.
    /// </summary>
    private Func<JsonObject?> _read;              // reads the edited value of this item
    private string _tool;                         // the tool shown in the defaults editor
    /// <summary>
    /// Holds only the pack's override for _tool. For display it is merged over this PC's tool
    /// style, and Keep writes it back as null when empty.
    /// </summary>
    private JsonObject _style;                    // that tool's default style while editing

    private StandardEditDialog(StandardItem kind, string? tool, JsonObject? std, string profile)
    {
        _kind = kind;
        // Cloned so edits stay local and Ask can return a new document. A null pack stays null
        // here, and the StandardRules calls receive that null.
        _std = (JsonObject?)std?.DeepClone();
        _locked = new CheckBox { Text = "Locked", AutoSize = true };
        _note = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = Units.Size(360, 0) };
        _form = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        _read = () => null;
        _tool = "";
        _style = [];
        Text = StandardsText.EditTitle(kind);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        Font = new System.Drawing.Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;

        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = Units.Pad(14, 14, 14, 14) };
        root.Controls.Add(new Label { Text = StandardsText.EditTitle(kind), AutoSize = true,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
        root.Controls.Add(new Label { Text = StandardsText.EditSubtitle(profile), AutoSize = true,
            ForeColor = Chrome.TextMuted, Margin = new Padding(3, 0, 3, 10) });
        root.Controls.Add(_form);
        root.Controls.Add(_locked);
        root.Controls.Add(_note);

        var ok = new Button { Text = "Done", DialogResult = System.Windows.Forms.DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel, AutoSize = true };
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        { FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, AutoSize = true, Dock = System.Windows.Forms.DockStyle.Fill,
          Margin = new Padding(3, 12, 3, 3) };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        root.Controls.Add(buttons);
        Controls.Add(root);
        AcceptButton = ok;
        CancelButton = cancel;

        // The handler keeps the note in step with later toggles, including ShowTool resetting the
        // lock when the tool changes.
        _locked.CheckedChanged += (_, _) => _note.Text = _locked.Checked
            ? "Locked: every seat gets this value and can't change it."
            : "Not locked: a default each seat may change.";
        // For tool styles the switch is on only when a tool was given and it already has at least
        // one locked key. ShowTool recomputes this for the tool on screen anyway.
        _locked.Checked = kind == StandardItem.ToolStyles
            ? tool != null && StandardRules.LockedKeys(std, tool).Count > 0
            : StandardRules.IsLocked(std, kind);
        // Set directly because assigning false to a new CheckBox raises no CheckedChanged, so the
        // handler alone would leave the note empty.
        _note.Text = _locked.Checked
            ? "Locked: every seat gets this value and can't change it."
            : "Not locked: a default each seat may change.";
        // Runs last because it fills _form, may add Remove Tool to the button row, and for tool
        // styles resets _locked.
        Build(tool, buttons);
    }

    /// <summary>
    /// Each call adds a label and then a control to the two-column table, so they fill one row. An
    /// empty label keeps a control in the second column under the previous one.
    /// </summary>
    private void Row(string label, Control c, bool multiline = false)
    {
        A11y.NameField(c, label);
        _form.Controls.Add(new Label
        {
            Text = label, AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(3, multiline ? 5 : 7, 10, 3)
        });
        c.Margin = new Padding(3);
        _form.Controls.Add(c);
    }

    /// <summary>
    /// The start index is clamped, so a FindIndex miss of -1 selects the first entry and 99 selects
    /// the last. An empty list selects nothing (-1).
    /// </summary>
    private static ComboBox Combo(IEnumerable<string> items, int index, int width = 200)
    {
        var c = new ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = width };
        c.Items.AddRange(items.Cast<object>().ToArray());
        c.SelectedIndex = c.Items.Count == 0 ? -1 : Math.Clamp(index, 0, c.Items.Count - 1);
        return c;
    }

    /// <summary>
    /// A fresh clone of the kind's current item, or an empty object when absent, so reading it
    /// never changes _std.
    /// </summary>
    private JsonObject Item => (JsonObject?)StandardRules.Item(_std, _kind)?.DeepClone() ?? [];

    private void Build(string? tool, System.Windows.Forms.FlowLayoutPanel buttons)
    {
        switch (_kind)
        {
            case StandardItem.ToolStyles:
                BuildTool(tool!, buttons);
                break;

            // One value per line, with the free-entry box on when the pack has no list yet. Text
            // that is blank after trimming reads back as null rather than an empty list.
            case StandardItem.Subjects:
            case StandardItem.Statuses:
                var list = StandardRules.List(_std, _kind);
                var text = new System.Windows.Forms.TextBox
                {
                    Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                    AcceptsReturn = true, Width = Units.X(240), Height = Units.X(150),
                    Text = string.Join("\r\n", list?.Item1 ?? [])
                };
                var free = new CheckBox { Text = "Allow values not in the list", AutoSize = true,
                    Checked = list?.Item2 ?? true };
                Row("Values:", text, multiline: true);
                Row("", free);
                _read = () => text.Text.Trim().Length == 0 ? null
                    : StandardRules.ListItem(text.Text, free.Checked);
                break;

            // A working list of (name, hex) pairs taken from the pack, else the built-in set. The
            // wells edit it in place by index.
            case StandardItem.HotColours:
                var colours = StandardRules.HotColours(_std)?.ToList() ?? Theme.BuiltInHot.ToList();
                var wells = new System.Windows.Forms.FlowLayoutPanel
                { AutoSize = true, WrapContents = true, MaximumSize = Units.Size(360, 0) };
                void Paint()
                {
                    wells.Controls.Clear();
                    for (var i = 0; i < colours.Count; i++)
                    {
                        // Copied because the for variable is shared across iterations, so each
                        // click handler would otherwise see the final value of i.
                        var at = i;
                        var well = new Button { Width = Units.X(34), Height = Units.X(26),
                            BackColor = System.Drawing.ColorTranslator.FromHtml(colours[i].Item2),
                            FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                            AccessibleName = colours[i].Item1 };
                        well.Click += (_, _) =>
                        {
                            using var dialog = new System.Windows.Forms.ColorDialog
                            { Color = well.BackColor, FullOpen = true };
                            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                            // Alpha is dropped; for example R 255, G 128, B 0 gives "#FF8000".
                            var hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                            colours[at] = (colours[at].Item1, hex);
                            well.BackColor = dialog.Color;
                        };
                        wells.Controls.Add(well);
                    }
                }
                Paint();
                var reset = new Button { Text = "Allelin PDF's Colours", AutoSize = true };
                // Replaces the whole list; _read captures the variable rather than the old list,
                // so it sees the reset.
                reset.Click += (_, _) => { colours = Theme.BuiltInHot.ToList(); Paint(); };
                Row("Colours:", wells);
                Row("", reset);
                _read = () => new JsonObject { ["colours"] = new JsonArray(colours.Select(c =>
                    (JsonNode)new JsonObject { ["name"] = c.Item1, ["hex"] = c.Item2 }).ToArray()) };
                break;

            // The scale preset falls back to index 4 when none is saved or none matches. A match
            // missing from presets gives IndexOf -1, which Combo clamps to 0. The depth unit falls
            // back to "ft", or to the first unit if "ft" is absent.
            case StandardItem.Scale:
                var presets = Measure.Presets;
                var saved = StandardRules.DefaultScale(_std);
                var current = saved != null ? Standards.PresetFor(saved) : null;
                var scale = Combo(Measure.PresetNames,
                    current != null ? presets.ToList().IndexOf(current) : 4,
                    width: 200);
                var depth = Combo(Measure.DepthUnits,
                    Math.Max(0, Measure.DepthUnits.ToList().IndexOf(StandardRules.DepthUnit(_std) ?? "ft")),
                    width: 80);
                Row("Default scale:", scale);
                Row("Depth unit:", depth);
                _read = () =>
                    {
                        // SelectedIndex can be -1, so it is floored to the first preset rather
                        // than throwing.
                        var preset = presets[Math.Max(0, scale.SelectedIndex)];
                        return new JsonObject
                    {
                        ["scale"] = (JsonNode)preset.ToScale(preset.Kind == "metric" ? 0 : preset.Kind == "engineering" ? 2 : 16).ToJson(),
                        ["volumeDepthUnit"] = (string)depth.SelectedItem!
                    };
                    };
                break;

            // Reads the current display and precision for each side from a clone, with fallbacks
            // when a side or key is missing.
            case StandardItem.MeasureFormats:
                var item = Item;
                string Display(string side, string fallback)
                {
                    var node = item[side] as JsonObject ?? new JsonObject();
                    var v = Markup.Text(node, "display");
                    return v is { Length: > 0 } ? v : fallback;
                }
                // A missing or non-numeric precision uses the fallback; the cast truncates a
                // fractional value.
                int Precision(string side, int fallback) =>
                    (int)(Styles.Number((item[side] as JsonObject)?["precision"]) ?? fallback);

                var imperial = MeasureFormats.Displays.Where(d => d.Item3).ToList();
                var iDisplay = Combo(imperial.Select(d => d.Item2), imperial.FindIndex(d => d.Item1 == Display("imperial", "ftin")));
                // One combo holds the fractions followed by the decimals. For "ftin" the start
                // index is among the fractions, otherwise it is offset past them. For example,
                // with 5 fractions, the second decimal choice sits at index 6.
                var iPrecision = Combo(
                    MeasureFormats.Fractions.Select(f => $"1/{f}\"").Concat(MeasureFormats.Decimals.Select(d => $"{d} decimals")),
                    Display("imperial", "ftin") == "ftin"
                        ? Math.Max(0, MeasureFormats.Fractions.ToList().IndexOf(Precision("imperial", 16)))
                        : MeasureFormats.Fractions.Count + Math.Max(0, MeasureFormats.Decimals.ToList().IndexOf(Precision("imperial", 2))),
                    width: 120);
                var metric = MeasureFormats.Displays.Where(d => !d.Item3).ToList();
                var mDisplay = Combo(metric.Select(d => d.Item2), metric.FindIndex(d => d.Item1 == Display("metric", "mm")));
                var mPrecision = Combo(MeasureFormats.Decimals.Select(d => $"{d} decimals"),
                    Math.Max(0, MeasureFormats.Decimals.ToList().IndexOf(Precision("metric", 0))), width: 120);
                Row("Imperial:", iDisplay);
                Row("", iPrecision);
                Row("Metric:", mDisplay);
                Row("", mPrecision);
                _read = () =>
                {
                    // Decodes the shared index: below the fraction count picks a fraction, else
                    // subtracts that count to pick a decimal.
                    var i = iPrecision.SelectedIndex;
                    var p = i < MeasureFormats.Fractions.Count
                        ? MeasureFormats.Fractions[i] : MeasureFormats.Decimals[i - MeasureFormats.Fractions.Count];
                    return new JsonObject
                    {
                        ["imperial"] = new JsonObject { ["display"] = imperial[Math.Max(0, iDisplay.SelectedIndex)].Item1, ["precision"] = p },
                        ["metric"] = new JsonObject { ["display"] = metric[Math.Max(0, mDisplay.SelectedIndex)].Item1,
                            ["precision"] = MeasureFormats.Decimals[Math.Max(0, mPrecision.SelectedIndex)] }
                    };
                };
                break;

            case StandardItem.Author:
                // Any stored rule other than "initials" shows as full name, and it is written back
                // as "fullName".
                var rule = Combo(["Full name", "Initials"], Markup.Text(Item, "rule") == "initials" ? 1 : 0, width: 140);
                Row("Author shown as:", rule);
                _read = () => new JsonObject { ["rule"] = rule.SelectedIndex == 1 ? "initials" : "fullName" };
                break;

            case StandardItem.Headers:
            case StandardItem.Legends:
                BuildPresets(_kind == StandardItem.Headers);
                break;

            // Stamps cannot be edited one by one: the list is replaced wholesale by this PC's
            // stamp tools, or cleared. An empty list reads back as null.
            case StandardItem.Stamps:
                var items = StandardRules.Stamps(_std);
                var names = new Label { AutoSize = true, MaximumSize = Units.Size(300, 0) };
                void Refresh() => names.Text = items.Count == 0 ? "None"
                    : string.Join(", ", items.Select(i => Markup.Text(i, "name")));
                Refresh();
                var copyStamps = new Button { Text = "Use This PC's Stamps", AutoSize = true };
                copyStamps.Click += (_, _) =>
                {
                    items = new AppSettingsStandardsTarget().ToolChest.Where(ProfileFile.IsStamp).ToList();
                    Refresh();
                };
                var clear = new Button { Text = "Clear", AutoSize = true };
                clear.Click += (_, _) => { items = []; Refresh(); };
                var stampButtons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
                stampButtons.Controls.AddRange(new Control[] { copyStamps, clear });
                Row("Stamps:", names);
                Row("", stampButtons);
                _read = () => items.Count == 0 ? null
                    : new JsonObject { ["items"] = new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray()) };
                break;

            default:
                // Kinds without a form read back as an empty object.
                _read = () => [];
                break;
        }
    }

    /// <summary>
    /// Editing the default style of one tool at a time: a tool picker and the options
    /// column, with the Locked switch applying to the tool shown.
    /// </summary>
    private void BuildTool(string? tool, System.Windows.Forms.FlowLayoutPanel buttons)
    {
        // Only tools with at least one option are offered. If there are none, the shown tool falls
        // back to "cloud".
        var tools = Tools.All.Where(t => OptionsBarRules.For(t.Name).Count > 0).ToList();
        _tool = tool ?? tools.FirstOrDefault()?.Name ?? "cloud";
        // A "● " prefix marks tools that already have an entry in the pack. The handler is
        // attached after this selection is set, so building the picker triggers no switch.
        var picker = Combo(tools.Select(t => (StandardRules.ToolEntry(_std, t.Name) != null ? "● " : "") + t.Title),
            Math.Max(0, tools.FindIndex(t => t.Name == _tool)), width: 200);
        var options = new OptionsPanel(OptionsPanel.PanelMode.Column) { Width = Units.X(260) };
        string? PickColour(bool fill)
        {
            using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
            return dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK ? null
                : $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
        void ShowTool()
        {
            // Reloads the override and lock from _std for the current tool. This is why Keep must
            // run before _tool changes.
            var entry = StandardRules.ToolEntry(_std, _tool)?["style"] as JsonObject;
            _style = entry != null ? (JsonObject)entry.DeepClone() : [];
            _locked.Checked = StandardRules.LockedKeys(_std, _tool).Count > 0;
            var state = OptionsBarRules.StateFor(_tool, [], false);
            // Mode and stencil groups are hidden; only style options remain.
            options.SetState(state with
            {
                Groups = state.Groups.Where(g => g is not OptionGroup.Mode and not OptionGroup.Stencil).ToList()
            });
            options.SetStyle(StyleView.From(Styles.Merge(AppSettings.ToolStyle(_tool), _style)), "#FFFFFF");
            options.Height = options.ColumnHeight();
        }
        options.PickColour = PickColour;
        options.PatchRequested += patch =>
        {
            // Each value is cloned because a JsonNode can belong to one parent only. Re-adding the
            // patch's own node would throw.
            foreach (var (k, v) in patch) _style[k] = v?.DeepClone();
            options.SetStyle(StyleView.From(Styles.Merge(AppSettings.ToolStyle(_tool), _style)), "#FFFFFF");
        };
        // Keep saves the outgoing tool's style and lock under the old _tool before the name
        // changes. Swapping the order would file them under the new tool.
        picker.SelectedIndexChanged += (_, _) => { Keep(); _tool = tools[Math.Max(0, picker.SelectedIndex)].Name; ShowTool(); };
        Row("Tool:", picker);
        Row("", options);
        ShowTool();
        var remove = new Button { Text = "Remove Tool", AutoSize = true };
        // Clearing the style makes Keep store null for this tool. ShowTool then shows plain PC
        // defaults with the lock reset from _std.
        remove.Click += (_, _) => { _style = []; Keep(); ShowTool(); };
        buttons.Controls.Add(remove);
        _read = () =>
        {
            // Saves the tool still on screen, since Keep otherwise runs only on switching. The
            // result is the toolStyles item of the updated copy.
            Keep();
            return (JsonObject?)StandardRules.Item(_std, StandardItem.ToolStyles)?.DeepClone();
        };
    }

    /// <summary>
    /// Writes the shown tool's style and lock into the working pack document; called when
    /// switching tools and before building the patch for the pack.
    /// </summary>
    private void Keep() =>
        _std = StandardRules.WithToolStyle(_std, _tool, _style.Count == 0 ? null : _style, _locked.Checked);

    /// <summary>
    /// Editing a template or header pack: a picker for the list, a name field, and buttons
    /// to add what's set up now or remove the chosen one.
    /// </summary>
    private void BuildPresets(bool headers)
    {
        var listKey = headers ? "presets" : "templates";
        // Entries are cloned so renames touch only this list; non-object entries are dropped.
        var list = (Item[listKey] as JsonArray)?.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList()
                   ?? [];
        var picker = new ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = Units.X(220), AccessibleName = headers ? "Preset" : "Template" };
        var name = new System.Windows.Forms.TextBox { Width = Units.X(220), AccessibleName = "Name" };
        var holds = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = Units.Size(300, 0) };
        // Header presets summarise their non-empty zone texts joined by " · ". Templates show
        // title, grouping and scope.
        string What(JsonObject p) => headers
            ? string.Join(" · ", HeadersSpec.Zones.Select(z => Styles.Text((p["spec"] as JsonObject)?[z.Item1]))
                .Where(t => !string.IsNullOrEmpty(t)))
            : $"{Markup.Text(p, "title")} · by {Markup.Text(p, "groupBy")} · {Markup.Text(p, "scope")}";
        // Set while Load or a rename rewrites the picker. Clearing items, setting SelectedIndex
        // and setting name.Text raise events that would otherwise re-enter Load or rename.
        var loading = false;
        void Load(int select)
        {
            loading = true;
            picker.Items.Clear();
            foreach (var p in list) picker.Items.Add(Markup.Text(p, "name"));
            // The request is clamped. For example, removing the third of three entries calls
            // Load(2), which selects the new last entry at 1.
            picker.SelectedIndex = list.Count == 0 ? -1 : Math.Clamp(select, 0, list.Count - 1);
            name.Text = picker.SelectedIndex >= 0 ? Markup.Text(list[picker.SelectedIndex], "name") : "";
            holds.Text = picker.SelectedIndex >= 0 ? What(list[picker.SelectedIndex]) : headers ? "No presets" : "No templates";
            loading = false;
        }
        picker.SelectedIndexChanged += (_, _) => { if (!loading) Load(picker.SelectedIndex); };
        name.TextChanged += (_, _) =>
        {
            // Blank names are ignored, so an entry keeps its last non-blank name.
            if (loading || picker.SelectedIndex < 0 || name.Text.Trim().Length == 0) return;
            list[picker.SelectedIndex]["name"] = name.Text.Trim();
            loading = true; picker.Items[picker.SelectedIndex] = name.Text.Trim(); loading = false;
        };
        var add = new Button { Text = "Add Last Used", AutoSize = true };
        add.Click += (_, _) =>
        {
            JsonObject? kept = null;
            // Header presets come from the shared header settings only when they are set.
            // Templates always come from the current legend options. Both are named "Last used",
            // and repeats are allowed.
            if (headers && !DocToolsSettings.Shared.Headers.IsEmpty)
                kept = new JsonObject { ["name"] = "Last used", ["spec"] = DocToolsSettings.Shared.Headers.ToStored() };
            else if (!headers)
            {
                kept = AppSettings.LegendOptions.ToOptions();
                kept["name"] = "Last used";
            }
            // A beep is the only response when there is nothing to add.
            if (kept == null) { System.Media.SystemSounds.Beep.Play(); return; }
            list.Add(kept);
            Load(list.Count - 1);
        };
        var remove = new Button { Text = "Remove", AutoSize = true };
        // The picker still holds the old index because its items are rebuilt only in Load.
        remove.Click += (_, _) => { if (picker.SelectedIndex >= 0) { list.RemoveAt(picker.SelectedIndex); Load(picker.SelectedIndex); } };
        var buttons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { add, remove });
        Row(headers ? "Preset:" : "Template:", picker);
        Row("Name:", name);
        Row("", holds);
        Row("", buttons);
        Load(0);
        // An empty list reads back as null rather than an empty array.
        _read = () => list.Count == 0 ? null : new JsonObject { [listKey] = new JsonArray(list.Cast<JsonNode>().ToArray()) };
    }

    /// <summary>The patched pack document, or null on Cancel.</summary>
    public static JsonObject? Ask(System.Windows.Forms.IWin32Window owner, StandardItem kind, string? tool,
        JsonObject? std, string profile)
    {
        // The using block disposes the dialog only after _read has run, because the closures read
        // its controls.
        using var dialog = new StandardEditDialog(kind, tool, std, profile);
        if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
        var value = dialog._read();
        // For tool styles, Keep has already written each tool's style and lock into _std through
        // _read. The patch is a copy of that with toolStyles set to the value, or removed when it
        // is null or empty.
        if (kind == StandardItem.ToolStyles)
        {
            var doc = (JsonObject?)dialog._std?.DeepClone() ?? [];
            if (value is { Count: > 0 }) doc["toolStyles"] = value;
            else doc.Remove("toolStyles");
            return doc;
        }
        // Other kinds pass their value and the Locked switch to StandardRules, which builds the
        // patched document from the working copy.
        return StandardRules.WithItem(dialog._std, kind, value, dialog._locked.Checked);
    }
}
