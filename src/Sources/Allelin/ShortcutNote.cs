namespace Allelin;

/// <summary>
/// One keyboard-shortcut note for a command, with whether it is a warning.
/// </summary>
sealed record ShortcutNote(string Text, bool Warning);
