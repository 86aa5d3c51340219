using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// A command's key in the keyboard-shortcuts sheet, and the place a new one is typed. A click (or Enter or Space)
/// starts listening; the next key pressed with its modifiers is <see cref="Recorded"/>, Esc is
/// <see cref="Cancelled"/> and Delete or Backspace is <see cref="Cleared"/>. Modifiers held on their own only
/// show in the box until a key joins them. While listening, every key is the box's, Tab, Alt and the dialog's own
/// keys included. Whether a key may be had is the editor's to say; the sheet then shows the answer with
/// <see cref="Apply"/>.
/// </summary>
internal sealed class KeyBox : Control
{
    // Text inset and corner radius at 96 dpi.
    private const int Inset = 6;
    private const float Radius = 4f;

    private static Color Orange => Chrome.Hex(Theme.BuiltInHot[1].Hex);

    private string _text = "";
    private bool _changed;
    private bool _warning;
    private bool _fixed;
    private bool _listening;
    private Keys _held;
    private Font? _bold;

    public KeyBox()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.HotkeyField;
    }

    /// <summary>A key was typed: the key and the modifiers held with it.</summary>
    public event Action<KeySpec>? Recorded;

    /// <summary>Delete or Backspace was pressed: the command is to have no key.</summary>
    public event Action? Cleared;

    /// <summary>Esc was pressed while listening: nothing is to change, and a key waiting on an answer is dropped.</summary>
    public event Action? Cancelled;

    /// <summary>Shows a command's key: its text, whether it differs from the default (or waits on an answer),
    /// whether it has a warning, and whether the command's key is fixed.</summary>
    public void Apply(string text, bool changed, bool warning, bool isFixed)
    {
        _text = text;
        _changed = changed;
        _warning = warning;
        _fixed = isFixed;
        Invalidate();
    }

    /// <summary>Whether the box is listening for a key.</summary>
    public bool Listening => _listening;

    /// <summary>
    /// The key a press makes, from the key data Windows Forms gives: the key and the modifiers held. Null for a
    /// modifier pressed on its own, and for a key the shortcut vocabulary has no name for.
    /// </summary>
    internal static KeySpec? Spec(Keys keyData)
    {
        var code = keyData & Keys.KeyCode;
        if (code is Keys.None or Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LShiftKey or Keys.RShiftKey
            or Keys.LControlKey or Keys.RControlKey or Keys.LMenu or Keys.RMenu or Keys.LWin or Keys.RWin)
            return null;
        return KeySpec.FromWinForms(code.ToString(),
            (keyData & Keys.Control) != 0, (keyData & Keys.Alt) != 0, (keyData & Keys.Shift) != 0);
    }

    private void Listen(bool on)
    {
        if (_listening == on) return;
        _listening = on;
        _held = Keys.None;
        Invalidate();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    // While listening every key press is taken here, before the dialog's accept and cancel buttons, its
    // mnemonics and its focus moves see it.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_listening && Take(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override bool ProcessDialogChar(char charCode) => _listening || base.ProcessDialogChar(charCode);

    protected override bool IsInputKey(Keys keyData) => _listening || keyData == Keys.Enter || base.IsInputKey(keyData);

    private bool Take(Keys keyData)
    {
        var code = keyData & Keys.KeyCode;
        var modifiers = keyData & Keys.Modifiers;
        if (code == Keys.Escape && modifiers == Keys.None)
        {
            Listen(false);
            Cancelled?.Invoke();
            return true;
        }
        if (code is Keys.Delete or Keys.Back && modifiers == Keys.None)
        {
            Listen(false);
            Cleared?.Invoke();
            return true;
        }
        if (Spec(keyData) is { } spec)
        {
            Listen(false);
            Recorded?.Invoke(spec);
            return true;
        }
        // A modifier on its own shows until a key joins it; a key with no name is passed over.
        _held = modifiers;
        Invalidate();
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        // A key that came past the command keys' turn (every key is an input key while listening).
        if (_listening)
        {
            Take(e.KeyData);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        if (e.Modifiers != Keys.None || e.KeyCode is not (Keys.Enter or Keys.Space)) return;
        e.Handled = e.SuppressKeyPress = true;
        Listen(true);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (!_listening || _held == e.Modifiers) return;
        _held = e.Modifiers;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        Listen(true);
    }

    // Focus going elsewhere stops listening and changes nothing: the sheet moves focus to Reassign itself while a
    // key waits on an answer.
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Listen(false);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Listen(false); Invalidate(); }

    protected override void OnFontChanged(EventArgs e)
    {
        _bold?.Dispose();
        _bold = null;
        base.OnFontChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bold?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>What the box says: the key, or while listening the prompt or the modifiers held so far.</summary>
    private string Shown => !_listening ? _text
        : _held == Keys.None ? "Type a shortcut"
        : KeyText.Combo((_held & Keys.Control) != 0, (_held & Keys.Shift) != 0, (_held & Keys.Alt) != 0, "");

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var s = DeviceDpi / 96f;
        using (var back = new SolidBrush(FieldSkin.ParentBack(this))) g.FillRectangle(back, ClientRectangle);
        var pen = Math.Max(1f, (float)Math.Round(s));
        var face = new RectangleF(pen / 2, pen / 2, Width - pen, Height - pen);
        var edge = !Enabled ? Chrome.Border
            : _listening || Focused ? Chrome.Accent
            : _warning ? Orange
            : Chrome.BorderStrong;
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Chrome.RoundedRect(face, Radius * s))
        {
            using (var fill = new SolidBrush(_listening ? Chrome.AccentTint : _fixed ? Chrome.Sunken : Chrome.Surface))
                g.FillPath(fill, path);
            using (var line = new Pen(edge, _listening || _warning ? 1.5f * pen : pen)) g.DrawPath(line, path);
        }
        g.SmoothingMode = mode;

        var ink = !Enabled ? Chrome.TextFaint
            : _listening ? (_held == Keys.None ? Chrome.TextMuted : Chrome.Accent)
            : _fixed ? Chrome.TextMuted
            : Chrome.Text;
        // A key that differs from the default is set in bold.
        var font = _changed && !_listening ? _bold ??= new Font(Font, FontStyle.Bold) : Font;
        var inset = (int)Math.Round(Inset * s);
        TextRenderer.DrawText(g, Shown, font, Rectangle.FromLTRB(inset, 0, Width - inset, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new KeyAccessible(this);

    // A screen reader hears the key shown, or that the box is listening.
    private sealed class KeyAccessible(KeyBox box) : ControlAccessibleObject(box)
    {
        public override string? Value => box.Shown;

        public override string DefaultAction => "Type a new shortcut";

        public override void DoDefaultAction()
        {
            box.Focus();
            box.Listen(true);
        }
    }
}
