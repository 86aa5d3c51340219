namespace Allelin;


/// <summary>
/// Ribbon rows: the Measure Look combo with its text, offset and radius-text fields, the
/// Line/Curve end-treatment combos, and the Arcs row.
/// </summary>
sealed partial class MainForm
{
    /// <summary>Measure Look: style, text placement, offset and the radius text's Show and
    /// Pick.</summary>
    void AddMeasureLookRows()
    {
        AddRow("Style:", _measureLookBox);
        AddRow("Text:", _labelPlaceBox);
        AddRow("Offset (pt):", new PillHost(_dimOffsetUpDown, 64));
        AddRow("Show:", _radiusShowBox);
        AddRow("Pick:", _radiusPickBox);
    }

    /// <summary>Line/Curve end treatments: Type, Start, End.</summary>
    void AddLineEndRows()
    {
        AddRow("Type:", _penTypeBox);
        AddRow("Start:", _lineStartBox);
        AddRow("End:", _lineEndBox);
    }

    /// <summary>The Arcs row.</summary>
    void AddArcsRow() => AddRow("Arcs:", _arcsRow);
}
