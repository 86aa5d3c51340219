/*
 * Two static classes hold the setting keys, labels, help text and choices for two viewer settings:
 * placing points with a finger on a touch screen, and what the mouse wheel does. ModeOf turns any
 * stored string into one of the known modes, IndexOf maps that mode to its position in Choices,
 * and Script embeds the mode in a JavaScript call on window.allelin.
 */
using System.Collections.Generic;

namespace Allelin
{
    /// <summary>How points are placed with a finger on a touch screen: off, a loupe, or a loupe with the point offset above the finger.</summary>
    internal static class TouchRules
    {
        public const string Key = "touchPlacing";
        public const string PenKey = "touchLoupePen";
        public const string Off = "off", Loupe = "loupe", Offset = "offset";

        public const string SettingLabel = "Place points above the finger:";
        public const string GroupTitle = "Touch screen";
        public const string PenLabel = "Show the loupe for a pen too";
        public const string Help =
            "With a finger on a touch screen, a magnified view of the point appears above your finger while you place or drag a point, with the snap it caught. Loupe and offset also puts the point a little above your fingertip, so your finger never covers it: move it into place and lift to place it. A pen's tip doesn't hide the point, so it gets the loupe only if you turn it on.";

        /// <summary>
        /// The order here matches IndexOf's results: 0 is off, 1 loupe only, 2 loupe and offset.
        /// </summary>
        public static readonly IReadOnlyList<(string Value, string Label)> Choices = new[]
        {
            (Off, "Off"), (Loupe, "Loupe only"), (Offset, "Loupe and offset")
        };

        /// <summary>
        /// Comparison is exact and case-sensitive, so anything other than "off" or "offset" reads
        /// as Loupe, including null, "" and "Off".
        /// </summary>
        public static string ModeOf(string v) => v == Off ? Off : v == Offset ? Offset : Loupe;

        /// <summary>
        /// Example: IndexOf("OFFSET") normalises to "loupe" and gives 1, while IndexOf("offset")
        /// gives 2.
        /// </summary>
        public static int IndexOf(string mode) => ModeOf(mode) switch { Off => 0, Loupe => 1, _ => 2 };

        /// <summary>
        /// The mode is normalised first, so only one of three known words is put inside the quotes.
        /// The trailing 0 makes a plain number the script's final value rather than the call's
        /// result. Example: Script("x", true) gives window.allelin.setTouchPlacing({ mode: "loupe",
        /// pen: true }); 0.
        /// </summary>
        public static string Script(string mode, bool pen)
            => "window.allelin.setTouchPlacing({ mode: \"" + ModeOf(mode) + "\"," +
               " pen: " + (pen ? "true" : "false") + " }); 0";
    }

    /// <summary>What the mouse wheel does over the sheet: scroll or zoom.</summary>
    internal static class WheelRules
    {
        public const string Key = "wheelMode";
        public const string Scroll = "scroll", Zoom = "zoom";

        public const string SettingLabel = "Mouse wheel:";
        public const string MenuItem = "Mouse Wheel Zooms";
        public const string CommandId = "view.mouseWheelZooms";
        public const string Help =
            "Zooms: each click of a mouse wheel zooms in or out about the pointer; hold Alt to scroll up and down, or Shift to scroll sideways. Ctrl + wheel and a pinch always zoom, and a touchpad always scrolls.";

        public static readonly IReadOnlyList<(string Value, string Label)> Choices = new[]
        {
            (Scroll, "Scrolls the sheet"), (Zoom, "Zooms")
        };

        /// <summary>
        /// Only the exact string "zoom" means Zoom; null, unknown or differently cased values fall
        /// back to Scroll.
        /// </summary>
        public static string ModeOf(string v) => v == Zoom ? Zoom : Scroll;

        /// <summary>
        /// The result matches the order of Choices: Scroll at 0, Zoom at 1.
        /// </summary>
        public static int IndexOf(string mode) => ModeOf(mode) == Zoom ? 1 : 0;

        /// <summary>
        /// Example: Script(null) gives window.allelin.setWheelMode("scroll"); 0.
        /// </summary>
        public static string Script(string mode) => "window.allelin.setWheelMode(\"" + ModeOf(mode) + "\"); 0";
    }
}
