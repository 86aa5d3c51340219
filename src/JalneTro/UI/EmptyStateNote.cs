/*
 * A centred, wrapped title and note that fill an empty pane, with an optional flat button that
 * runs a callback. Show stores the text and the action, then calls Place to size and position the
 * control against the parent's client area. Place and OnPaint measure with the same fonts, flags
 * and width, so the drawn text fits the height Place computed. The control starts hidden; neither
 * Show overload changes Visible.
 */
namespace Allelin;

// A quiet note of a title and a line of text, shown where a pane has nothing to
// list, with an optional action button below it.
internal sealed class EmptyStateNote : System.Windows.Forms.Control
{
    /// <summary>
    /// The same flags are used for measuring and drawing, so the wrap points match. NoPrefix shows
    /// an ampersand literally instead of as a mnemonic.
    /// </summary>
    private const System.Windows.Forms.TextFormatFlags Flags =
        System.Windows.Forms.TextFormatFlags.NoPadding |
        System.Windows.Forms.TextFormatFlags.NoPrefix |
        System.Windows.Forms.TextFormatFlags.WordBreak |
        System.Windows.Forms.TextFormatFlags.HorizontalCenter;

    /// <summary>
    /// Both fonts belong to this control and are disposed in Dispose.
    /// </summary>
    private readonly System.Drawing.Font _titleFont =
        new("Segoe UI Semibold", 9f, unit: System.Drawing.GraphicsUnit.Point);

    private readonly System.Drawing.Font _noteFont =
        new("Segoe UI", 8.25f, unit: System.Drawing.GraphicsUnit.Point);

    /// <summary>
    /// The button is created on first need and then reused, only shown or hidden afterwards.
    /// </summary>
    private System.Windows.Forms.Button? _action;
    /// <summary>
    /// The click handler reads this field at click time, so later Show calls rebind the action
    /// without adding another handler.
    /// </summary>
    private System.Action? _onAction;
    /// <summary>
    /// Remembered so Place knows whether to lay out and count the button's height.
    /// </summary>
    private bool _wantAction;

    private string _title = "";
    private string _note = "";

    public EmptyStateNote()
    {
        SetStyle(
            System.Windows.Forms.ControlStyles.UserPaint |
            System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
            System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
            System.Windows.Forms.ControlStyles.ResizeRedraw,
            true);

        TabStop = false;
        AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
        Visible = false;
    }

    // Sets the note's text and places it in its parent.
    public void Show(string title, string note)
    {
        // With no action, any button created earlier is hidden.
        Show(title, note, null, null);
    }

    // With an action, the note grows a flat text button under the note.
    public void Show(string title, string note, string? action, System.Action? onAction)
    {
        _onAction = onAction;
        // The button appears only when both a non-empty label and a callback are given.
        bool wantAction = !string.IsNullOrEmpty(action) && onAction is not null;
        _wantAction = wantAction;

        if (wantAction && _action is null)
        {
            _action = new System.Windows.Forms.Button
            {
                AutoSize = true,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                ForeColor = Chrome.Accent,
                BackColor = System.Drawing.Color.Transparent,
                TabStop = true,
                Cursor = System.Windows.Forms.Cursors.Hand
            };

            _action.FlatAppearance.BorderSize = 0;
            _action.Click += (_, _) =>
                _onAction?.Invoke();

            Controls.Add(_action);
        }

        // A hidden button keeps its old text; text and accessible name change only while it is
        // wanted.
        if (_action is not null)
        {
            _action.Visible = wantAction;

            if (wantAction)
            {
                _action.Text = action!;
                _action.AccessibleName = action!;
            }
        }

        // Unchanged text skips the repaint but still re-places the control, because the button may
        // have appeared or gone.
        if (_title == title && _note == note)
        {
            if (Parent is not null)
            {
                Place(Parent.ClientSize);
            }

            return;
        }

        _title = title;
        _note = note;
        // Screen readers get the title and note as a single sentence.
        AccessibleName = title + ". " + note;

        if (Parent is not null)
        {
            Place(Parent.ClientSize);
        }

        Invalidate();
    }

    public void Place(System.Drawing.Size client)
    {
        // Every logical size is scaled by DPI; at 144 DPI the scale is 1.5, the inset is 18, and a
        // 300-wide client gives a width of 264.
        float scale = DeviceDpi / 96f;

        int inset = (int)System.Math.Round(12 * scale);
        int width = System.Math.Max(1, client.Width - inset * 2);

        // The title above the note.
        int titleH = System.Windows.Forms.TextRenderer.MeasureText(
            _title,
            _titleFont,
            new System.Drawing.Size(width, 0),
            Flags).Height;

        int noteH = System.Windows.Forms.TextRenderer.MeasureText(
            _note,
            _noteFont,
            new System.Drawing.Size(width, 0),
            Flags).Height;

        // The 3 logical pixel gap matches the noteY offset in OnPaint.
        int height = titleH + (int)System.Math.Round(3 * scale) + noteH;

        var action = _action;

        if (action is not null && _wantAction)
        {
            var pref = action.PreferredSize;

            // The button is centred in the control's own coordinates and sits 4 logical pixels
            // under the note; Max keeps it from a negative x when it is wider than the note.
            action.Bounds = new System.Drawing.Rectangle(
                System.Math.Max(0, (width - pref.Width) / 2),
                height + (int)System.Math.Round(4 * scale),
                pref.Width,
                pref.Height);

            // The control's height grows to take in the gap and the button, so the button is not
            // clipped.
            height += (int)System.Math.Round(4 * scale) + pref.Height;
        }

        // Inset on both sides, 28 logical px from the top.
        Bounds = new System.Drawing.Rectangle(
            inset,
            (int)System.Math.Round(28 * scale),
            width,
            height);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        float scale = DeviceDpi / 96f;

        // Filled with the parent's background.
        using (var backdrop = new System.Drawing.SolidBrush(Parent?.BackColor ?? Chrome.Canvas))
        {
            e.Graphics.FillRectangle(backdrop, ClientRectangle);
        }

        // Width here equals the width Place used, so the title wraps to the same height.
        int titleH = System.Windows.Forms.TextRenderer.MeasureText(
            _title,
            _titleFont,
            new System.Drawing.Size(Width, 0),
            Flags).Height;

        // The title in the muted tone, the note in the faint one.
        System.Windows.Forms.TextRenderer.DrawText(
            e.Graphics,
            _title,
            _titleFont,
            new System.Drawing.Rectangle(0, 0, Width, titleH),
            Chrome.TextMuted,
            Flags);

        int noteY = titleH + (int)System.Math.Round(3 * scale);

        // The note takes the remaining height; Max avoids a negative rectangle when the control is
        // shorter than the title.
        System.Windows.Forms.TextRenderer.DrawText(
            e.Graphics,
            _note,
            _noteFont,
            new System.Drawing.Rectangle(0, noteY, Width, System.Math.Max(0, Height - noteY)),
            Chrome.TextFaint,
            Flags);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the fonts need disposal; the button is a child control and is handled by
            // base.Dispose.
            _titleFont.Dispose();
            _noteFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
