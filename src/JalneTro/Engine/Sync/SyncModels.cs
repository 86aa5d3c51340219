using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Snapshot for the paired project status row near the center of the title bar.</summary>
internal sealed record SyncStatus(string State, long Head, int Pending, string Error,
    bool PageOps = false, long? DocRev = null);

/// <summary>One notice routed to the host.</summary>
internal sealed record SyncNotice(string Level, string Code, string Message)
{
    /// <summary>License notices show once per window, not per poll tick.</summary>
    public bool OncePerWindow => Code.StartsWith("license_", StringComparison.Ordinal);

    /// <summary>The heading a host shows above its notices.</summary>
    public string Title => Code switch
    {
        "sheets_superseded" => "Your sheet change was replaced",
        "meta_superseded" => "Your change was replaced",
        "sheets_refused" => "Your sheet change wasn't sent",
        "insert_retrying" => "A new sheet is still downloading",
        "undo_skipped" => "That change can't be undone",
        _ => Level == "readOnly" ? "This sync server is read-only" : "Sync"
    };
}
