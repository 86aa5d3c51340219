using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>Shows a PDF in WebView2 and opens the browser's print dialog on it.</summary>
internal sealed class PrintWindow : SheetForm
{
    /// <summary>The browser inside the window.</summary>
    private readonly WebView2 _view;

    /// <summary>The file being shown; navigation is confined to it.</summary>
    private readonly Uri _file;

    /// <summary>Opens the print dialog on a PDF.</summary>
    /// <param name="owner">Owner window, or null.</param>
    /// <param name="path">The PDF to show.</param>
    /// <param name="dataFolder">WebView2 user data folder.</param>
    /// <param name="temporary">Delete the file when the window closes.</param>
    public static void Open(IWin32Window? owner, string path, string dataFolder, bool temporary = false) => new PrintWindow(path, dataFolder, temporary).Show(owner);

    /// <summary>Opens the print dialog and waits until the window closes.</summary>
    public static Task OpenAndWaitAsync(IWin32Window? owner, string path, string dataFolder)
    {
        var done = new TaskCompletionSource();
        var window = new PrintWindow(path, dataFolder, temporary: true);
        window.FormClosed += (_, _) => done.TrySetResult();
        window.Show(owner);
        return done.Task;
    }

    /// <summary>Created by <see cref="Open"/> and <see cref="OpenAndWaitAsync"/>.</summary>
    private PrintWindow(string path, string dataFolder, bool temporary)
    {
        _file = new Uri(path);
        _view = new WebView2 { Dock = DockStyle.Fill };
        if (temporary)
        {
            // The file goes when the window closes.
            FormClosed += (_, _) =>
            {
                _view.Dispose();
                try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            };
        }
        Text = "Print — " + Path.GetFileName(path);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(LogicalToDeviceUnits(900), LogicalToDeviceUnits(700));
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }
        Controls.Add(_view);
        Load += async (_, _) =>
        {
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
                await _view.EnsureCoreWebView2Async(environment);
                if (IsDisposed)
                {
                    return;
                }
                var core = _view.CoreWebView2;
                // Navigation stays on the file.
                core.NavigationStarting += (_, e) =>
                {
                    if (!string.Equals(e.Uri, _file.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                    }
                };
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.NavigationCompleted += (_, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        return;
                    }
                    try
                    {
                        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                    }
                    catch (Exception ex) when (ex is NotImplementedException or InvalidOperationException or COMException) { }
                };
                core.Navigate(_file.AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Close();
            }
            catch (COMException e) when (e.HResult == unchecked((int)0x80004004))
            {
            }
        };
    }
}
