using System;
using System.IO;

namespace Allelin;

/// <summary>
/// Roots every settings file the app reads and writes under one folder, for this process only, when
/// the variable is set, so a test run leaves the user's own settings alone.
/// </summary>
internal static class DevSettings
{
    public const string Variable = "ALLELIN_SETTINGS_DIR";

    public static string? Root { get; private set; }

    public static void Apply()
    {
        var raw = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrEmpty(raw)) return;

        Root = Path.GetFullPath(raw);
        // Each path setting that was not already set points inside the folder, so one that was set
        // by hand is still honored.
        foreach (var (variable, leaf) in new[]
        {
            ("ALLELIN_RECENTS_DIR", "recents"),
            ("ALLELIN_AUTOSAVE_DIR", "autosave"),
            ("ALLELIN_PROFILES_DIR", "profiles"),
            ("ALLELIN_REPORTS_DIR", "reports"),
            ("ALLELIN_MCP_DIR", "mcp"),
            ("ALLELIN_SAMPLES_DEST", "samples-dest"),
        })
        {
            var path = Path.Combine(Root, leaf);
            Directory.CreateDirectory(path);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                Environment.SetEnvironmentVariable(variable, path);
        }
        // Whether the folder is new is settled before the redirect reads it, because after that the
        // settings file may exist and a fresh folder can no longer be told from a returning run.
        var appData = Path.Combine(Root, "appdata");
        Directory.CreateDirectory(appData);
        var first = !File.Exists(Path.Combine(appData, "settings.json"));
        AppSettings.UseFolderForTests(appData);
        AppSettings.ReloadForTests();
        if (first)
        {
            AppSettings.AutoCheckUpdates = false;
        }
    }

    /// <summary>Where a piece of local data lives: the dev folder when one is set, else
    /// <paramref name="real"/>.</summary>
    public static string LocalFolder(string real) => Root is null ? real : Path.Combine(Root, "local");
}
