namespace Allelin;

/// <summary>The files markups are exported to and imported from: Bluebeam's .bax, or the program's own JSON.</summary>
internal enum MarkupFormat
{
    Bax,
    Json,
}
