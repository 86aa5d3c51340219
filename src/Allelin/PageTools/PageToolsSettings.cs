using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The last options of each page tool, kept under one key apiece in one settings file.
sealed class PageToolsSettings
{
    public const string Split = "splitOptions";
    public const string Blank = "blankPageOptions";
    public const string Crop = "cropOptions";
    public const string Resize = "resizeOptions";
    public const string Images = "sheetImagesOptions";
    public const string StampAll = "stampAllOptions";
    public const string ImagePages = "imagePagesOptions";

    static PageToolsSettings? _shared;
    readonly string _path;
    JsonObject _data = new();

    public PageToolsSettings(string folder)
    {
        _path = Path.Combine(folder, "pagetools.json");
        try
        {
            if (File.Exists(_path)) _data = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { _data = new(); }
    }

    public static PageToolsSettings Shared => _shared ?? (_shared = new(AppSettings.AppDataFolder));

    /// Cloned, because the caller fills the result into widgets and a stored node cannot be
    /// reparented away from this dictionary by doing so.
    public JsonObject? Get(string key) => _data[key]?.DeepClone() as JsonObject;

    public void Set(string key, JsonObject value)
    {
        _data[key] = value.DeepClone();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _data.ToJsonString(new() { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            File.Move(tmp, _path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
