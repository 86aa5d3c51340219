/*
 * Adapts the app's settings, windows and lifecycle to the interfaces the assistant host expects.
 * McpSettingsView takes each setting from a standards file's aiAssistants entry when that entry is
 * locked, and from the user's settings otherwise. McpWindows lists live windows, creates hidden
 * pages and opens approval dialogs. McpApp runs at most one McpHost at a time, forwards its band
 * changes, and tells it when settings, edition or standards change, until Stop unsubscribes and
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;

namespace Allelin;

// The assistants settings as the assistant host sees them.
internal sealed class McpSettingsView : IMcpSettings
{
    // If a standards file locks aiAssistants, its values are used instead of the user's settings.
    public static JsonObject? LockedItem =>
        Standards.Current?["aiAssistants"] as JsonObject is { } node && McpSettingsRules.IsLocked(node)
            ? node : null;

    public static bool IsLocked => LockedItem != null;

    public string Mode => LockedItem is { } node ? McpSettingsRules.StandardMode(node) :
        AppSettings.AiAssistants;

    public bool Pictures => LockedItem is { } node
        ? McpSettingsRules.StandardPictures(node) : AppSettings.AiAssistantsPictures;

    public IReadOnlyList<string> Folders => LockedItem is { } node
        ? McpSettingsRules.StandardFolders(node) : AppSettings.AiAssistantsFolders;

    /// <summary>
    /// Follows the edition alone; standards do not affect it.
    /// </summary>
    public bool Licensed => Edition.IsPro;

    /// <summary>
    /// Always the user's setting, even while locked.
    /// </summary>
    public bool NoticeShown
    {
        get => AppSettings.AiAssistantsNotice;
        set => AppSettings.AiAssistantsNotice = value;
    }

    public string AuthorName => AppSettings.Author;

    /// <summary>
    /// When unlocked, true only when the setting is exactly "draft", compared case-sensitively.
    /// </summary>
    public bool ChangesToDraft =>
        LockedItem is { } node ? McpSettingsRules.StandardChangesToDraft(node)
            : AppSettings.AiAssistantsChanges == "draft";

    /// <summary>
    /// Styles and presets always come from the user's settings, locked or not.
    /// </summary>
    public JsonObject ToolStyles() => McpSettingsRules.StylesFrom(AppSettings.ToolDefault);
    public JsonArray ToolPresets() => McpSettingsRules.PresetsFrom(AppSettings.ToolChestEntries);
}

// The app's windows for the session: snapshots and hidden-page creation.
internal sealed class McpWindows : IMcpShell
{
    private readonly MultiWindowContext _context;

    public McpWindows(MultiWindowContext context) => _context = context;

    /// <summary>
    /// A fresh list on each read, skipping disposed windows.
    /// </summary>
    public IReadOnlyList<IMcpWindow> Windows =>
        _context.Windows.Where(w => !w.IsDisposed).Select(w => w.McpWindow).ToList();

    /// <summary>
    /// Each call makes a separate page with its own offscreen window.
    /// </summary>
    public IMcpHiddenPage CreateHiddenPage() => new McpHiddenPage();

    /// <summary>
    /// Owner is the request's window, else the active MainForm, else the last visible undisposed
    /// window; it can still be null.
    /// </summary>
    public IMcpApproval ShowApproval(McpApprovalRequest request, Action<bool, bool> answer) =>
        McpApprovalForm.Open(MainForm.FormOf(request.Window) ?? Form.ActiveForm as MainForm
            ?? _context.Windows.LastOrDefault(w => w.Visible && !w.IsDisposed),
            request, answer);
}

// The app side wiring, kept out of MainForm. This owns no Form.
internal static class McpApp
{
    public static McpHost? Host { get; private set; }

    public static string? BandText => Host?.BandText;

    public static string? BandTooltip => Host?.BandTooltip;

    public static event Action? BandChanged;

    private static MultiWindowContext? _context;

    // No-op when the host is already running.
    public static void Start(MultiWindowContext context)
    {
        if (Host != null) return;
        // A headless run starts the host only when ALLELIN_MCP_DIR is set.
        if (Program.Headless && Environment.GetEnvironmentVariable("ALLELIN_MCP_DIR") is null) return;
        _context = context;
        McpRpc.AppVersion = Updater.CurrentVersion.ToString();
        // Captures the caller's synchronization context, so Start is expected on the UI thread.
        var host = new McpHost(Settings, new McpWindows(context), McpPaths.ForCurrentUser(), SynchronizationContext.Current)
        {
            ShowNotice = ShowFirstConnectionNotice,
            UsageEvent = Telemetry.Capture,
        };
        host.UsageCount = (kind, name) => { Telemetry.Count(kind, name, 1, true); };
        host.BandChanged += () => BandChanged?.Invoke();
        host.Start(out _);
        // Host is set only after Start returns, so it is still null while the host starts.
        Host = host;
        // The same handlers are removed in Stop.
        AppSettings.Changed += host.SettingsMayHaveChanged;
        Edition.Changed += host.SettingsMayHaveChanged;
        Standards.Changed += host.SettingsMayHaveChanged;
    }

    public static void Stop()
    {
        if (Host is not { } host) return;
        AppSettings.Changed -= host.SettingsMayHaveChanged;
        Edition.Changed -= host.SettingsMayHaveChanged;
        Standards.Changed -= host.SettingsMayHaveChanged;
        // Cleared before Dispose so readers see null rather than a host being disposed.
        Host = null;
        host.Dispose();
    }

    // The first-connection notice, shown as an Alert over the active or last
    // visible window.
    private static bool ShowFirstConnectionNotice(string client)
    {
        var owner = Form.ActiveForm as MainForm
            ?? _context?.Windows.LastOrDefault(w => w.Visible && !w.IsDisposed);
        // BeginInvoke needs a live handle; without a usable window the notice is not shown and
        // false is returned.
        if (owner is null || owner.IsDisposed || !owner.IsHandleCreated) return false;
        // Queued on the window's thread, so true means queued, not yet shown; disposal is checked
        // again when it runs.
        owner.BeginInvoke(new Action(() =>
        {
            if (owner.IsDisposed) return;
            Alert.Show(owner, McpHost.NoticeTitle(client) + "\n\n" + McpHost.NoticeBody(),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1);
        }));
        return true;
    }

    // The running program, with links resolved.
    public static string ExecutablePath
    {
        get
        {
            // ProcessPath can be null, so the WinForms path is the fallback;
            // ResolveLinkTarget(true) follows links to the final file and gives null for a plain
            // file.
            var path = Environment.ProcessPath ?? Application.ExecutablePath;
            try { return new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? path; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return path; }
        }
    }

    // Starts the program in the background mode, hidden. A launch failure is the caller's.
    public static void LaunchForBridge()
    {
        var exe = ExecutablePath;
        // Passes the background flag and runs from the program's own folder.
        var psi = new System.Diagnostics.ProcessStartInfo(exe, "--mcp-background")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        // The process is not waited on; only its handle is released.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    public static void ShowActivity(IWin32Window? owner) =>
        McpActivityForm.ShowShared(Host?.Activity ?? new McpActivityLog(McpPaths.ForCurrentUser().ActivityFile));

    /// <summary>
    /// One shared instance, handed to the host in Start.
    /// </summary>
    public static McpSettingsView Settings { get; } = new();
}
