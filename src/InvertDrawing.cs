namespace Allelin;

/// <summary>
/// The Window-menu words and keys for inverting the sheet: dark paper, light lines.
/// </summary>
internal static class InvertDrawingText
{
    public const string MenuItem = "Invert Drawing";

    public const string Keys = "Ctrl+Alt+I";

    public const string Tooltip = "Invert Drawing (Ctrl+Alt+I): dark paper, light lines. For a dark interface, View ▸ Appearance";
    public const string Help = "Show the sheet inverted for night work; markups keep their colours and the interface stays as it is";

    /// <summary>A live control's state as a screen reader reports it.</summary>
    public static string Value(bool on) => on ? "on" : "off";

    /// <summary>The script that sets it — a statement followed by 0 as the script's value.</summary>
    public static string Script(bool on) => Js.Statement("setInvertDrawing", on) + " 0";
}
