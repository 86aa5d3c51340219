namespace Allelin;

using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The toolbox's saved dialog state: <c>doctools.json</c> in the app's data folder, a file under its
/// own name so the toolbox keeps its state on its own. Each dialog's choices are stored here and read
/// back, so a reopened dialog shows what was last chosen, not its defaults. Kept as a raw JSON object.
/// A failed read starts from an empty object; a failed write is swallowed.
/// </summary>
internal sealed class DocToolsSettings
{
    private static DocToolsSettings? _shared;

    private readonly string _path;
    private JsonObject _data = new();

    /// <summary>
    /// Tests construct one over a temporary folder; everything else uses <see cref="Shared"/>.
    /// </summary>
    public DocToolsSettings(string folder)
    {
        _path = Path.Combine(folder, "doctools.json");
        try
        {
            if (File.Exists(_path))
            {
                _data = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _data = new JsonObject();
        }
    }

    /// <summary>The settings file in the app's own data folder; created on first Store.</summary>
    public static DocToolsSettings Shared =>
        _shared ??= new DocToolsSettings(AppSettings.AppDataFolder);

    /// <summary>The Combine Documents dialog; see <see cref="CombineOptions"/>.</summary>
    public CombineOptions Combine
    {
        get => CombineOptions.FromStored(_data["combine"] as JsonObject);
        set => Store("combine", value.ToStored());
    }

    /// <summary>The Reduce dialog; see <see cref="ReduceOptions"/>.</summary>
    public ReduceOptions Reduce
    {
        get => ReduceOptions.FromStored(_data["reduce"] as JsonObject);
        set => Store("reduce", value.ToStored());
    }

    /// <summary>The Add Header / Footer dialog; see <see cref="HeadersSpec"/>.</summary>
    public HeadersSpec Headers
    {
        get => HeadersSpec.FromStored(_data["headers"] as JsonObject);
        set => Store("headers", value.ToStored());
    }

    /// <summary>
    /// Rasterize's dialog <c>state</c>, returned as a copy and handed back to the script; null when
    /// nothing was stored, and storing null keeps an empty object.
    /// </summary>
    public JsonObject? Rasterize
    {
        get => _data["rasterize"]?.DeepClone() as JsonObject;
        set => Store("rasterize", value ?? new JsonObject());
    }

    /// <summary>The Make a Client Copy dialog; see <see cref="ClientCopyOptions"/>.</summary>
    public ClientCopyOptions ClientCopy
    {
        get => ClientCopyOptions.FromStored(_data["clientCopy"] as JsonObject);
        set => Store("clientCopy", value.ToStored());
    }

    private void Store(string key, JsonObject value)
    {
        _data[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The choices come back from this object next time; losing them across a restart is not worth
            // failing an OK that already applied.
        }
    }
}
