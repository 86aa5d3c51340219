// Replaces the DPI members of WinForms controls (LogicalToDeviceUnits, DeviceDpi, the DpiChanged
// events and DpiChangedEventArgs), which the net48 reference has and Mono's WinForms lacks.
// Mono draws at the screen's resolution and never moves a window between monitors of different
// resolutions, so the resolution is read once from the screen and the change events never fire.
namespace System.Windows.Forms;

/// <summary>The DPI members for code inside a control, brought in by a global <c>using static</c>.</summary>
public static class DpiMembers
{
    private static int? _dpi;

    /// <summary>The screen's resolution in dots per inch.</summary>
    public static int DeviceDpi => _dpi ??= ScreenDpi();

    /// <summary>A size in 96-dpi units, in pixels at the screen's resolution.</summary>
    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96.0, MidpointRounding.AwayFromZero);

    /// <summary>Raised when a window moves to a screen of another resolution: never, under Mono.</summary>
    public static event DpiChangedEventHandler? DpiChanged { add { } remove { } }

    private static int ScreenDpi()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        }
        catch (Exception)
        {
            return 96;
        }
    }
}

/// <summary>The DPI members on another control.</summary>
public static class DpiExtensions
{
    extension(Control control)
    {
        /// <summary>The resolution the control is drawn at.</summary>
        public int DeviceDpi => DpiMembers.DeviceDpi;

        /// <summary>A size in 96-dpi units, in pixels at the control's resolution.</summary>
        public int LogicalToDeviceUnits(int value) => DpiMembers.LogicalToDeviceUnits(value);

        /// <summary>Raised when the control's parent moves to a screen of another resolution: never, under Mono.
        /// Handlers are taken with <c>+=</c> and kept by nothing.</summary>
        public DpiChange DpiChangedAfterParent
        {
            get => DpiChange.Never;
            set { }
        }
    }
}

/// <summary>What <c>control.DpiChangedAfterParent += handler</c> adds a handler to: an event that never fires.</summary>
public sealed class DpiChange
{
    public static DpiChange Never { get; } = new();

    public static DpiChange operator +(DpiChange change, EventHandler handler) => change;

    public static DpiChange operator -(DpiChange change, EventHandler handler) => change;
}

/// <summary>The handler of a window's DpiChanged event.</summary>
public delegate void DpiChangedEventHandler(object? sender, DpiChangedEventArgs e);

/// <summary>The resolutions before and after a window moved, and the bounds suggested for it.</summary>
public sealed class DpiChangedEventArgs(int deviceDpiOld, int deviceDpiNew, Rectangle suggestedRectangle) : EventArgs
{
    public int DeviceDpiOld { get; } = deviceDpiOld;
    public int DeviceDpiNew { get; } = deviceDpiNew;
    public Rectangle SuggestedRectangle { get; } = suggestedRectangle;
}
