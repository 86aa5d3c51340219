namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where a detached column panel goes, and how big it is. Decisions only:
/// the panel <see cref="System.Windows.Forms.Form"/> and the screens it is
/// measured against live in MainForm.
/// </summary>
internal static class DetachedPanelRules
{
    public const int MinWidth = 220;

    public const int MaxWidth = 640;

    public const int MinHeight = 200;

    public const int DefaultPropertiesHeight = 520;

    public const int DefaultListHeight = 460;

    public const int DefaultLayersHeight = 320;

    /// <summary>The gap between the window and a panel placed beside it.</summary>
    public const int PlaceGap = 8;

    /// <summary>The panel window's title.</summary>
    public static string Title(ColumnSection s) => PopOutRules.Name(s);

    public static int DefaultHeight(ColumnSection s) => s switch
    {
        ColumnSection.Properties => DefaultPropertiesHeight,
        ColumnSection.List => DefaultListHeight,
        _ => DefaultLayersHeight,
    };

    /// <summary>The menu says how to undo it.</summary>
    public static string MenuText(ColumnSection s, bool detached) => PopOutRules.MenuTitle(s, detached);

    public static string MenuTip(ColumnSection s, bool detached) => detached
        ? "Put " + Title(s) + " back in the window's right column"
        : "Float " + Title(s) + " in a panel of its own (onto a second display, or beside the window)";

    public static int ClampWidth(int width) => Math.Clamp(width, MinWidth, MaxWidth);

    /// <summary>
    /// The first place a panel may go: beside the window, on the right, kept on
    /// the given screen area. Properties sits level with the window's top, the
    /// list just under it, the layers level with the window's bottom.
    /// </summary>
    public static (int X, int Y) FirstPlace(ColumnSection section,
        (int X, int Y, int Width, int Height) window,
        (int X, int Y, int Width, int Height) area,
        (int Width, int Height) panel, int propertiesPanelHeight)
    {
        int x = Math.Max(area.X, Math.Min(window.X + window.Width + PlaceGap, area.X + area.Width - panel.Width));
        int y = section switch
        {
            ColumnSection.Properties => window.Y,
            ColumnSection.List => window.Y + propertiesPanelHeight + PlaceGap,
            _ => window.Y + window.Height - panel.Height,
        };
        y = Math.Max(area.Y, Math.Min(y, area.Y + area.Height - panel.Height));
        return (x, y);
    }

    /// <summary>A point just inside the title bar lies within one of the areas.</summary>
    public static bool OnScreen((int X, int Y) location, IEnumerable<(int X, int Y, int Width, int Height)> areas)
        => areas.Any(a => location.X + 24 >= a.X && location.X + 24 < a.X + a.Width
            && location.Y + 12 >= a.Y && location.Y + 12 < a.Y + a.Height);
}
