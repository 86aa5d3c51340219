using System;
using System.Collections.Generic;
using System.Globalization;

namespace Allelin;

internal static class PanelLayout
{
  public const string SheetsLeft = "left", SheetsBottom = "bottom";
  public const string DefaultSheetsPlacement = SheetsBottom;

  public const string OverlayAuto = "auto", OverlayAlways = "always", OverlayNever = "never";
  public const string DefaultOverlayPanels = OverlayAuto;

  /// <summary>The window width, in points, under which the panels float unless asked not to.</summary>
  public const int DefaultOverlayPanelsBelow = 1280;

  /// <summary>The width, in points, of the shade a floating panel casts on the drawing.</summary>
  public const int ShadeWidth = 8;

  public const string SheetsAtLeftTitle = "Sheets at Left";
  public const string SheetsAtBottomTitle = "Sheets at Bottom";
  public const string OverlayMenuTitle = "Panels Overlay the Drawing";

  /// <summary>The search button's tip once search holds the slot - there are no sheets there to reopen it.</summary>
  public const string CloseSearchTip = "Close search and set (Sheets are in the thumbnail strip)";

  /// <summary>
  /// Where the sheets sit. Settings stores the mode; any other value is the one we ship.
  /// </summary>
  public static string Placement(string stored) => stored == SheetsLeft ? SheetsLeft : DefaultSheetsPlacement;

  /// <summary>Whether the side panels float. Settings stores this; any other value is the one we ship.</summary>
  public static string Overlay(string stored)
    => stored is OverlayAlways or OverlayNever ? stored : DefaultOverlayPanels;

  /// <summary>The window width under which the panels float, leaving the other values with the fallback.</summary>
  public static int OverlayBelow(int stored)
    => stored is > 0 and < 100_000 ? stored : DefaultOverlayPanelsBelow;

  /// <summary>Whether the panels float for the window's <paramref name="width"/>.</summary>
  public static LayoutMode ModeFor(string overlay, double width, double below) => Overlay(overlay) switch
  {
    OverlayAlways => LayoutMode.Overlay,
    OverlayNever => LayoutMode.Docked,
    _ => width < below ? LayoutMode.Overlay : LayoutMode.Docked
  };

  /// <summary>Whether the side panels float now.</summary>
  public static bool Floats(LayoutMode mode, bool? pinnedDocked)
    => pinnedDocked is { } docked ? !docked : mode == LayoutMode.Overlay;

  /// <summary>
  /// Whether the left panel is open. With the sheets in their strip that is the search panel;
  /// with them at the side it is their control.
  /// </summary>
  public static bool LeftOpen(bool sheetsAtBottom, bool showSheets, bool searchOpen)
    => sheetsAtBottom ? searchOpen : showSheets;

  /// <summary>
  /// Whether the thumbnail strip is up. The sheets live under the drawing while that is their
  /// placement, so <see cref="DocumentView.SidebarVisible"/> - which only covers the side panel -
  /// cannot say.
  /// </summary>
  public static bool StripOpen(bool sheetsAtBottom, bool showSheets) => sheetsAtBottom && showSheets;

  /// <summary>Whether the right panel is open: properties or the changes, one column.</summary>
  public static bool RightOpen(bool properties, bool list) => properties || list;

  /// <summary>
  /// How far a panel slides to leave sight: its own width, never less than 220, plus the
  /// width of its shade.
  /// </summary>
  public static int SlideDistance(int width) => Math.Max(220, width) + ShadeWidth;

  /// <summary>
  /// The strength of a floating panel's shade on the drawing. A shade has to read in both
  /// themes, so the dark one is stronger.
  /// </summary>
  public static double ShadeAlpha(bool dark) => dark ? 0.32 : 0.08;

  /// <summary>The panel's tooltip while it is left floating by itself.</summary>
  public static string AutomaticTip(int below)
    => "Float the side panels over the drawing while the window is narrower than "
      + below.ToString(CultureInfo.InvariantCulture) + " points";

  /// <summary>The panel button's tooltip: <paramref name="floats"/> is the panel's layout right now.</summary>
  public static string PinTip(bool floats) => floats ? "Dock beside the drawing (until you quit)"
    : "Float over the drawing (until you quit)";

  public static string PinName(bool floats) => floats ? "Dock" : "Float";

  /// <summary>The choices the Settings dialog offers.</summary>
  public static readonly IReadOnlyList<(string Label, string Value)> OverlayChoices =
  [
    ("Automatic", OverlayAuto),
    ("Always", OverlayAlways),
    ("Never", OverlayNever)
  ];
}

/// <summary>
/// How each side panel sits around the drawing <i>for this session</i> - Acrobat's distinction
/// between pinning a panel now and setting it as the computer's default. The setting supplies
/// the answer for any panel not asked about, so those still follow the window and its setting;
/// quitting forgets every answer, because a session-long pin is a "for now" and no more.
/// </summary>
internal sealed class PanelPins
{
  private readonly Dictionary<PanelSide, bool> _docked = new();

  /// <summary>The pins of the running session.</summary>
  public static PanelPins Session { get; } = new();

  /// <summary>Raised when a pin changes, so a menu's checkmarks can be drawn from it.</summary>
  public event Action? Changed;

  /// <summary>How <paramref name="side"/> is pinned, or <c>null</c> when it is not.</summary>
  public bool? Docked(PanelSide side) => _docked.TryGetValue(side, out var docked) ? docked : null;

  /// <summary>Whether <paramref name="side"/> floats over the drawing in <paramref name="mode"/>.</summary>
  public bool Floats(PanelSide side, LayoutMode mode) => PanelLayout.Floats(mode, Docked(side));

  /// <summary>Pins <paramref name="side"/> where it stands - docked beside the drawing when it is floating.</summary>
  public void Toggle(PanelSide side, bool floatsNow)
  {
    _docked[side] = floatsNow;
    Changed?.Invoke();
  }

  /// <summary>Forgets every pin, so every panel follows the window again.</summary>
  public void Clear()
  {
    if (_docked.Count == 0)
      return;
    _docked.Clear();
    Changed?.Invoke();
  }
}
