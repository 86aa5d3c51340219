namespace Allelin;

using System.Text.Json.Nodes;

/// <summary>
/// MCP inside the editor window: the window adapter an assistant's tools act through,
/// and the band hook.
/// </summary>
sealed partial class MainForm
{
    internal IMcpWindow McpWindow => _mcpWindow ??= new McpWindowAdapter(this);

    /// <summary>The form behind an adapter, or null when its window is gone.</summary>
    internal static MainForm? FormOf(IMcpWindow window)
        => window is McpWindowAdapter { Form.IsDisposed: false } adapter ? adapter.Form : null;

    /// <summary>Follows the band while the window is open.</summary>
    void HookMcpBand()
    {
        McpApp.BandChanged += UpdateMcpBand;
        FormClosed += (_, _) => McpApp.BandChanged -= UpdateMcpBand;
    }
}
