namespace Allelin;

/// <summary>
/// One appearance's colours, as "#RRGGBB": what the panels, bars and menus are drawn with. The
/// light and dark palettes are <see cref="Theme.Light"/> and <see cref="Theme.For"/>(true);
/// <see cref="Chrome"/> holds the current one as colours.
/// </summary>
internal sealed class ThemePalette
{
    /// <summary>The panels, bars and dialogs behind everything else.</summary>
    public required string Canvas { get; init; }

    /// <summary>A face on the canvas: fields, cards, buttons.</summary>
    public required string Surface { get; init; }

    /// <summary>Pressed into the canvas: wells and hovered rows.</summary>
    public required string Sunken { get; init; }

    /// <summary>What floats above the window: menus, drop-down lists, tips.</summary>
    public required string Overlay { get; init; }

    public required string Border { get; init; }

    /// <summary>Rules between rows and under headers.</summary>
    public required string BorderSubtle { get; init; }

    /// <summary>The edges of fields and controls that can be used.</summary>
    public required string BorderStrong { get; init; }

    public required string Text { get; init; }
    public required string TextMuted { get; init; }

    /// <summary>Captions, counts and what is turned off.</summary>
    public required string TextFaint { get; init; }

    /// <summary>The one colour of what is chosen, current or asked for.</summary>
    public required string Accent { get; init; }

    /// <summary>The accent washed into the canvas: the fill of a chosen row.</summary>
    public required string AccentTint { get; init; }

    /// <summary>Text and glyphs on an accent fill.</summary>
    public required string AccentForeground { get; init; }

    /// <summary>The band along the foot of the window.</summary>
    public required string Bar { get; init; }

    public required string BarForeground { get; init; }
    public required string BarMuted { get; init; }
}
