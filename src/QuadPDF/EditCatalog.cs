#nullable enable
using System.Collections.Generic;
using System.Text.Json;

namespace Allelin;

// The catalogue's answer to one edit command, plus what only the Windows host needs: the
// menu placement and the accelerator it parses.
internal sealed record EditCommand(string Id, string Menu, string? Submenu, string Title,
                                 string Function, object? Argument, EditNeeds Needs,
                                 string Keys = "", string Gtk = "")
{
    public bool SeparatorBefore { get; init; }
    public bool Special { get; init; }
    public bool Builtin { get; init; }

    // Functions that follow the primary when every name in one request is wanted.
    public IReadOnlyList<string> Also { get; init; } = [];

    public IReadOnlyList<string> Functions => [Function, .. Also];

    public string Script => Argument is null ? Js.Call(Function) : Js.Call(Function, Argument);
}
