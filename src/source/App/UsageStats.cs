using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>Reads the page's usage reports and maps failures to the short
/// reason vocabulary used in those reports.</summary>
static class UsageStats
{
    /// <summary>The (operation, reason, count) entries of a usage report's
    /// "counts" object, keyed "operation.reason". Malformed keys and
    /// non-positive counts are skipped; empty when there is nothing to read.</summary>
    public static IReadOnlyList<(string Operation, string Reason, int Count)> Counts(JsonElement message)
    {
        var result = new List<(string Operation, string Reason, int Count)>();

        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("counts", out var counts) || counts.ValueKind != JsonValueKind.Object)
            return result;

        foreach (var entry in counts.EnumerateObject())
        {
            var cut = entry.Name.IndexOf('.');
            if (cut <= 0 || cut == entry.Name.Length - 1)
                continue;

            if (entry.Value.ValueKind != JsonValueKind.Number || !entry.Value.TryGetInt32(out var n) || n <= 0)
                continue;

            result.Add((entry.Name[..cut], entry.Name[(cut + 1)..], n));
        }

        return result;
    }

    /// <summary>The operation and reason of a page operation-failed report, or
    /// null when the message is not one. A cancellation is normal flow, not a
    /// failure, and is not reported.</summary>
    public static (string Operation, string Reason)? Failure(JsonElement message)
    {
        if (!PageMessage.Type(message).EndsWith("Failed", StringComparison.Ordinal))
            return null;

        if (PageMessage.Str(message, "operation") is not { Length: > 0 } operation)
            return null;

        var reason = PageMessage.Str(message, "reason") is { Length: > 0 } given ? given : "unknown";
        return reason == "cancelled" ? null : (operation, reason);
    }

    /// <summary>Feedback context for a failure, or null for a cancellation.</summary>
    public static IReadOnlyDictionary<string, object?>? Properties(string operation, string reason) =>
        reason == "cancelled" ? null : new Dictionary<string, object?> { ["operation"] = operation, ["reason"] = reason };

    /// <summary>The reason category of an exception: its type first, then its
    /// inner exception, then its message.</summary>
    public static string Reason(Exception? error)
    {
        if (error is null)
            return "unknown";

        switch (error)
        {
            case TaskCanceledException { InnerException: TimeoutException }:
                return "offline";
            case OperationCanceledException:
                return "cancelled";
            case UnauthorizedAccessException:
                return "permission";
            case FileNotFoundException or DirectoryNotFoundException:
                return "missing";
            case OutOfMemoryException:
                return "too_large";
            case HttpRequestException http:
                if (http.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return "permission";
                if (http.StatusCode is { } status && (int)status >= 500)
                    return "server";
                if (http.StatusCode is null)
                    return "offline";
                break;
            case IOException io:
                switch (io.HResult & 0xFFFF)
                {
                    case 39:
                    case 112:
                        return "disk_full";
                    case 32:
                    case 33:
                        return "locked";
                    case 5:
                        return "permission";
                }
                break;
        }

        if (error.InnerException is { } inner && Reason(inner) is var innerReason && innerReason != "unknown")
            return innerReason;

        return Reason(error.Message);
    }

    /// <summary>The reason category of an error message, by its wording.</summary>
    public static string Reason(string? message)
    {
        bool Has(string pattern) => Regex.IsMatch(message, pattern, RegexOptions.IgnoreCase);

        if (string.IsNullOrEmpty(message))
            return "unknown";

        if (Has("cancel|abort"))
            return "cancelled";
        if (Has("password|security handler|encrypt"))
            return "password";
        if (Has("no space|disk (is )?full|not enough (disk )?space|out of space|ENOSPC|quota"))
            return "disk_full";
        if (Has("locked|in use|being used by another|sharing violation|EBUSY"))
            return "locked";
        if (Has("permission|not permitted|access (is |to the path .* is )?denied|read-?only|EACCES|EPERM|unauthori[sz]ed|protected|forbid|no member key"))
            return "permission";
        if (Has("too large|too big|out of memory|allocation|maximum call stack"))
            return "too_large";
        if (Has("no such file|not found|doesn.t exist|does not exist|ENOENT|moved or deleted|could not find"))
            return "missing";
        if (Has("damaged|isn.t a PDF|not a PDF|%PDF|no pages|no document catalog|corrupt|is empty"))
            return "damaged";
        if (Has("(failed|status|HTTP)[: ]+40[13]\\b"))
            return "permission";
        if (Has("offline|not connected|network|internet|could not connect|couldn.t connect|timed out|unreachable|host|load failed|failed to fetch"))
            return "offline";
        if (Has("server|(failed|status|HTTP)[: ]+5[0-9][0-9]\\b"))
            return "server";

        return "unknown";
    }
}

/// <summary>A page change that can stale the thumbnails, and which previews
/// are still valid after it.</summary>
/// <param name="Reason">Why the pages changed — "rotate", "move", "sync" or another kind of change.</param>
/// <param name="Count">The changed document's page count, or null when the page did not say it.</param>
/// <param name="Order">For each new page, the page its captured preview came from, or null for a page with no captured preview.</param>
/// <param name="Rotated">New pages rotated since captured.</param>
/// <param name="Current">The newly selected page, 0-based, or null when the page did not say it.</param>
sealed record PagesChanged(string Reason, int? Count,
    IReadOnlyList<int?> Order, IReadOnlySet<int> Rotated, int? Current)
{
    /// True when the change keeps the open document's selection.
    public bool KeepsSelection => Reason is "rotate" or "move" || InPlace;

    /// True when a sync left every page where it was.
    public bool InPlace => Reason == "sync" && Count == Order.Count
               && Enumerable.Range(0, Order.Count).All(i => Order[i] == i);

    /// New pages without a captured preview, plus kept pages rotated since captured.
    public IReadOnlyList<int> NeedPreview => Enumerable.Range(0, Order.Count)
        .Where(i => Order[i] is not int p || Rotated.Contains(i)).ToList();

    /// Kept previews usable as they stand, as(new page, old page) pairs.
    public IReadOnlyList<(int New, int Old)> KeptPreviews => Enumerable.Range(0, Order.Count)
        .Where(i => Order[i] is int p && !Rotated.Contains(i)).Select(i => (New: i, Old: (int)Order[i]!)).ToList();
}
