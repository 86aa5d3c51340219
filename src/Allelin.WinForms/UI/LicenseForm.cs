/*
 * A single shared window shows the license state and lets the user enter a key, recheck the
 * license or deactivate this device, reading everything from the static Edition state. The
 * constructor stacks labels, the key row and a right-to-left button strip in one column, wires the
 * click handlers and subscribes Sync to Edition.Changed. Sync then recomputes every label text,
 * visibility and the Enter-key button from that state. The async handlers disable their button,
 * await an Edition call, stop if the window was disposed meanwhile, then post a message and
 * resync.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class LicenseForm : SheetForm
{
    /// <summary>
    /// Holds the one open window; once it has been closed and disposed, ShowShared builds a new one
    /// instead of reusing it.
    /// </summary>
    private static LicenseForm? _shared;

    public static void ShowShared(IWin32Window? owner)
    {
        if (_shared is null || _shared.IsDisposed) _shared = new LicenseForm();
        // The flag is true only when no license is stored outside developer builds, the same
        // condition that puts focus in the key box below.
        Telemetry.LicenseWindowOpened(Edition.License == null && !Edition.DeveloperBuild);
        _shared.Show();
        _shared.Activate();
        if (Edition.License == null && !Edition.DeveloperBuild) _shared._keyBox.Focus();
    }

    private readonly Label _name = new() { AutoSize = true };
    private readonly Label _status = new() { AutoSize = true };
    private readonly Label _keyLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox _keyBox = new() { PlaceholderText = "License key" };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Label _message = new() { AutoSize = true, ForeColor = Chrome.TextMuted };

    private readonly Label _price = new()
    {
        AutoSize = true,
        Text = "$149 one-time · Mac, Windows and Linux · one computer and one iPad",
    };

    private readonly Button _learnMore = new() { Text = "Learn More", AutoSize = true };
    private readonly Button _buy = new() { Text = "Buy Allelin PDF…", AutoSize = true };
    private readonly Button _firm = new() { Text = "Buying for a Firm…", AutoSize = true };
    private readonly Button _moreSeats = new() { Text = "Buy More Seats…", AutoSize = true };
    private readonly Label _seats = new() { AutoSize = true, ForeColor = Chrome.TextMuted };
    /// <summary>
    /// Sync reads this so Buy More Seats appears only when a key is needed, checkout is open and
    /// this is set.
    /// </summary>
    private bool _seatsFull;
    private readonly Button _remove = new() { Text = "Deactivate This Device", AutoSize = true };
    private readonly Button _check = new() { Text = "Check Again", AutoSize = true };
    private readonly Button _close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly FlowLayoutPanel _keyRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    /// <summary>
    /// The form cancels this when it starts closing.
    /// </summary>
    private CancellationTokenSource? _checking;

    private LicenseForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // This font is created per form and disposed in the FormClosed handler.
        _name.Font = new Font("Segoe UI Semibold", 13F);
        // These long lines wrap at this width instead of widening the form.
        var wrap = LogicalToDeviceUnits(380);
        // A height of 0 leaves height unlimited, so these labels wrap to more lines rather than
        // growing wider.
        _status.MaximumSize = _message.MaximumSize = _seats.MaximumSize = new Size(wrap, 0);
        _keyBox.Width = LogicalToDeviceUnits(260);
        _keyRow.Controls.Add(_keyBox);
        _keyRow.Controls.Add(_activate);
        _activate.Margin = new Padding(LogicalToDeviceUnits(6), 0, 0, 0);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0),
        };
        // With right-to-left flow the first control added sits rightmost, so Close is at the right
        // edge and Buy More Seats is furthest left.
        buttons.Controls.AddRange([_close, _remove, _check, _learnMore, _firm, _buy, _moreSeats]);

        // The minimum width is the wrap width plus 16 units of padding on each side, so the column
        // always fits the wrapped labels.
        var column = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(16)),
            MinimumSize = new Size(wrap + LogicalToDeviceUnits(32), 0),
        };
        _status.Margin = new Padding(3, LogicalToDeviceUnits(6), 3, LogicalToDeviceUnits(10));
        _price.Margin = new Padding(3, 0, 3, LogicalToDeviceUnits(10));
        // The order added here is the top-to-bottom order of the single column.
        foreach (var control in new Control[] { _name, _status, _price, _keyLabel, _seats, _keyRow, _message, buttons })
            column.Controls.Add(control);
        Controls.Add(column);
        AcceptButton = _activate;
        CancelButton = _close;

        _close.Click += (_, _) => Close();
        _learnMore.Click += (_, _) => UpgradePrompt.OpenLearnMore();
        _buy.Click += (_, _) => UpgradePrompt.OpenBuy("license_window");
        _firm.Click += (_, _) => UpgradePrompt.OpenFirmPacks("firm_packs");
        _moreSeats.Click += (_, _) => UpgradePrompt.OpenFirmPacks("seats_full");
        _activate.Click += async (_, _) => await ActivateAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        _check.Click += async (_, _) => await CheckAgainAsync();
        Edition.Changed += Sync;
        FormClosing += (_, _) => _checking?.Cancel();
        // Edition's event is static, so without this unsubscribe a closed form would stay
        // referenced and Sync would run against disposed controls.
        FormClosed += (_, _) => { Edition.Changed -= Sync; _name.Font.Dispose(); };
        Sync();
    }

    private void Sync()
    {
        var developer = Edition.DeveloperBuild;
        // Each flag is forced to false in developer builds, which hides the price, key row,
        // purchase buttons, Deactivate and Check Again.
        var recheck = !developer && Edition.NeedsCheck;
        var licensed = !developer && Edition.IsLicensed;
        var needsKey = !developer && Edition.License is null;
        Text = "Allelin PDF License";
        _name.Text = Edition.EditionName;
        _status.Text = UpgradeCopy.LicenseWindowStatus(
            developer,
            Edition.License,
            recheck,
            Edition.ForcedViewOnly ? TrialStatus.Expired : Edition.Trial);
        _price.Visible = needsKey;
        // The property pattern also binds a non-null license, so only a masked key is ever shown.
        _keyLabel.Text = licensed && Edition.License is { } license ? "License key:  " + LicenseKey.Mask(license.Key) : "";
        _keyLabel.Visible = licensed;
        _seats.Text = licensed ? Edition.License?.SeatsLine ?? "" : "";
        _seats.Visible = _seats.Text.Length > 0;
        _keyRow.Visible = needsKey;
        _learnMore.Visible = needsKey;
        _buy.Visible = needsKey && LicenseConfig.CheckoutOpen;
        _firm.Visible = needsKey && LicenseConfig.CheckoutOpen;
        _moreSeats.Visible = needsKey && _seatsFull && LicenseConfig.CheckoutOpen;
        _remove.Visible = !developer && Edition.License is not null;
        _check.Visible = recheck;
        _message.Visible = !developer && _message.Text.Length > 0;
        // Enter runs Activate when a key is needed, Check Again when a recheck is pending,
        // otherwise Close; for example, a licensed device needing a recheck gets Check Again.
        AcceptButton = needsKey ? _activate : recheck ? _check : _close;
    }

    private void ShowMessage(string text)
    {
        _message.Text = text;
        // An empty text hides the label, and developer builds never show messages.
        _message.Visible = !Edition.DeveloperBuild && text.Length > 0;
    }

    private async Task CheckAgainAsync()
    {
        _check.Enabled = false;
        ShowMessage("Checking…");
        var result = await Edition.RecheckAsync(force: true);
        // The window may have been closed during the await, and touching its controls then would
        // throw.
        if (IsDisposed) return;
        _check.Enabled = true;
        // Invalid shows its reason, Unavailable shows its offline text, and any other result
        // clears the message.
        ShowMessage(result is LicenseResult.Invalid(var reason) ? reason
            : result is LicenseResult.Unavailable(var offline) ? offline : "");
        Sync();
    }

    private async Task RemoveAsync()
    {
        // Read once before deactivating so the same limit feeds the confirmation and the offline
        // message.
        var limit = Edition.License?.ActivationLimit;
        // Any answer but OK, including dismissing the box, leaves the device activated.
        if (Alert.Show(this,
            "Deactivate Allelin PDF on this computer?\n\n" +
            UpgradeCopy.DeactivateDetailFor(limit),
            "Allelin PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        _remove.Enabled = false;
        try
        {
            var result = await Edition.DeactivateAsync();
            if (IsDisposed) return;
            ShowMessage(result is LicenseResult.Unavailable
                ? UpgradeCopy.DeactivateOfflineFor(limit) : "");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            if (!IsDisposed) ShowMessage("Couldn't remove it: " + ex.Message);
        }
        finally
        {
            // Re-enables the button after success or failure, unless the window is already gone.
            if (!IsDisposed) _remove.Enabled = true;
        }
        // Resyncs even after a failed deactivation so the buttons reflect whatever Edition now
        // reports.
        if (!IsDisposed) Sync();
    }
}
