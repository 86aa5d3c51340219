/*
 * Builds and maintains the Connected Accounts panel: a two-column table with a row for each
 * offered provider, followed by indented rows for that provider's accounts. The panel is rebuilt
 * from scratch whenever the shared account list changes or a sign-in starts or ends. Build must be
 * called once with the hosting form before anything else; it subscribes to CloudAccounts.Changed,
 * and when the form closes it unsubscribes and cancels any running sign-in. Only one sign-in can
 * run at a time: _flow and _flowProvider mark it, which disables the other buttons and puts a
 * Cancel button in that provider's row.
 */
namespace Allelin;

using System.Diagnostics;

/// Preferences → Connected Accounts: lists each offered provider with its accounts, and offers
/// sign-in, sign-out and clearing the cloud cache.
internal sealed class CloudAccountsOptions
{
    /// <summary>
    /// Names go in the left column and controls in the right; the full-width rows span both
    /// columns.
    /// </summary>
    private readonly TableLayoutPanel _panel = new() { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    /// <summary>
    /// These three controls live across every Rebuild: they are removed and added back, never
    /// disposed.
    /// </summary>
    private readonly Label _count = new() { AutoSize = true, ForeColor = Chrome.TextMuted, UseMnemonic = false };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Chrome.TextMuted, UseMnemonic = false };
    private readonly Button _clear = new() { Text = "Clear Cloud Cache…", AutoSize = true };
    private Form? _owner;
    /// <summary>
    /// Non-null only while a sign-in runs, and while it is set every Sign In and Sign Out button is
    /// disabled.
    /// </summary>
    private CancellationTokenSource? _flow;
    /// <summary>
    /// This provider's row shows a waiting label and Cancel in place of Sign In.
    /// </summary>
    private CloudProvider? _flowProvider;
    /// <summary>
    /// Holds the last sign-in failure so it survives rebuilds; starting a new sign-in clears it.
    /// </summary>
    private string _message = "";

    /// Raised when a sign-in succeeds.
    public event Action<CloudAccount>? AccountAdded;

    public Control Build(Form owner)
    {
        _owner = owner;
        // Rows are built programmatically, so keep this panel at its parent's edges rather than at
        // the control's default 3px margin.
        _panel.Margin = new Padding(0);
        // Long messages wrap at 440 logical pixels, scaled to the owner's DPI.
        _status.MaximumSize = new Size(owner.LogicalToDeviceUnits(440), 0);
        _clear.Click += (_, _) => _ = ClearCacheAsync();
        Rebuild();
        // The hosting form detaches when it closes.
        CloudAccounts.Changed += OnChanged;
        owner.FormClosed += (_, _) =>
        {
            CloudAccounts.Changed -= OnChanged;
            // Signals the running sign-in's token so it can stop once the window is gone.
            _flow?.Cancel();
        };
        return _panel;
    }

    private void OnChanged()
    {
        var owner = _owner;
        if (owner is null || owner.IsDisposed) return;
        // Changed may arrive off the UI thread, so the rebuild is marshalled with BeginInvoke; a
        // missing or disposed owner skips it entirely.
        if (owner.InvokeRequired) owner.BeginInvoke(Rebuild);
        else Rebuild();
    }

    private static CloudAccounts? Accounts => CloudAccounts.Shared;

    private void Rebuild()
    {
        var owner = _owner;
        if (owner is null || owner.IsDisposed) return;
        _panel.SuspendLayout();
        // The list is copied first because disposing a child removes it from the collection being
        // walked.
        foreach (var child in _panel.Controls.Cast<Control>().ToList())
            if (!ReferenceEquals(child, _count) && !ReferenceEquals(child, _status) && !ReferenceEquals(child, _clear))
                child.Dispose();
        // Clear also detaches the three long-lived controls, which are added back further down.
        _panel.Controls.Clear();
        _panel.RowStyles.Clear();

        var wrap = owner.LogicalToDeviceUnits(440);
        var intro = new Label
        {
            Text = "Sign in to a service in your browser. JalneTro keeps the sign-in on this computer only.",
            AutoSize = true,
            MaximumSize = new Size(wrap, 0),
            Margin = new Padding(3, 3, 3, 8),
            UseMnemonic = false
        };
        _panel.Controls.Add(intro);
        _panel.SetColumnSpan(intro, 2);

        // Without a shared account store the list is empty, so each provider shows only its own
        // control.
        var all = Accounts?.All ?? Array.Empty<CloudAccount>();
        _count.Text = CloudWords.AccountCount(all.Count);
        _panel.Controls.Add(_count);
        _panel.SetColumnSpan(_count, 2);

        // Each offered provider gets one row holding its name and the control from
        // ProviderControl.
        foreach (var offered in CloudProviders.Offered)
        {
            var provider = offered.Provider;
            var name = new Label
            {
                Text = offered.DisplayName,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 12, 3),
                UseMnemonic = false
            };
            _panel.Controls.Add(name);
            _panel.Controls.Add(ProviderControl(provider));

            // One account per provider is the product rule, but the list stays honest if that ever
            // stops being true.
            foreach (var account in all.Where(a => a.Provider == provider))
            {
                var who = new Label
                {
                    Text = account.SignedOut ? CloudWords.AccountRow(account.Who, "Signed out") : account.Who,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    ForeColor = account.SignedOut ? Chrome.TextMuted : Chrome.Text,
                    Margin = new Padding(16, 4, 12, 3),
                    UseMnemonic = false
                };
                _panel.Controls.Add(who);
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                if (account.SignedOut)
                {
                    // Signing in again needs configured credentials and no other sign-in in
                    // progress.
                    var signIn = new Button { Text = "Sign In Again", AutoSize = true, Enabled = _flow is null && CloudConfig.IsConfigured(provider) };
                    signIn.AccessibleName = $"Sign In Again, {offered.DisplayName} {account.Who}";
                    signIn.Click += (_, _) => _ = SignInAsync(provider);
                    row.Controls.Add(signIn);
                }
                var signOut = new Button { Text = "Sign Out", AutoSize = true, Enabled = _flow is null };
                signOut.AccessibleName = $"Sign Out, {offered.DisplayName} {account.Who}";
                // The lambda captures this loop's account, so each button signs out its own row.
                signOut.Click += (_, _) => _ = SignOutAsync(account);
                row.Controls.Add(signOut);
                _panel.Controls.Add(row);
            }
        }

        _status.Text = _message;
        // The blank labels fill the left column, which keeps the status text and the Clear button
        // in the right column.
        _panel.Controls.Add(new Label { AutoSize = true });
        _panel.Controls.Add(_status);
        _clear.Margin = new Padding(3, 12, 3, 3);
        // Without a cache there is nothing to clear, so the button is disabled.
        _clear.Enabled = CloudCache.Shared is not null;
        _panel.Controls.Add(new Label { AutoSize = true });
        _panel.Controls.Add(_clear);
        _panel.ResumeLayout();
    }

    private Control ProviderControl(CloudProvider p)
    {
        var info = CloudProviders.Info(p);
        // A build that shipped without credentials can still show what an account was called and
        // forget it from this computer.
        if (!CloudConfig.IsConfigured(p))
            return new Label
            {
                Text = "Not set up in this build",
                AutoSize = true,
                ForeColor = Chrome.TextMuted,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 3, 3),
                UseMnemonic = false
            };
        var holder = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        // The provider currently signing in gets a waiting label and Cancel instead of a Sign In
        // button.
        if (_flowProvider == p)
        {
            holder.Controls.Add(new Label
            {
                Text = "Waiting for the browser…",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 8, 3),
                UseMnemonic = false
            });
            var cancel = new Button { Text = "Cancel", AutoSize = true, AccessibleName = $"Cancel the {info.DisplayName} sign-in" };
            // Cancel only signals the token; the row goes back to normal when the finally block in
            // SignInAsync rebuilds.
            cancel.Click += (_, _) => _flow?.Cancel();
            holder.Controls.Add(cancel);
            return holder;
        }
        var signIn = new Button
        {
            Text = "Sign In…",
            AutoSize = true,
            Enabled = _flow is null,
            AccessibleName = $"Sign In… {info.DisplayName}"
        };
        signIn.Click += (_, _) => _ = SignInAsync(p);
        holder.Controls.Add(signIn);
        return holder;
    }

    public static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of trying to
            // run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No browser to open; the sign-in then fails on its own rather than here.
        }
    }

    public async Task SignInAsync(CloudProvider p)
    {
        // A request made while another sign-in runs, or when there is no account store, is
        // silently ignored.
        if (_flow is not null || Accounts is not { } accounts) return;
        _flow = new CancellationTokenSource();
        _flowProvider = p;
        _message = "";
        // The rebuild happens before the await so the waiting row and the disabled buttons appear
        // at once.
        Rebuild();
        try
        {
            var account = await CloudSignIn.RunAsync(p, accounts, OpenBrowser, _flow.Token);
            Telemetry.Count("cloud", "signed_in_" + CloudProviders.Id(p));
            // AccountAdded fires only when RunAsync returns an account without throwing.
            AccountAdded?.Invoke(account);
        }
        catch (CloudException ex)
        {
            // A CloudException gets a worded reason; any other exception falls through to its raw
            // message.
            _message = CloudSignIn.Reason(ex);
        }
        catch (Exception ex)
        {
            _message = "Couldn't sign in: " + ex.Message;
        }
        finally
        {
            // This runs after success, failure and cancellation alike, so the flow state always
            // resets and the buttons come back enabled.
            _flow?.Dispose();
            _flow = null;
            _flowProvider = null;
            Rebuild();
        }
    }

    private async Task SignOutAsync(CloudAccount account)
    {
        if (Accounts is not { } accounts || _owner is null) return;
        // The sign-out goes ahead only when the user answers OK.
        if (Alert.Show(_owner, CloudWords.SignOutQuestion(account.ProviderName, account.Who)
                + "\n\nDocuments already open stay open. Their next Save asks you to sign in again before it uploads.",
            Edition.DisplayName, System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning)
            != DialogResult.OK) return;
        // There is no Rebuild call here, so the panel relies on OnChanged to show the result.
        await CloudSignIn.SignOutAsync(accounts, account);
    }

    private async Task ClearCacheAsync()
    {
        var cache = CloudCache.Shared;
        if (cache is null || _owner is null) return;
        // Paths open in windows are left out of both the size count and the clear.
        var open = OpenDocuments();
        // Measuring and clearing run on the thread pool so the dialog stays responsive while files
        // are scanned.
        var total = await Task.Run(() => cache.ClearableBytes(open));
        // A total of zero gets an information box instead of a confirmation.
        if (total == 0)
        {
            Alert.Show(_owner, "There are no cloud files to remove.", Edition.DisplayName,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        if (Alert.Show(_owner, "Clear the cloud cache?\n\n" + CloudWords.ClearCacheDetail(total),
            Edition.DisplayName, System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning)
            != DialogResult.OK) return;
        await Task.Run(() => cache.Clear(open));
    }

    /// Every path some open window is bound to, so Settings never yanks a file out from under one.
    public static Func<string, bool> OpenDocuments()
    {
        // Windows without a document path are skipped; paths are normalised with GetFullPath and
        // compared with CloudOrigins.PathComparer so differently written paths to one file match.
        var paths = Application.OpenForms.OfType<MainForm>().Select(f => f.DocumentPath).OfType<string>()
            .Select(Path.GetFullPath).ToHashSet(CloudOrigins.PathComparer);
        // The set is captured now, so windows opened after this call are not included.
        return p => paths.Contains(Path.GetFullPath(p));
    }
}
