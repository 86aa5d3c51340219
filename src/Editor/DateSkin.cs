namespace Allelin;

/// <summary>
/// Skins a date picker: its height is held at a logical size, so it lines up with the other fields of its row,
/// and its edge is drawn over the native border.
/// </summary>
internal sealed class DateSkin : FieldWindow
{
    private readonly int _height;

    public DateSkin(DateTimePicker picker, int logicalHeight) : base(picker)
    {
        _height = logicalHeight;
        picker.Resize += (_, _) => Fit();
        Fit();
    }

    protected override void Hooked() => Fit();

    protected override void Fit()
    {
        if (_height == 0) return;
        int target = Field.LogicalToDeviceUnits(_height);
        if (Field.IsHandleCreated && Field.Height != target)
            FieldSkin.SetWindowPos(Field.Handle, IntPtr.Zero, 0, 0, Field.Width, target,
                FieldSkin.SwpNoMove | FieldSkin.SwpNoZOrder | FieldSkin.SwpNoActivate);
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != FieldSkin.WmPaint) return;
        using var g = Graphics.FromHwnd(m.HWnd);
        FieldSkin.DrawEdge(g, Field, new Rectangle(Point.Empty, Field.Size));
    }
}
