namespace Allelin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>A save that was refused, with the line a person reads as its message.</summary>
internal sealed class SaveRefusedException : IOException
{
    public SaveRefusedException(string message, Exception? inner = null) : base(message, inner)
    {
    }

    /// <summary>The new copy was left aside under its temp name and must not be deleted.</summary>
    public bool KeepsTemp { get; init; }
}

/// <summary>
/// Every save goes through a temp file in the target folder and an atomic replace,
/// so a crash or a full disk leaves the last saved file intact.
/// </summary>
internal static class SafeWriter
{
    /// <summary>Exactly one backup per file per session, whatever the path spelled.</summary>
    private static readonly HashSet<string> BackedUp =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private static readonly object BackupLock = new();

    /// <summary>Dev seam (ALLELIN_FAIL_SAVE=1): the next backed-up write fails once.</summary>
    internal static bool FailNextWrite = Environment.GetEnvironmentVariable("ALLELIN_FAIL_SAVE") == "1";

    /// <summary>
    /// Streams <paramref name="body"/> to a sibling temp file, flushes it to disk,
    /// and atomically replaces <paramref name="path"/> with it; returns the byte
    /// count. When asked, the original is backed up once before the replace.
    /// </summary>
    public static long Write(string path, Stream body, bool backUp, bool requirePdf = true, bool keepTempOnLoss = true)
    {
        path = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(path) ?? ".";
        var name = Path.GetFileName(path);
        var exists = File.Exists(path);
        if (exists) RefuseIfLocked(path, name); // read-only file: say why, untouched on disk
        var temp = Path.Combine(folder, $".{name}.allelin-{Guid.NewGuid().ToString("N")[..8]}.tmp");
        try
        {
            long bytes;
            byte[] hash;
            try
            {
                using var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
                bytes = Copy(body, file, out hash);
                file.Flush(true); // real durability: flush to the device, not just leave the buffer
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SaveRefusedException(SaveTexts.FolderNotWritable(FolderName(folder)), e);
            }
            catch (DirectoryNotFoundException e)
            {
                throw new SaveRefusedException(SaveTexts.FolderMissing(FolderName(folder)), e);
            }
            if (requirePdf && Incomplete(temp) is { } reason) throw new InvalidDataException(reason);
            // Read-back verification: the bytes on disk must equal what was streamed.
            if (!HashOf(temp).AsSpan().SequenceEqual(hash)) throw new SaveRefusedException(SaveTexts.ReadBackDiffers(name));
            // Off Windows the saved copy keeps the original's permissions.
            if (exists && !OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, File.GetUnixFileMode(path));
            if (backUp)
            {
                if (exists) BackUpOnce(path);
                if (FailNextWrite)
                {
                    FailNextWrite = false;
                    throw new SaveRefusedException("Simulated write failure (ALLELIN_FAIL_SAVE).");
                }
            }
            Replace(temp, path, exists, name, keepTempOnLoss);
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Error paths clean the temp up themselves: nothing may stay in Documents.
            // (The one exception: a save lost only at the final move keeps the new
            // file aside, because that copy is the only one that exists.)
            if (e is not SaveRefusedException { KeepsTemp: true }) DeleteQuietly(temp);
            if (e is SaveRefusedException) throw;
            throw new SaveRefusedException(Describe(e, path), e);
        }
        catch
        {
            DeleteQuietly(temp); // cancellation and anything else clean up the same way
            throw;
        }
    }

    /// <summary>Why <paramref name="path"/> cannot be written as it stands, or null when it can.</summary>
    public static string? LockedReason(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) return SaveTexts.FileLocked(name);
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            return null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return SaveTexts.FileLocked(name);
        }
    }

    private static void RefuseIfLocked(string path, string name)
    {
        if (LockedReason(path) is { } reason) throw new SaveRefusedException(reason);
    }

    private static long Copy(Stream body, Stream file, out byte[] hash)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long total = 0;
        int n;
        while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
        {
            hasher.AppendData(buffer, 0, n);
            file.Write(buffer, 0, n);
            total += n;
        }
        hash = hasher.GetHashAndReset();
        return total;
    }

    private static byte[] HashOf(string file)
    {
        using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return SHA256.HashData(f);
    }

    /// <summary>Why the temp copy is not a complete PDF, or null when it is one.</summary>
    public static string? Incomplete(string file)
    {
        using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        var head = new byte[1024];
        var got = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (head.AsSpan(0, got).IndexOf("%PDF-"u8) < 0) return SaveTexts.NotAPdf;
        var tailLen = (int)Math.Min(f.Length, 2048);
        f.Seek(-tailLen, SeekOrigin.End);
        var tail = new byte[tailLen];
        var n = f.ReadAtLeast(tail, tail.Length, throwOnEndOfStream: false);
        return tail.AsSpan(0, n).IndexOf("%%EOF"u8) < 0 ? SaveTexts.NotAPdf : null;
    }

    private static void Replace(string temp, string path, bool exists, string name, bool keepTempOnLoss)
    {
        if (!exists)
        {
            File.Move(temp, path);
            return;
        }
        try
        {
            if (OperatingSystem.IsWindows()) File.Replace(temp, path, null, ignoreMetadataErrors: true);
            else File.Move(temp, path, overwrite: true);
        }
        catch (Exception first) when (first is IOException or UnauthorizedAccessException)
        {
            // The final move lost (an antivirus or backup agent briefly holding the file). Retry it;
            // if the original is gone and the new copy is still only a temp, retry a few more times,
            // then leave that copy aside (clearly labelled) rather than delete it.
            if (!File.Exists(temp)) throw;
            try { File.Move(temp, path, overwrite: true); return; }
            catch (Exception)
            {
                if (File.Exists(path) || !File.Exists(temp)) throw first;
                for (var i = 0; i < 4; i++)
                {
                    System.Threading.Thread.Sleep(150);
                    try { File.Move(temp, path, overwrite: true); return; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
                if (!keepTempOnLoss) throw first;
                throw new SaveRefusedException(SaveTexts.MovedAside(name, temp), first) { KeepsTemp = true };
            }
        }
    }

    /// <summary>
    /// The pre-edit original, copied aside once per file before the first
    /// write of a session: <c>X.bak</c> beside <c>X</c> (the folder is already
    /// writable, the save is about to land there). Copy-then-swap, so a crash
    /// mid-copy never leaves a truncated backup; recorded only once it stood.
    /// </summary>
    private static void BackUpOnce(string path)
    {
        lock (BackupLock)
        {
            if (!File.Exists(path) || BackedUp.Contains(path)) return;
            var backup = path + ".bak";
            var temp = Path.Combine(Path.GetDirectoryName(path) ?? ".", $".{Path.GetFileName(path)}.bak-{Guid.NewGuid().ToString("N")[..8]}.tmp");
            try
            {
                File.Copy(path, temp, overwrite: true);
                File.Move(temp, backup, overwrite: true);
                BackedUp.Add(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                DeleteQuietly(temp);
                throw new SaveRefusedException(SaveTexts.BackupFailed(Path.GetFileName(path)), e);
            }
        }
    }

    /// <summary>Whether this session has written <paramref name="path"/> over (so its original is on disk as <c>path.bak</c>).</summary>
    public static bool WasBackedUp(string path)
    {
        lock (BackupLock) return BackedUp.Contains(Path.GetFullPath(path));
    }

    /// <summary>Test seam: a fresh session counts backups from scratch.</summary>
    internal static void ForgetBackups()
    {
        lock (BackupLock) BackedUp.Clear();
    }

    /// <summary>Translates one of ours or a raw .NET failure into the line a person reads. Pure: the seam.</summary>
    public static string Describe(Exception e, string path)
    {
        var name = Path.GetFileName(path);
        if (e is SaveRefusedException refused) return refused.Message;
        if (e is UnauthorizedAccessException)
            return SaveTexts.NoPermission(name);
        if (e is DirectoryNotFoundException)
            return SaveTexts.FolderMissing(FolderName(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ""));
        if (e is IOException io)
        {
            var code = OperatingSystem.IsWindows() ? io.HResult & 0xFFFF : io.HResult;
            if (OperatingSystem.IsWindows() ? code is 39 or 0x70 : code == 28)
                return SaveTexts.DiskFull(name);
            if (OperatingSystem.IsWindows() && code is 32 or 33)
                return SaveTexts.FileLocked(name);
        }
        return SaveTexts.CouldNotWrite(name, e.Message);
    }

    private static string FolderName(string folder)
    {
        var leaf = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return leaf is { Length: > 0 } ? leaf : folder;
    }

    private static void DeleteQuietly(string file)
    {
        try { File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Writes a small text file through a temp-then-move, UTF-8 without BOM.</summary>
    internal static void WriteText(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            DeleteQuietly(temp);
            throw;
        }
    }
}
