using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// A window's title bar in the appearance's colours: dark under the dark palette, light under the
/// light one. The bar is the system's; on Windows it is told which of the two to take, for the
/// window now and again whenever its handle is made anew. Elsewhere the title bar belongs to the
/// window manager, and is left to it.
/// </summary>
internal static class CaptionTheme
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE: 20 from Windows 10 20H1, 19 before it.
    private const int DarkModeAttribute = 20, DarkModeAttributeBefore20H1 = 19;

    private static readonly ConditionalWeakTable<Form, object> Hooked = new();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Apply(Form form)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (!Hooked.TryGetValue(form, out _))
        {
            Hooked.Add(form, new object());
            form.HandleCreated += (_, _) => Set(form);
        }
        if (form.IsHandleCreated) Set(form);
    }

    private static void Set(Form form)
    {
        var dark = Chrome.IsDark ? 1 : 0;
        try
        {
            if (DwmSetWindowAttribute(form.Handle, DarkModeAttribute, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(form.Handle, DarkModeAttributeBefore20H1, ref dark, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
