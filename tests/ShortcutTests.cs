/*
 * Checks how catalog commands get their Windows shortcut. A CatalogCommand takes the Windows key
 * as its default and ignores the Mac one. KeyCatalog parses a JSON catalog, and Effective lets a
 * user's override win unless the command is fixed. Clean trims a stored override map: old ids move
 * to their new ones, and entries that change nothing or name no command are dropped.
 */
namespace Allelin.Tests;

/// <summary>A command's stock key on Windows, as the shortcut list and the menus take it.</summary>
public class ShortcutTests
{
    [Fact]
    public void The_default_key_is_the_windows_key_not_the_mac_one()
    {
        // The arguments are id, menu, title, Mac key, Windows key, tool name and the fixed flag.
        var save = new CatalogCommand("file.saveAs", "File", "Save As…", "cmd+shift+s", "ctrl+shift+s", null, false);
        // Key text is shown with each part capitalised and joined by "+".
        Assert.Equal("Ctrl+Shift+S", save.DefaultKey?.Display);
        // DisplayTitle drops the trailing ellipsis from the title.
        Assert.Equal("Save As", save.DisplayTitle);
    }

    [Fact]
    public void A_command_without_a_windows_key_has_no_default()
    {
        // An empty Windows key gives no default, even when a Mac key exists.
        var detach = new CatalogCommand("view.detachLayers", "View", "Pop Out Layers", "cmd+alt+shift+l", "", null, false);
        Assert.Null(detach.DefaultKey);
    }

    [Fact]
    public void A_tool_key_is_its_own_group()
    {
        // A tool name makes the command a tool, and tools go under "Tool keys" rather than under
        // their menu.
        var pen = new CatalogCommand("tool.pen", "Tools", "Pen", "p", "p", "pen", false);
        Assert.True(pen.IsTool);
        Assert.Equal("Tool keys", pen.Group);
        Assert.Equal("P", pen.DefaultKey?.Display);
    }

    [Fact]
    public void An_override_replaces_the_default_unless_the_command_is_fixed_or_the_key_is_the_default()
    {
        // "fixed" stops a command from being remapped. "retired" maps an old command id to its
        // current one.
        var catalog = KeyCatalog.Parse("""
            { "commands": [
                { "id": "file.save", "menu": "File", "title": "Save", "mac": "cmd+s", "win": "ctrl+s" },
                { "id": "edit.undo", "menu": "Edit", "title": "Undo", "mac": "cmd+z", "win": "ctrl+z", "fixed": true } ],
              "retired": { "file.store": "file.save" } }
            """);
        var save = catalog.Command("file.save")!;
        var undo = catalog.Command("edit.undo")!;
        var map = new Dictionary<string, string> { ["file.save"] = "ctrl+alt+s", ["edit.undo"] = "ctrl+u" };

        Assert.Equal("Ctrl+Alt+S", catalog.Effective(save, map)?.Display);
        // A fixed command keeps its own key and ignores the map.
        Assert.Equal("Ctrl+Z", catalog.Effective(undo, map)?.Display);
        // With no override, the Windows default is used.
        Assert.Equal("Ctrl+S", catalog.Effective(save, new Dictionary<string, string>())?.Display);
        // Kept: a real remap, carried from a retired id. Dropped: a fixed command, a remap to the default, an unknown id.
        Assert.Equal(new Dictionary<string, string> { ["file.save"] = "ctrl+alt+s" },
            catalog.Clean(new Dictionary<string, string> { ["file.store"] = "ctrl+alt+s", ["edit.undo"] = "ctrl+u", ["nope"] = "f5" }));
        // A remap to the key that is already the default is dropped, leaving the map empty.
        Assert.Empty(catalog.Clean(new Dictionary<string, string> { ["file.save"] = "ctrl+s" }));
    }
}
