using System;
using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Measures sync sessions as the page reports them. A session starts when the link
/// first goes live and ends when the page reports it idle; its end records its length,
/// peak collaborators, changes sent and received, and reconnects.
/// </summary>
internal sealed class SyncSessionStats
{
    int _sent;
    int _peak;
    int _reconnects;

    /// <summary>Whether a URL names the hosted service: its bare domain or any subdomain of it.</summary>
    public static bool IsHosted(string server)
    {
        bool parsed = Uri.TryCreate(SyncServers.Normalize(server), UriKind.Absolute, out Uri? uri);
        return parsed
            && (uri!.Host.Equals(SyncText.HostedDomain, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + SyncText.HostedDomain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens, reconnects to and ends sessions by the page's own report of the link state.
    /// </summary>
    public void Status(SyncStatus s, string server)
    {
        Observe(s.Head, s.Pending);
        if (s.State == "idle") { End(); return; }
        if (s.State == "live" && _state != "live")
        {
            // A live report after the session started is a reconnect.
            if (_started is null)
            {
                _started = DateTime.UtcNow;
                SyncUsage.Capture?.Invoke("sync_session_started", new Dictionary<string, object>
                {
                    ["hosted"] = IsHosted(server),
                });
            }
            else { _reconnects++; SyncUsage.Count?.Invoke("sync", "reconnect"); }
        }
        _state = s.State;
    }

    DateTime? _started;
    string _state = "";
    int? _pending;
    long? _baseHead;
    long _head;

    /// <summary>What the page's persist report confirms: the head and how many changes are still queued.</summary>
    public void Persist(System.Text.Json.JsonElement m)
    {
        if (m.ValueKind != System.Text.Json.JsonValueKind.Object
            || !m.TryGetProperty("queue", out System.Text.Json.JsonElement q)
            || q.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        Observe(SyncMessages.OptionalLong(m, "head"), q.GetArrayLength());
    }

    /// <summary>Observes the pending count and the acknowledged head.</summary>
    void Observe(long? head, int pending)
    {
        if (head is { } body)
        {
            // The first acknowledgement is the session's base head; lower ones afterwards are ignored.
            if (_baseHead is null) { _baseHead = body; _head = body; }
            else if (body > _head) _head = body;
        }
        if (_pending is { } prior && pending < prior) _sent += prior - pending;
        _pending = pending;
    }

    /// <summary>Ends the session, reporting its totals, and resets for the next one.</summary>
    public void End()
    {
        if (_started is { } started)
        {
            long received = Math.Max(0, _head - (_baseHead ?? _head) - _sent);
            SyncUsage.Capture?.Invoke("sync_session_ended", new Dictionary<string, object>
            {
                ["duration_minutes"] = (int)Math.Round((DateTime.UtcNow - started).TotalMinutes),
                ["peak_collaborators"] = _peak,
                ["changes_sent"] = _sent,
                ["changes_received"] = (int)Math.Min(received, int.MaxValue),
                ["reconnects"] = _reconnects,
            });
        }
        _started = null;
        _state = "";
        _pending = null;
        _baseHead = null;
        _head = 0;
        _sent = _peak = _reconnects = 0;
    }

    /// <summary>Records how many collaborators the page reports, keeping the peak.</summary>
    public void Presence(int others) => _peak = Math.Max(_peak, others);

    /// <summary>Counts a notice whose code marks a conflict.</summary>
    public static void Notice(SyncNotice? notice)
    {
        if (notice is not null && ConflictCodes.Contains(notice.Code))
            SyncUsage.Count?.Invoke("sync", "conflict");
    }

    static readonly HashSet<string> ConflictCodes = new(StringComparer.Ordinal)
    {
        "sheets_superseded", "meta_superseded", "sheets_refused", "op_refused",
    };
}
