namespace Allelin;

/// <summary>
/// A list view that says when its rows scroll, so that what depends on the rows shown (the
/// thumbnails rendered first) can follow. It draws buffered, for its owner-drawn rows.
/// </summary>
internal sealed class ScrollingListView : ListView
{
    // The messages a native list scrolls on; under Mono the list scrolls in its own parts, and
    // the wheel, the keys and the rows drawn after a scroll tell it instead.
    private const int WmHScroll = 0x0114, WmVScroll = 0x0115, WmMouseWheel = 0x020A;

    private int _top = -1;

    /// <summary>Raised when the first row shown changes.</summary>
    public event EventHandler? Scrolled;

    public ScrollingListView()
    {
        DoubleBuffered = true;
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg is WmVScroll or WmHScroll or WmMouseWheel) NoteTop();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        NoteTop();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        NoteTop();
    }

    protected override void OnDrawItem(DrawListViewItemEventArgs e)
    {
        base.OnDrawItem(e);
        NoteTop();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        NoteTop();
    }

    // Raises Scrolled when the top row is another than last time. Only a list of rows has a
    // top row: the icon views have none.
    private void NoteTop()
    {
        if (!IsHandleCreated || View is not (View.Details or View.List)) return;
        var top = Items.Count == 0 ? -1 : TopItem?.Index ?? -1;
        if (top == _top) return;
        _top = top;
        Scrolled?.Invoke(this, EventArgs.Empty);
    }
}
