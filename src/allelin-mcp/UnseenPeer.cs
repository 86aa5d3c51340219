using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Allelin;

/// Is the program at the other end of a local connection the same user as the one connecting? Windows asks the pipe server's process token, falling back to the pipe's owner; Linux asks the kernel's record of the peer's credentials.
internal static class McpPeer
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int SolSocket = 1;
    /// SO_PEERCRED, fixed at this value on x86-64 and arm64 alike.
    private const int SoPeerCred = 17;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
    private static extern int GetSockOpt(int fd, int level, int name, out UCred value, ref uint length);

    [DllImport("libc")]
    private static extern uint geteuid();

    /// `struct ucred` in <bits/socket.h>.
    private struct UCred
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }

    /// True off Windows or for a stream that is not a pipe; otherwise true only when the pipe's server runs as the current user, and false whenever that cannot be confirmed.
    public static bool ServerIsCurrentUser(Stream conn)
    {
        if (!OperatingSystem.IsWindows() || conn is not NamedPipeClientStream pipe) return true;
        try { return ServerIsCurrentUserWindows(pipe); }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or Win32Exception) { return false; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool ServerIsCurrentUserWindows(NamedPipeClientStream pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint pid) || pid == 0) return false;

        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0)
        {
            return PipeOwnerIsCurrentUser(pipe);
        }
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token)) return PipeOwnerIsCurrentUser(pipe);
            try
            {
                using var id = new WindowsIdentity(token);
                var theirs = id.User;
                var ours = WindowsIdentity.GetCurrent().User;
                return theirs is not null && ours is not null && theirs.Equals(ours);
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool PipeOwnerIsCurrentUser(NamedPipeClientStream pipe)
    {
        try
        {
            var access = pipe.GetAccessControl();
            if (access.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner) return false;
            var ours = WindowsIdentity.GetCurrent().User;
            return ours is not null && owner.Equals(ours);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or SystemException) { return false; }
    }

    /// True off Linux; otherwise true only when the kernel's peer credentials carry this process's effective uid, and false where they cannot be had.
    public static bool UnixPeerIsCurrentUser(Socket socket)
    {
        if (!OperatingSystem.IsLinux()) return true;
        try
        {
            uint length = (uint)Marshal.SizeOf<UCred>();
            if (GetSockOpt((int)socket.Handle, SolSocket, SoPeerCred, out var cred, ref length) != 0) return false;
            return cred.Uid == geteuid();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ObjectDisposedException or SocketException) { return false; }
    }
}
