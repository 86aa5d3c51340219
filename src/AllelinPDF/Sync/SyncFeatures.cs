using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A document version the page reported: its revision, who uploaded it and when.</summary>
internal sealed record SyncVersion(long DocRev, string By, string At);

/// <summary>One project a joined account is a member of.</summary>
internal sealed record SyncProject(string Id, string Name)
{
    /// <summary>What the window titles it: its name, or its id when it has none.</summary>
    public string Title => Name.Trim().Length > 0 ? Name.Trim() : Id;
}

/// <summary>
/// Pure factories for what the sync page posts: the status and persist reports, the
/// version, project and redeem payloads. They never touch the page or the window, so
/// the tests pin how a malformed report degrades without a renderer.
/// </summary>
internal static class SyncMessages
{
    /// <summary>The page's link state, with a malformed queue count reading as none.</summary>
    public static SyncStatus Status(JsonElement m) => new(
        PageMessage.Str(m, "state"),
        Long(m, "head"),
        Math.Max(0, PageMessage.Int(m, "pending")),
        PageMessage.Str(m, "error"),
        m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("pageOps", out JsonElement ops)
            && ops.ValueKind == JsonValueKind.True,
        OptionalLong(m, "docRev"));

    /// <summary>A notice the page raised, or none when the message carries no notice text.</summary>
    public static SyncNotice? Notice(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("notice", out JsonElement n)
            && n.ValueKind == JsonValueKind.Object
            && PageMessage.Str(n, "message") is { Length: > 0 } text
                ? new SyncNotice(PageMessage.Str(n, "level"), PageMessage.Str(n, "code"), text)
                : null;

    /// <summary>Adopts a persist report: the queue too, so the next load's arguments carry it.</summary>
    public static void ApplyPersist(SyncLink link, JsonElement m)
    {
        (JsonArray queue, long? head) = Persist(m);
        link.Queue = queue;
        if (head is { } h) link.Head = h;
        if (OptionalLong(m, "docRev") is { } rev) link.DocRev = rev;
        if (OptionalLong(m, "protocol") is { } protocol) link.Protocol = (int)protocol;
    }

    /// <summary>A named number, or none when it is absent or not a number.</summary>
    public static long? OptionalLong(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.Number
                ? Long(e, name)
                : null;

    /// <summary>The persist report's queue and head: nothing held to persist is an empty queue and no head.</summary>
    public static (JsonArray queue, long? head) Persist(JsonElement m) =>
        (Array(m, "queue"), m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("head", out JsonElement h)
            && h.ValueKind == JsonValueKind.Number
                ? Long(m, "head") : null);

    /// <summary>A document version, read off the page's {docRev, by, at}.</summary>
    public static SyncVersion Version(JsonElement m) => new(Long(m, "docRev"), PageMessage.Str(m, "by"), PageMessage.Str(m, "at"));

    /// <summary>The projects a person is a member of, each kept only when it has an id.</summary>
    public static IReadOnlyList<SyncProject> Projects(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return System.Array.Empty<SyncProject>();
        List<SyncProject> projects = new();
        foreach (JsonElement item in value.EnumerateArray())
        {
            string id = PageMessage.Str(item, "id");
            if (id.Length > 0) projects.Add(new SyncProject(id, PageMessage.Str(item, "name")));
        }
        return projects;
    }

    /// <summary>A redeemed invite: its bearer token (absent on failure) and the project it opens, if any.</summary>
    public static (string? token, string projectName) Redeemed(JsonElement value)
    {
        string token = PageMessage.Str(value, "token");
        string project = value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("project", out JsonElement projectEl)
                ? PageMessage.Str(projectEl, "name")
                : "";
        return (token.Length > 0 ? token : null, project);
    }

    /// <summary>A named number, or zero when it is absent or not a number.</summary>
    public static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.Number
                ? ClampLong(v)
                : 0;

    static long ClampLong(JsonElement number)
    {
        if (number.TryGetInt64(out long whole)) return whole;
        double real = Math.Round(number.GetDouble());
        return (long)Math.Clamp(real, long.MinValue, long.MaxValue);
    }

    /// <summary>A named array, or an empty one when it is absent or not an array.</summary>
    public static JsonArray Array(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.Array
            && JsonNode.Parse(v.GetRawText()) is JsonArray array
                ? array
                : new JsonArray();
}
