// Replaces Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile, whose assembly this Mono does not have.
// Sending to the recycle bin is the freedesktop.org Trash under the user's data folder.
using System.Globalization;

namespace Microsoft.VisualBasic.FileIO;

public enum UIOption
{
    OnlyErrorDialogs = 2,
    AllDialogs = 3,
}

public enum RecycleOption
{
    DeletePermanently = 2,
    SendToRecycleBin = 3,
}

public static class FileSystem
{
    /// <summary>Deletes the file, or moves it to the Trash with the record of where it was.</summary>
    public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
    {
        var path = Path.GetFullPath(file);
        if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist.", path);
        if (recycle == RecycleOption.DeletePermanently)
        {
            File.Delete(path);
            return;
        }
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var files = Directory.CreateDirectory(Path.Combine(data, "Trash", "files")).FullName;
        var info = Directory.CreateDirectory(Path.Combine(data, "Trash", "info")).FullName;
        var name = Path.GetFileName(path);
        for (int n = 2; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); n++)
            name = $"{Path.GetFileNameWithoutExtension(path)}.{n}{Path.GetExtension(path)}";
        File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
            "[Trash Info]\nPath=" + Uri.EscapeUriString(path) + "\nDeletionDate="
            + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n");
        File.Move(path, Path.Combine(files, name));
    }
}
