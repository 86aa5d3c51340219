/*
 * Builds a modal options dialog from BatchCompare.Fields(last): one drop-down per field with its
 * label, then the cloud and report check boxes, under an explanatory label and above Compare and
 * Cancel. Ask shows it and, on OK, passes each drop-down's selected index, in field order, plus
 * the two check states to BatchCompare.FromForm. That order is the only link between a drop-down
 * and its field, so Fields and FromForm must agree on it. The field labelled "Cloud colour" is
 * owner-drawn, with swatches taken from CompareDocs.Colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Allelin
{
    /// <summary>
    /// Compare Sets: the options for comparing two sets of sheets, every sheet paired with its
    /// namesake, and whether to cloud the changes and save a report.
    /// </summary>
    internal sealed class BatchCompareOptionsDialog : SheetForm
    {
        /// <summary>
        /// Filled in the order Fields yields them; Ask reads SelectedIndex in this same order, so
        /// entry i belongs to field i.
        /// </summary>
        private readonly List<ComboBox> _combos = new();
        private readonly CheckBox _cloud = new() { Text = "Cloud the changes", AutoSize = true };
        private readonly CheckBox _report = new() { Text = "Save a Compare Report (PDF)", AutoSize = true };

        private BatchCompareOptionsDialog(string previousName, BatchCompareSettings last)
        {
            Text = "Compare Sets";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            // With GrowAndShrink and a fixed border, the dialog takes its size from its contents
            // and the user can't resize it.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var tips = new ThemedToolTip();
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true,
                Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)),
            };

            foreach (BatchCompareField field in BatchCompare.Fields(last))
            {
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(170),
                    AccessibleName = field.Label,
                };
                combo.Items.AddRange(field.Items.Select(i => (object)i).ToArray());
                combo.SelectClamped(field.Selected);
                if (field.Tip != null) tips.SetToolTip(combo, field.Tip);

                // Matched by label text. DrawColour draws the name and swatch from
                // CompareDocs.Colours at the item's index, not from the item itself, so this
                // field's items must list the colours in that same order.
                if (field.Label == "Cloud colour")
                {
                    combo.DrawMode = DrawMode.OwnerDrawFixed;
                    combo.DrawItem += DrawColour;
                }
                _combos.Add(combo);

                // The grid has two columns and fills row by row, so adding the label before its
                // drop-down puts each label on the left of its control.
                grid.Controls.Add(new Label
                {
                    Text = field.Label + ":", AutoSize = true, Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0),
                });
                combo.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
                grid.Controls.Add(combo);
            }

            _cloud.Checked = last.Cloud;
            _report.Checked = last.Report;
            tips.SetToolTip(_report, "The Compare Report: every sheet pair with its changes, new and removed sheets, and pictures of the clouded regions.");
            foreach (CheckBox check in new[] { _cloud, _report })
            {
                // An empty label fills the left cell so each check box lines up under the
                // drop-downs.
                grid.Controls.Add(new Label { AutoSize = true });
                grid.Controls.Add(check);
            }

            var compare = new Button { Text = "Compare", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
            // With right-to-left flow, Cancel, added first, sits at the right edge and Compare to
            // its left.
            buttons.Controls.AddRange(new Control[] { cancel, compare });

            var layout = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true,
                Padding = new Padding(LogicalToDeviceUnits(12)),
            };
            layout.Controls.Add(new Label
            {
                Text = BatchCompare.OptionsBody(previousName), AutoSize = true,
                MaximumSize = new Size(LogicalToDeviceUnits(380), 0),
            });
            layout.Controls.Add(grid);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            // Enter presses Compare and Esc presses Cancel; each button's DialogResult closes the
            // dialog with that result.
            AcceptButton = compare;
            CancelButton = cancel;
        }

        // A colour swatch next to its name.
        private void DrawColour(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index -1 can occur when there's no item to draw, and an item past the end of Colours
            // has no swatch; both get only the background.
            if (e.Index < 0 || e.Index >= CompareDocs.Colours.Count) return;

            (string label, string hex) = CompareDocs.Colours[e.Index];
            // The swatch is a square 6 logical pixels shorter than the item and centred
            // vertically; for an item 17 pixels tall at 96 DPI, side is 11 and it starts 3 pixels
            // down.
            int side = e.Bounds.Height - LogicalToDeviceUnits(6);
            var swatch = new Rectangle(e.Bounds.Left + LogicalToDeviceUnits(4), e.Bounds.Top + (e.Bounds.Height - side) / 2, side, side);
            using (var brush = new SolidBrush(ColorTranslator.FromHtml(hex))) e.Graphics.FillRectangle(brush, swatch);
            using (var pen = new Pen(Chrome.Border)) e.Graphics.DrawRectangle(pen, swatch);

            // The text starts 6 logical pixels after the swatch and takes the rest of the width,
            // ending in an ellipsis if it doesn't fit.
            var textBounds = new Rectangle(swatch.Right + LogicalToDeviceUnits(6), e.Bounds.Top,
                                           e.Bounds.Right - swatch.Right - LogicalToDeviceUnits(6), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, label, e.Font, textBounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }

        /// <summary>Asks for the compare options; null when cancelled.</summary>
        public static BatchCompareSettings? Ask(IWin32Window owner, string previousName, BatchCompareSettings last)
        {
            using var dialog = new BatchCompareOptionsDialog(previousName, last);
            // Any result other than OK, such as Cancel, Esc or the close box, returns null and
            // leaves the settings unchanged for the caller.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;

            // The controls are read here, before the using declaration disposes the dialog at the
            // end of the method.
            return BatchCompare.FromForm(dialog._combos.Select(c => c.SelectedIndex).ToArray(),
                                         dialog._cloud.Checked, dialog._report.Checked);
        }
    }
}
