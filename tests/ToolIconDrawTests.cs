/*
 * Renders every tool's icon at 16 px in a chosen colour and checks the pixels. Each icon must
 * exist, match the size asked for and draw enough pixels. Every opaque pixel must be close to the
 * ink colour. A tool name without a drawing, or a size of 0, gives null.
 */
namespace Allelin.Tests;

/// <summary>The tools' drawn icons, which the toolbar, the Tool Palette and the More menu show.</summary>
public class ToolIconDrawTests
{
    [Fact]
    public void Every_tool_the_program_names_has_an_icon_in_the_ink_asked_for()
    {
        var ink = Color.FromArgb(0x25, 0x63, 0xC9);
        // The loop covers the toolbar tools, the menu-only tools and the preset-only tools.
        foreach (var tool in Tools.All.Concat(Tools.MenuOnly).Concat(Tools.PresetOnly))
        {
            using var icon = ToolIconDraw.Image(tool.Name, 16, ink);
            Assert.True(icon is not null, tool.Name);
            Assert.Equal(new Size(16, 16), icon!.Size);
            var inked = 0;
            for (var x = 0; x < 16; x++)
                for (var y = 0; y < 16; y++)
                {
                    var p = icon.GetPixel(x, y);
                    // Pixels under half alpha are skipped, so soft edges are not checked against
                    // the ink.
                    if (p.A < 128) continue;
                    inked++;
                    // Each drawn pixel may differ from the ink by at most 6 in total across red,
                    // green and blue.
                    Assert.True(Math.Abs(p.R - ink.R) + Math.Abs(p.G - ink.G) + Math.Abs(p.B - ink.B) <= 6,
                        $"{tool.Name} at {x},{y}: {p}");
                }
            // At least 12 drawn pixels are required, so an icon that is blank or nearly blank
            // fails.
            Assert.True(inked >= 12, $"{tool.Name} draws {inked} pixels");
        }
    }

    [Fact]
    public void A_tool_without_a_drawing_has_no_icon_so_its_glyph_is_shown()
    {
        Assert.Null(ToolIconDraw.Image("nothing", 16, Color.Black));
        Assert.Null(ToolIconDraw.Image("select", 0, Color.Black));
    }
}
