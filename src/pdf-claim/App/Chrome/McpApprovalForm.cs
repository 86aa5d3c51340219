using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Allelin;

// The MCP approval, raised as a sheet over the main window. The answer is recorded only from the form's own
// button clicks or its closing.
internal sealed class McpApprovalForm : SheetForm, IMcpApproval
{
    private Action<bool, bool>? _answer;
    private readonly ListView _list;
    private readonly CheckBox? _draft;

    // Set once the request is settled or withdrawn, so a later close fires nothing.
    private bool _dismissed;
    private bool _closing;

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    public static McpApprovalForm Open(IWin32Window owner, McpApprovalRequest request, Action<bool, bool> answer)
    {
        var form = new McpApprovalForm(request, answer);

        // IsDisposed must pass first: a disposed Form still casts and reports its last cached Visible value.
        if (owner is Form ownerForm && !ownerForm.IsDisposed && ownerForm.Visible)
        {
            if (ownerForm.WindowState == FormWindowState.Minimized)
            {
                ownerForm.WindowState = FormWindowState.Normal; ownerForm.Activate();
            }

            form.Show(ownerForm);
            FlashWindow(ownerForm);
        }
        else
        {
            // Without a usable owner, keep the sheet on top so it is not lost behind other windows.
            form.TopMost = true;
            form.Show();
        }

        FlashWindow(form);
        return form;
    }

    private McpApprovalForm(McpApprovalRequest request, Action<bool, bool> answer)
    {
        _answer = answer;
        var view = new McpApprovalView(request);
        Text = view.Title;
        AccessibleName = view.Title;
        AccessibleRole = AccessibleRole.Dialog;

        // A dialog: Esc and the buttons are how it ends.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        BackColor = Chrome.Surface;
        ForeColor = Chrome.Text;

        // Size to the content, then width-constrain the text labels.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var textWidth = LogicalToDeviceUnits(520);
        var gap = LogicalToDeviceUnits(16);

        var content = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(gap), BackColor = Chrome.Surface };

        var heading = new Label
        {
            Text = view.Title,
            AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)),
            AccessibleName = view.Title,
            ForeColor = Chrome.Text
        };

        var bold = new Font(Font, FontStyle.Bold);
        heading.Font = bold;
        Disposed += (_, _) => bold.Dispose();

        var summary = new Label
        {
            Text = view.Summary,
            AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8)),
            AccessibleName = "Summary",
            AccessibleDescription = view.Summary,
            ForeColor = Chrome.Text
        };

        _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None,
            BorderStyle = BorderStyle.FixedSingle,
            MultiSelect = false,
            HideSelection = true,
            ShowItemToolTips = true,
            Scrollable = true,
            Width = textWidth,
            BackColor = Chrome.Surface,
            ForeColor = Chrome.Text,
            AccessibleName = view.ListName,
            AccessibleDescription = $"{view.Rows.Count} changes",
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8))
        };
        var labelWidth = LogicalToDeviceUnits(84);
        _list.Columns.Add(new ColumnHeader { Text = "Sheet", Width = labelWidth });
        _list.Columns.Add(new ColumnHeader { Text = "Change", Width = textWidth - labelWidth - SystemInformation.VerticalScrollBarWidth - LogicalToDeviceUnits(6) });
        _list.Items.Clear();
        for (var i = 0; i < view.Rows.Count; i++)
        {
            var (label, text) = view.Rows[i];
            var row = new ListViewItem(new[] { label, text })
            {
                ToolTipText = text,
                UseItemStyleForSubItems = false
            };

            // The label column reads quieter; the change itself reads at full strength.
            row.SubItems[0].ForeColor = Chrome.TextMuted;
            if (view.RowDeletes[i])
            {
                row.SubItems[1].ForeColor = Color.FromArgb(196, 43, 28);
            }

            _list.Items.Add(row);
        }

        // At most nine rows show before the list scrolls.
        var visibleRows = Math.Min(Math.Max(view.Rows.Count, 1), 9);
        _list.Height = LogicalToDeviceUnits(24) * visibleRows + LogicalToDeviceUnits(6);

        content.Controls.Add(heading);
        content.Controls.Add(summary);
        content.Controls.Add(_list);

        if (view.More is not null)
        {
            content.Controls.Add(new Label
            {
                Text = view.More,
                AutoSize = true,
                ForeColor = Chrome.TextMuted,
                AccessibleName = view.MoreAccessibleName,
                Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8))
            });
        }

        // The undo line comes before the buttons, so it is read before the decision.
        content.Controls.Add(new Label
        {
            Text = view.UndoLine,
            AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            ForeColor = Chrome.TextMuted,
            AccessibleName = "Undo",
            AccessibleDescription = view.UndoLine,
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(12))
        });

        // Deny is the cancel button: Escape runs the same route.
        var deny = new Button { Text = "Deny", AutoSize = true, DialogResult = DialogResult.Cancel, AccessibleName = "Deny the change", AccessibleDescription = "Escape", MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };
        var allow = new Button { Text = McpApprovalView.AllowFor(view.DraftTicked), AutoSize = true, AccessibleName = "Allow the change", AccessibleDescription = "Enter", MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };

        if (view.DraftBox is { } box)
        {
            _draft = new CheckBox { Text = box, Checked = view.DraftTicked, AutoSize = true, MaximumSize = new Size(textWidth, 0), ForeColor = Chrome.Text, AccessibleName = box, Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(12)) };
            new ToolTip().SetToolTip(_draft, "Its markups go on a Draft layer. Nothing more is asked until you Accept All or Discard from the band on the window.");
            _draft.CheckedChanged += (_, _) => allow.Text = McpApprovalView.AllowFor(_draft.Checked);
            content.Controls.Add(_draft);
        }

        // Allow is the accept button and Deny the cancel button, laid out right to left.
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Right, Margin = new Padding(0) };
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.WrapContents = false;
        buttons.Controls.Add(allow);
        buttons.Controls.Add(deny);
        deny.Margin = new Padding(0, 0, LogicalToDeviceUnits(12), 0);
        allow.Margin = new Padding(0);
        content.Controls.Add(buttons);

        Controls.Add(content);
        AcceptButton = allow;
        CancelButton = deny;
        ActiveControl = allow;

        // Allow is armed one second after the sheet is shown, so a keystroke already on its way cannot answer it.
        var armed = false;

        // Set when the mouse went down on Allow, so a deliberate click answers even before arming.
        var clicked = false;
        var arm = new System.Windows.Forms.Timer { Interval = 1000 };
        arm.Tick += (_, _) =>
        {
            armed = true;
            arm.Stop();
        };
        Shown += (_, _) => arm.Start();
        FormClosed += (_, _) => arm.Dispose();

        allow.MouseDown += (_, _) => clicked = true;
        allow.Click += (_, _) =>
        {
            if (!armed && !clicked) { return; }
            clicked = false;
            Finish(true);
        };

        deny.Click += (_, _) => Finish(false);

        // A close from any other route refuses rather than leaving the reply blank.
        FormClosed += (_, _) =>
        {
            if (!_dismissed) { _dismissed = true; Finish(false); }
        };
    }

    private void Finish(bool ok)
    {
        // Cleared before running so the request cannot be answered twice.
        var answer = _answer;
        _answer = null;

        var applied = ok && _draft?.Checked == true;

        // The sheet closes before the answer is delivered, so a caller reacting to it already sees the sheet gone.
        if (!IsDisposed && Visible && !Disposing && !_closing)
        {
            _closing = true;
            Close();
        }

        answer?.Invoke(ok, applied);
    }

    // Withdraws the request: the sheet closes without delivering any answer.
    public void Dismiss()
    {
        _answer = null;
        _dismissed = true;
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(() =>
            {
                if (!IsDisposed) { Close(); }
            });
        }
        else
        {
            Close();
        }
    }

    // The sheet takes the focus when shown.
    protected override bool ShowWithoutActivation => false;

    // Flashes the caption and taskbar button until the window comes to the foreground.
    private static void FlashWindow(Form form)
    {
        try
        {
            FlashInfo info = new()
            {
                cbSize = (uint)Marshal.SizeOf<FlashInfo>(),
                hwnd = form.Handle,
                dwFlags = 4 | 2 | 8 | 1,
                uCount = 3,
                dwTimeout = 0
            };
            _ = FlashWindowEx(ref info);
        }
        catch (Exception ex) when (ex is Win32Exception or EntryPointNotFoundException or DllNotFoundException)
        {
            // A missing signal is not a failed request.
        }
    }
}
