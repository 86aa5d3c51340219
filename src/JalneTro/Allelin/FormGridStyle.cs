using System.Globalization;

namespace Allelin;

/// <summary>
/// The form grid: the measures, in 96-dpi units, that lay out fields, labels and buttons. The side panes use a
/// compact grid; dialogs (sheets) a roomier one.
/// </summary>
internal sealed class FormGridStyle
{
    /// <summary>The grid of the side panes: the inspector, the markups list and the options row.</summary>
    public static FormGridStyle Pane { get; } = new()
    {
        Name = "pane",
        LabelWidth = 88,
        Gutter = 8,
        FieldHeight = 24,
        RowSpacing = 6,
        ButtonHeight = 26,
        ButtonSpacing = 6,
        TableRowHeight = 24,
        CellInset = 6,
        MarginLeft = 12,
        CaptionSpacing = 4,
        SectionSpacing = 12,
    };

    /// <summary>The grid of the dialogs.</summary>
    public static FormGridStyle Sheet { get; } = new()
    {
        Name = "sheet",
        LabelWidth = 120,
        Gutter = 12,
        FieldHeight = 28,
        RowSpacing = 10,
        ButtonHeight = 30,
        ButtonSpacing = 8,
        TableRowHeight = 28,
        CellInset = 8,
        MarginLeft = 20,
        CaptionSpacing = 6,
        SectionSpacing = 18,
    };

    public string Name { get; private init; } = "";
    /// <summary>The width of the caption column.</summary>
    public int LabelWidth { get; private init; }
    /// <summary>The space between a caption and its field.</summary>
    public int Gutter { get; private init; }
    /// <summary>The height of a text box, combo box or spin box.</summary>
    public int FieldHeight { get; private init; }
    /// <summary>The space between two rows of fields.</summary>
    public int RowSpacing { get; private init; }
    public int ButtonHeight { get; private init; }
    /// <summary>The space between two buttons of a row.</summary>
    public int ButtonSpacing { get; private init; }
    /// <summary>The height of a row of a list or table.</summary>
    public int TableRowHeight { get; private init; }
    /// <summary>The space on either side of a table cell's text.</summary>
    public int CellInset { get; private init; }
    /// <summary>The space between the edge of the form and its content.</summary>
    public int MarginLeft { get; private init; }
    /// <summary>The space between a heading and the text under it.</summary>
    public int CaptionSpacing { get; private init; }
    /// <summary>The space between two sections.</summary>
    public int SectionSpacing { get; private init; }

    /// <summary>The grid's measures on one line, as <c>--qa-grid</c> prints them.</summary>
    public string QaDescription => string.Create(CultureInfo.InvariantCulture,
        $"{Name}: label {LabelWidth} gutter {Gutter} field {FieldHeight} row {RowSpacing} button {ButtonHeight}/{ButtonSpacing} table row {TableRowHeight} inset {CellInset} margin {MarginLeft} caption {CaptionSpacing} section {SectionSpacing}");
}
