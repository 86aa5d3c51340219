namespace Allelin;

/// <summary>
/// The groups of controls the tool options bar can show, in the order a bar adds them (see
/// <see cref="OptionsBarRules.For"/>). A standard locks a group by its name.
/// </summary>
internal enum OptionGroup
{
    /// <summary>The stroke colour: the swatches and the colour well.</summary>
    Colour,
    /// <summary>The fill: on or off, and its colour.</summary>
    Fill,
    /// <summary>The line width.</summary>
    Width,
    /// <summary>A text markup's border.</summary>
    Border,
    Opacity,
    /// <summary>The line's start and end.</summary>
    Ends,
    /// <summary>A cloud edge on a rectangle or polygon.</summary>
    Cloud,
    Font,
    /// <summary>The text size.</summary>
    Size,
    /// <summary>Bold, italic, underline and strikeout.</summary>
    Emphasis,
    /// <summary>The text's alignment.</summary>
    Align,
    /// <summary>Dynamic Fill's gap.</summary>
    Gap,
    /// <summary>A callout's Add Leader.</summary>
    Leader,
    /// <summary>The pen's saved favourites.</summary>
    Favourites,
    /// <summary>The pen's type, steadying, pressure and straightening.</summary>
    Pen,
    /// <summary>The eraser's mode and size.</summary>
    Eraser,
    /// <summary>The highlighter's mode and size.</summary>
    Highlighter,
    /// <summary>Ortho, its angle and its step.</summary>
    Ortho,
    /// <summary>The stamp to place.</summary>
    Symbol,
    /// <summary>The stamp to place, under the name the stamp picker's callers use.</summary>
    Stamp = Symbol,
    /// <summary>The stencil to place.</summary>
    Stencil,
    /// <summary>A tool's mode, which a standard's tool style leaves out.</summary>
    Mode,
}
