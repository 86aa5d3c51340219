using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json.Nodes;

namespace Allelin;


/// <summary>One entry in the font picker's menu: a non-selectable group header or an
/// assigned font.</summary>
internal sealed record FontEntry(string Value, string Title, FontEntryKind Kind)
{
    /// <summary>A row the picker can move the selection onto.</summary>
    public bool Selectable => Kind != FontEntryKind.Header;
}

/// <summary>The pure half of the tool options bar: which groups a tool or selection shows,
/// the menus' rows, and the patches a control produces. None of these methods touch a
/// control, a document or the store.</summary>
internal static class OptionsBarRules
{
    /// <summary>Tool options row: 32 points.</summary>
    public const double RowHeight = 32;

    /// <summary>Group well: 26 points tall, 7-radius rounded.</summary>
    public const double WellHeight = 26;
    public const double WellRadius = 7;

    /// <summary>Label to control gap inside a group, and the gap between paired groups.</summary>
    public const double LabelGap = 4;
    public const double PairGap = 1 + 8 + 1;

    /// <summary>A swatch 18 points, 1 apart, in a row.</summary>
    public const double RowSwatch = 18;
    public const double RowSwatchGap = 1;

    /// <summary>A column's swatches fit the 214-point column, 2 apart, never past 22.</summary>
    public const double ColumnSwatchGap = 2;
    public const double ColumnWidth = 214;

    /// <summary>A size pill: 22 points tall.</summary>
    public const double PillHeight = 22;

    /// <summary>The column's label width, popup width, gaps and ends card width.</summary>
    public const double ColumnLabelWidth = 46, ColumnPopupWidth = 84, ColumnGap = 4, ColumnLineGap = ColumnGap, ColumnGroupGap = 6,
        ColumnEndsWidth = 124;

    /// <summary>The font control's width.</summary>
    public const double FontWidth = 150;

    /// <summary>A size popup's width, a well's width and a well control's height.</summary>
    public const double SizeWidth = 56, WellWidth = 30, WellControlHeight = 22;

    /// <summary>Popup animation: 140 ms.</summary>
    public const int RevealMs = 140;

    /// <summary>The size range a typed-in size must fall in.</summary>
    public const double MinSize = 1, MaxSize = 400;

    /// <summary>The font popup's group names: the standard fonts first, then every font
    /// installed.</summary>
    public const string StandardHeader = "PDF Standard";
    public const string InstalledHeader = "Windows Fonts (Helvetica in the PDF)";

    /// <summary>The font a tool writes when none is set.</summary>
    public const string DefaultFont = "Helvetica";

    /// <summary>The explanation for a callout's border.</summary>
    public const string CalloutBorderTip = "A callout always has its border, as other PDF apps draw it. For text without a box, use a text box and an arrow.";

    /// <summary>A tool options strip's accessible name.</summary>
    public const string ToolOptionsName = "Tool options";

    /// <summary>A swatch's side length: fixed in a row; in a column every swatch fits the
    /// column width, never past 22.</summary>
    public static double SwatchSize(bool column, int count) =>
        !column ? RowSwatch : Math.Min(22, Math.Floor((ColumnWidth - (Math.Max(1, count) - 1) * ColumnSwatchGap) / Math.Max(1, count)));

    /// <summary>The gap between swatches: one in a row, two in a column.</summary>
    public static double SwatchGap(bool column) => column ? ColumnSwatchGap : RowSwatchGap;

    /// <summary>The title a tool with no options states — "Area selection: no options".</summary>
    public static string NoOptionsTitle(string title) => title + ": no options";

    /// <summary>The groups a type's bar offers, in the order its controls are added.</summary>
    public static IReadOnlyList<OptionGroup> For(string type)
    {
        if (string.IsNullOrEmpty(type) || NoOptionsTypes.Contains(type)) return Array.Empty<OptionGroup>();
        if (type == "placed") return new[] { OptionGroup.Opacity };
        // A cloud callout: the callout's groups without Leader, with Border just before Opacity.
        if (type == "cloudCallout") { var g = For("callout").Where(x => x != OptionGroup.Leader).ToList(); g.Insert(g.IndexOf(OptionGroup.Opacity), OptionGroup.Border); return g; }
        var groups = new List<OptionGroup> { OptionGroup.Colour };
        if (FillTypes.Contains(type)) groups.Add(OptionGroup.Fill);
        if (type is not ("highlight" or "underline" or "strikeout" or "note")) groups.Add(OptionGroup.Width);
        if (type == "text") groups.Add(OptionGroup.Border);
        groups.Add(OptionGroup.Opacity);
        if (EndTypes.Contains(type)) groups.Add(OptionGroup.Ends);
        if (type is "rect" or "polygon") groups.Add(OptionGroup.Cloud);
        if (type is "text" or "callout") groups.AddRange(new[] { OptionGroup.Font, OptionGroup.Size, OptionGroup.Emphasis, OptionGroup.Align });
        else if (type == "stamp") groups.AddRange(new[] { OptionGroup.Font, OptionGroup.Size, OptionGroup.Emphasis });
        else if (type.StartsWith("measure", StringComparison.Ordinal) && type != "measureCount" || type == "dynamicfill") groups.Add(OptionGroup.Size);
        if (type == "dynamicfill") groups.Add(OptionGroup.Gap);
        if (type == "callout") groups.Add(OptionGroup.Leader);
        return groups;
    }

    /// <summary>The type a bar describes: with no selection, the active tool; with a selection,
    /// its markups' type when they all share it, else "multiple".</summary>
    public static string TypeFor(string tool, IReadOnlyList<string> selectedTypes) =>
        selectedTypes.Count == 0 ? tool :
        selectedTypes.Count == 1 ? selectedTypes[0] :
        selectedTypes.Distinct(StringComparer.Ordinal).ToList() is var d && d.Count == 1 ? d[0] : "multiple";

    /// <summary>The state the bar draws. Read-only mode gets no groups.</summary>
    public static OptionsState StateFor(string tool, IReadOnlyList<(string Type, string Title)> selection, bool readOnly)
    {
        var type = TypeFor(tool, selection.Select(s => s.Type).ToList());
        var title = selection.Count == 0 ? ToolTitle(tool)
            : selection.Count == 1 ? (selection[0].Title.Length > 0 ? selection[0].Title : ToolTitle(selection[0].Type))
            : $"{selection.Count} markups";
        var groups = readOnly ? Array.Empty<OptionGroup>() : For(type);
        if (type == "stamp" && selection.Count == 0) groups = groups.Where(g => g != OptionGroup.Size).ToList(); // the artwork has its own size
        if (!readOnly && selection.Count == 0) groups = groups.Concat(ToolGroups(tool)).ToList();
        if (!readOnly && selection.Count == 0 && type == "stamp") groups = new[] { OptionGroup.Symbol }.Concat(groups).ToList();
        if (!readOnly && selection.Count == 0 && type == "stencil") groups = new[] { OptionGroup.Stencil }.Concat(groups).ToList();
        return new OptionsState(title, groups, type == "stamp", selection.Count > 0);
    }

    /// <summary>The Stamp menu's rows: a header before each group, then one "More Stamps…"
    /// line; with no choices, a hint row before it.</summary>
    public static IReadOnlyList<StampRow> StampRows(IReadOnlyList<StampPicker.Choice> choices)
    {
        var rows = new List<StampRow>();
        StampPicker.Group? group = null;
        foreach (var choice in choices)
        {
            if (choice.Group != group) { group = choice.Group; rows.Add(new StampRow(StampPicker.Header(choice.Group), null, StampRowKind.Header, "")); }
            rows.Add(new StampRow(choice.Entry.Name, choice.Entry, StampRowKind.Stamp, choice.Key));
        }
        if (choices.Count == 0) rows.Add(new StampRow("Open a document to list the stamps", null, StampRowKind.Header, ""));
        rows.Add(new StampRow("More Stamps…", null, StampRowKind.More, ""));
        return rows;
    }

    /// <summary>The stamp row with the given key; -1 when no row has it.</summary>
    public static int StampIndex(IReadOnlyList<StampRow> rows, string key)
    {
        if (string.IsNullOrEmpty(key)) return -1;
        for (var i = 0; i < rows.Count; i++) if (rows[i].Kind == StampRowKind.Stamp && rows[i].Key == key) return i;
        return -1;
    }

    /// <summary>A tool's own title, or its id when the tool is unknown.</summary>
    private static string ToolTitle(string id) => Tools.Find(id)?.Title ?? id;

    /// <summary>The groups a tool itself adds to its bar.</summary>
    public static IReadOnlyList<OptionGroup> ToolGroups(string tool)
    {
        var groups = new List<OptionGroup>();
        if (tool == "pen") groups.AddRange(new[] { OptionGroup.Favourites, OptionGroup.Pen });
        if (tool == "eraser") groups.Add(OptionGroup.Eraser);
        if (tool == "highlight") groups.Add(OptionGroup.Highlighter);
        if (PenRules.OrthoTools.Contains(tool)) groups.Add(OptionGroup.Ortho);
        return groups;
    }

    /// <summary>The caption's tip: the title for a selection, else "… tool options".</summary>
    public static string CaptionTip(bool selection, string title)
    {
        return selection ? title : title + " tool options";
    }

    /// <summary>The groups fitted to the available width: while they do not fit, groups are
    /// dropped in <see cref="GiveWayOrder"/>.</summary>
    public static IReadOnlyList<OptionGroup> Fit(IReadOnlyList<OptionGroup> groups, Func<OptionGroup, double> width, double available)
    {
        var all = groups.ToList();
        var total = all.Sum(width);
        foreach (var group in GiveWayOrder)
        {
            if (total <= available) break;
            if (!all.Remove(group)) continue;
            total -= width(group);
        }
        return all;
    }

    /// <summary>
    /// The font picker's menu: the standard PDF fonts first, then every font installed on this
    /// machine, with one further entry when the current font is in neither list.
    /// </summary>
    public static IReadOnlyList<FontEntry> FontMenu(IEnumerable<string> installed, string current = null)
    {
        var menu = new List<FontEntry> { new(string.Empty, StandardHeader, FontEntryKind.Header) };
        foreach (var font in StandardFonts)
            menu.Add(new FontEntry(font.Value, font.Title, FontEntryKind.Standard));
        menu.Add(new FontEntry(string.Empty, InstalledHeader, FontEntryKind.Header));

        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var face in installed.Where(f => !string.IsNullOrWhiteSpace(f) && !f.StartsWith('.')).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!have.Add(face)) continue;
            menu.Add(new FontEntry(face, face, FontEntryKind.Installed));
        }

        if (!string.IsNullOrWhiteSpace(current) && FontIndex(menu, current) < 0)
            menu.Add(new FontEntry(current, current, FontEntryKind.Missing));
        return menu;
    }

    /// <summary>
    /// The selectable row whose Value equals the font; an empty font reads as Helvetica.
    /// -1 when no row names it.
    /// </summary>
    public static int FontIndex(IReadOnlyList<FontEntry> menu, string font)
    {
        font = string.IsNullOrWhiteSpace(font) ? DefaultFont : font;
        for (var i = 0; i < menu.Count; i++) if (menu[i].Selectable && string.Equals(menu[i].Value, font, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// The first selectable row from <paramref name="index"/> on, moving by
    /// <paramref name="step"/>; -1 when the end is passed.
    /// </summary>
    public static int NextSelectable(IReadOnlyList<FontEntry> menu, int index, int step)
    {
        for (int i = index; i >= 0 && i < menu.Count; i += step) if (menu[i].Selectable) return i;
        return -1;
    }

    /// <summary>
    /// A size as the field reads it: a whole number shows no decimals, a fraction keeps one.
    /// </summary>
    public static string SizeTitle(double size) => size == Math.Round(size) ? ((long)size).ToString(CultureInfo.InvariantCulture) : size.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A typed size within <see cref="MinSize"/>..<see cref="MaxSize"/>, with an optional
    /// "pt" (any case), parsed invariant first and then in the current culture; <c>null</c>
    /// when it cannot be parsed or is out of range.
    /// </summary>
    public static double? ParseSize(string text)
    {
        var value = (text ?? string.Empty).Replace("pt", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
            && !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out size)) return null;
        return double.IsFinite(size) && size is >= MinSize and <= MaxSize ? size : null;
    }

    /// <summary>A width as its title: "1 pt", "2.5 pt".</summary>
    public static string WidthTitle(double width) => $"{(width == Math.Round(width) ? ((long)width).ToString(CultureInfo.CurrentCulture) : width.ToString("0.##", CultureInfo.CurrentCulture))} pt";

    /// <summary>The index of <paramref name="width"/> in <see cref="Widths"/>, compared within
    /// 0.01; -1 when no row names it.</summary>
    public static int WidthIndex(double width)
    {
        for (var i = 0; i < Widths.Count; i++) if (Math.Abs(Widths[i] - width) < 0.01) return i;
        return -1;
    }

    /// <summary>The row an opacity fraction names, within two percent; -1 when none.</summary>
    public static int OpacityIndex(double opacity)
    {
        var percent = (int)Math.Round((double.IsFinite(opacity) ? opacity : 1) * 100, MidpointRounding.AwayFromZero);
        for (var i = 0; i < Opacities.Count; i++) if (Math.Abs(Opacities[i] - percent) <= 2) return i;
        return -1;
    }

    /// <summary>An opacity as its title: "100%", "25%".</summary>
    public static string OpacityTitle(double opacity) => (int)Math.Round((double.IsFinite(opacity) ? opacity : 1) * 100, MidpointRounding.AwayFromZero) + "%";

    /// <summary>The row a line ending names.</summary>
    public static int EndingIndex(string value) => MeasureLooks.EndingIndex(value);

    /// <summary>A stroke colour patch, with the legacy "color" key alongside.</summary>
    public static JsonObject Stroke(string hex) => new() { ["stroke"] = hex, ["color"] = hex };

    /// <summary>A fill colour patch.</summary>
    public static JsonObject Fill(string hex) => new() { ["fill"] = hex };

    /// <summary>The fill toggle's patch: on carries the shown fill, or the last fill when none
    /// is shown; off carries null.</summary>
    public static JsonObject FillCheck(bool on, string shownFill, string lastFill) => new() { ["fill"] = on ? shownFill ?? lastFill : null };

    /// <summary>A width as its patch.</summary>
    public static JsonObject WidthPatch(double width) => new() { ["width"] = width };

    /// <summary>An opacity percent as its patch, written as a fraction.</summary>
    public static JsonObject OpacityPatch(int percent) => new() { ["opacity"] = percent / 100.0 };

    /// <summary>A line ending as its patch.</summary>
    public static JsonObject EndPatch(string key, int index) => MeasureLooks.EndPatch(key, index);

    /// <summary>The cloud toggle's patch.</summary>
    public static JsonObject CloudPatch(bool on) => new() { ["cloud"] = on };

    /// <summary>A text markup's border patch: off turns it off; on turns it on with the given
    /// stroke, or red when none is given.</summary>
    public static JsonObject BorderPatch(bool on, string stroke) => !on
        ? new JsonObject { ["border"] = false }
        : new JsonObject { ["border"] = true, ["stroke"] = stroke ?? "#E00000" };

    /// <summary>A font family as its patch.</summary>
    public static JsonObject FontPatch(string family) => new() { ["font"] = family };

    /// <summary>A font size as its patch.</summary>
    public static JsonObject SizePatch(double size) => new() { ["fontSize"] = size };

    /// <summary>Whether Bold shows as on: the stored value when one is given, else on for a
    /// stamp.</summary>
    public static bool BoldShown(bool boldGiven, bool bold, bool stamp) => !boldGiven ? stamp : bold;

    /// <summary>The patch that puts a markup into editing.</summary>
    public static JsonObject EditOptions() => new() { ["edit"] = true };

    /// <summary>Bold's patch.</summary>
    public static JsonObject BoldPatch(bool on) => new() { ["bold"] = on };

    /// <summary>Italic's patch.</summary>
    public static JsonObject ItalicPatch(bool on) => new() { ["italic"] = on };

    /// <summary>Align's patch, "left" for an unknown value.</summary>
    public static JsonObject AlignPatch(string value) => new() { ["align"] = Array.IndexOf(Styles.Aligns, value) >= 0 ? value : "left" };

    /// <summary>The menu title of an alignment value — "Align Left" when unknown.</summary>
    public static string AlignName(string value) => Aligns.FirstOrDefault(a => a.Value == value).Title ?? "Align Left";

    /// <summary>Width presets: 0.5 to 8 pt.</summary>
    public static readonly IReadOnlyList<double> Widths = new double[] { 0.5, 1, 1.5, 2, 3, 4, 6, 8 };

    /// <summary>Opacity presets: 100%, 75%, 50%, 25%.</summary>
    public static readonly IReadOnlyList<int> Opacities = new[] { 100, 75, 50, 25 };

    /// <summary>The font-size choices, in points.</summary>
    public static readonly IReadOnlyList<double> Sizes = new double[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };

    /// <summary>The standard PDF fonts, as (font name, title).</summary>
    public static readonly IReadOnlyList<(string Value, string Title)> StandardFonts = new (string Value, string Title)[]
    {
        ("Helvetica", "Helvetica"), ("Times-Roman", "Times"), ("Courier", "Courier"),
        ("Symbol", "Symbol"), ("ZapfDingbats", "Zapf Dingbats")
    };

    /// <summary>Alignment values, their titles and glyphs.</summary>
    public static readonly IReadOnlyList<(string Value, string Title, string Glyph)> Aligns = new[]
    {
        ("left", "Align Left", "⇤"), ("center", "Align Center", "≡"), ("right", "Align Right", "⇥")
    };

    private static readonly HashSet<string> NoOptionsTypes = new(StringComparer.Ordinal) { "select", "pan", "calibrate", "viewport", "link", "space", "cutout", "redact", "snapshot", "place", "signature", "unknown", "legend", "image", "form", "edittext", "eraser", "siteItem" };
    private static readonly HashSet<string> FillTypes = new(StringComparer.Ordinal) { "rect", "ellipse", "polygon", "cloud", "revcloud", "measureArea", "measureVolume", "dynamicfill", "text", "callout", "multiple" };
    private static readonly HashSet<string> EndTypes = new(StringComparer.Ordinal) { "line", "arrow", "polyline", "callout", "measureLength", "measurePolylength" };

    /// <summary>The order groups are dropped in when the bar does not fit.</summary>
    public static readonly IReadOnlyList<OptionGroup> GiveWayOrder = new[]
    {
        OptionGroup.Align, OptionGroup.Emphasis, OptionGroup.Size, OptionGroup.Gap, OptionGroup.Font, OptionGroup.Cloud, OptionGroup.Ends,
        OptionGroup.Pen, OptionGroup.Highlighter, OptionGroup.Ortho, OptionGroup.Opacity, OptionGroup.Favourites, OptionGroup.Border, OptionGroup.Leader,
        OptionGroup.Width, OptionGroup.Fill
    };
}
