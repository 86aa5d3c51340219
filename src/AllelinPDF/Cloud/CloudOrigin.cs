namespace Allelin;

/// Where a local copy of a cloud item first came from: the provider, account, item and folder.
/// CloudOrigins stores them, one per local file.
internal sealed record CloudOrigin {
    public CloudProvider Provider { get; init; }
    public string AccountId { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string VersionId { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<string> FolderPath { get; init; } = Array.Empty<string>();
    public string FolderId { get; init; } = "";
    public DateTimeOffset OpenedAt { get; init; }
    public DateTimeOffset? UploadedAt { get; init; }
    /// Set while the copy's bytes are waiting to be uploaded
    public bool PendingUpload { get; init; }
    /// Extra provider-specific values that identify the item, kept and written back untouched
    public IReadOnlyDictionary<string, string> Context { get; init; } = new Dictionary<string, string>();
    /// The folder item as the provider described it, when known
    public CloudItem? FolderItem { get; init; }

    public string ProviderName => CloudProviders.Name(Provider);
    public string Where => CloudWords.Where(ProviderName, FolderPath, PendingUpload);
    /// The cloud item this copy came from
    public CloudItem Item => new() {
        Id = ItemId, Name = Name, VersionId = VersionId.Length > 0 ? VersionId : null,
        // a drawing record lives inside a document; cloud apps version documents, not drawings
        CanUpload = !ItemId.Contains("|drawing:", StringComparison.Ordinal),
    };
    /// The cloud folder this copy came from — the stored folder item, or one built from the
    /// folder ID and the last part of the folder path
    public CloudItem Folder => FolderItem ?? new CloudItem {
        Id = FolderId, Name = FolderPath.Count > 0 ? FolderPath[^1] : "", IsFolder = true, Kind = CloudRootKind.Folder,
    };
    public System.Text.Json.Nodes.JsonObject ToJson() {
        var record = new System.Text.Json.Nodes.JsonObject {
            ["provider"] = CloudProviders.Id(Provider),
            ["accountID"] = AccountId,
            ["itemID"] = ItemId,
            ["versionID"] = VersionId,
            ["name"] = Name,
            ["folderPath"] = new System.Text.Json.Nodes.JsonArray(FolderPath.Select(f => (System.Text.Json.Nodes.JsonNode)f).ToArray()),
            ["folderID"] = FolderId,
            ["openedAt"] = CloudOrigins.Time(OpenedAt),
        };
        if (UploadedAt is { } confirmed) record["uploadedAt"] = CloudOrigins.Time(confirmed);
        record["pendingUpload"] = PendingUpload;
        if (Context.Count > 0) {
            var ids = new System.Text.Json.Nodes.JsonObject();
            foreach (var (key, value) in Context) ids[key] = value;
            record["context"] = ids;
        }
        if (FolderItem is { } folder) record["folder"] = CloudItemJson.ToJson(Provider, folder);
        return record;
    }
    /// The object ToJson writes, or null when the record can't be one (old shape, unknown provider, hand edits)
    public static CloudOrigin? Parse(System.Text.Json.Nodes.JsonNode? node) {
        if (node is not System.Text.Json.Nodes.JsonObject record
            || CloudProviders.Find(record.Str("provider")) is not { } provider) return null;
        var itemID = record.Str("itemID");
        if (itemID.Length == 0) return null;
        return new CloudOrigin {
            Provider = provider,
            AccountId = record.Str("accountID"),
            ItemId = itemID,
            VersionId = record.Str("versionID"),
            Name = record.Str("name"),
            FolderPath = record["folderPath"] is System.Text.Json.Nodes.JsonArray path
                ? path.Select(n => (n as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var s) == true ? s : "").ToList() : Array.Empty<string>(),
            FolderId = record.Str("folderID"),
            OpenedAt = CloudFormat.ParseTime(record.Str("openedAt")) ?? DateTimeOffset.UnixEpoch,
            UploadedAt = CloudFormat.ParseTime(record.Str("uploadedAt")),
            // a hand-edited file can hold any JSON type where the flag is expected — only a real
            // `true` counts, everything else reads as the ordinary copy
            PendingUpload = record["pendingUpload"] is System.Text.Json.Nodes.JsonValue v
                            && v.TryGetValue<bool>(out var pending) && pending,
            Context = (record["context"] as System.Text.Json.Nodes.JsonObject)?
                          .Where(kv => kv.Value is System.Text.Json.Nodes.JsonValue)
                          .ToDictionary(kv => kv.Key, kv => kv.Value!.ToString(), StringComparer.Ordinal)
                      ?? new Dictionary<string, string>(),
            FolderItem = CloudItemJson.Parse(record["folder"]),
        };
    }
}
