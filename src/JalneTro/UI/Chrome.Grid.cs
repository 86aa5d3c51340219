namespace Allelin;

internal static partial class Chrome
{
    /// <summary>Styles as above; with a form grid style, the buttons also take the app's button skin at its height.</summary>
    public static void Style(Control root, Color back, FormGridStyle? style)
    {
        Style(root, back);
        if (style is null) return;
        foreach (var button in Within(root).Prepend(root).OfType<Button>()) ButtonSkin.Attach(button, style);
    }
}
