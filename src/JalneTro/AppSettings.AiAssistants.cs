namespace Allelin;

internal static partial class AppSettings
{
    /// <summary>Which AI assistants may read the open document.</summary>
    public static string AiAssistants
    {
        get => McpSettingsRules.NormalizeMode(_data.AiAssistants);
        set
        {
            var next = McpSettingsRules.NormalizeMode(value);
            if (next == McpSettingsRules.NormalizeMode(_data.AiAssistants)) return;
            _data.AiAssistants = next;
            Save();
            Counted("aiAssistants", next);
        }
    }

    /// <summary>Whether the pictures in a selection are shown to the assistants. Off is the default.</summary>
    public static bool AiAssistantsPictures
    {
        get => _data.AiAssistantsPictures;
        set
        {
            if (_data.AiAssistantsPictures == value) return;
            _data.AiAssistantsPictures = value;
            Save();
            Counted("aiAssistantsPictures", value);
        }
    }

    /// <summary>Folders named explicitly in the settings.</summary>
    public static IReadOnlyList<string> AiAssistantsFolders =>
        (_data.AiAssistantsFolders ?? new List<string>()).ToList();

    public static void SetAiAssistantsFolders(IEnumerable<string> folders)
    {
        var clean = new List<string>();
        foreach (var folder in folders)
            if (!string.IsNullOrWhiteSpace(folder) && !clean.Contains(folder, SetPaths.Comparer))
                clean.Add(folder);
        if (clean.SequenceEqual(_data.AiAssistantsFolders ?? new List<string>(), SetPaths.Comparer)) return;
        _data.AiAssistantsFolders = clean;
        Save();
        Counted("aiAssistantsFolders");
    }

    /// <summary>Whether the assistants may write markups, while reading stays on.</summary>
    public static string AiAssistantsChanges
    {
        get => McpSettingsRules.NormalizeChanges(_data.AiAssistantsChanges);
        set
        {
            var next = McpSettingsRules.NormalizeChanges(value);
            if (next == McpSettingsRules.NormalizeChanges(_data.AiAssistantsChanges)) return;
            _data.AiAssistantsChanges = next;
            Save();
            Counted("aiAssistantsChanges", next);
        }
    }

    /// <summary>The tick that goes with the assistants notice, kept as a local note of having seen it.</summary>
    public static bool AiAssistantsNotice
    {
        get => _data.AiAssistantsNotice;
        set
        {
            if (_data.AiAssistantsNotice == value) return;
            _data.AiAssistantsNotice = value;
            SaveQuiet();
        }
    }
}
