using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Drawing2D = System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// Skins single input fields so they match the grids. The native widgets stay the editors. Only their frames
/// and faces are drawn here.
///
/// <para>Each field class owns only what is specific to it: which messages to handle and where the faces go.
/// It builds on <see cref="FieldWindow"/>. The drawing below uses <see cref="Chrome"/> and
/// <see cref="FormGridStyle"/>.</para>
/// </summary>
internal static class FieldSkin
{
    private static readonly ConditionalWeakTable<Control, object> Skins = new();

    // The window work that has no managed wrapper, kept here next to its callers.
    internal const int WmPaint = 0x000F;
    internal const int WmNcCalcSize = 0x0083;
    internal const int WmNcHitTest = 0x0084;
    internal const int WmNcPaint = 0x0085;
    internal const int WmEnable = 0x000A;
    internal const int HtNowhere = 0, HtClient = 1, HtBorder = 18;
    internal const int CbSetItemHeight = 0x0153;
    internal const uint SwpFrameChanged = 0x0020;
    internal const uint SwpNoMove = 0x0002, SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    internal const uint RdwInvalidate = 0x0001, RdwFrame = 0x0400, RdwUpdateNow = 0x0100;

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    internal static extern bool RedrawWindow(nint hwnd, nint update, nint region, uint flags);
    [DllImport("user32.dll")]
    internal static extern nint GetWindowDC(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")]
    internal static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(nint hwnd, ref Point point);
    [DllImport("user32.dll")]
    internal static extern nint BeginPaint(nint hwnd, out PaintStruct paint);
    [DllImport("user32.dll")]
    internal static extern bool EndPaint(nint hwnd, ref PaintStruct paint);
    [DllImport("user32.dll")]
    internal static extern bool GetComboBoxInfo(nint hwnd, ref ComboBoxInfo info);
    [DllImport("user32.dll")]
    internal static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);

    internal struct Rect { public int Left, Top, Right, Bottom; }

    internal struct PaintStruct
    {
        public nint Hdc;
        public int Erase;
        public Rect Paint;
        public int Restore;
        public int IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
    }

    internal struct ComboBoxInfo
    {
        public int Size;
        public Rect Item;
        public Rect Button;
        public int ButtonState;
        public nint Combo;
        public nint Edit;
        public nint List;
    }

    /// <summary>Skins a single field if its kind has a skin. Any other control, or one already skinned, is left
    /// unchanged.</summary>
    public static void Attach(Control c, FormGridStyle style)
    {
        if (Skins.TryGetValue(c, out _)) return;
        var height = (int)style.FieldHeight;
        switch (c)
        {
            case TextBox box when box.BorderStyle != BorderStyle.None && c.Parent is not DataGridView:
                Skins.Add(c, new EditSkin(box, height));
                break;
            case ComboBox combo:
                Skins.Add(c, new ComboSkin(combo, height));
                break;
            case NumericUpDown spin:
                Skins.Add(c, new SpinSkin(spin, height));
                break;
            case DateTimePicker picker:
                Skins.Add(c, new DateSkin(picker, height));
                break;
        }
    }

    public static bool IsSkinned(Control c) => Skins.TryGetValue(c, out _);

    /// <summary>Skins every eligible control under <paramref name="root"/>.</summary>
    public static void AttachAll(Control root, FormGridStyle style)
    {
        foreach (var c in A11y.Descendants(root).ToList()) Attach(c, style);
    }

    /// <summary>
    /// The colour behind a control: the nearest opaque ancestor's, or the canvas colour when there is none.
    /// </summary>
    internal static Color ParentBack(Control c)
    {
        for (var p = c.Parent; p is not null; p = p.Parent)
            if (p.BackColor.A == 255) return p.BackColor;
        return Chrome.Canvas;
    }

    internal static Color EdgeColour(Control c) => c.Enabled
        ? (c.ContainsFocus ? Chrome.Accent : Chrome.BorderStrong)
        : Chrome.Border;

    /// <summary>
    /// A filled, outlined field face inside <paramref name="bounds"/>: the parent's background behind
    /// everything, then a hairline roundrect at a 4 px radius. The pen is inset half its
    /// width so the line lands on device pixels.
    /// </summary>
    internal static void DrawFace(Graphics g, Control c, Rectangle bounds, Color fill)
    {
        var scale = c.DeviceDpi / 96f;
        using (var back = new SolidBrush(ParentBack(c))) g.FillRectangle(back, bounds);
        var mode = g.SmoothingMode;
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        var pen = Math.Max(1f, (float)Math.Round(scale));
        using var path = Chrome.RoundedRect(
            new RectangleF(bounds.X + pen / 2, bounds.Y + pen / 2, bounds.Width - pen, bounds.Height - pen),
            4 * scale);
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        using (var outline = new Pen(EdgeColour(c), pen)) g.DrawPath(outline, path);
        g.SmoothingMode = mode;
    }

    /// <summary>
    /// A field's edge alone: the parent's background outside a roundrect in <paramref name="bounds"/>, and
    /// the outline along it. The inside is left as it is.
    /// </summary>
    internal static void DrawEdge(Graphics g, Control c, Rectangle bounds)
    {
        var scale = c.DeviceDpi / 96f;
        var pen = Math.Max(1f, (float)Math.Round(scale));
        var outline = new RectangleF(bounds.X + pen / 2, bounds.Y + pen / 2, bounds.Width - pen, bounds.Height - pen);
        var mode = g.SmoothingMode;
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        using var path = Chrome.RoundedRect(outline, 4 * scale);
        using var outside = new Region(bounds);
        outside.Exclude(path);
        using (var back = new SolidBrush(ParentBack(c))) g.FillRegion(back, outside);
        using (var line = new Pen(EdgeColour(c), pen)) g.DrawPath(line, path);
        g.SmoothingMode = mode;
    }

    /// <summary>
    /// The stacked up/down chevrons around (<paramref name="cx"/>, <paramref name="cy"/>), in thin rounded
    /// strokes.
    /// </summary>
    internal static void DrawChevrons(Graphics g, Control c, float cx, float cy)
    {
        var scale = c.DeviceDpi / 96f;
        var w = 3 * scale; // each half
        var rise = 2 * scale;
        var gap = 2 * scale;
        var mode = g.SmoothingMode;
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(c.Enabled ? Chrome.TextMuted : Chrome.TextFaint, 1.25f * scale)
        {
            StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round,
            LineJoin = Drawing2D.LineJoin.Round,
        };
        g.DrawLines(pen, new[] { new PointF(cx - w, cy - gap), new PointF(cx, cy - gap - rise), new PointF(cx + w, cy - gap) });
        g.DrawLines(pen, new[] { new PointF(cx - w, cy + gap), new PointF(cx, cy + gap + rise), new PointF(cx + w, cy + gap) });
        g.SmoothingMode = mode;
    }
}

/// <summary>
/// Message interception for a field's own <see cref="NativeWindow"/>. It is hooked while the field has a handle.
/// The field is refitted and repainted on focus, enabled and DPI changes.
/// </summary>
internal abstract class FieldWindow : NativeWindow
{
    protected readonly Control Field;

    protected FieldWindow(Control field)
    {
        Field = field;
        field.HandleCreated += (_, _) => Hook();
        field.HandleDestroyed += (_, _) => ReleaseHandle();
        field.Enter += (_, _) => Repaint();
        field.Leave += (_, _) => Repaint();
        field.EnabledChanged += (_, _) => Repaint();
        field.DpiChangedAfterParent += (_, _) =>
        {
            Fit();
            Repaint();
        };
        Fit();
        if (field.IsHandleCreated) Hook();
    }

    private void Hook()
    {
        AssignHandle(Field.Handle);
        Hooked();
    }

    protected virtual void Hooked() { }
    protected virtual void Fit() { }
    protected virtual void Repaint() => Field.Invalidate();
}
