/*
 * Records for a rename batch: planned rows with status and extracted fields, completed moves, and
 * an outcome that maps an original path to its new location.
 */
namespace Allelin;

internal sealed record RenameRow(
    string From,
    string To,
    RenameStatus Status,
    string Reason,
    string Number = "",
    string Title  = "",
    string Rev    = "")
{
    public string FromName => Path.GetFileName(From);
    public string ToName   => Path.GetFileName(To);
}

internal sealed record RenameMove(string From, string To);

internal sealed record RenameOutcome(
    IReadOnlyList<RenameMove> Files,
    IReadOnlyList<RenameMove> Sidecars,
    IReadOnlyList<string>     Errors)
{
    public static readonly RenameOutcome None = new([], [], []);

    public string Follow(string path)
    {
        // Only Files are searched, not Sidecars; the first move matching by RenameFiles.SamePath
        // wins, and an unmatched path comes back unchanged.
        var m = Files.FirstOrDefault(m => RenameFiles.SamePath(m.From, path));
        return m is null ? path : m.To;
    }
}
