/*
 * Puts the Connected Accounts page in a modal dialog of fixed style that sizes itself to its
 * content, with a single Done button. ShowFor creates the dialog, optionally hooks an AccountAdded
 * handler, and, if a provider is passed, starts that provider's sign-in from the Shown event so
 * the browser opens only once the dialog is on screen.
 */
namespace Allelin;

/// A standalone window hosting the Connected Accounts page built by <see cref="CloudAccountsOptions"/>.
internal sealed class CloudAccountsForm : SheetForm
{
    private readonly CloudAccountsOptions _options = new();

    private CloudAccountsForm()
    {
        Text = "Connected Accounts";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var panel = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(20))
        };
        // Build gets this form so the page can scale its wrap width to the form's DPI and detach
        // from CloudAccounts.Changed when the form closes.
        panel.Controls.Add(_options.Build(this));
        var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
        var footer = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0)
        };
        footer.Controls.Add(done);
        panel.Controls.Add(footer);
        Controls.Add(panel);
        // Done is both the accept and the cancel button, so Enter and Escape both close the dialog
        // through it.
        AcceptButton = done;
        CancelButton = done;
    }

    /// Shows the window; with a provider given, its sign-in starts as soon as the window appears.
    public static void ShowFor(IWin32Window owner, Action<CloudAccount>? added = null, CloudProvider? signInNow = null)
    {
        using var form = new CloudAccountsForm();
        if (added is not null) form._options.AccountAdded += added;
        // The task is discarded, which is acceptable because SignInAsync catches every exception
        // itself and reports it in the page's status line.
        if (signInNow is { } p) form.Shown += (_, _) => _ = form._options.SignInAsync(p);
        form.ShowDialog(owner);
    }
}
