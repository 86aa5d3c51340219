namespace Allelin;

/// <summary>
/// A tool's button on the toolbar and in the Tool Palette: it shows the tool's drawn icon
/// (<see cref="ToolIconDraw"/>) over the strip's own button background, in the text colour, the
/// accent while it is the live tool and faint while it is unavailable. Its text is the tool's
/// glyph, which is drawn instead for a tool that has no icon.
/// </summary>
internal sealed class ToolIconButton : ToolStripButton
{
    // The icon's side in 96-dpi pixels, and the room it keeps from the button's edges.
    private const int IconSide = 16, IconRoom = 4;

    private readonly string _tool;

    public ToolIconButton(string tool, string glyph) : base(glyph) => _tool = tool;

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Owner is not { } owner)
        {
            base.OnPaint(e);
            return;
        }
        var g = e.Graphics;
        owner.Renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(g, this));
        var ink = !Enabled ? Chrome.TextFaint : Checked ? Chrome.Accent : Chrome.Text;
        var bounds = Bounds;
        var side = Math.Min(IconSide * owner.DeviceDpi / 96f, Math.Min(bounds.Width, bounds.Height) - IconRoom);
        var box = new RectangleF((bounds.Width - side) / 2f, (bounds.Height - side) / 2f, side, side);
        if (side > 0 && ToolIconDraw.Draw(g, _tool, box, ink)) return;
        owner.Renderer.DrawItemText(new ToolStripItemTextRenderEventArgs(g, this, Text,
            new Rectangle(Point.Empty, bounds.Size), ink, Font, ContentAlignment.MiddleCenter));
    }
}
