using System.Text.Json.Nodes;

namespace Allelin;

internal static partial class AppSettings
{
    /// <summary>Accounts the app already knows, as a copy.</summary>
    public static JsonArray CloudAccountsJson => (JsonArray)(_data.CloudAccounts?.DeepClone() ?? new JsonArray());

    public static void SetCloudAccounts(JsonArray accounts)
    {
        _data.CloudAccounts = (JsonArray)accounts.DeepClone();
        SaveQuiet();
    }

    /// <summary>Where the last cloud open pointed.</summary>
    public static JsonObject? CloudLastOpen
    {
        get => (JsonObject?)_data.CloudLastOpen?.DeepClone();
        set
        {
            _data.CloudLastOpen = (JsonObject?)value?.DeepClone();
            SaveQuiet();
        }
    }

    public static JsonObject? CloudLastSave
    {
        get => (JsonObject?)_data.CloudLastSave?.DeepClone();
        set
        {
            _data.CloudLastSave = (JsonObject?)value?.DeepClone();
            SaveQuiet();
        }
    }

    /// <summary>The last cache size the app gave notice of.</summary>
    public static long CloudCacheBytesNotice
    {
        get => _data.CloudCacheBytesNotice;
        set
        {
            _data.CloudCacheBytesNotice = value;
            SaveQuiet();
        }
    }

    /// <summary>The Compare Folders settings, so the dialog comes back as the user left it.</summary>
    public static BatchCompareSettings BatchCompareOptions
    {
        get => BatchCompareSettings.Parse(_data.BatchCompareOptions);
        set { _data.BatchCompareOptions = value.ToJson(); SaveQuiet(); }
    }

    /// <summary>What the last Find Changes run was asked to do.</summary>
    public static ResubmittalSettings ResubmittalOptions
    {
        get => ResubmittalSettings.Parse(_data.ResubmittalOptions);
        set { _data.ResubmittalOptions = value.ToJson(); SaveQuiet(); }
    }
}
