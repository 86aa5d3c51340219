namespace Allelin.Tests;

/// <summary>A command's stock key on Windows, as the shortcut list and the menus take it.</summary>
public class ShortcutTests
{
    [Fact]
    public void The_default_key_is_the_windows_key_not_the_mac_one()
    {
        var save = new CatalogCommand("file.saveAs", "File", "Save As…", "cmd+shift+s", "ctrl+shift+s", null, false);
        Assert.Equal("Ctrl+Shift+S", save.DefaultKey?.Display);
        Assert.Equal("Save As", save.DisplayTitle);
    }

    [Fact]
    public void A_command_without_a_windows_key_has_no_default()
    {
        var detach = new CatalogCommand("view.detachLayers", "View", "Pop Out Layers", "cmd+alt+shift+l", "", null, false);
        Assert.Null(detach.DefaultKey);
    }

    [Fact]
    public void A_tool_key_is_its_own_group()
    {
        var pen = new CatalogCommand("tool.pen", "Tools", "Pen", "p", "p", "pen", false);
        Assert.True(pen.IsTool);
        Assert.Equal("Tool keys", pen.Group);
        Assert.Equal("P", pen.DefaultKey?.Display);
    }
}
