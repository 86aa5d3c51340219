/*
 * Builds the fixed set of fonts that the welcome controls draw with and releases them all together
 * in Dispose. Each size is written as a CSS pixel value at 96 dpi and turned into points by the
 * local Pt helper. The fonts use GraphicsUnit.Point, so their drawn pixel size follows the DPI of
 * the device they are drawn on.
 */
namespace Allelin;

/// <summary>
/// The welcome window's type scale. Sizes are stated in CSS px (96dpi); the
/// constructor converts them to points.
/// </summary>
internal sealed class WelcomeFonts : IDisposable
{
    public WelcomeFonts(int dpi)
    {
        // Converts 96 dpi pixels to points at 72 per inch, so 30px becomes 22.5pt and 9.5px
        // becomes 7.125pt.
        float Pt(double px) => (float)(px * 0.75);

        Name        = new Font("Segoe UI Semibold", Pt(30), GraphicsUnit.Point);
        Pill        = new Font("Segoe UI", Pt(9.5), FontStyle.Bold, GraphicsUnit.Point);
        Body        = new Font("Segoe UI", Pt(13), GraphicsUnit.Point);
        Strong      = new Font("Segoe UI Semibold", Pt(12), GraphicsUnit.Point);
        Small       = new Font("Segoe UI", Pt(11), GraphicsUnit.Point);
        Link        = new Font("Segoe UI", Pt(11.5), GraphicsUnit.Point);
        Count       = new Font("Segoe UI Semibold", Pt(10), GraphicsUnit.Point);
        Meta        = new Font("Segoe UI", Pt(10.5), GraphicsUnit.Point);
        CardName    = new Font("Segoe UI Semibold", Pt(12), GraphicsUnit.Point);
        Tag         = new Font("Segoe UI", Pt(8.5), FontStyle.Bold, GraphicsUnit.Point);
        DropTitle   = new Font("Segoe UI Semibold", Pt(12), GraphicsUnit.Point);
        // The four Segoe MDL2 Assets fonts draw icon characters passed in as glyph strings, not
        // readable text.
        Glyph       = new Font("Segoe MDL2 Assets", Pt(13), GraphicsUnit.Point);
        LinkGlyph   = new Font("Segoe MDL2 Assets", Pt(12), GraphicsUnit.Point);
        DropGlyph   = new Font("Segoe MDL2 Assets", Pt(20), GraphicsUnit.Point);
        CardGlyph   = new Font("Segoe MDL2 Assets", Pt(34), GraphicsUnit.Point);
        Empty       = new Font("Segoe UI Semibold", Pt(13), GraphicsUnit.Point);
    }

    public Font Name { get; }
    public Font Pill { get; }
    public Font Body { get; }
    public Font Strong { get; }
    public Font Small { get; }
    public Font Link { get; }
    public Font Count { get; }
    public Font Meta { get; }
    public Font CardName { get; }
    public Font Tag { get; }
    public Font DropTitle { get; }
    public Font Glyph { get; }
    public Font LinkGlyph { get; }
    public Font DropGlyph { get; }
    public Font CardGlyph { get; }
    public Font Empty { get; }

    public void Dispose()
    {
        // Disposes every font the constructor created. The properties still return those fonts
        // afterwards, so controls holding this instance must not paint with them once this has
        // run.
        foreach (Font f in new[] { Name, Pill, Body, Strong, Small, Link, Count, Meta, CardName, Tag, DropTitle, Glyph, LinkGlyph, DropGlyph, CardGlyph, Empty }) f.Dispose();
    }
}
