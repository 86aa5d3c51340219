/*
 * Raises row heights in grids, list views, list boxes and tree views to the Px value of
 * Style.TableRowHeight for the owner control, never shrinking taller rows except the grid's row
 * template.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

internal static partial class FormGridUi
{
    public static void Table(Control owner, DataGridView grid)
    {
        var row = Px(owner, Style.TableRowHeight); // one typographic height band
        grid.RowTemplate.Height = row;
        // Automatic header sizing would override the height set on the next line, so it is turned
        // off first.
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, row);
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        grid.DefaultCellStyle.Padding = new Padding(Px(owner, Style.CellInset), 0, Px(owner, Style.CellInset), 0);
        // The row template applies only to rows added later, so existing rows are raised here.
        foreach (DataGridViewRow r in grid.Rows)
            if (r.Height < row) r.Height = row;
    }

    public static void Table(Control owner, ListView list)
    {
        if (list.View != System.Windows.Forms.View.Details || list.SmallImageList is not null) return;
        // In Details view, rows are at least as tall as the small images, so a one-pixel-wide list
        // sets the height.
        list.SmallImageList = new ImageList { ImageSize = new Size(1, Px(owner, Style.TableRowHeight)) };
        // This image list is created here, so it is disposed with the list.
        list.Disposed += delegate { list.SmallImageList?.Dispose(); };
    }

    public static void Table(Control owner, ListBox box)
    {
        if (box.DrawMode == DrawMode.OwnerDrawFixed)
            box.ItemHeight = Math.Max(box.ItemHeight, Px(owner, Style.TableRowHeight));
    }

    public static void Table(Control owner, TreeView tree) =>
        tree.ItemHeight = Math.Max(tree.ItemHeight, Px(owner, Style.TableRowHeight));
}
