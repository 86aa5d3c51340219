using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Every sheet of one issue as Compare sees it: where it lives, its title, its place, its number.</summary>
internal sealed record BatchSheet(string Key, string Name, int Page, string Number);

/// <summary>One pairing of two issues by sheet number; a sheet unmatched by the other issue is alone.</summary>
internal sealed record BatchPair(string Number, BatchSheet? Current, BatchSheet? Previous);
