using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One saved profile: the truth read out of the file (name from the inside, firm
/// seal, last save).</summary>
sealed record ProfileEntry(string Name, string Firm, string Path, DateTime Modified);

/// <summary>The directory of <c>.allelin-profile.json</c> files; the name inside each file
/// is what shows.</summary>
sealed class ProfileLibrary(string directory) {
    public string Directory { get; } = directory;

    public static string DefaultDirectory {
        get => Environment.GetEnvironmentVariable("ALLELIN_PROFILES_DIR")
            is { Length: > 0 } dir ? dir : Path.Combine(AppSettings.AppDataFolder, OperatingSystem.IsWindows() ? "Profiles" : "profiles");
    }

    public static ProfileLibrary Default => new(DefaultDirectory);

    public string PathFor(string name) => Path.Combine(Directory, ProfileFile.FileName(name));

    public bool Exists(string name) => File.Exists(PathFor(name));

    public string UniqueName(string baseName) {
        string candidate = baseName;
        for (int n = 2; Exists(candidate); n++) candidate = $"{baseName} {n}";
        return candidate;
    }

    /// <summary>Every profile in the directory, by the name and firm inside each file.</summary>
    public List<ProfileEntry> Entries() {
        List<ProfileEntry> result = [];
        if (!System.IO.Directory.Exists(this.Directory)) return result;
        foreach (string file in System.IO.Directory.EnumerateFiles(this.Directory, "*.allelin-profile.json")) {
            try {
                JsonObject profile = ProfileFile.Read(file);
                string fileStem = Path.GetFileName(file)[..^".allelin-profile.json".Length];
                result.Add(new ProfileEntry(Markup.Text(profile, "name") is { Length: > 0 } n ? n : fileStem,
                    ProfileFile.Firm(profile), file, File.GetLastWriteTime(file)));
            } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) {
                // Replaced or unreadable while scanning: skip it, no bell and no crash.
            }
        }
        return result.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>File name is made from the name; returns where it went.</summary>
    public string Save(JsonObject profile) {
        System.IO.Directory.CreateDirectory(this.Directory);
        string file = PathFor(ProfileFile.Name(profile));
        ProfileFile.Write(file, profile);
        return file;
    }

    public JsonObject Read(string name) => ProfileFile.Read(PathFor(name));

    public string? Duplicate(string name) => this.Duplicate(name, PathFor(name));
    public string? Duplicate(ProfileEntry entry) => this.Duplicate(entry.Name, entry.Path);

    string? Duplicate(string name, string path) {
        if (!File.Exists(path)) return null;
        JsonObject profile = ProfileFile.Read(path);
        string copy = this.UniqueName(name + " copy");
        profile["name"] = copy;
        this.Save(profile);
        return copy;
    }

    /// <returns><c>false</c> when the new name is taken by another profile.</returns>
    public bool Rename(string from, string to) => this.RenameFile(PathFor(from), to);
    public bool Rename(ProfileEntry entry, string to) => this.RenameFile(entry.Path, to);

    bool RenameFile(string old, string to) {
        to = to.Trim();
        string dest = to.Length == 0 ? "" : PathFor(to);
        if (to.Length == 0 || !File.Exists(old) || (File.Exists(dest)
            && !string.Equals(old, dest, StringComparison.OrdinalIgnoreCase))) return false;
        // A rename that only changes case hits the same file on case-insensitive disks:
        // move through a side name.
        JsonObject profile = ProfileFile.Read(old);
        profile["name"] = to;
        if (string.Equals(old, dest, StringComparison.Ordinal)) {
            this.Save(profile);
        } else if (string.Equals(old, dest, StringComparison.OrdinalIgnoreCase)) {
            string side = old + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.Move(old, side);
            try {
                this.Save(profile);
            } catch {
                File.Move(side, old);
                throw;
            }
            File.Delete(side);
        } else {
            this.Save(profile);
            File.Delete(old);
        }
        return true;
    }

    public void Delete(string name, Action<string>? trash = null) => DeleteFile(PathFor(name), trash);
    public void Delete(ProfileEntry entry, Action<string>? trash = null) => DeleteFile(entry.Path, trash);

    /// <summary>The caller may route the removal through <paramref name="trash"/> instead of a plain delete.</summary>
    static void DeleteFile(string path, Action<string>? trash) {
        if (!File.Exists(path)) return;
        if (trash is not null) trash(path); else File.Delete(path);
    }
}
