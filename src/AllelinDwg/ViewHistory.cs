namespace Allelin;

/// <summary>
/// Going back and forward through the views the reviewer has been on — the
/// viewer's own shortcuts, "previous view" and "next view". The viewer keeps
/// this history; the only thing worth saying about it here is which call the
/// shortcut makes.
/// </summary>
internal static class ViewHistory
{
    public const string BackTitle = "Previous View";
    public const string ForwardTitle = "Next View";

    // Spelled the way the toolbar and the ribbon already spell them.
    public const string BackKeys = "Alt+Left";
    public const string ForwardKeys = "Alt+Right";

    /// <summary>Back for a negative step, forward otherwise.</summary>
    public static string Function(int step) => step < 0 ? "viewBack" : "viewForward";
}
