/*
 * Profile, firm-profile, list-column and sync-server settings are read from and written to the
 * shared _data record, and each write persists the record. Null strings are stored as empty
 * strings. Only ActiveProfile, FirmProfilePath and SetProfileLists use Save, which also raises
 * Changed; the rest persist through SaveQuiet.
 */
namespace Allelin;

internal static partial class AppSettings
{
    public static string ActiveProfile
    {
        get => _data.ActiveProfile;
        set { _data.ActiveProfile = value ?? ""; Save(); }
    }

    public static string ProfileFirm
    {
        get => _data.ProfileFirm;
        set { _data.ProfileFirm = value ?? ""; SaveQuiet(); }
    }

    public static string FirmProfilePath
    {
        get => _data.FirmProfilePath;
        set { _data.FirmProfilePath = value ?? ""; Save(); }
    }

    public static double FirmProfileApplied
    {
        get => _data.FirmProfileApplied;
        set { _data.FirmProfileApplied = value; SaveQuiet(); }
    }

    public static IReadOnlyList<string> ProfileColumns => _data.ProfileColumns;
    public static IReadOnlyList<string> ProfileStatuses => _data.ProfileStatuses;
    public static string ProfileExtras => _data.ProfileExtras;

    public static void SetProfileLists(IEnumerable<string> columns, IEnumerable<string> statuses,
        string extras)
    {
        // Blank and whitespace-only names are dropped, so ["A", " ", "B"] is stored as ["A", "B"].
        _data.ProfileColumns = [.. columns.Where(c => !string.IsNullOrWhiteSpace(c))];
        _data.ProfileStatuses = [.. statuses.Where(s => !string.IsNullOrWhiteSpace(s))];
        _data.ProfileExtras = extras ?? "";
        Save();
    }

    public static bool ListShowModifiedBy
    {
        get => _data.ListShowModifiedBy;
        set { _data.ListShowModifiedBy = value; SaveQuiet(); }
    }

    public static IReadOnlyList<string> SyncServerList => _data.SyncServers;

    public static void RememberSyncServer(string server)
    {
        // SyncServers.Remember returns a new list, which replaces the stored one before the quiet
        // save; Forget below works the same way.
        _data.SyncServers = SyncServers.Remember(_data.SyncServers, server);
        SaveQuiet();
    }

    public static void ForgetSyncServer(string server)
    {
        _data.SyncServers = SyncServers.Forget(_data.SyncServers, server);
        SaveQuiet();
    }

    /// <summary>Minted on first use and kept.</summary>
    public static string SyncClientId
    {
        get
        {
            // An empty id means none has been minted yet. The new id is tagged with the platform
            // and saved at once, so every later read returns the same id.
            if (_data.SyncClientId.Length == 0)
            {
                _data.SyncClientId = SyncServers.NewClientId(OperatingSystem.IsWindows() ? "win" : "linux");
                SaveQuiet();
            }
            return _data.SyncClientId;
        }
    }
}
