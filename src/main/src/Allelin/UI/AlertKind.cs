namespace Allelin;

/// <summary>What an alert is about: the icon it shows and the colour it draws in.</summary>
internal enum AlertKind
{
    None,
    Information,
    Question,
    Warning,
    Error,
}
