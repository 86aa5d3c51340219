/*
 * Immutable column record; Custom defaults to false and Type to "text".
 */
namespace Allelin;

internal sealed record MarkupColumn(string Key, string Title, bool Custom = false, string Type = "text");
