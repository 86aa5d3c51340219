namespace Allelin;

/// <summary>A group of controls on the tool options bar, in the order
/// <see cref="OptionsBarRules.For"/> and <see cref="OptionsBarRules.ToolGroups"/> add them. The
/// names of the style groups are also the names the standards lock (<c>"colour"</c>,
/// <c>"size"</c>…), read back case-insensitively.</summary>
internal enum OptionGroup
{
    /// <summary>The stamp tool's picker of stamps.</summary>
    Symbol,
    /// <summary>The stencil tool's stencil.</summary>
    Stencil,
    Colour,
    Fill,
    Width,
    Border,
    Opacity,
    Ends,
    Cloud,
    Font,
    Size,
    Emphasis,
    Align,
    /// <summary>Dynamic Fill's gap.</summary>
    Gap,
    /// <summary>A callout's leader.</summary>
    Leader,
    Favourites,
    Pen,
    Eraser,
    Highlighter,
    Ortho,
    Mode,
    /// <summary>The stamp picker under the name the window and the palette ask for it by.</summary>
    Stamp = Symbol,
}
