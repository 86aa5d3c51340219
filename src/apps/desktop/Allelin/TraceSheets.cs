namespace Allelin;

// One sheet traced under the page, as described in the document.
internal sealed record TraceSheet(
    string Id,
    string Name,
    bool Visible,
    string Tint,
    string Colour,
    double Opacity,
    bool Dim,
    string Clip,
    int Markups,
    bool Locked = false)
{
    public int Percent => TracePaper.PercentOf(Opacity);

    public bool IsWhite => Tint == "white";

    public bool IsYellow => Tint == "yellow";
}
