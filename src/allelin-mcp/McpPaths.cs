using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Allelin;

/// The one definition of where a Allelin account's MCP endpoint lives. The names contain no PID, so a client's entry stays valid across a Allelin restart.
internal sealed record McpPaths(string Folder, string TokenFile, string SocketFile, string ActivityFile, string PipeName)
{
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern uint geteuid();

    /// The current account's paths: ALLELIN_MCP_DIR overrides everything, Windows uses local app data with a pipe named after the user's SID, and elsewhere Resolve decides.
    public static McpPaths ForCurrentUser()
    {
        if (Environment.GetEnvironmentVariable("ALLELIN_MCP_DIR") is { Length: >0 } dir)
            return In(dir, "allelin-mcp-dev-" + Short(dir));
        if (OperatingSystem.IsWindows()) return In(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allelin", "mcp"), "allelin-mcp-" + UserSid());

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Resolve(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR"), RunUserDir(), home, Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
    }

    /// The real /run/user/<uid> when it exists.
    private static string? RunUserDir()
    {
        if (OperatingSystem.IsWindows()) return null;
        try { var d = $"/run/user/{geteuid().ToString()}"; return Directory.Exists(d) ? d : null; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// Where a login's endpoint and data go: the runtime directory first, then /run/user/<uid>, then the cache under home, with the next candidate kept as Alternate. Pure over its inputs.
    public static McpPaths Resolve(string? runtime, string? runUserDir, string home, string? dataHome)
    {
        var fallback = Path.Combine(home, ".cache", "allelin", "mcp");
        string primary, secondary;
        if (!string.IsNullOrEmpty(runtime)) { primary = Path.Combine(runtime, "allelin"); secondary = !string.IsNullOrEmpty(runUserDir) ? Path.Combine(runUserDir, "allelin") : fallback; }
        else if (!string.IsNullOrEmpty(runUserDir)) { primary = Path.Combine(runUserDir, "allelin"); secondary = fallback; }
        else { primary = fallback; secondary = ""; }

        var dataDir = Path.Combine(!string.IsNullOrEmpty(dataHome) ? dataHome : Path.Combine(home, ".local", "share"), "allelin", "mcp");
        McpPaths At(string folder) => new(folder, Path.Combine(folder, "token"), Path.Combine(folder, "allelin.sock"), Path.Combine(dataDir, "activity.jsonl"), "");
        var p = At(primary);
        return secondary.Length > 0 && secondary != primary ? p with { Alternate = At(secondary) } : p;
    }

    /// The second candidate location, when there is one. Its pipe name is empty.
    public McpPaths? Alternate { get; init; }

    public static McpPaths In(string folder, string pipeName) => new(folder, Path.Combine(folder, "token"), Path.Combine(folder, "allelin.sock"), Path.Combine(folder, "activity.jsonl"), pipeName);

    private static string Short(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 8).ToLowerInvariant();

    public static string UserSid()
    {
        // Unix uses TokenFile and SocketFile, which are already per-account.
        if (!OperatingSystem.IsWindows()) return Environment.UserName;
        return WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
    }

    /// The write every private file uses: mode 600 on the create itself rather than after it, since a chmod that runs later leaves a window for a reader that got in between.
    public static void WritePrivate(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.Read };
        if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, opts);
        stream.Write(Encoding.UTF8.GetBytes(text));
        // Create's mode is filtered through the process umask and does nothing to a file that already existed, so the write that rotates an old token has to state the mode again rather than inherit whatever the file was created with.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public static void EnsureFolder(string folder)
    {
        // CreateDirectory sets the mode only on a directory it creates, so the mode is stated again for one that already existed.
        if (OperatingSystem.IsWindows()) { Directory.CreateDirectory(folder); return; }
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
