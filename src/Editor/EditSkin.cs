using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// A native edit given a field face. The native border is dropped and the face is painted over the control's
/// own bounds. The text is inset to match the grids. The native widget stays the editor, with caret,
/// selection, clipboard and undo. Only its frame is replaced.
///
/// <para>Multiline boxes are skinned the same way, but keep their own height and any vertical scrollbar.</para>
/// </summary>
internal sealed class EditSkin : FieldWindow
{
    private readonly TextBox _box;
    private readonly int _logicalHeight;

    public EditSkin(TextBox box, int logicalHeight) : base(Prepare(box))
    {
        _box = box;
        _logicalHeight = logicalHeight;
        Fit();
        Frame();
        box.FontChanged += (_, _) => Frame();
        box.BackColorChanged += (_, _) => Repaint();
    }

    private static TextBox Prepare(TextBox box)
    {
        box.BorderStyle = BorderStyle.None;
        if (!box.Multiline) box.AutoSize = false;
        return box;
    }

    protected override void Fit()
    {
        if (_box is null || _box.Multiline) return;
        var height = _box.LogicalToDeviceUnits(_logicalHeight);
        _box.MinimumSize = new Size(0, height);
        _box.MaximumSize = new Size(32767, height);
        if (_box.Dock == DockStyle.None)
            _box.Height = height;
    }

    protected override void Hooked() => Frame();

    /// <summary>Makes the window recalculate its frame, so the insets below take effect.</summary>
    private void Frame()
    {
        if (_box?.IsHandleCreated ?? false)
            FieldSkin.SetWindowPos(_box.Handle, IntPtr.Zero, 0, 0, 0, 0,
                FieldSkin.SwpFrameChanged | FieldSkin.SwpNoActivate | FieldSkin.SwpNoZOrder | FieldSkin.SwpNoMove | FieldSkin.SwpNoSize);
    }

    /// <summary>Repaints the frame as well as the client, at once.</summary>
    protected override void Repaint()
    {
        if (_box?.IsHandleCreated ?? false)
            FieldSkin.RedrawWindow(_box.Handle, IntPtr.Zero, IntPtr.Zero,
                FieldSkin.RdwFrame | FieldSkin.RdwUpdateNow | FieldSkin.RdwInvalidate);
    }

    /// <summary>
    /// The three messages behind the skin. NC_CALCSIZE shrinks the client by the insets, so the text sits
    /// inside the painted face. NC_HITTEST reports the bare edge as client, so a click there still focuses the
    /// box. NC_PAINT paints the face after the native frame.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case FieldSkin.WmNcCalcSize:
            {
                var rect = Marshal.PtrToStructure<FieldSkin.Rect>(m.LParam);
                var (left, top, right, bottom) = Insets(rect.Bottom - rect.Top);
                rect.Left += left;
                rect.Top += top;
                rect.Right -= right;
                rect.Bottom -= bottom;
                Marshal.StructureToPtr(rect, m.LParam, false);
                base.WndProc(ref m);
                break;
            }
            case FieldSkin.WmNcHitTest:
                base.WndProc(ref m);
                if ((int)m.Result is FieldSkin.HtNowhere or FieldSkin.HtBorder)
                    m.Result = (nint)FieldSkin.HtClient;
                break;
            case FieldSkin.WmNcPaint:
                base.WndProc(ref m);
                PaintFrame();
                break;
            default:
                base.WndProc(ref m);
                break;
        }
    }

    /// <summary>Left, top, right and bottom: the padding each side of the shifted client.</summary>
    private (int Left, int Top, int Right, int Bottom) Insets(int height)
    {
        var scale = _box.DeviceDpi / 96f;
        var side = (int)Math.Round(6d * scale);
        if (_box.Multiline)
        {
            var v = (int)Math.Round(3 * scale);
            return (side, v, v, v);
        }
        var lineHeight = _box.Font.Height;
        var top = Math.Max(1, (height - lineHeight) / 2);
        return (side, top, side, Math.Max(1, height - lineHeight - top));
    }

    /// <summary>
    /// The edit's non-client area: the field face across the whole window, clipped away from the client and
    /// from a vertical scrollbar beside it.
    /// </summary>
    private void PaintFrame()
    {
        var hwnd = _box.Handle;
        if (!FieldSkin.GetWindowRect(hwnd, out var window) || !FieldSkin.GetClientRect(hwnd, out var client)) return;
        var origin = new Point(0, 0);
        FieldSkin.ClientToScreen(hwnd, ref origin);
        // The client, in window coordinates.
        var bounds = new Rectangle(
            origin.X - window.Left,
            origin.Y - window.Top,
            client.Right,
            client.Bottom);
        // Keeps the face off a vertical scrollbar. Read live, so a later change needs no watching.
        if (_box.Multiline && _box.ScrollBars is ScrollBars.Vertical or ScrollBars.Both)
            bounds.Width += SystemInformation.VerticalScrollBarWidth;
        var dc = FieldSkin.GetWindowDC(hwnd);
        if (dc == IntPtr.Zero) return;
        try
        {
            using var g = Graphics.FromHdc(dc);
            // Only the ring outside the client is painted here; the client draws itself.
            g.ExcludeClip(bounds);
            FieldSkin.DrawFace(g, _box, new Rectangle(0, 0, window.Right - window.Left, window.Bottom - window.Top),
                _box.BackColor);
        }
        finally
        {
            FieldSkin.ReleaseDC(hwnd, dc);
        }
    }
}
