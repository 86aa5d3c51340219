using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// Scroll bars in the appearance's colours: the system's dark bars under the dark palette, its
/// ordinary ones under the light. On Windows every window under the control is given the theme, now
/// and whenever its handle is made anew; elsewhere the toolkit draws its own bars, and they are
/// left to it.
/// </summary>
internal static class ScrollTheme
{
    private static readonly ConditionalWeakTable<Control, object> Hooked = new();

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string? subAppName, string? subIdList);

    public static void Apply(Control root)
    {
        if (!OperatingSystem.IsWindows()) return;
        var stack = new Stack<Control>([root]);
        while (stack.Count > 0)
        {
            var c = stack.Pop();
            if (!Hooked.TryGetValue(c, out _))
            {
                Hooked.Add(c, new object());
                var control = c;
                c.HandleCreated += (_, _) => Set(control);
            }
            if (c.IsHandleCreated) Set(c);
            foreach (Control child in c.Controls) stack.Push(child);
        }
    }

    private static void Set(Control c)
    {
        try
        {
            SetWindowTheme(c.Handle, Chrome.IsDark ? "DarkMode_Explorer" : "Explorer", null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
