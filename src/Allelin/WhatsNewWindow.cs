using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// Help ▸ What's New: the release notes bundled in the Help folder beside the application, shown in a
/// window of their own. Links between the help pages stay in the window; every other address, and the
/// notes themselves where the build carries none (the site's release notes), opens in the browser.
/// One window for the whole app: choosing the item again brings the open one forward.
/// </summary>
internal sealed class WhatsNewWindow : SheetForm
{
    private static WhatsNewWindow? _shared;

    /// <summary>The browser inside the window.</summary>
    private readonly WebView2 _view;

    /// <summary>The notes' address, a file address in the help folder.</summary>
    private readonly string _notes;

    /// <summary>The help folder: navigation is confined to the files in it.</summary>
    private readonly string _folder;

    public static void Open(IWin32Window? owner)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var target = HelpText.WhatsNewTarget(baseDirectory);
        var folder = Path.GetDirectoryName(HelpText.WhatsNewPath(baseDirectory))!;
        var address = Uri.TryCreate(target, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : target;
        if (!HelpText.StaysInHelpWindow(address, folder))
        {
            OpenInBrowser(address);
            return;
        }
        if (_shared is null || _shared.IsDisposed) _shared = new WhatsNewWindow(address, folder);
        if (!_shared.Visible) _shared.Show(owner);
        if (_shared.WindowState == FormWindowState.Minimized) _shared.WindowState = FormWindowState.Normal;
        _shared.Activate();
    }

    private static void OpenInBrowser(string address)
    {
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException) { }
    }

    private WhatsNewWindow(string notes, string folder)
    {
        _notes = notes;
        _folder = folder;
        _view = new WebView2 { Dock = DockStyle.Fill, AccessibleName = HelpText.WhatsNewTitle };
        Text = HelpText.WhatsNewTitle;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Ui();
        Size = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(640));
        MinimumSize = new Size(LogicalToDeviceUnits(420), LogicalToDeviceUnits(320));
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }
        Controls.Add(_view);
        Load += async (_, _) =>
        {
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync();
                await _view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                var core = _view.CoreWebView2!;
                // The help pages link to each other; anything else belongs to the browser.
                core.NavigationStarting += (_, e) =>
                {
                    if (HelpText.StaysInHelpWindow(e.Uri, _folder)) return;
                    e.Cancel = true;
                    OpenInBrowser(e.Uri);
                };
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.Navigate(_notes);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // No browser to show them in here: the notes open in the system's.
                Close();
                OpenInBrowser(_notes);
            }
            catch (COMException e) when (e.HResult == unchecked((int)0x80004004))
            {
                // The window closed while the browser was still starting.
            }
        };
    }
}
