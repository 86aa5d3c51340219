using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Allelin;

internal static partial class FormGridUi
{
    public const float FontPoints = 9.75f;

    private static readonly ConditionalWeakTable<Form, object> Applied = new();

    private static FormGridStyle Style => FormGridStyle.Sheet;

    public static Font DialogFont(Form form, Font value)
    {
        var points = DialogSizing.FontPoints(value.FontFamily.Name, value.SizeInPoints);
        if (points == value.SizeInPoints) return value;
        var bumped = new Font(value.FontFamily, (float)points, value.Style, GraphicsUnit.Point);
        form.Disposed += delegate { bumped.Dispose(); };
        return bumped;
    }

    public static void ApplyDialog(Form form)
    {
        if (!Applied.TryGetValue(form, out _)) Applied.Add(form, new object());
        else return;
        if (form is not SheetForm)
        { // clause 3: type size floor
            form.Font = DialogFont(form, form.Font);
        }
        // Flush pending one-shot layout so container Sizes are current.
        form.PerformLayout();
        foreach (var created in A11y.Descendants(form).OfType<TableLayoutPanel>().ToList())
            created.PerformLayout();
        form.SuspendLayout();
        try
        {
            var all = A11y.Descendants(form).ToList();
            var tables = all.OfType<TableLayoutPanel>().ToList();
            foreach (var t in tables) LabelTable(form, t);     // clause 2: one caption column
            foreach (var t in tables) OneLeftEdge(t);          // clause 3: one left edge per layer
            foreach (var f in all.OfType<FlowLayoutPanel>()) ButtonRow(form, f);   // clause 4
            foreach (var f in all.OfType<FlowLayoutPanel>()) InlineRow(f);         // clause 2: "so that " | box | " >"
            foreach (var g in all.OfType<DataGridView>()) Table(form, g);
            foreach (var l in all.OfType<ListView>()) Table(form, l);
            foreach (var b in all.OfType<ListBox>()) Table(form, b);
            foreach (var tv in all.OfType<TreeView>()) Table(form, tv);
            Retheme(form);
            FieldSkin.AttachAll(form, Style);
        }
        finally
        {
            form.ResumeLayout(true); // re-measure AutoSize labels with their new fonts
        }
        form.PerformLayout();
        GrowLabels(form);           // clause 4: wrapped label asks for its own height
        WidenCombos(form);          // clause 5: box fits its widest option
        foreach (var c in A11y.Descendants(form)
                     .Where(c => c is FlowLayoutPanel or TableLayoutPanel).Reverse().ToList())
        {
            c.PerformLayout();      // ARRANGE ran mid-resize; re-run before fitting
            if (c is FlowLayoutPanel { Dock: DockStyle.None } f && f.Controls.Count > 0)
                f.Height = Math.Max(f.Height, f.Controls.Cast<Control>().Max(c => c.Bottom + c.Margin.Bottom));
        }
        form.PerformLayout();
        CentreLabels(form);
        FitToContent(form);
        FitToScreen(form);
        A11y.Apply(form);
        A11y.LabelTree(form, null);
    }

    public static void Retheme(Form form)
    {
        Chrome.Style(form, Chrome.Canvas, Style);
        CaptionTheme.Apply(form);    // clause 8: titlebar matches the theme
        ScrollTheme.Apply(form);     // clause 9: themed scrollbars
        form.Invalidate(true);       // hues changed: every control repaints
    }

    // clause 6: the frame may shrink to its view edge-to-edge; child padding carries the clearance
    private static void FitToContent(Form form)
    {
        if (form.AutoSize || form.WindowState != FormWindowState.Normal) return;
        var width = 0;
        var height = 0;
        foreach (Control c in form.Controls)
        {
            if (!c.Visible) continue;
            var need = c.GetPreferredSize(Size.Empty);
            width = Math.Max(width, c.Dock is DockStyle.Top or DockStyle.Bottom or DockStyle.Fill ? need.Width : c.Left + need.Width);
            height = Math.Max(height, c.Dock is DockStyle.Left or DockStyle.Right or DockStyle.Fill ? need.Height : c.Top + need.Height);
        }
        if (width == 0 && height == 0) return;
        var frame = form.Size - form.ClientSize;
        var work = Screen.FromControl(form).WorkingArea;
        var resizable = form.FormBorderStyle is FormBorderStyle.Sizable or FormBorderStyle.SizableToolWindow;
        var fit = DialogSizing.Fit(
            form.ClientSize.Width, form.ClientSize.Height,
            Math.Max(0, form.MinimumSize.Width - frame.Width), Math.Max(0, form.MinimumSize.Height - frame.Height),
            width, height,
            work.Width - frame.Width, work.Height - frame.Height);
        if (resizable) form.MinimumSize = new Size(fit.Item3 + frame.Width, fit.Item4 + frame.Height);
        form.ClientSize = new Size(fit.Item1, fit.Item2);
    }

    private static int Px(Control c, double logical) => c.LogicalToDeviceUnits((int)Math.Round(logical));

    // Collect each row's caption into one column right of the gutter, sharing the
    // single right-aligned gap clause 2 sets; the field keeps the column's own left edge.
    private static void LabelTable(Form form, TableLayoutPanel table)
    {
        if (table.ColumnCount < 2) return;
        var rows = new List<(Label caption, Control field)>();
        var fields = Math.Max(table.RowCount, table.GetRowHeights().Length);
        for (var r = 0; r < fields; r++)
            if (table.GetControlFromPosition(0, r) is Label caption && table.GetControlFromPosition(1, r) is { } field
                && table.GetColumnSpan(caption) <= 1 && !string.IsNullOrWhiteSpace(caption.Text))
                rows.Add((caption, field));
        if (rows.Count == 0) return;

        var style = Style;
        var width = Px(table, style.LabelWidth);
        var gutter = Px(table, style.Gutter);
        var texts = rows.Select(r => FormGridLayout.LabelText(style, r.caption.Text)).ToList();
        var widest = texts.Max(t => TextRenderer.MeasureText(t, form.Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
        var fits = widest <= width;
        var height = Px(table, style.FieldHeight);
        // Row pitch is RowSpacing, clause 2 counts the gap only between elements,
        // so half rides each side.
        var half = Px(table, style.RowSpacing / 2d);

        for (var i = 0; i < rows.Count; i++)
        {
            var (caption, field) = rows[i];
            caption.Text = texts[i];
            caption.AutoEllipsis = fits;
            caption.TextAlign = ContentAlignment.MiddleRight;
            caption.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            caption.Margin = new Padding(0, half, gutter, half); // clause 2: one right-aligned gap
            if (fits)
            {
                caption.AutoSize = false;
                caption.Size = new Size(width, height);
            }
            else
            {
                caption.AutoSize = false; // one assignment: AutoSize setter resets Size
                caption.Size = new Size(widest + Px(table, 6), height);
            }
            field.Margin = new Padding(0, half, field.Margin.Right, half);
            if (field is TextBox box && !box.Multiline) { box.AutoSize = false; box.Height = height; }
        }

        if (fits && table.ColumnStyles.Count > 0)
            table.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, width + gutter);
        if (ReferenceEquals(table.Parent, form))
        {
            var pad = table.Padding.All;
            if (pad > 0 && pad <= 16) table.Padding = new Padding(Px(table, style.MarginLeft));
        }
    }

    // Small left margins are dropped so each layer keeps one left edge; single-line
    // text boxes and combo boxes take half the row spacing above and below.
    private static void OneLeftEdge(TableLayoutPanel table)
    {
        var pitch = Px(table, Style.RowSpacing / 2d);
        foreach (Control control in table.Controls)
        {
            if (control.Margin.Left != 0 && control.Margin.Left <= 3)
                control.Margin = new Padding(0, control.Margin.Top, control.Margin.Right, control.Margin.Bottom);
            if (control is TextBox { Multiline: false } or ComboBox)
                control.Margin = new Padding(control.Margin.Left, pitch, control.Margin.Right, pitch);
        }
    }

    // clause 2: a row's label centres on its field — top and bottom margins balanced in
    // device units. A TableLayoutPanel row instead anchors its label Top | Left.
    public static void CentreLabels(Control root)
    {
        bool CentreOnce()
        {
            var centred = false;
            foreach (var panel in A11y.Descendants(root).Where(c => c is TableLayoutPanel or FlowLayoutPanel).ToList())
            {
                var children = panel.Controls.Cast<Control>().Where(c => c.Visible).ToList();
                if (panel is FlowLayoutPanel { AutoSize: true } && children.Count > 0)
                {
                    var tall = children.Max(c => c.Bottom + c.Margin.Bottom);
                    if (tall > panel.Height)
                    {
                        panel.MinimumSize = new Size(panel.MinimumSize.Width, tall);
                        centred = true;
                    }
                }
                foreach (var field in children.Where(c => c is TextBox { Multiline: false } or ComboBox or NumericUpDown or DateTimePicker))
                {
                    var label = children.OfType<Label>()
                        .Where(l => l.Right <= field.Left + 1 && l.Bottom > field.Top && l.Top < field.Bottom)
                        .OrderBy(l => field.Left - l.Right)
                        .FirstOrDefault();
                    if (label is null) continue;
                    var delta = (field.Top * 2 + field.Height - label.Top * 2 - label.Height) / 2;
                    if (delta == 0) continue;
                    if (panel is TableLayoutPanel && label.Dock == DockStyle.None && !label.Anchor.HasFlag(AnchorStyles.Top))
                    {
                        label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                        centred = true;
                    }
                    else if (label.Margin.Top + delta >= 0)
                    {
                        label.Margin = new Padding(label.Margin.Left, label.Margin.Top + delta,
                            label.Margin.Right, Math.Max(0, label.Margin.Bottom - delta));
                        centred = true;
                    }
                }
            }
            return centred;
        }
        for (var pass = 0; pass < 3 && CentreOnce(); pass++) root.PerformLayout();
    }

    // clause 5: a drop-down list fits its widest option; boxes anchored to the right
    // edge keep their width.
    private static void WidenCombos(Form form)
    {
        foreach (var box in A11y.Descendants(form).OfType<ComboBox>().Where(b =>
                     b.DropDownStyle == ComboBoxStyle.DropDownList && b.Dock == DockStyle.None
                     && !b.Anchor.HasFlag(AnchorStyles.Right) && b.Items.Count > 0).ToList())
        {
            var widest = box.Items.Cast<object>().Max(i => TextRenderer.MeasureText(box.GetItemText(i), box.Font).Width);
            var wanted = widest + Px(box, 30);
            box.Width = Math.Max(box.Width, Math.Min(wanted, Px(box, 360)));
        }
    }

    // Clause 6: a dialog larger than the working area is clamped to it and its view
    // gains a scrollbar (clause 9).
    private static void FitToScreen(Form form)
    {
        var area = Screen.FromControl(form).WorkingArea;
        if (form.Width <= area.Width && form.Height <= area.Height) return;
        var scroller = new Size(
            Math.Min(form.Width + SystemInformation.VerticalScrollBarWidth, area.Width),
            Math.Min(form.Height, area.Height));
        form.AutoSize = false; // one assignment: AutoSize setter resets Size
        form.AutoScroll = true;
        form.Size = scroller;
        ScrollTheme.Apply(form); // the newly-appeared bar is themed too
    }

    // clause 4: a fixed-size wrapping label grows to its measured height
    private static void GrowLabels(Form form)
    {
        foreach (var label in A11y.Descendants(form).OfType<Label>()
                     .Where(l => !l.AutoSize && !l.AutoEllipsis && l.Width > 0 && l.Text.Length > 0).ToList())
        {
            var wanted = TextRenderer.MeasureText(label.Text, label.Font,
                new Size(label.ClientSize.Width - label.Padding.Horizontal, 0),
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height + label.Padding.Vertical;
            if (wanted > label.Height) label.Height = wanted;
        }
    }

    // clause 2: in a row of labels and fields, fields drop their vertical margins and
    // labels centre on the field height.
    private static void InlineRow(FlowLayoutPanel flow)
    {
        if (flow.Controls.Count == 0) return;
        if (flow.FlowDirection == FlowDirection.TopDown)
        {
            foreach (Control c in flow.Controls)
                c.Margin = new Padding(0, c.Margin.Top, c.Margin.Right, c.Margin.Bottom);
        }
        else if (flow.FlowDirection == FlowDirection.LeftToRight)
        { // the leftmost cell's margin is where the band starts
            var first = flow.Controls[0];
            first.Margin = new Padding(0, first.Margin.Top, first.Margin.Right, first.Margin.Bottom);
        }
        var fields = flow.Controls.Cast<Control>().Where(c => c is TextBox { Multiline: false } or ComboBox or NumericUpDown or DateTimePicker).ToList();
        if (fields.Count == 0 || !flow.Controls.OfType<Label>().Any()) return;
        var height = Px(flow, Style.FieldHeight);
        foreach (Control c in fields) c.Margin = new Padding(c.Margin.Left, 0, c.Margin.Right, 0);
        foreach (var label in flow.Controls.OfType<Label>())
            label.Margin = new Padding(label.Margin.Left, Math.Max(0, (height - label.PreferredHeight) / 2),
                label.Margin.Right, 0);
    }

    // clause 4: one horizontal band, the accept button last in flow order, column gap between buttons
    private static void ButtonRow(Form form, FlowLayoutPanel flow)
    {
        if (flow.Controls.Count == 0 || !flow.Controls.Cast<Control>().All(c => c is Button)) return;
        var style = Style;
        flow.WrapContents = false;
        if (form.AcceptButton is Button accept && accept.Parent == flow && flow.Controls.Count > 1)
            flow.Controls.SetChildIndex(accept, flow.FlowDirection == FlowDirection.RightToLeft ? 0 : flow.Controls.Count - 1);
        foreach (Button b in flow.Controls)
        { // DPI-scaled minimum size
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink; // long captions widen instead of ellipsing
            b.MinimumSize = new Size(Px(flow, 80), Px(flow, style.ButtonHeight));
            b.Margin = flow.FlowDirection == FlowDirection.RightToLeft
                ? new Padding(Px(flow, style.ButtonSpacing), b.Margin.Top, 0, b.Margin.Bottom)
                : new Padding(0, b.Margin.Top, Px(flow, style.ButtonSpacing), b.Margin.Bottom);
        }
    }
}
