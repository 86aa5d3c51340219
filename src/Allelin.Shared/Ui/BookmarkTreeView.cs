using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>The bookmark outline: the stock TreeView without a horizontal scrollbar, with a
/// scroll notification and a hook for double-clicks on a row.</summary>
internal sealed class BookmarkTreeView : TreeView
{
    public BookmarkTreeView() => DoubleBuffered = true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= TVS_NOHSCROLL;
            return cp;
        }
    }

    private const int WM_VSCROLL = 0x115, WM_MOUSEWHEEL = 0x20A, WM_LBUTTONDBLCLK = 0x203;
    private const int TVS_NOHSCROLL = 0x8000;

    /// <summary>Fires after the tree has handled a vertical scroll or a mouse wheel message.</summary>
    public event Action? Scrolled;

    /// <summary>Called with the row under the mouse on a double-click; returning true suppresses
    /// the tree's own handling of it.</summary>
    public Func<TreeNode?, bool>? RowDoubleClick { get; set; }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_LBUTTONDBLCLK && RowDoubleClick is { } act)
        {
            var l = m.LParam.ToInt64();
            var hit = GetNodeAt(new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF)));
            if (hit is not null && act(hit)) return;
        }
        base.WndProc(ref m);
        if (m.Msg is WM_VSCROLL or WM_MOUSEWHEEL) Scrolled?.Invoke();
    }

    public void ScrollLines(bool up) => SendMessage(Handle, WM_VSCROLL, up ? 0 : 1, IntPtr.Zero);

    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
}
