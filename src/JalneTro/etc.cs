using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// What the page reports about the open document's markups before a client copy is made.
internal sealed record ClientCopySummary(
    int Markups,
    int Notes,
    int Replies,
    int Authors,
    int WithStatus,
    IReadOnlyList<ClientCopyRow> Layers,
    IReadOnlyList<ClientCopyRow> Subjects,
    IReadOnlyList<ClientCopyRow> Statuses)
{
    public static readonly ClientCopySummary Empty = new(0, 0, 0, 0, 0,
        Array.Empty<ClientCopyRow>(), Array.Empty<ClientCopyRow>(), Array.Empty<ClientCopyRow>());

    public static ClientCopySummary Parse(JsonElement e)
    {
        IReadOnlyList<ClientCopyRow> Rows(string key)
        {
            if (!e.TryGetProperty(key, out var list) || list.ValueKind != JsonValueKind.Array)
                return Array.Empty<ClientCopyRow>();
            var rows = new List<ClientCopyRow>();
            foreach (var m in list.EnumerateArray())
            {
                if (m.ValueKind != JsonValueKind.Object) continue;
                var name = m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() ?? ""
                    : "";
                rows.Add(new ClientCopyRow(name, PageMessage.Int(m, "count"), PageMessage.Bool(m, "hidden")));
            }
            return rows;
        }

        // the page may hand the summary back still as JSON text
        if (e.ValueKind == JsonValueKind.String)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.GetString() ?? "{}");
                return Parse(doc.RootElement.Clone());
            }
            catch (JsonException)
            {
                return Empty;
            }
        }
        if (e.ValueKind != JsonValueKind.Object) return Empty;

        return new ClientCopySummary(
            PageMessage.Int(e, "markups"),
            PageMessage.Int(e, "notes"),
            PageMessage.Int(e, "replies"),
            PageMessage.Int(e, "authors"),
            PageMessage.Int(e, "withStatus"),
            Rows("layers"),
            Rows("subjects"),
            Rows("statuses"));
    }

    // Remembered names are ticked; a layer list never remembered starts with the hidden layers ticked.
    public static bool Ticked(ClientCopyRow row, IReadOnlyList<string> remembered, bool rememberedIsList) =>
        remembered.Contains(row.Name, StringComparer.Ordinal) || (!rememberedIsList && row.Hidden);

    public string CountLine(ClientCopyOptions o)
    {
        static int Excluded(IReadOnlyList<ClientCopyRow> rows, IReadOnlyList<string> names) =>
            rows.Where(r => names.Contains(r.Name, StringComparer.Ordinal)).Sum(r => r.Count);

        if (Markups == 0) return "No markups on this document; the copy is the drawing as it is.";

        var byStatus = Excluded(Statuses, o.ExcludeStatuses);
        var byLayer = Excluded(Layers, o.ExcludeLayers);
        var bySubject = Excluded(Subjects, o.ExcludeSubjects);
        var left = Math.Min(Markups, byStatus + byLayer + bySubject);
        var kept = Markups - left;

        // one markup can fall under more than one list, so a sum over several is only an estimate
        var about = (byStatus > 0 ? 1 : 0) + (byLayer > 0 ? 1 : 0) + (bySubject > 0 ? 1 : 0) > 1 ? "about " : "";

        return left != 0
            ? $"{about}{kept} of {Markups} markups go; {left} left out."
            : $"All {Markups} markups go.";
    }
}

// Build the copy on the open document, in the page. Each function is offered only when the
// page carries it.
internal static class ClientCopyPage
{
    public const string Function = "clientCopy.export";

    public const string FunctionNamesScript =
        "['clientCopy', 'presentation'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] " +
        "? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; })" +
        ".map(function (k) { return o + '.' + k; }) : []); }, [])";

    public const string SummaryBody = "return window.allelin.clientCopy ? JSON.parse(window.allelin.clientCopy.summary()) : null;";
    public const string ExportBody = "return await window.allelin.clientCopy.export(options);";

    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static JsonObject ExportArgs(ClientCopyOptions options) =>
        new() { ["options"] = options.ToJson() };

    // kept, left out, flattened — in the order the page reports them
    public static (int Kept, int Left, bool Flattened) Report(JsonElement m) =>
        (PageMessage.Int(m, "kept"), PageMessage.Int(m, "left"), PageMessage.Int(m, "flattened") > 0);

    public static bool IsClientExport(JsonElement m) => PageMessage.Str(m, "kind") == "client";
}

// The menu's one entry, and the page calls that start and stop a presentation.
internal static class PresentationText
{
    public const string MenuItem = "Presentation";
    public const string EndMenuItem = "End Presentation";

    public const string Start = "window.allelin.presentation && window.allelin.presentation.start(); 0";
    public const string Stop = "window.allelin.presentation && window.allelin.presentation.stop(); 0";
    public const string Function = "presentation.start";

    public static string Title(bool presenting) => presenting ? EndMenuItem : MenuItem;

    public static bool Active(JsonElement m) => PageMessage.Bool(m, "active");
}
