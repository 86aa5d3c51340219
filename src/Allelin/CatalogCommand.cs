using System.Collections.Concurrent;

namespace Allelin;

/// <summary>
/// One command of the editor, as the command catalogue lists it. <see cref="Win"/> is the stock
/// key on Windows; <see cref="Mac"/> the one a Mac menu shows. <see cref="Tool"/> is set on tool
/// keys, which are not menu shortcuts.
/// </summary>
/// <param name="Fixed">The key cannot be rebound.</param>
internal sealed record CatalogCommand(
    string Id, string Menu, string Title, string Mac, string Win, string? Tool, bool Fixed)
{
    public bool IsTool => Tool is not null;

    /// <summary>An alternative key for the command; empty when there is none.</summary>
    public string Aka { get; init; } = "";

    /// <summary>The tool the command belongs to, if any.</summary>
    public string? ActiveTool { get; init; }

    /// <summary>A tool key, or a command that belongs to a tool.</summary>
    public bool FromDrawing => IsTool || ActiveTool is not null;

    /// <summary>The grouping heading a frontend puts this row under: the tool keys are one
    /// group, and a menu title is the group of everything under it.</summary>
    public string Group => IsTool ? "Tool keys" : Menu.Split(" ▸ ")[0];

    /// <summary>The submenu path below the menu title, '▸'-joined; empty for a top-level
    /// command and for a tool key.</summary>
    public string SubMenu => IsTool ? "" : string.Join(" ▸ ", Menu.Split(" ▸ ").Skip(1));

    /// <summary>The title without a trailing ellipsis.</summary>
    public string DisplayTitle => Title.TrimEnd('…');

    /// <summary>The row's own name inside its group: the submenu path below the title, then
    /// the command.</summary>
    public string RowTitle => SubMenu.Length > 0 ? SubMenu + " ▸ " + DisplayTitle : DisplayTitle;

    /// <summary>The stock binding, parsed from <see cref="Win"/>; null if it does not
    /// parse.</summary>
    public KeySpec? DefaultKey => KeySpec.Parse(Win);
}
