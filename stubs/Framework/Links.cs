// Replaces FileSystemInfo.LinkTarget and ResolveLinkTarget (.NET 6), which net48 lacks:
// a symbolic link is read with readlink(2) where there is one (Mono on Unix); elsewhere nothing is a link.
using System.Runtime.InteropServices;
using System.Text;

namespace System.IO;

public static class LinkMembers
{
    extension(FileSystemInfo info)
    {
        /// <summary>The path the link holds, or null when this is no link.</summary>
        public string? LinkTarget => ReadLink(info.FullName);

        /// <summary>What the link leads to: the next link, or with <paramref name="returnFinalTarget"/> the end of the chain; null when this is no link.</summary>
        public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
        {
            string path = info.FullName;
            string? target = ReadLink(path);
            if (target is null) return null;
            for (int hops = 0; ; hops++)
            {
                path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", target));
                if (!returnFinalTarget || (target = ReadLink(path)) is null) break;
                if (hops == 40) throw new IOException("Too many levels of symbolic links: " + info.FullName);
            }
            return info is DirectoryInfo ? new DirectoryInfo(path) : new FileInfo(path);
        }
    }

    private static string? ReadLink(string path)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) return null;
        var buffer = new byte[4096];
        int n = readlink(path, buffer, buffer.Length);
        return n < 0 ? null : Encoding.UTF8.GetString(buffer, 0, n);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);
}
