// Replaces PipeOptions.CurrentUserOnly and FirstPipeInstance (.NET Core), which net48 lacks
// as names; the values are those the pipe APIs take, and Mono honours CurrentUserOnly.
namespace System.IO.Pipes;

public static class PipeOptionsMembers
{
    extension(PipeOptions)
    {
        /// <summary>The pipe is open only to the user who made it.</summary>
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;

        /// <summary>Making the pipe fails if another instance of the name exists.</summary>
        public static PipeOptions FirstPipeInstance => (PipeOptions)0x00080000;
    }
}
