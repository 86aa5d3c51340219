/*
 * Alert offers MessageBox-style and TaskDialog-style entry points that show an AlertForm in place
 * of the system dialogs. The MessageBox overloads all funnel into the owner/text/caption overload.
 * That overload maps the button set to DialogResults, splits the text into heading and body, and
 * reports the result of a modal run. The TaskDialog path copies the page's buttons, hooks each
 * one's Click to record which button was pressed, and copies the verification check box state in
 * and back out. AlertForm lays out an AlertIcon, a text column and a button row in a two-column
 * table, and AlertIcon paints the badge for the alert's kind.
 */
using System.Runtime.InteropServices;

namespace Allelin;

static class Alert
{
    /// <summary>
    /// Without an owner or caption, the form is centred on the screen and titled with
    /// Edition.DisplayName.
    /// </summary>
    public static DialogResult Show(string text) => Show(null, text, Edition.DisplayName);

    public static DialogResult Show(string text, string caption) => Show(null, text, caption);

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => Show(null, text, caption, buttons);

    public static DialogResult Show(
        string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Show(null, text, caption, buttons, icon);

    public static DialogResult Show(
        string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton first) => Show(null, text, caption, buttons, icon, first);

    public static DialogResult Show(IWin32Window? owner, string text) => Show(owner, text, Edition.DisplayName);

    public static DialogResult Show(
        IWin32Window? owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton first = MessageBoxDefaultButton.Button1)
    {
        // The order of this array is the label order handed to AlertForm, so index i here is
        // form.Buttons[i]. Any button set not listed, OK included, gets a single OK button.
        DialogResult[] set = buttons switch
        {
            MessageBoxButtons.OKCancel => [DialogResult.OK, DialogResult.Cancel],
            MessageBoxButtons.YesNo => [DialogResult.Yes, DialogResult.No],
            MessageBoxButtons.YesNoCancel => [DialogResult.Yes, DialogResult.No, DialogResult.Cancel],
            MessageBoxButtons.RetryCancel => [DialogResult.Retry, DialogResult.Cancel],
            MessageBoxButtons.AbortRetryIgnore => [DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore],
            _ => [DialogResult.OK],
        };
        // Clamps the default to an existing button: Button3 with OKCancel gives Math.Min(1, 2) =
        // 1, which is Cancel.
        int defaultButton = Math.Min(
            set.Length - 1,
            first == MessageBoxDefaultButton.Button2 ? 1 : first == MessageBoxDefaultButton.Button3 ? 2 : 0);
        var (heading, body) = Parts(text);
        using var form = new AlertForm(
            caption, heading, body, set.Select(r => r.ToString()).ToArray(), defaultButton, Kind(icon), null);
        // A button with a DialogResult closes the modal form when clicked and leaves that value in
        // form.DialogResult.
        for (int i = 0; i < set.Length; i++)
            form.Buttons[i].DialogResult = set[i];
        // Escape goes to Cancel if present, otherwise to No or OK. AbortRetryIgnore has none of
        // these, so it gets no cancel button.
        form.CancelButton = form.Buttons.FirstOrDefault(b => b.DialogResult == DialogResult.Cancel)
                            ?? form.Buttons.FirstOrDefault(b => b.DialogResult is DialogResult.No or DialogResult.OK);
        Open(form, owner);
        // A None result is reported as the last button of the set, for example Cancel for
        // YesNoCancel or Ignore for AbortRetryIgnore.
        return form.DialogResult == DialogResult.None ? set[^1] : form.DialogResult;
    }

    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page)
    {
        // Works on a copy, so the page's collection is left as it is. An empty page still gets a
        // single OK button.
        List<TaskDialogButton> buttons = [.. page.Buttons];
        if (buttons.Count == 0)
            buttons.Add(TaskDialogButton.OK);
        TaskDialogButton? defaultButton = page.DefaultButton;
        // If the page's default is not among the buttons, FindIndex returns -1 and Math.Max turns
        // it into 0.
        int defaultIndex = defaultButton is null ? 0 : Math.Max(0, buttons.FindIndex(b => b == defaultButton));
        using var form = new AlertForm(
            page.Caption ?? Edition.DisplayName, page.Heading, page.Text ?? "",
            [.. buttons.Select(Label)], defaultIndex, Kind(page.Icon),
            page.Verification?.Text is { Length: > 0 } v ? v : null);
        // Seeds the check box from the page before showing, and the state is written back after
        // the dialog closes.
        if (page.Verification is { } checkBox && form.Verification is { } tick)
            tick.Checked = checkBox.Checked;
        TaskDialogButton? pressed = null;
        for (int i = 0; i < buttons.Count; i++)
        {
            TaskDialogButton button = buttons[i];
            // Each lambda captures its own loop-local button, not i. Setting DialogResult to OK is
            // only there to end the modal loop; the real answer is pressed.
            form.Buttons[i].Click += (_, _) => { pressed = button; form.DialogResult = DialogResult.OK; };
        }
        TaskDialogButton? dismissed = buttons.FirstOrDefault(b => b == TaskDialogButton.Cancel)
                                      ?? buttons.FirstOrDefault(b => b == TaskDialogButton.No);
        // Escape clicks the dismiss button, so pressed is set through its Click handler. With no
        // such button and AllowCancel off, the close box is removed.
        if (dismissed is not null)
            form.CancelButton = form.Buttons[buttons.IndexOf(dismissed)];
        else if (!page.AllowCancel)
            form.ControlBox = false;
        Open(form, owner);
        if (page.Verification is { } box && form.Verification is { } result)
            box.Checked = result.Checked;
        // Closing without any click returns the Cancel or No button if the page has one, otherwise
        // TaskDialogButton.Cancel.
        return pressed ?? dismissed ?? TaskDialogButton.Cancel;
    }

    public static TaskDialogButton ShowDialog(TaskDialogPage page) => ShowDialog(null, page);

    /// Centres the form on a visible owner, otherwise on the screen.
    private static void Open(AlertForm form, IWin32Window? owner)
    {
        // The owner is only passed to ShowDialog when it is a visible Control. Any other owner is
        // ignored and the form is centred on the screen.
        form.StartPosition = owner is Control c && c.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        if (form.StartPosition == FormStartPosition.CenterParent)
            form.ShowDialog(owner);
        else
            form.ShowDialog();
    }

    /// A short first paragraph becomes the heading and the rest the body.
    internal static (string? Heading, string Body) Parts(string text)
    {
        // "Saved.\n\nDetails" splits at 6 into heading "Saved." and body "Details". A split at
        // index 0, one past 90, or text with no "\n\n" (including "\r\n\r\n") gives no heading.
        int break_ = text.IndexOf("\n\n", StringComparison.Ordinal);
        return break_ is > 0 and <= 90
            ? (text[..break_].TrimEnd(), text[(break_ + 2)..])
            : (null, text);
    }

    /// <summary>
    /// Hand and Stop share Error's value, and Exclamation shares Warning's, so they match here too.
    /// Asterisk is the same value as Information.
    /// </summary>
    private static AlertKind Kind(MessageBoxIcon icon) => icon switch
    {
        MessageBoxIcon.Error => AlertKind.Error,
        MessageBoxIcon.Warning => AlertKind.Warning,
        MessageBoxIcon.Question => AlertKind.Question,
        MessageBoxIcon.Asterisk => AlertKind.Information,
        _ => AlertKind.None,
    };

    /// <summary>
    /// Matches the library's static icon instances by reference, so any other icon instance gets no
    /// badge. ShieldBlueBar is drawn as Information.
    /// </summary>
    private static AlertKind Kind(TaskDialogIcon icon) =>
        ReferenceEquals(icon, TaskDialogIcon.Error) ? AlertKind.Error :
        ReferenceEquals(icon, TaskDialogIcon.Warning) ? AlertKind.Warning :
        ReferenceEquals(icon, TaskDialogIcon.Information) || ReferenceEquals(icon, TaskDialogIcon.ShieldBlueBar) ?
            AlertKind.Information : AlertKind.None;

    /// <summary>
    /// Standard buttons with no text get an English name. Any standard button not listed here, such
    /// as Abort or Ignore, is labelled "OK".
    /// </summary>
    private static string Label(TaskDialogButton b) => b.Text is { Length: > 0 } t ? t
        : b == TaskDialogButton.Yes ? "Yes" : b == TaskDialogButton.No ? "No"
        : b == TaskDialogButton.Cancel ? "Cancel" : b == TaskDialogButton.Retry ? "Retry"
        : b == TaskDialogButton.Close ? "Close"
        : "OK";
}

/// A message dialog with an icon, an optional heading, wrapped body text and a row of buttons.
///
/// Long text scrolls, and <c>Ctrl+C</c> copies the heading and body.
internal sealed class AlertForm : SheetForm
{
    /// <summary>
    /// Logical pixels at 96 DPI, scaled with LogicalToDeviceUnits wherever they are used.
    /// </summary>
    const int TextWidth = 360, BodyHeight = 420, IconSide = 32;

    /// <summary>
    /// Filled in the order of the constructor's labels, so indexes match that array and not the
    /// on-screen order.
    /// </summary>
    public List<Button> Buttons { get; } = [];
    /// <summary>
    /// Null when no verification text was given.
    /// </summary>
    public CheckBox? Verification { get; }

    /// <param name="heading">Shown in bold above the body.</param>
    public AlertForm(
        string caption, string? heading, string body, string[] buttons, int main, AlertKind kind, string? verification)
    {
        Text = caption;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        KeyPreview = true;
        FormGridStyle grid = FormGridStyle.Sheet;

        // The outer table has the icon in column 0 and the text in column 1, with the button row
        // spanning both columns below them.
        TableLayoutPanel panel = new() { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(LogicalToDeviceUnits((int)grid.MarginLeft)) };
        TableLayoutPanel layout = panel;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        AlertIcon icon = new(kind)
        {
            Size = new Size(LogicalToDeviceUnits(IconSide), LogicalToDeviceUnits(IconSide)),
            Margin = new Padding(0, 0, LogicalToDeviceUnits((int)grid.MarginLeft), 0),
            Visible = kind != AlertKind.None,
        };

        FlowLayoutPanel column = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
        int width = LogicalToDeviceUnits(TextWidth);
        if (heading is { Length: > 0 })
            column.Controls.Add(new Label
            {
                Text = heading, AutoSize = true, MaximumSize = new Size(width, 0),
                Font = new Font(Font, FontStyle.Bold), UseMnemonic = false,
                Margin = new Padding(0, 0, 0, body.Length > 0 ? LogicalToDeviceUnits((int)grid.CaptionSpacing) : 0),
            });
        if (body.Length > 0)
        {
            Label text = new()
            {
                Text = body, AutoSize = true, MaximumSize = new Size(width, 0), UseMnemonic = false,
                Margin = Padding.Empty,
                MinimumSize = new Size(width, 0),
            };
            // Text that measures at most BodyHeight when wrapped to the width is added directly;
            // anything taller goes into a fixed-size scrolling panel.
            int height = LogicalToDeviceUnits(BodyHeight);
            // A scroll pane sized up front, not a MaximumSize with AutoScroll on: the inner layout reads its width
            // before anything is laid out and would wrap the text as if there were nothing around it.
            if (TextRenderer.MeasureText(body, Font, new Size(width, 0), TextFormatFlags.WordBreak).Height <= height)
                column.Controls.Add(text);
            else
            {
                // Adding the scroll bar width keeps the label's full width visible beside the bar.
                Panel scroller = new() { AutoScroll = true, Size = new Size(width + SystemInformation.VerticalScrollBarWidth, height), Margin = Padding.Empty };
                scroller.Controls.Add(text);
                ScrollTheme.Apply(scroller);
                column.Controls.Add(scroller);
            }
        }
        if (verification is not null)
            column.Controls.Add(Verification = new CheckBox { Text = verification, AutoSize = true, Margin = new Padding(0, LogicalToDeviceUnits((int)grid.RowSpacing), 0, 0) });

        // For AlertKind.None an empty panel holds column 0, so the text column stays in column 1.
        layout.Controls.Add(kind == AlertKind.None ? new Panel { Size = Size.Empty, Margin = Padding.Empty } : icon, 0, 0);
        layout.Controls.Add(column, 1, 0);
        FlowLayoutPanel buttonRow = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, LogicalToDeviceUnits((int)grid.SectionSpacing), 0, 0) };
        Buttons.AddRange(buttons.Select(t => new Button { Text = t, AutoSize = true, AccessibleName = t }));
        // In a RightToLeft flow the first control added sits at the right edge. The others are
        // then added reversed, so labels A, B, C with main 0 read B C A.
        buttonRow.Controls.Add(Buttons[main]);
        foreach (Button other in Buttons.Where((_, i) => i != main).Reverse())
            buttonRow.Controls.Add(other);
        layout.Controls.Add(buttonRow, 0, 1);
        layout.SetColumnSpan(buttonRow, 2);
        Controls.Add(layout);
        // Enter presses the main button, and it also takes the initial focus.
        AcceptButton = Buttons[main];
        ActiveControl = Buttons[main];
        // KeyPreview lets the form see Ctrl+C even while a button or the check box has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.C || !e.Control) return;
            string copy = (heading is { Length: > 0 } ? heading + "\n\n" : "") + body;
            if (copy.Length > 0)
                try
                {
                    Clipboard.SetText(copy);
                }
                catch (Exception ex) when (ex is ExternalException or ThreadStateException) { }

            // The key is marked handled even when there was nothing to copy.
            e.Handled = true;
        };
    }

}

/// Draws the alert's icon: a coloured badge with a glyph for its kind.
internal sealed class AlertIcon : Control
{
    private readonly AlertKind _kind;

    public AlertIcon(AlertKind kind)
    {
        _kind = kind;
        // The control paints everything itself, double-buffered, so the background is filled in
        // OnPaint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = kind.ToString();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Paints the parent's background colour first, so the corners outside the badge match the
        // surface behind it.
        using (SolidBrush back = new(FieldSkin.ParentBack(this))) g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float s = Width, u = Height;
        // Error and Warning take fixed entries from Theme.BuiltInHot, and every other kind takes
        // the accent colour.
        Color fill = _kind == AlertKind.Error ? Chrome.Hex(Theme.BuiltInHot[6].Hex)
            : _kind == AlertKind.Warning ? Chrome.Hex(Theme.BuiltInHot[1].Hex) : Chrome.Accent;
        using SolidBrush badge = new(fill);
        if (_kind == AlertKind.Warning)
        {
            using System.Drawing.Drawing2D.GraphicsPath shape = new();
            // The triangle's corners sit near the bounds. Stroking it with a thick round-joined
            // pen before filling rounds off the points.
            shape.AddPolygon([new PointF(s / 2, u * .08f), new PointF(s * .98f, u * .92f), new PointF(s * .02f, u * .92f)]);
            using Pen outline = new(fill, s * .08f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawPath(outline, shape);
            g.FillPath(badge, shape);
        }
        else
            g.FillEllipse(badge, 0, 0, s - 1, u - 1);
        // Glyphs are white on Error and Warning badges and on a white-text accent. Otherwise they
        // use the accent's foreground colour.
        bool darkFill = Chrome.AccentForeground == Chrome.Hex("#FFFFFF") || _kind is AlertKind.Error or AlertKind.Warning;
        using Pen g2 = new(darkFill ? Color.White : Chrome.AccentForeground, s * .11f)
            { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Glyph points are fractions of the control's size. At 32 px, the Error cross runs from
        // about (10.6, 10.6) to (21.4, 21.4).
        float centre = s / 2;
        switch (_kind)
        {
            case AlertKind.Error:
                g.DrawLine(g2, s * .33f, u * .33f, s * .67f, u * .67f);
                g.DrawLine(g2, s * .67f, u * .33f, s * .33f, u * .67f);
                break;
            case AlertKind.Warning:
                g.DrawLine(g2, centre, u * .36f, centre, u * .62f);
                // A near-zero-length stroke with round caps draws a dot.
                g.DrawLine(g2, centre, u * .79f, centre, u * .79f + .01f);
                break;
            case AlertKind.Question:
                // The question mark's hook is an arc starting at 180 degrees and sweeping 250
                // degrees, followed by a short stem and a dot.
                g.DrawArc(g2, s * .36f, u * .22f, s * .28f, u * .28f, 180, 250);
                g.DrawLine(g2, centre, u * .50f, centre, u * .58f);
                g.DrawLine(g2, centre, u * .74f, centre, u * .74f + .01f);
                break;
            // Information and any other kind get an "i": a dot above a vertical bar.
            default:
                g.DrawLine(g2, centre, u * .46f, centre, u * .73f);
                g.DrawLine(g2, centre, u * .27f, centre, u * .27f + .01f);
                break;
        }
    }
}
