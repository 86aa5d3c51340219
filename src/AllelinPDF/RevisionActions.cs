using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The viewer's write paths into the revision schedule, handed to the
/// dialog as functions. The host owns the storage.
/// </summary>
internal sealed record RevisionActions(
    Func<Task<RevisionSchedule>> Load,
    Func<JsonObject, Task<string>> Add,
    Func<string, string, Task<bool>> Renumber,
    Func<string, string, string, Task> Update,
    Func<string, Task> Remove,
    Func<string, Task> SetCurrent,
    Action InsertTable);
