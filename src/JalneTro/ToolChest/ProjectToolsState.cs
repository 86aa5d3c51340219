namespace Allelin;

/// <summary>
/// What the sync server says of a project's shared tools: whether the project has a shelf, the server and
/// project it is on, its tools, its sequence number, and who changed it last and when.
/// </summary>
internal sealed record ProjectToolsState(bool Available, string Server, string Project, IReadOnlyList<ToolPreset> Tools,
    long Pseq, string By, string At)
{
    /// <summary>Whether the project's shelf is shown: the project has one.</summary>
    public bool Shown => Available;
}
